/*
 * Shows a popup with one student's activity, taken from the classStats entries, either as a flat
 * list with one row per logged lesson and language or as a grid of lesson tiles grouped under
 * course headers. OnStatListItem must run first. It stores the student's id, name, levels and
 * lesson states in fields, builds the panel, title, mode toggle and close button, and then calls
 * FillStudentActivityTable. That method rebuilds only the inner activityList and resizes the
 * panel. The grouping choice is kept in a settings flag, row and tile clicks go through
 * SetLessonBtnCallback, and lesson icons arrive asynchronously through GetLessonIconTexture.
 */
using UnityEngine;
using UnityEngine.UI;
using Firebase.Auth;
using Firebase.Storage;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.IO;
using Cyvibex.Controllers;
using Cyvibex.Utils;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using DG.Tweening;

namespace Cyvibex.Scenes
{
	public partial class UsersScene: ScrollArea {

        /// <summary>
        /// Opens the activity popup for the student whose id string is given. The panel is built
        /// only when a classStats entry matches that id and has at least one log item; otherwise
        /// nothing is shown, although activityListUserId has already been replaced.
        /// </summary>
        private void OnStatListItem(string id)
        {
            // This is stored before the search because FillStudentActivityTable looks up the same
            // entry by this field, including on later refills from the mode button.
            activityListUserId = id;
            User.LogItem[] statsList = Array.Empty<User.LogItem>();

            // Each classStats entry is (student id, log items, lesson states keyed by lesson
            // number and then by language). Ids are compared as strings, so "7" matches 7 but "07"
            // does not.
            foreach((int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>) tuple in classStats)
            {
                if(tuple.Item1.ToString() == activityListUserId)
                {
                    // Name and levels come from the user property whose id matches. If none
                    // matches, selStudentName and selStudentLevels keep whatever the previously
                    // opened student left in them.
                    foreach(User.UserProp prop in User.usersPropDict.Values)
                    {
                        if(prop.id == tuple.Item1)
                        {
                            selStudentName = prop.name;
                            selStudentLevels = prop.lvl;
                            break;
                        }
                    }

                    statsList = tuple.Item2;
                    // selectedStudentId is parsed from the same string that matched, so here it
                    // equals tuple.Item1. It is read later, when a row or tile is clicked.
                    int.TryParse(id, out selectedStudentId);
                    selectedStudentLessonStates = tuple.Item3;
                    break;
                }
            }

            // Both a missing entry and an entry with an empty log stop here, before any panel or
            // overlay exists.
            if(statsList.Length == 0) return;

            // The panel starts 200 high; FillStudentActivityTable later sets its real height from
            // the content.
            Vector2 actLayS = new Vector2(viewSize.x, 200.0f);
            Vector2 modeBtnSizeDef = new Vector2(25.0f, 25.0f);
            activityListPanel = SunSprite.CreateSpriteFromAtlas("Activity List Panel", transform, actLayS, "ButtonIconsAtlas", "panelCircle", false, false, 0.5f, 0.5f, TaskUtils.Anchor.UpperCenter, false);
            ISunText actListTitle = UTextCreate.CreateUiTextGO(activityListPanel.gameObject, "UserName");
            // The title width leaves room on each side for a 25-wide button plus padding, taken
            // 2.1 times: the mode button goes on the left and the close button on the right.
            actListTitle.TextContainerSize = new Vector2(actLayS.x - 2.1f * (CyvibexController.padding + modeBtnSizeDef.x), 45.0f);
            actListTitle.FontSize(40.0f, 25.0f);
            actListTitle.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            actListTitle.text = selStudentName;
            // The title band is the text's preferred height with one padding above and one below.
            // FillStudentActivityTable reuses this value to push the list below the title and to
            // size the scroll viewport.
            ActivityListPanelTitleHeight = CyvibexController.padding + actListTitle.preferredHeight + CyvibexController.padding;
            // The text is centred in that band by moving it down half the band height.
            actListTitle.transf.localPosition = new Vector3(0.0f, -ActivityListPanelTitleHeight / 2.0f, -6.1f);

            // The mode is read from the persisted flag, so the popup reopens in the last mode the
            // user chose.
            activityListGroupMode = Settings.HasFlag("activityListGroupCourses");
            if(activityListGroupMode)
            {
                // Visible lesson tags are processed for the signed-in user (User.UserID), not for
                // the student, before the grouped view is drawn; the toggle handler repeats this
                // step.
                User.ProcessVisibleLessTags(User.UserID);
            }
            // The icon shows the mode a click would switch to: listIcon while grouping is on,
            // groupIcon4 while the flat list is shown.
            SunSprite modeBtn = SunSprite.CreateSpriteFromAtlas("Mode button", activityListPanel.transform, modeBtnSizeDef, "ButtonIconsAtlas", activityListGroupMode ? "listIcon" : "groupIcon4", true, false, 0.0f, 1.0f, TaskUtils.Anchor.MiddleCenter, true);
            modeBtn.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            // The button sits at the panel's left edge, inset by one padding, on the title's
            // centre line.
            modeBtn.transform.localPosition = new Vector3((-activityListPanel.Size.x + modeBtn.Size.x) / 2.0f + CyvibexController.padding, -ActivityListPanelTitleHeight / 2.0f, -7.1f);
            // A toggle writes the flag, swaps the icon and rebuilds only the list; the panel,
            // title and buttons stay as they are.
            modeBtn.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick((int n) =>
            {
                activityListGroupMode = !activityListGroupMode;
                Settings.SetFlag("activityListGroupCourses", activityListGroupMode);
                modeBtn.SetSprite(activityListGroupMode ? "listIcon" : "groupIcon4");
                if(activityListGroupMode)
                {
                    User.ProcessVisibleLessTags(User.UserID);
                }
                FillStudentActivityTable(activityListGroupMode);
            });

            // The list is filled after activityListPanel is assigned, because
            // FillStudentActivityTable draws nothing while that field is null.
            FillStudentActivityTable(activityListGroupMode);
            activityListPanel.transform.localPosition = new Vector3(0.0f, activityListPanel.Size.y / 2.0f, -60.0f);

            // The overlay sits one unit behind the panel on z, and it is the object that is faded
            // out on close.
            SunSprite overlay = TaskUtils.OverlayFadeIn(activityListPanel.transform.parent, activityListPanel.transform.localPosition.z + 1.0f, 0.4f, 0.5f);
            // The close button goes at the panel's right edge, one padding in from the side and
            // from the top.
            ButtonS_UI btnClose = ButtonS_UI.CreateButtonS(activityListPanel.transform, new Vector3(activityListPanel.Size.x / 2.0f - CyvibexController.padding, -CyvibexController.padding, -7.0f), CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue, "", ButtonS_UI.BorderWidth);
            btnClose.BorderColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
            btnClose.SetNotScaleOnClick = true;
            // Closing destroys the panel, which takes the list with it as a child, and nulls both
            // fields. After that, FillStudentActivityTable does nothing because it requires
            // activityListPanel to be set.
            btnClose.SubscribeOnButtonClick((int n) =>
            {
                TaskUtils.OverlayFadeOut(overlay, 0.25f);
                UnityEngine.Object.Destroy(activityListPanel.gameObject);
                activityListPanel = null;
                activityList = null;
            });
        }

        /// <summary>
        /// Rebuilds the list inside the open activity panel for the student in activityListUserId,
        /// in grouped-tile mode or flat-list mode. It then fits the panel height, capped at 70% of
        /// the screen, and attaches a vertical scroller. The stats are looked up again in
        /// classStats on every call, so a refill after a mode toggle uses the current data.
        /// </summary>
        private void FillStudentActivityTable(bool groupMode = false)
        {
            // Example: progress {en: 40} gives the translated label plus " 40%" for en and " 0%"
            // for de; a null progress map also gives 0.
            string GetPercentStrForLogItem(User.LogItem logItem, string locale)
            {
                return Localization.Translate("Progress") + " " + (logItem.progress != null && logItem.progress.ContainsKey(locale) ? logItem.progress[locale] : 0) + "%";
            }

            // Adds a red dot that marks student changes the teacher has not yet viewed; the caller
            // supplies its position in the parent's local space.
            void AddNewMessageMark(Transform pTrfm, Vector2 size, Vector3 lPos)
            {
                SunSprite mark = SunSprite.CreateSpriteFromAtlas("NewMessageMarker", pTrfm, size, "ButtonIconsAtlas", "circleR40");
                mark.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
                mark.transform.localPosition = lPos;
            }

            User.LogItem[] statsList = Array.Empty<User.LogItem>();
            Dictionary<int, Dictionary<string, User.LessonState>> lessonStates = new Dictionary<int, Dictionary<string, User.LessonState>>();

            // This is the same lookup as in OnStatListItem. With no match, both collections stay
            // empty and nothing is drawn.
            foreach((int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>) tuple in classStats)
            {
                if(tuple.Item1.ToString() == activityListUserId)
                {
                    statsList = tuple.Item2;
                    lessonStates = tuple.Item3;
                    break;
                }
            }

            // hasTab: some task of the lesson in that language was changed by the student after the
            // teacher last viewed it. A lesson or language with no state gives all three false.
            (bool, bool, bool) GetLessonStateWithLocale(Lesson l, string lc)
            {
                if(!lessonStates.ContainsKey(l.number) || !lessonStates[l.number].ContainsKey(lc)) return (false, false, false);
                User.LessonState st = lessonStates[l.number][lc];
                bool hasTab = st.taskStates != null && st.taskStates.Values.Any(t => t.studentUpdated > t.teacherViewed);
                return (hasTab, st.isSubmitted, st.isVerified);
            }

            if(activityListPanel != null && statsList.Length > 0)
            {
                // Any earlier list is destroyed first, so toggling modes does not stack two lists
                // in the panel.
                if(activityList != null)
                {
                    TaskUtils.DestroyTrf(activityList);
                    activityList = null;
                }
                activityList = new GameObject("Activity List").transform;
                activityList.SetParent(activityListPanel.transform);
                activityList.localPosition = Vector3.zero;

                // height is the running distance below the list origin that is already used. Every
                // row, tile and header advances it, and its final value sizes the panel.
                float height = 0.1f * CyvibexController.padding;
                Vector2 iconSize = new Vector2(40.0f, 40.0f);
                // The text column is the panel width less two icon widths and 2.5 paddings; the
                // text is placed to the right of the 40-wide icon column.
                float descrWidth = activityListPanel.Size.x - 2.0f * iconSize.x - 2.5f * CyvibexController.padding;

                string curUserID = activityListUserId;
                byte curUpdateId = updateId;

                // In flat mode, id counts lesson changes to alternate row colours, and lnumPrev
                // holds the lesson number of the last lesson row.
                int id = 0, lnumPrev = 0;

                // A full-width course header button at the running height, with the language's flag
                // at its right end when it is not the current one; height moves below it.
                ButtonS_UI AddCourseBc(string courseInfo, string lc)
                {
                    Vector2 bcSize = new Vector2(activityListPanel.Size.x - 2.0f * CyvibexController.padding, 45.0f);
                    ButtonS_UI bc = ButtonS_UI.CreateButtonS(activityList, new Vector3(0.0f, -height - CyvibexController.padding - bcSize.y / 2.0f, -0.2f), CyvibexController.ButtonTypes.NoIcon, bcSize, CyvibexController.ButtonColors.Blue, courseInfo);
                    if(lc != DBUtils.CurrentLocale)
                    {
                        SunSprite flag = CreateFlag(bc.transform, lc, 18.0f);
                        flag.transform.localPosition = new Vector3(bcSize.x / 2.0f - CyvibexController.padding - flag.Size.x / 2.0f, 0.0f, -0.5f);
                    }
                    height += bcSize.y + 1.5f * CyvibexController.padding;
                    return bc;
                }
                // Grouped mode works in two passes. First, each course's lessons are filtered by
                // the student's level tags and split per language found in the student's progress.
                // Then tiles are laid out two per row, with a header button added each time the
                // course text changes.
                if(groupMode)
                {
                    string prevLocale = String.Empty;
                    int prevOffset = 0;
                    ButtonS_UI lastActivityCourseBtn = null;
                    List<int> visibleLessonsNum = new List<int>();
                    Dictionary<string/*course name*/, List<(string/*locale*/, List<int>)>> courseLessonGroups = new Dictionary<string, List<(string, List<int>)>>();

                    // Lessons come from User.btCoursesForCurUser, keyed by course name. For each
                    // course, outList holds one (language, lesson numbers) pair per language found
                    // in the student's log progress.
                    foreach(KeyValuePair<string, List<int>> kvp in User.btCoursesForCurUser)
                    {
                        List<(string/*locale*/, List<int>)> outList = new List<(string, List<int>)>();

                        List<string> courseLocales = new List<string>();
                        foreach(int lessonNum in kvp.Value) 
                        {
                            // A lesson whose data cannot be found skips the level check and still
                            // counts. A known lesson counts only if its levelTags contain
                            // "level-N" for some level N of the student. Example: levels [2, 3]
                            // pass tags containing "level-3", while levels [1] do not.
                            Lesson lesson = Lesson.GetLessonByNumber(lessonNum);
                            if(lesson != null)
                            {
                                bool hasVisibleTag = false;
                                foreach(int level in selStudentLevels)
                                {
                                    if(lesson.levelTags.Contains("level-" + level))
                                    {
                                        hasVisibleTag = true;
                                        break;
                                    }
                                }

                                if(!hasVisibleTag) continue;
                            }

                            // Languages are gathered in first-seen order from the progress keys of
                            // every log item for a counted lesson. A course with no such log ends
                            // with no languages, so it gets neither a header nor tiles.
                            foreach(User.LogItem logItem in statsList)
                            {
                                if(logItem.lessonNum == lessonNum && logItem.progress != null)
                                {
                                    foreach(string statLoc in logItem.progress.Keys.ToList())
                                    {
                                        if(!courseLocales.Contains(statLoc))
                                        {
                                            courseLocales.Add(statLoc);
                                        }
                                    }
                                }
                            }
                        }

                        foreach(string courseLoc in courseLocales)
                        {
                            // The same level rule filters the lesson list for every language. Each
                            // language of a course therefore gets the same lesson numbers,
                            // including lessons the student never worked on in that language.
                            List<int> filteredLessonNumbers = new List<int>();
                            foreach(int lessonNum in kvp.Value)
                            {
                                Lesson lesson = Lesson.GetLessonByNumber(lessonNum);
                                if(lesson != null)
                                {
                                    bool hasVisibleTag = false;
                                    foreach(int level in selStudentLevels)
                                    {
                                        if(lesson.levelTags.Contains("level-" + level))
                                        {
                                            hasVisibleTag = true;
                                            break;
                                        }
                                    }

                                    if(!hasVisibleTag) continue;
                                }

                                filteredLessonNumbers.Add(lessonNum);
                            }

                            outList.Add((courseLoc, filteredLessonNumbers));
                        }
                        courseLessonGroups.Add(kvp.Key, outList);
                    }

                    // Tiles are 150 square; the lesson icon is requested at 100 square and tiled
                    // onto the tile.
                    Vector2 groupButtonSize = new Vector2(100.0f, 100.0f);
                    Vector2 fullButtonSize = groupButtonSize + new Vector2(50.0f, 50.0f);
                    string locale = DBUtils.CurrentLocale;
                    foreach(KeyValuePair<string, List<(string, List<int>)>> kvp in courseLessonGroups)
                    {
                        foreach((string, List<int>) itemTuple in kvp.Value)
                        {
                            // groupItemCounter picks the column. It continues from prevOffset, so
                            // a new language group under the same header keeps filling the current
                            // row, and it is reset to 0 when a new header starts.
                            int groupItemCounter = prevOffset;
                            // locale is the language of the current group; the tile's progress,
                            // state and click handler all use it.
                            locale = itemTuple.Item1;

                            foreach(int lessonNum in itemTuple.Item2)
                            {
                                Lesson lesson = Lesson.GetLessonByNumber(lessonNum);
                                if(lesson != null)
                                {
                                    // The tile is created before a header may be added but
                                    // positioned afterwards, so when a header is inserted the tile
                                    // lands below it.
                                    SunSprite lessonPanel = SunSprite.CreateSpriteFromAtlas("Lesson " + lessonNum + " Panel", activityList, fullButtonSize, "ButtonIconsAtlas", "circleR40", true, false, 0.5f, 0.3f, TaskUtils.Anchor.MiddleCenter, false);

                                    bool hasLog = false;
                                    // Every log item for this lesson draws onto the same tile.
                                    // hasLog marks the lesson as active so it is added to the
                                    // header's click list.
                                    foreach(User.LogItem logItem in statsList)
                                    {
                                        if(logItem.lessonNum == lessonNum)
                                        {
                                            hasLog = true;

                                            (bool hasTab, bool submitted, bool verified) = GetLessonStateWithLocale(lesson, locale);
                                            if(hasTab)
                                            {

                                                Vector2 lnSize = Vector2.one * 1.8f * CyvibexController.padding;
                                                // The dot goes in the tile's top-right corner.
                                                AddNewMessageMark(lessonPanel.transform, lnSize, new Vector3((lessonPanel.Size.x - lnSize.x) / 2.0f, (lessonPanel.Size.y - lnSize.y) / 2.0f, -0.5f));
                                            }

                                            ISunText progrTxt = UTextCreate.CreateUiTextGO(lessonPanel.gameObject, "Progress");
                                            progrTxt.TextContainerSize = new Vector2(lessonPanel.Size.x - CyvibexController.padding, 30.0f);
                                            progrTxt.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                                            progrTxt.alignment = TextAnchor.MiddleCenter;
                                            progrTxt.SetFont(CyvibexController.systemFontName);
                                            progrTxt.fontStyle = FontStyle.Normal;
                                            progrTxt.FontSize(18.0f);
                                            progrTxt.text = GetPercentStrForLogItem(logItem, locale);
                                            // The progress text sits at the bottom of the tile,
                                            // half a padding above the edge.
                                            progrTxt.transf.localPosition = new Vector3(0.0f, -lessonPanel.Size.y / 2.0f + progrTxt.TextContainerSize.y / 2.0f + CyvibexController.padding / 2.0f, -0.1f);


                                            // A tile with a log is tinted blue at 35% alpha and
                                            // becomes clickable; a tile without one keeps its
                                            // default colour and gets no click handler.
                                            lessonPanel.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Blue] * new Vector4(1.0f, 1.0f, 1.0f, 0.35f);
                                            SetLessonBtnCallback(logItem.lessonNum, locale, lessonPanel.gameObject);
                                            // The status goes on a second line. Verified takes
                                            // precedence over Submitted, so a verified lesson
                                            // shows only Verified.
                                            if(submitted || verified)
                                            {
                                                progrTxt.text += "\n";
                                            }

                                            if(submitted && !verified)
                                            {
                                                progrTxt.text += " <color=" + _red + "><b>" + Localization.Translate("Submitted") + "</b></color>";
                                            }

                                            if(verified)
                                            {
                                                progrTxt.text += " <color=" + _green + "><b>" + Localization.Translate("Verified") + "</b></color>";
                                            }
                                        }
                                    }

                                    // GetCourseBTInfoString is compared with prevLocale, which
                                    // holds the last header text rather than a language. A
                                    // different text, including the one for the first tile, closes
                                    // the previous header and opens a new one.
                                    string courseBtInfo = GetCourseBTInfoString(lesson);
                                    if(!courseBtInfo.Equals(prevLocale))
                                    {
                                        prevLocale = courseBtInfo;

                                        // prevOffset counts tiles since the last header. An odd
                                        // count means the last row held only a left tile, so
                                        // height has not yet been advanced past it.
                                        if(prevOffset % 2 == 1)
                                        {
                                            height += lessonPanel.Size.y + CyvibexController.padding;
                                        }
                                        // The divider is drawn just above the new header, half a
                                        // padding below the current height.
                                        SunSprite divLine = SunSprite.CreateSpriteFromAtlas("Line", activityList.transform, new Vector2(activityListPanel.Size.x - 2.0f * CyvibexController.padding, 1.0f), "ButtonIconsAtlas", "square16x16");
                                        divLine.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
                                        divLine.transform.localPosition = new Vector3(0.0f, -height - CyvibexController.padding / 2.0f, -0.1f);

                                        // The previous header's click is bound only now, when its
                                        // lesson list is complete. The list is copied to an array
                                        // and then cleared, so the next header starts empty.
                                        if(lastActivityCourseBtn != null)
                                        {
                                            int[] lessonNumbers = visibleLessonsNum.ToArray();
                                            visibleLessonsNum.Clear();

                                            lastActivityCourseBtn.SubscribeOnButtonClick((int n) =>
                                            {
                                                // With no logged lessons a warning is shown;
                                                // EnableButtonUI is also called with false in that
                                                // case.
                                                if(lessonNumbers.Length == 0) 
                                                {
                                                    ProperPlaneHelper.ShowWarningMsg(Localization.Translate("NoActiveLessons"));
                                                    return;
                                                }

                                                // A single logged lesson opens directly.
                                                if(lessonNumbers.Length == 1)
                                                {
                                                    LessonController.OpenLessonByNumber(lessonNumbers[0]);
                                                    return;
                                                }

                                                // With two or more lessons, a selection dialog opens
                                                // on the popup canvas; it is shifted right on
                                                // devices ranked above iPad9 in the device enum.
                                                SunSprite confPlane = SunSprite.CreateSpriteFromAtlas("Confirm plane", FindObjectOfType<PopupCanvasScript>().transform, new Vector2(320, 1000), "ButtonIconsAtlas", "panelCircle");
                                                CoverOverlay overlay = CoverOverlay.CreateOverlay(confPlane.transform.parent, confPlane.transform.localPosition.z + 2.0f, true, false);
                                                confPlane.transform.localPosition = new Vector3((CyvibexController.device > CyvibexController.Device.iPad9) ? CyvibexController.halfOfDesignedScreenWidthDependsOnWidth : 0.0f, 0.0f, -3.0f);

                                                ISunText descr = UTextCreate.CreateUiTextGO(confPlane.gameObject, "Description");
                                                descr.alignment = TextAnchor.MiddleCenter;
                                                descr.fontStyle = FontStyle.Bold;
                                                descr.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                                                descr.TextContainerSize = new Vector2(confPlane.Size.x - CyvibexController.padding * 2.0f, confPlane.Size.y - CyvibexController.padding);
                                                descr.transf.localPosition = new Vector3(0.0f, 0.0f, -0.1f);
                                                descr.text = Localization.Translate("SelectLessonDialog");

                                                GameObject usersScene = transform.gameObject;

                                                string[] btNames = new string[2] { CyvibexController.ButtonSymbols.Window, CyvibexController.ButtonSymbols.Window };
                                                CyvibexController.ButtonColors[] btColors = new CyvibexController.ButtonColors[2] { CyvibexController.ButtonColors.Blue, CyvibexController.ButtonColors.Pink };
                                                System.Action<int>[] listeners = new Action<int>[2];
                                                // The dialog has exactly two buttons, so only the
                                                // first two logged lessons under the header are
                                                // offered; a third or later lesson cannot be opened
                                                // from here.
                                                for(int i = 0; i < listeners.Length; i++)
                                                {
                                                    // The lesson number is copied on each iteration so
                                                    // that each listener opens its own lesson rather
                                                    // than the loop's final value.
                                                    int lessonNum = lessonNumbers[i];
                                                    listeners[i] = (int btNum) =>
                                                    {
                                                        // The whole users scene object is destroyed before
                                                        // the lesson opens.
                                                        Destroy(usersScene);
                                                        LessonController.OpenLessonByNumber(lessonNum);
                                                    };
                                                }

                                                // Each button row is 13% of the dialog height and
                                                // spans the dialog width less two paddings.
                                                Vector2 bgSize = new Vector2(confPlane.Size.x - 2 * CyvibexController.padding, 0.13f * confPlane.Size.y);

                                                ButtonsScript.CreateTwoButtonPlaneNoRTCamera(confPlane.gameObject, 
                                                                                             btNames, 
                                                                                             new int[2] { CyvibexController.buttonHor, CyvibexController.buttonHor },
                                                                                             bgSize, 45.0f,
                                                                                             ButtonsScript.ButtonsPlacementMode.OneColumn2Rows,
                                                                                             btColors,
                                                                                             HandHelper.size,
                                                                                             new Vector3(0.0f, -descr.TextContainerSize.y / 2.0f - bgSize.y, -2), 
                                                                                             new Vector2(confPlane.Size.x, confPlane.Size.y - 3 * bgSize.y),
                                                                                             new Vector2(0, CyvibexController.padding),
                                                                                             -3.0f,
                                                                                             listeners,
                                                                                             null,
                                                                                             null,
                                                                                             false);
                                            });
                                            // The header is enabled only when at least one lesson
                                            // under it has a log.
                                            lastActivityCourseBtn.EnableButtonUI(lessonNumbers.Length != 0, null);
                                        }
                                        // The new header takes this group's language for its flag
                                        // and advances height, so the tile positioned below goes
                                        // under it.
                                        lastActivityCourseBtn = AddCourseBc(courseBtInfo, locale);

                                        // Both counters restart, so the first tile under the
                                        // header goes in the left column.
                                        prevOffset = 0;
                                        groupItemCounter = 0;
                                    }

                                    if(hasLog)
                                    {
                                         visibleLessonsNum.Add(lesson.number);
                                    }

                                    // An even counter places the tile on the left and an odd one
                                    // on the right, each half a tile plus half a padding off
                                    // centre. Example with 150-high tiles: counters 0 and 1 share
                                    // a row at y = -height - 75 - padding/4. Height then grows by
                                    // 150 + padding, and counter 2 starts the next row on the
                                    // left.
                                    Vector3 localPos = new Vector3((groupItemCounter % 2 == 0 ? -1 : 1) * (lessonPanel.Size.x / 2.0f + CyvibexController.padding / 2.0f), 
                                                                    -height - lessonPanel.Size.y / 2.0f - CyvibexController.padding / 4.0f, 
                                                                    -0.1f);

                                    lessonPanel.transform.localPosition = localPos;

                                    if(groupItemCounter % 2 != 0)
                                    {
                                        height += lessonPanel.Size.y + CyvibexController.padding;
                                    }
                                    prevOffset++;
                                    groupItemCounter++;

                                    // Icons are applied to the tile whenever the texture is ready;
                                    // the layout does not wait for them.
                                    GetLessonIconTexture(lesson, new Vector2Int((int) groupButtonSize.x, (int) groupButtonSize.y), (Texture2D texture) =>
                                    {
                                        lessonPanel.Texture = texture;
                                        lessonPanel.UvType = CyvibexController.UV_Mapping.Tile;
                                    });
                                }
                            }
                        }
                    }

                    // After the loops, the last header is still unbound; it gets the same click
                    // logic with the lessons collected since it was created.
                    if(lastActivityCourseBtn != null)
                    {
                        int[] lessonNumbers = visibleLessonsNum.ToArray();
                        visibleLessonsNum.Clear();
                        lastActivityCourseBtn.SubscribeOnButtonClick((int n) =>
                        {
                            if(lessonNumbers.Length == 0) 
                            {
                                ProperPlaneHelper.ShowWarningMsg(Localization.Translate("NoActiveLessons"));
                                return;
                            }

                            if(lessonNumbers.Length == 1)
                            {
                                LessonController.OpenLessonByNumber(lessonNumbers[0]);
                                return;
                            }

                            SunSprite confPlane = SunSprite.CreateSpriteFromAtlas("Confirm plane", FindObjectOfType<PopupCanvasScript>().transform, new Vector2(320, 1000), "ButtonIconsAtlas", "panelCircle");
                            CoverOverlay overlay = CoverOverlay.CreateOverlay(confPlane.transform.parent, confPlane.transform.localPosition.z + 2.0f, true, false);
                            confPlane.transform.localPosition = new Vector3((CyvibexController.device > CyvibexController.Device.iPad9) ? CyvibexController.halfOfDesignedScreenWidthDependsOnWidth : 0.0f, 0.0f, -3.0f);

                            ISunText descr = UTextCreate.CreateUiTextGO(confPlane.gameObject, "Description");
                            descr.alignment = TextAnchor.MiddleCenter;
                            descr.fontStyle = FontStyle.Bold;
                            descr.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                            descr.TextContainerSize = new Vector2(confPlane.Size.x - CyvibexController.padding * 2.0f, confPlane.Size.y - CyvibexController.padding);
                            descr.transf.localPosition = new Vector3(0.0f, 0.0f, -0.1f);
                            descr.text = Localization.Translate("SelectLessonDialog");

                            GameObject usersScene = transform.gameObject;

                            string[] btNames = new string[2] { CyvibexController.ButtonSymbols.Window, CyvibexController.ButtonSymbols.Window };
                            CyvibexController.ButtonColors[] btColors = new CyvibexController.ButtonColors[2] { CyvibexController.ButtonColors.Blue, CyvibexController.ButtonColors.Pink };
                            System.Action<int>[] listeners = new Action<int>[2];
                            // The same two-button limit applies here: only the first two logged
                            // lessons get a button.
                            for(int i = 0; i < listeners.Length; i++)
                            {
                                int lessonNum = lessonNumbers[i];
                                listeners[i] = (int btNum) =>
                                {
                                    Destroy(usersScene);
                                    LessonController.OpenLessonByNumber(lessonNum);
                                };
                            }

                            Vector2 bgSize = new Vector2(confPlane.Size.x - 2 * CyvibexController.padding, 0.13f * confPlane.Size.y);

                            ButtonsScript.CreateTwoButtonPlaneNoRTCamera(confPlane.gameObject, 
                                                                            btNames, 
                                                                            new int[2] { CyvibexController.buttonHor, CyvibexController.buttonHor },
                                                                            bgSize, 45.0f,
                                                                            ButtonsScript.ButtonsPlacementMode.OneColumn2Rows,
                                                                            btColors,
                                                                            HandHelper.size,
                                                                            new Vector3(0.0f, -descr.TextContainerSize.y / 2.0f - bgSize.y, -2), 
                                                                            new Vector2(confPlane.Size.x, confPlane.Size.y - 3 * bgSize.y),
                                                                            new Vector2(0, CyvibexController.padding),
                                                                            -3.0f,
                                                                            listeners,
                                                                            null,
                                                                            null,
                                                                            false);
                        });
                        lastActivityCourseBtn.EnableButtonUI(lessonNumbers.Length != 0, null);
                    }
                }
                else
                {
                    // In flat mode there is one row per log item and language, in statsList order.
                    foreach(User.LogItem logItem in statsList)
                    {
                        User.LogItem item = logItem;
                        List<string> lLangs = new List<string>();

                        // Languages are ordered most recent first by updatedAt. Without
                        // timestamps, the first progress key is used. Any progress languages not
                        // yet listed are then appended. Example: updatedAt {en: 200, de: 100} and
                        // progress {de, fr} give en, de, fr.
                        if(item.updatedAt != null && item.updatedAt.Count > 0)
                        {
                            foreach(KeyValuePair<string, long> kvp in item.updatedAt.OrderByDescending(i => i.Value))
                            {
                                lLangs.Add(kvp.Key);
                            }
                        }
                        else if(item.progress != null && item.progress.Count > 0)
                        {
                            lLangs.Add(item.progress.Keys.First<string>());
                        }

                        if(item.progress != null && item.progress.Count > 0)
                        {
                            foreach(string langPr in item.progress.Keys)
                            {
                                if(!lLangs.Contains(langPr))
                                {
                                    lLangs.Add(langPr);
                                }
                            }
                        }

                        foreach(string lc in lLangs)
                        {
                            ISunText lessonDescr = UTextCreate.CreateUiTextGO(activityList.gameObject, "Description");
                            float txW = descrWidth;
                            // The text box starts one icon tall plus a quarter padding and may
                            // grow below to the text's preferred height.
                            float txH = iconSize.y + CyvibexController.padding / 4.0f;
                            lessonDescr.TextContainerSize = new Vector2(txW, txH);
                            lessonDescr.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                            lessonDescr.alignment = TextAnchor.UpperLeft;
                            lessonDescr.SetFont(CyvibexController.systemFontName);
                            lessonDescr.fontStyle = FontStyle.Normal;
                            lessonDescr.FontSize(18.0f);

                            bool hasMsgMark = false;
                            SunSprite flagSpr = null;
                            int charNumForFlag = 0;

                            // Lesson rows are those of type Lesson or those with a positive lesson
                            // number. Other rows show only the translated activity label. A lesson
                            // row whose lesson cannot be found gets no text assigned here.
                            if(item.activityType == User.ActivityType.Lesson || item.lessonNum > 0)
                            {
                                Lesson lesson = Lesson.GetLessonByNumber(item.lessonNum);
                                if(lesson != null)
                                {
                                    string lessonBtInfo = GetLessonBTInfoString(lesson);
                                    lessonDescr.text = string.Empty;
                                    // Non-lesson activity types that are tied to a lesson put
                                    // their translated label on the first line.
                                    if(item.activityType != User.ActivityType.Lesson)
                                    {
                                        lessonDescr.text += Localization.Translate(item.activityType.ToString() + "LogKey") + "\n";
                                    }
                                    lessonDescr.text += lessonBtInfo;

                                    // Without course info, the lesson title is shown instead, in
                                    // the locale's quotation marks.
                                    if(string.IsNullOrEmpty(lessonBtInfo))
                                    {
                                        lessonDescr.text += TextUtils.quatationDefaultForLocaleLeft + lesson.title + TextUtils.quatationDefaultForLocaleRight;
                                    }

                                    // The flag's character index is taken before the progress line
                                    // is added, so the flag sits right after the lesson text on
                                    // the first part of the row.
                                    if(lc != DBUtils.CurrentLocale)
                                    {
                                        flagSpr = CreateFlag(activityList.transform, lc, 18.0f);
                                        charNumForFlag = lessonDescr.text.Length;
                                    }

                                    lessonDescr.text += "\n" + GetPercentStrForLogItem(item, lc);
                                    (bool hasLsTab, bool tbSubmitted, bool tbVerified) = GetLessonStateWithLocale(lesson, lc);
                                    // hasMsgMark later decides whether the row's background gets a
                                    // red dot.
                                    hasMsgMark = hasLsTab;
                                    if(tbSubmitted && !tbVerified)
                                    {
                                        lessonDescr.text += " <color=" + _red + "><b>" + Localization.Translate("Submitted") + "</b></color>";
                                    }

                                    if(tbVerified)
                                    {
                                        lessonDescr.text += " <color=" + _green + "><b>" + Localization.Translate("Verified") + "</b></color>";
                                    }

                                    // The icon goes in the left column, top-aligned with the row
                                    // at the current height.
                                    Vector3 pos = new Vector3(-activityListPanel.Size.x / 2.0f + CyvibexController.padding + iconSize.x / 2.0f, 
                                                            -height - iconSize.y / 2.0f - CyvibexController.padding / 4.0f, 
                                                            -0.1f);

                                    GetLessonIconTexture(lesson, new Vector2Int((int) iconSize.x, (int) iconSize.y), (Texture2D texture) =>
                                    {
                                        // The icon sprite is created only once the texture
                                        // arrives. Each row creates its own, so a lesson listed in
                                        // several languages shows one icon per row.
                                        if(texture != null) 
                                        {
                                            Sprite spr = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), 0.5f * Vector2.one, texture.width);
                                            SunSprite lIcon = CreateSprite(lesson.number + "_icon",
                                                                            activityList,
                                                                            iconSize,
                                                                            spr);
                                            lIcon.transform.localPosition = pos;
                                        }
                                    });
                                }
                            }
                            else
                            {
                                lessonDescr.text = Localization.Translate(item.activityType.ToString() + "LogKey");
                            }
                            // The row height is the larger of the text's preferred height and the
                            // starting box height, so long text makes a taller row.
                            float tH = lessonDescr.preferredHeight > lessonDescr.TextContainerSize.y ? lessonDescr.preferredHeight : lessonDescr.TextContainerSize.y;
                            lessonDescr.TextContainerSize = new Vector2(descrWidth, tH);
                            // The text column starts right of the icon column plus a half-padding
                            // gap, and its y puts the top of the box at the current height.
                            lessonDescr.transf.localPosition = new Vector3(-activityListPanel.Size.x / 2.0f + CyvibexController.padding + iconSize.x + CyvibexController.padding / 2.0f + descrWidth / 2.0f, 
                                                                            -height - tH / 2.0f,
                                                                            -0.1f);
                            if(flagSpr != null)
                            {
                                // The flag is placed just to the right of the remembered character
                                // and raised by half its height.
                                flagSpr.transform.localPosition = lessonDescr.GetCharPosition(charNumForFlag) + new Vector3(flagSpr.Size.x / 2.0f + CyvibexController.padding / 2.0f, 0.5f * flagSpr.Size.y, -0.5f);
                            }
                            
                            SunSprite bgBtn = null;
                            if(item.activityType == User.ActivityType.Lesson || item.lessonNum > 0)
                            {
                                // id changes only when the lesson number differs from the previous
                                // lesson row, so consecutive rows of one lesson share a colour.
                                // Example: lesson numbers 5, 5, 7 give id 1, 1, 2, coloured PinkL,
                                // PinkL, BlueLight.
                                if(lnumPrev != item.lessonNum)
                                {
                                    lnumPrev = item.lessonNum;
                                    id++;
                                }

                                // The background spans the panel width less one padding and the
                                // row height plus half a padding; it is the row's click target.
                                bgBtn = SunSprite.CreateSpriteFromAtlas("Btn", activityList.transform, new Vector3(activityListPanel.Size.x - CyvibexController.padding, tH + CyvibexController.padding / 2.0f, 1.0f), "ButtonIconsAtlas", "circleR40", true, false, 0.5f, 0.2f, TaskUtils.Anchor.MiddleCenter, false);
                                bgBtn.Color = ColorUtils.buttonColors[(id % 2 == 0 ? CyvibexController.ButtonColors.BlueLight : CyvibexController.ButtonColors.PinkL)] * new Vector4(1.0f, 1.0f, 1.0f, 0.35f);
                                bgBtn.transform.localPosition = new Vector3(0.0f, lessonDescr.transf.localPosition.y - CyvibexController.padding / 4.0f, -0.01f);
                                SetLessonBtnCallback(item.lessonNum, lc, bgBtn.gameObject);
                                
                                if(hasMsgMark)
                                {
                                    Vector3 lnSize = new Vector3(CyvibexController.padding, CyvibexController.padding) * 1.2f;
                                    // The dot sits in the background's top-right corner, inset by
                                    // 0.85 padding on each axis.
                                    AddNewMessageMark(bgBtn.transform, lnSize, new Vector3(0.5f * (bgBtn.Size.x - CyvibexController.padding * 1.7f), 0.5f * (bgBtn.Size.y - CyvibexController.padding * 1.7f), -0.1f));
                                }
                            }

                            SunSprite divLine = SunSprite.CreateSpriteFromAtlas("Line", activityList.transform, new Vector2(activityListPanel.Size.x - 2.0f * CyvibexController.padding, 1.0f), "ButtonIconsAtlas", "square16x16");
                            divLine.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
                            // The divider runs along the top edge of the row.
                            divLine.transform.localPosition = new Vector3(0.0f, lessonDescr.transf.localPosition.y + tH / 2.0f, -0.1f);

                            ISunText dateText = UTextCreate.CreateUiTextGO(activityList.gameObject, "Date");
                            dateText.TextContainerSize = new Vector2(activityListPanel.Size.x - 2.0f * CyvibexController.padding, 30.0f);
                            dateText.alignment = TextAnchor.LowerRight;
                            dateText.FontSize(14.0f);
                            dateText.SetFont(CyvibexController.systemFontName);
                            dateText.fontStyle = FontStyle.Normal;
                            dateText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDisabled];
                            if(item.updatedAt != null && item.updatedAt.Count > 0)
                            {
                                // The row uses the time for its own language, or the earliest
                                // stored time if that language has none. The value goes to the
                                // DateTime constructor, which reads it as a tick count, and is
                                // then converted to local time.
                                long lastSaveUnixTime = item.updatedAt.ContainsKey(lc) ? item.updatedAt[lc] : item.updatedAt.Values.Min();
                                DateTime dateTime = new DateTime(lastSaveUnixTime).ToLocalTime();
                                dateText.text = TextUtils.GetPrettyDate(dateTime);
                            }
                            else
                            {
                                dateText.text = "N/A ";
                            }
                            
                             // The date is aligned lower right at the bottom of the text box.
                             dateText.transf.localPosition = new Vector3(0.0f, lessonDescr.transf.localPosition.y - tH / 2.0f + dateText.TextContainerSize.y / 2.0f, -0.1f);

                            // If the text's last character comes within half a padding of the
                            // date's first character horizontally and within a third of a padding
                            // vertically, the date moves down to clear it. The background grows by
                            // the same amount, with its centre moved half as far so its top stays
                            // in place, and height grows too.
                            if(!string.IsNullOrEmpty(lessonDescr.text) && !string.IsNullOrEmpty(dateText.text))
                            {
                                Bounds descrLastCharBounds = lessonDescr.GetPhraseBounds(lessonDescr.text.Length - 1, lessonDescr.text.Length - 1);
                                Bounds dateLineBounds = dateText.GetPhraseBounds(0, 0);
                                if((descrLastCharBounds.max.x + CyvibexController.padding / 2.0f >= dateLineBounds.min.x) && (descrLastCharBounds.min.y - CyvibexController.padding / 3.0f <= dateLineBounds.max.y))
                                {
                                    Vector2 shift = new Vector2(0.0f, dateLineBounds.max.y - descrLastCharBounds.min.y + CyvibexController.padding / 3.0f);
                                    dateText.transf.localPosition -= (Vector3) shift;
                                    if(bgBtn != null)
                                    {
                                        bgBtn.Size += shift;
                                        bgBtn.transform.localPosition -= (Vector3) shift / 2.0f;
                                    }
                                    height += shift.y;
                                }
                            }
                            // Moves height past this row plus half a padding for the next one.
                            height += tH + CyvibexController.padding / 2.0f;
                        }
                    }
                }

                // The panel height is the content plus the title band and one padding, capped at
                // 70% of the screen height; the scroller handles whatever does not fit.
                float maxHeight = CyvibexController.ScreenHeight * 0.7f;
                height += ActivityListPanelTitleHeight + CyvibexController.padding;
                activityListPanel.Size = new Vector2(activityListPanel.Size.x, Mathf.Min(height, maxHeight));
                // The list starts below the title band.
                activityList.localPosition = new Vector3(0.0f, -ActivityListPanelTitleHeight, -0.1f);
                activityListPanel.transform.localPosition = new Vector3(0.0f, activityListPanel.Size.y / 2.0f, -60.0f);

                activityListScroller = activityList.gameObject.AddComponent<ScrollingHelper>();
                // The scroll viewport is the panel height less the title band and one padding.
                activityListScroller.SetScrollController(CyvibexController.DirectionMode.Vertical, new Vector2(activityListPanel.Size.x, activityListPanel.Size.y - (ActivityListPanelTitleHeight + CyvibexController.padding)), true);
                activityListScroller.BottomMask.depth = 1.0f;
                activityListScroller.TopMask.depth = 1.0f;
                activityListScroller.ShowSlider = true;
                activityListScroller.SliderBtnZPos = -10.0f;
                // A stored scroll offset is restored only when it is positive.
                if(activityListScrollPos > 0.0f)
                {
                    activityListScroller.Position = new Vector2(0.0f, activityListScrollPos);
                }
            }
        }

        /// <summary>
        /// A click on a lesson row or tile opens the selected student's short map of that lesson in
        /// that language; its buttons are answered by OnShortLessonMapResult.
        /// </summary>
        private void SetLessonBtnCallback(int lessonNum, string locale, GameObject btnObj)
        {
            ButtonS btn = btnObj.AddComponent<ButtonS>();
            btn.SetNotScaleOnClick = true;
            // selectedStudentId is read when the button is clicked, not when the handler is bound.
            // Of the map's result, only res and taskId are passed on; the submitted and verified
            // flags are dropped.
            btn.SubscribeOnButtonClick((int n) => ShowShortLessonMap(selectedStudentId, lessonNum, locale,
                (int res, int taskId, bool submitted, bool verified) => OnShortLessonMapResult(lessonNum, locale, res, taskId)));
        }

        /// <summary>A sprite of the given size showing the picture of spr.</summary>
        private static SunSprite CreateSprite(string name, Transform parentTrf, Vector2 size, Sprite spr)
        {
            // Only spr.texture is passed on, so the rect and pivot given to Sprite.Create do not
            // reach the new sprite.
            return SunSprite.CreateSpriteFromTexture(name, parentTrf, size, spr.texture);
        }

		/// <summary>
		/// Delivers a lesson icon through callback, possibly later. It uses the lesson's icon path
		/// if that file exists in Storage, otherwise the path GetIconPathForLesson returns for 64.
		/// If Storage cannot load a texture, it downloads from the first path using the lesson's
		/// remote icon version. Every failure, including having no path at all, ends in a blank
		/// texture of defSize, so every path shown hands the callback a non-null texture.
		/// </summary>
		private static void GetLessonIconTexture(Lesson l, Vector2Int defSize, System.Action<Texture2D> callback)
        {
            string optIconPath = LessonIconController.GetIconPathForLesson(l);
            if(!string.IsNullOrEmpty(optIconPath)) 
            {
                // The fallback path is used only for the Storage load; the download below still
                // targets optIconPath.
                string lessonIconPath = Storage.FileExists(optIconPath) ? optIconPath : LessonIconController.GetIconPathForLesson(l, 64);
                if(!string.IsNullOrEmpty(lessonIconPath)) 
                {
                    Storage.GetTexture(lessonIconPath, (Texture2D texture) =>
                    {
                        if(texture != null)
                        {
                            callback?.Invoke(texture);
                        }
                        else
                        {
                            int id = -1;
                            DownloadScript downScr = DownloadScript.InstantiateDownload(id);
                            downScr.lessonNum = l.number;
                            downScr.isLessonIcon = true;
                            downScr.StartDownloadTextureDeduped(optIconPath, l.RemoteIconVersion, (Texture2D texture2) =>
                            {
                                if(texture2 != null)
                                {
                                    // A successful download clears the lesson's NeedIconUpdate
                                    // flag before the texture is handed on.
                                    l.NeedIconUpdate = false;
                                    callback?.Invoke(texture2);
                                }
                                else
                                {
                                    callback?.Invoke(new Texture2D(defSize.x, defSize.y));
                                }
                            }, id);
                        }
                    }, false);
                } 
                else 
                {
                    callback?.Invoke(new Texture2D(defSize.x, defSize.y));
                }
            } 
            else 
            {
                callback?.Invoke(new Texture2D(defSize.x, defSize.y));
            }
        }
             
	}
}
