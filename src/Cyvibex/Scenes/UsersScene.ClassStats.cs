/*
 * Runs the teacher's class statistics screen: one row per student, showing the last activity, an
 * online dot, lesson progress and counts of submitted or updated work. ShowStatsScreen lays out
 * the bottom buttons and the scroll area, empties classStats and subscribes to class activity
 * through DBUtils.OnClassActivity. Each callback stores the received tuples in classStats,
 * rebuilds the list through UpdateStatsList and FillStatsList, and refreshes the short lesson map
 * of the selected student. UpdateStatsList saves the scroller position before tearing the list
 * down, and FillStatsList restores it once the new list is built. State shared across these calls
 * includes classStats, listItems, scroller, statsScrollerPos and selectedStudentLessonStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.TaskScripts.Common;
using Cyvibex.L10n;
using ugui = UnityEngine.UI;
using Firebase.Database;
using Firebase;
using Firebase.Storage;
using Handlers;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using static UnityEngine.Mathf;
using Debug = Cyvibex.Utils.Dbg;

namespace Cyvibex.Scenes {
  using CCS = CyvibexController.CyvibexColors;

  public partial class UsersScene : ScrollArea
  {
    /// <summary>
    /// Splits the usable width (view width minus two paddings) 60/40 between Cancel and Ok, then
    /// pins each to opposite panel edges. For example, viewSize.x 800 and padding 10 give 780, so
    /// Cancel is 468 and Ok is 312.
    /// </summary>
    void SetCancelBtnBig()
    {
      // The Ok button's current y is read before any move, so both buttons keep their existing
      // vertical position.
      float h = buttonOk.transform.localPosition.y;
      buttonCancel.ButtonWidth = (viewSize.x - 2 * CyvibexController.padding) * 0.6f;
      buttonOk.ButtonWidth     = (viewSize.x - 2 * CyvibexController.padding) * 0.4f;
      // Ok's center is half its width plus two paddings in from the right panel edge. The z of
      // minus three paddings keeps it in front of the list.
      buttonOk.transform.localPosition = new Vector3(panelSize.x / 2 - buttonOk.ButtonWidth / 2 - 2 * CyvibexController.padding, h, -CyvibexController.padding * 3);
      // Mirrors Ok on the left edge, so both outer edges sit two paddings inside the panel.
      buttonCancel.transform.localPosition = new Vector3(-panelSize.x / 2 + buttonCancel.ButtonWidth / 2 + 2 * CyvibexController.padding, h, -CyvibexController.padding * 3);

    }

    void ShowStatsScreen(){

      teacherModeTimeout = 0f;
      logoutTimeout = -1f;
      SetSceneMode(SceneMode.Stats);
      SetTitle(Localization.Translate("UsersStats"), User.ClassName);
      // The scroll area starts just under the title. Its height is then recomputed from the
      // default bottom-area position, because a previous screen may have moved it.
      scrollAreaTrf.localPosition = new Vector3(0, titleBottomYPos, -CyvibexController.padding * 2);
      bottomAreaTopYPos = bottomAreaTopYPosDef;
      viewSize = new Vector3(viewSize.x, titleBottomYPos - bottomAreaTopYPos);
      SetSettingsBtn(true, n => TeacherSettings());
      ShowStatBtn(false);
      ShowFlagBtn(false);
      // Removes any leftover note text from an earlier mode so it does not overlay the stats list.
      if (noteText != null) {
        Destroy(noteText.gameObj);
        noteText = null;
      }

      // isPBSmaster selects the Cancel caption key here, and the blue or red colour and the Ok
      // caption below.
      var h = isPBSmaster ? "Classes" : "Exit_teacher";
      buttonCancel.isVisible        = true;
      buttonCancel.ButtonCaptionText= Localization.Translate(h);
      buttonCancel.EnableButtonUI(true, null);
      buttonCancel.FadeButtonColor(isPBSmaster ? CyvibexController.ButtonColors.BlueTransp : CyvibexController.ButtonColors.RedTransp, 0);

      buttonOk.ButtonCaptionText = Localization.Translate(isPBSmaster ? "UserEdit_btn" : "To_lessons");
      buttonOk.EnableButtonUI(true, null);

      // Any safe aspect ratio above 0.66 is laid out as portrait.
      bool isPortrait = CyvibexController.safeAspect > 0.66f;
      float btnY = buttonOk.transform.localPosition.y;

      if (isPortrait) {
        // In portrait, a PBS master gets two equal buttons at 40% of the panel, capped at 21
        // paddings. Other users get 35% for Cancel and 25% for Ok, which leaves room between them
        // for the edit button.
        buttonCancel.ButtonWidth = isPBSmaster ? Min(panelSize.x * 0.4f, CyvibexController.padding * 21) : panelSize.x * 0.35f;
        buttonOk.ButtonWidth     = isPBSmaster ? Min(panelSize.x * 0.4f, CyvibexController.padding * 21) : panelSize.x * 0.25f;
      } else {
        // In landscape, both widths are capped at 21 paddings; only the percentages differ by
        // role.
        buttonCancel.ButtonWidth = Min(panelSize.x * (isPBSmaster ? 0.4f : 0.5f), CyvibexController.padding * 21);
        buttonOk.ButtonWidth     = Min(panelSize.x * (isPBSmaster ? 0.5f : 0.4f), CyvibexController.padding * 21);
      }
      // btnWidth is the edit button's width. In portrait it is 30% of the panel. In landscape it
      // is the distance between the current button centers plus half both widths plus half a
      // padding, roughly outer edge to outer edge. It is computed before the buttons are
      // repositioned below, so it uses their earlier positions.
      float btnWidth = isPortrait ? panelSize.x * 0.3f : Abs(buttonOk.transform.localPosition.x - buttonCancel.transform.localPosition.x) + (buttonOk.ButtonWidth + buttonCancel.ButtonWidth + CyvibexController.padding) / 2f;
      // Gap between each button and the panel edge: 2.5% in portrait, one thirtieth in landscape.
      // For a 900-wide panel that is 22.5 versus 30.
      float btnInterval = panelSize.x * (isPortrait ? 0.025f : 1f / 30f);
      buttonCancel.transform.localPosition = new Vector3(-panelSize.x / 2 + btnInterval + buttonCancel.ButtonWidth / 2, btnY, -CyvibexController.padding * 3);
      buttonOk.transform.localPosition = new Vector3(panelSize.x / 2 - btnInterval - buttonOk.ButtonWidth / 2, btnY, -CyvibexController.padding * 3);

      // Only non-masters get the edit button. In landscape it is centered on a row above Ok and
      // Cancel; in portrait it sits between them on the same row.
      if (!isPBSmaster) {
        Vector2 sz = new Vector2(btnWidth, CyvibexController.padding * (isPortrait ? 4.5f : 3.4f));

        var pos = buttonOkLPos;
        if (!isPortrait) {
          pos.x = 0;
          // Raises the edit button by half the bottom-button height, half its own height and three
          // quarters of a padding, so the two rows do not overlap.
          pos.y += (buttonSize.y * 0.5f + sz.y * 0.5f + CyvibexController.padding * 0.75f);
        } else {
          // The edit button's center is placed so its left edge lies btnInterval to the right of
          // Cancel's right edge.
          pos.x = buttonCancel.transform.localPosition.x + btnInterval + buttonCancel.ButtonWidth * 0.5f + sz.x * 0.5f;
        }

        ShowEditBtn(true, sz, pos);
        if (!isPortrait) {
          // The extra button row in landscape needs the bottom area raised to 34% of the screen
          // height below center, so the view height is shrunk to match.
          bottomAreaTopYPos = -CyvibexController.ScreenHeight * 0.34f;
          viewSize = new Vector3(viewSize.x, titleBottomYPos - bottomAreaTopYPos);
        }

        // The old scroller is destroyed because it was sized for the previous viewSize.
        // FillStatsList creates a new one when scroller is null.
        if (scroller != null) { DestroyTrf(scrollAreaTrf, true); scroller = null; }
      }

      // For class users, the old list is dropped and classStats reset to empty. The list is then
      // built only when the subscription callback delivers data.
      if (User.IsClassUser) {
        if (listItems != null) {
          DestroyTrf(listItems.transform, false);
          listItems = null;
        }

        classStats = Array.Empty<(int,User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)>();
        SubscribeOnClassActivity();
      }

    }

    void SubscribeOnClassActivity()
    {
      // A null callback result is ignored, so the previously received stats stay on screen.
      DBUtils.OnClassActivity(User.ClassId, items => {
        if (items != null) {
          classStats = items;
          
          if (instance != null) {
            UpdateStatsList(classStats);
          }

          // Only the first entry matching selectedStudentId is used; the loop breaks after it.
          foreach (var c in classStats) {
            if (c.id == selectedStudentId && c.lessonStates != null) {
              selectedStudentLessonStates = c.lessonStates;
              Debug.Log("Has something from selected student: studentId=" + selectedStudentId.ToString() + " it's lessonStates=" + selectedStudentLessonStates?.ToString());
              if (shortLessonMapScroller != null) {
                // taskStates stays empty when the selected student has no state for the map's
                // lesson number and locale. The short map is still refreshed from the log
                // statuses.
                var taskStates = new Dictionary<int, User.TaskState>();                
                if (selectedStudentLessonStates.ContainsKey(_shortMapLessonNum) && selectedStudentLessonStates[_shortMapLessonNum].ContainsKey(_shortMapLessonLocale)) {
                  taskStates = selectedStudentLessonStates[_shortMapLessonNum][_shortMapLessonLocale].taskStates;
                }
                // Uses the first log item for the map's lesson. The loop breaks there even when
                // that item has no statuses for the locale, so later items for the same lesson are
                // never consulted.
                foreach (var item in c.items) {
                  if (item.lessonNum == _shortMapLessonNum) {
                    if (item.taskStatuses != null && item.taskStatuses.ContainsKey(_shortMapLessonLocale)) {
                      UpdateShortLessonMap(item.taskStatuses[_shortMapLessonLocale], taskStates);
                    }
                    break;
                  }
                }
                // The description is rebuilt from the student name each time. A red Submitted tag
                // and a green Verified tag are appended independently, so both can appear
                // together.
                if (shortMapDesc != null) {
                  shortMapDesc.text = selStudentName;
                  foreach (var lState in c.lessonStates) {
                    if (lState.Key == _shortMapLessonNum && lState.Value.ContainsKey(_shortMapLessonLocale)) {
                      shortMapDesc.text += (lState.Value[_shortMapLessonLocale].isSubmitted ? " : <color=" + _red + ">" + Localization.Translate("Submitted") + "</color>" : "") + (lState.Value[_shortMapLessonLocale].isVerified ? " : <color=" + _green + ">" + Localization.Translate("Verified") + "</color>" : "");
                      // The container height follows the text's preferred height so the appended
                      // tags are not clipped.
                      shortMapDesc.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding, shortMapDesc.preferredHeight);
                      break;
                    }
                  }
                }
              }
              break;
            }
          }
        }
      });
    }

    void UnsubscribeOnClassActivity()
    {
      DBUtils.UnsubscribeClassActivity();
    }

    /// <summary>
    /// Builds one list row per non-archived user, sorted by name with ordinal comparison so
    /// the order is the same on every device and locale. Users with no entry in statsList still get
    /// a row with id 0, no log items and no lesson states, and show "N/A".
    /// </summary>
    void FillStatsList((int id,User.LogItem[] items,Dictionary<int, Dictionary<string, User.LessonState>> lessonStates)[] statsList)
    {
      // OnStatListItem is passed as both item callbacks.
      listItems = ListS_UI.CreateListS(viewSize, ListItem.Flag.None, OnStatListItem, OnStatListItem);
      // The list is parented to the scroller when one exists, otherwise straight to the scroll
      // area.
      listItems.transform.SetParent(scroller == null ? scrollAreaTrf.transform : scroller.transform);
      listItems.transform.localPosition = new Vector3(0, -CyvibexController.padding * 0.5f, -1f);
      var userList = new List<User.UserProp>();

      foreach (var user in User.usersPropDict.Values) {
        if (!user.Archived) {
          userList.Add(user);
        }
      }
      // Sorting is skipped for zero or one user, since nothing can change order.
      if (userList.Count > 1) userList.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));

      var iconSize = new Vector2(64,64);

      foreach (var user in userList) {
        // Fallback tuple for users without stats. Its id of 0 later selects the "N/A" branch.
        var stat = (id: 0, items: Array.Empty<User.LogItem>(), lessonStates: new Dictionary<int, Dictionary<string, User.LessonState>>());
        // Linear search over statsList for each user; the first entry with a matching id wins.
        foreach (var l in statsList) {
          if (l.id == user.id) {
            stat = l;
            break;
          }
        }
        int id = stat.id;
        // Without log items, the shown activity is a Logout with lesson -1, and lastAct is an
        // empty item with null updatedAt, so the online dot is red.
        User.LogItem act = new User.LogItem { activityType = User.ActivityType.Logout, lessonNum = -1 };
        User.LogItem lastAct = new User.LogItem();
        var items = stat.items;      
        if (items != null && items.Length > 0) {
          // With dashboardShowsLastLesson, the newest entry that has a lesson is shown. If no
          // entry has one, act stays items[0]. lastAct is always the newest entry, whatever act
          // is.
          if (dashboardShowsLastLesson) {
            act = items[0];
            foreach (var a in items) { //log sorted from newest to oldest -> looking for last with lessonNum > 0
              if (a.lessonNum > 0) {
                act = a;
                break;
              }
            }
          } else act = items[0];
          lastAct = items[0];
        }

        var lessonStates = stat.lessonStates;
        // taskUpdateCount counts lesson-locale pairs with at least one task the student updated
        // after the teacher last viewed it. The inner break counts each pair once. submittedCount
        // counts pairs that are submitted but not yet verified.
        int taskUpdateCount = 0, submittedCount = 0;
        bool showedLessonIsSubmitted = false, showedLessonIsVerified = false;
        foreach (var lesson in lessonStates) {
          foreach (var locale in lesson.Value) {
            if (locale.Value.taskStates != null) {
              foreach (var task in locale.Value.taskStates) {
                if (task.Value.studentUpdated > task.Value.teacherViewed) {
                  taskUpdateCount++;
                  break;
                }
              }
            }
            if (locale.Value.isSubmitted) {
              if (!locale.Value.isVerified) {
                submittedCount++;
              }
            }
            // When the shown lesson has several locales, the flags come from whichever locale is
            // iterated last.
            if (lesson.Key == act.lessonNum) {
              showedLessonIsSubmitted = locale.Value.isSubmitted;
              showedLessonIsVerified = locale.Value.isVerified;
            }
          }
        }

        var listItem = SunSprite.CreateSpriteFromAtlas("CustomObject", CyvibexController.objectsTrf, new Vector2(viewSize.x, 100), "ButtonIconsAtlas", "circleR40", false, false, 0.5f, 0.5f, Anchor.MiddleCenter, false);

        var loginStateSize = new Vector2(14f, 14f);
        var loginStateSpr = SunSprite.CreateSpriteFromAtlas("LoginStateIcon", listItem.transform, loginStateSize, "ButtonIconsAtlas", "circleR40", false, false, 0.5f, 1, Anchor.MiddleCenter, false);
        // Elapsed time is server time minus the latest updatedAt value of the newest log item,
        // both taken as DateTime ticks. A null updatedAt uses 0 ticks, giving a huge span and a
        // red dot.
        var t = new DateTime(FirebaseAuthUtils.ServerTime) - new DateTime(lastAct.updatedAt != null ? (lastAct.updatedAt.Count > 1 ? lastAct.updatedAt.Values.Max() : lastAct.updatedAt.Values.First()) : 0);
        // The dot is green only when the last activity is under DBUtils.logoutTimeout minutes old
        // and is neither Logout nor Background. Its alpha is then set to 0.85.
        var c = ColorUtils.cyvibexColors[t.TotalMinutes < DBUtils.logoutTimeout && lastAct.activityType != User.ActivityType.Logout && lastAct.activityType != User.ActivityType.Background ? CCS.VeryLightGreen : CCS.RedText];
        c.a = 0.85f;
        loginStateSpr.Color = c;

        var userName = UTextCreate.CreateUiTextGO(listItem.gameObject, "UserName");
        userName.TextContainerSize = new Vector2(listItem.Size.x - CyvibexController.padding * 2.4f - loginStateSize.x, 30f);
        userName.FontSize(18);
        userName.alignment = TextAnchor.MiddleLeft;
        userName.text = user.name;
        // The name is truncated before the Submitted rich-text tag is appended, so truncation
        // never cuts into the tag markup.
        TextUtils.TruncateText(userName, userName.TextContainerSize.x);
        userName.color = ColorUtils.cyvibexColors[CCS.TextDefault];

        // The row's Submitted tag reflects any lesson awaiting verification, not only the shown
        // one.
        if (submittedCount > 0) {
          userName.text += " <color=" + _red + ">" + Localization.Translate("Submitted") + "</color>";
        }
        
        var lastLessonNameText = UTextCreate.CreateUiTextGO(listItem.gameObject, "LessonName");
        lastLessonNameText.TextContainerSize = new Vector2(listItem.Size.x - iconSize.x - CyvibexController.padding * 3, iconSize.y * 0.3f);
        lastLessonNameText.FontSize(16);
        lastLessonNameText.color = ColorUtils.cyvibexColors[CCS.TextDefault];
        lastLessonNameText.alignment = TextAnchor.UpperLeft;
        lastLessonNameText.fontStyle = FontStyle.Normal;

        var lessonStatText = UTextCreate.CreateUiTextGO(listItem.gameObject, "LessonStat");
        lessonStatText.TextContainerSize = new Vector2(listItem.Size.x - iconSize.x - CyvibexController.padding * 3, iconSize.y * 0.4f);
        lessonStatText.FontSize(19);
        lessonStatText.color = ColorUtils.cyvibexColors[CCS.TextDefault];
        lessonStatText.alignment = TextAnchor.UpperLeft;

        var lastDateText = UTextCreate.CreateUiTextGO(listItem.gameObject, "LastDate");
        lastDateText.TextContainerSize =  new Vector2(listItem.Size.x, 30f);
        lastDateText.alignment = TextAnchor.LowerRight;
        lastDateText.FontSize(14);
        lastDateText.SetFont(CyvibexController.systemFontName);
        lastDateText.fontStyle = FontStyle.Normal;
        lastDateText.color = ColorUtils.cyvibexColors[CCS.TextDisabled];
        // The date comes from the shown activity act, not lastAct. It uses the latest of its
        // updatedAt values converted to local time. Rows without timestamps show "N/A ".
        if (act.updatedAt != null && act.updatedAt.Count > 0) {
          var d2 = new DateTime(act.updatedAt.Count > 1 ? act.updatedAt.Values.Max() : act.updatedAt.Values.First());
          var local = d2.ToLocalTime();
          lastDateText.text = local.GetPrettyDate();
        } else {
          lastDateText.text = "N/A ";
        }
        // The date container is shrunk to its text height, which feeds into the row height below.
        lastDateText.TextContainerSize = new Vector2(lastDateText.TextContainerSize.x, lastDateText.preferredHeight);

        var icon = SunSprite.CreateSpriteFromAtlas("Icon", listItem.transform, iconSize, "ButtonIconsAtlas", "circleR40", false, false, new Vector4(), 1, Anchor.MiddleCenter, false);
        icon.Color = ColorUtils.cyvibexColors[CCS.BrownTransp];

        if (act.lessonNum > 0) {
          var lesson  = Lesson.GetLessonByNumber(act.lessonNum);
          if (lesson != null) {
            var path = LessonIconController.GetIconPathForLesson(lesson);
            // The icon loads asynchronously, so the texture appears after the row is built. When
            // the default icon path is not in storage, the 64-pixel variant path is requested
            // instead.
            if (!string.IsNullOrEmpty(path)) Storage.GetTexture(Storage.FileExists(path)? path : LessonIconController.GetIconPathForLesson(lesson, 64), texture => icon.Texture = texture);
            lastLessonNameText.text = lesson.title;
            TextUtils.TruncateText(lastLessonNameText, lastLessonNameText.TextContainerSize.x);
            // The title is truncated first, then wrapped in the locale's quotation marks, so the
            // marks always stay visible.
            lastLessonNameText.text = TextUtils.quatationDefaultForLocaleLeft + lastLessonNameText.text + TextUtils.quatationDefaultForLocaleRight;
            var titleStr = GetLessonBTInfoString(lesson);
            int progress = 0;
            if (act.progress.Count > 0) {
              // Progress for the current locale is preferred; otherwise the highest value across
              // locales is used. For example, {en:40, de:70} with a current locale of fr gives 70.
              progress = act.progress.ContainsKey(DBUtils.CurrentLocale) ? act.progress[DBUtils.CurrentLocale] : (act.progress.Count > 1 ? act.progress.Values.Max() : act.progress.Values.First());
            }
            lessonStatText.text = Localization.Translate("Progress") + " " + progress + "%";			    
            if (!string.IsNullOrEmpty(titleStr)) {
              lessonStatText.text = titleStr + ": " + lessonStatText.text;
            }
            // Submitted is shown only while unverified; a verified lesson shows Verified alone.
            if (showedLessonIsSubmitted && !showedLessonIsVerified) {
              lastLessonNameText.text += " <color=" + _red + ">" + Localization.Translate("Submitted") + "</color>";
            }
            if (showedLessonIsVerified) {
              lastLessonNameText.text += " <color=" + _green + ">" + Localization.Translate("Verified") + "</color>";
            }
          }
        } else {
          // Without a lesson, a user with stats shows not_in_app after Background or Logout and
          // somewhere_in_app otherwise. A user without stats (id 0) shows N/A, even though the
          // default act is a Logout.
          if (id > 0 && (act.activityType == User.ActivityType.Background || act.activityType == User.ActivityType.Logout)) {
            lastLessonNameText.text = Localization.Translate("not_in_app");
          } else if (id > 0 && act.lessonNum <= 0) {
            lastLessonNameText.text = Localization.Translate("somewhere_in_app");
          } else if (id <= 0) {
            lastLessonNameText.text = "N/A";
          }
        }

        // Each text block takes the larger of its preferred and container heights, so wrapped text
        // grows the row but a row never shrinks below its minimum.
        float t1 = lastLessonNameText.preferredHeight > lastLessonNameText.TextContainerSize.y ? lastLessonNameText.preferredHeight : lastLessonNameText.TextContainerSize.y;
        float t2 = lessonStatText.preferredHeight > lessonStatText.TextContainerSize.y ? lessonStatText.preferredHeight : lessonStatText.TextContainerSize.y;

        lessonStatText.TextContainerSize = new Vector2(lessonStatText.TextContainerSize.x, t2);

        // Row height is the name height plus both text blocks, half the date height and 2.3
        // paddings. For example, 30 + 19.2 + 25.6 + 8 + 23 = 105.8 with padding 10.
        float itemH = userName.TextContainerSize.y + t1 + t2 + lastDateText.TextContainerSize.y / 2 + CyvibexController.padding * 2.3f;

        listItem.Size = new Vector2(viewSize.x, itemH);
        // The name is top-aligned one padding below the row top and shifted right to clear the
        // login dot.
        userName.transf.localPosition = new Vector3(loginStateSize.x / 2 + CyvibexController.padding * 0.4f, (itemH - userName.TextContainerSize.y - CyvibexController.padding) / 2, -0.1f);

        // icons
        loginStateSpr.transform.localPosition = new Vector3(-(viewSize.x / 2) + CyvibexController.padding + loginStateSize.x / 2, userName.transf.localPosition.y, -0.1f);
        // The lesson icon sits at the left, directly below the name row.
        icon.transform.localPosition = new Vector3(-listItem.Size.x / 2 + CyvibexController.padding + icon.Size.x / 2, userName.transf.localPosition.y - (userName.TextContainerSize.y + icon.Size.y + CyvibexController.padding) / 2, -0.1f);

        // The progress line is aligned near the icon's top, and the lesson name sits directly
        // under it using t2.
        lessonStatText.transf.localPosition = new Vector3(icon.Size.x / 2 + CyvibexController.padding, icon.transform.localPosition.y + iconSize.y / 2 - lessonStatText.TextContainerSize.y / 2 + CyvibexController.padding / 3, -1);
        lastLessonNameText.transf.localPosition = new Vector3(icon.Size.x / 2 + CyvibexController.padding, lessonStatText.transf.localPosition.y - t2 / 2 - lastLessonNameText.TextContainerSize.y / 2, -0.1f);

        // last date
        lastDateText.transf.localPosition = new Vector3(listItem.Size.x / 2 - lastDateText.TextContainerSize.x / 2 - CyvibexController.padding, (-itemH + CyvibexController.padding + lastDateText.TextContainerSize.y) / 2, -0.1f);

        // line
        var line = SunSprite.CreateSpriteFromAtlas("Line", listItem.transform, new Vector2(userName.TextContainerSize.x, 1), "ButtonIconsAtlas", "square16x16", false, false, new Vector4(), 1, Anchor.MiddleCenter, false);
        line.Color = ColorUtils.cyvibexColors[CCS.BrownTransp];
        line.transform.localPosition = new Vector3(0, userName.transf.localPosition.y - userName.TextContainerSize.y / 2, -0.1f);

        // The badge shows the unverified submission count in red when there is any; otherwise it
        // shows the count of task updates in yellow.
        if (taskUpdateCount > 0 || submittedCount > 0) {
          var counter = CircleCounter.Create(submittedCount > 0 ? submittedCount : taskUpdateCount, 0, 1, CircleCounter.Flag.Default);
          counter.transform.SetParent(listItem.transform);
          counter.Size = new Vector2(32,32);
          counter.transform.localPosition = new Vector3(listItem.Size.x / 2 - counter.Size.x * 0.56f, listItem.Size.y / 2 - counter.Size.y * 0.56f, -1);
          counter.CounterColor = ColorUtils.cyvibexColors[submittedCount > 0? CCS.RedText : CCS.YellowText];
        }
        
        // Rows are keyed by the user id string.
        listItems.AddCustomItem(user.id.ToString(), listItem.gameObject, new Vector2(viewSize.x, listItem.Size.y + CyvibexController.padding * 0));        
      }

      HideScroller(false);
      // A scroller is added only when none exists. The content height is the list height plus half
      // a padding.
      if (!scroller) AddScroller(scrollAreaTrf.gameObject, viewSize, true, true, CyvibexController.padding * 4);
      scrollingHelper.UpdateContentSize(new Vector2(viewSize.x, listItems.ContentHeight + 0.5f * CyvibexController.padding), true, 0f, 0f);
      // A saved position of 0 or less is not applied, so the scroller keeps its initial position.
      if (statsScrollerPos > 0f) {
        scrollingHelper.Position = new Vector2(0, statsScrollerPos);
      }
      // The slider offset equals the horizontal margin between the panel and the view.
      scrollingHelper.SliderBtnOffset = (panelSize.x - viewSize.x) / 2;
      scrollingHelper.SliderBtnZPos = -20;

    }

    void UpdateStatsList((int id,User.LogItem[] items, Dictionary<int, Dictionary<string, User.LessonState>> lessonStates)[] statsList)
    {
      // Data arriving while another scene mode is active is ignored; the next subscription
      // callback rebuilds the list.
      if (GetSceneMode == SceneMode.Stats) {
        // Each rebuild resets statsUpdateTimeout to statsUpdateTimeoutValue.
        statsUpdateTimeout = statsUpdateTimeoutValue;
        try {
          if (listItems != null) {
            DestroyTrf(listItems.transform, false);
            listItems   = null;
          }
          if (scroller != null) {
            // The scroll position is saved before FillStatsList replaces the list, so the
            // teacher's place is restored afterwards.
            statsScrollerPos = scroller.Position.y;
          }
          updateId++;
          FillStatsList(statsList);
          // The open activity table is refreshed with its current grouping mode after the list is
          // rebuilt.
          if (activityListPanel != null) {
            FillStudentActivityTable(activityListGroupMode);
          }
        }
        catch (NullReferenceException e) { Debug.Log("Exception Null Reference on db class listener handler: " + e.Message, Color.red); }
        catch (MissingReferenceException e) { Debug.Log("Exception Missing Reference on db class listener handler: " + e.Message, Color.red); }
      }
    }

  }

}
