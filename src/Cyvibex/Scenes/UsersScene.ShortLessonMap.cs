/*
 * Builds a full-screen overlay showing one student's progress through one lesson, plus small
 * helpers for progress text, a red new-message marker and a duplicate-name check.
 * ShowShortLessonMap loads the lesson JSON, finds the student's task statuses in the static
 * classStats and the lesson's submitted/verified state in selectedStudentLessonStates. It then
 * draws a header, a scrolling list of task rows and Back/Response buttons. Every row is stored in
 * shortMapItems by task id before UpdateShortLessonMap is handed the statuses to mark the rows.
 * Closing the overlay goes through a local DestroyMapPanel that clears shortMapDesc and
 * shortLessonMapScroller, and late async callbacks check for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvibex.L10n;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Task = Cyvibex.Models.Tasks.Task;

namespace Cyvibex.Scenes
{
    public partial class UsersScene : ScrollArea
    {
        /// <summary>
        /// Holds the widgets of one task row in the short lesson map. It is a struct, so a copy
        /// read from shortMapItems must be written back after changing a field.
        /// </summary>
        private struct ShortMapItem
        {
            public SunSprite icon;
            public SunSprite taskStateMark;
            public SunSprite newMessageMark;
            public string taskTitle;
            public string taskType;
            public ISunText descGO;
            public SunSprite btnSprite;
            public ButtonS btnScript;
            public ShortMapItemType type;

            /// <summary>
            /// True for rows built from chat tasks; such rows close the map and report the task
            /// through the callback when clicked.
            /// </summary>
            public bool isChat
            {
                get
                {
                    return type == ShortMapItemType.Chat;
                }
            }

            public bool isColorize
            {
                get
                {
                    // Colorize rows download the student's coloured images when clicked instead of
                    // closing the map.
                    return type == ShortMapItemType.Colorize;
                }
            }
        }
        private string selectedItemName = string.Empty;
        private int selectedItemId = -1;
        private int prevUserId = -1;
        private Color teacherColor = ColorUtils.HexToColor("54D0FB");

        #region Teacher info

        /// <summary>
        /// Hex forms of the palette red and green, used inside rich-text color tags for the
        /// Submitted and Verified labels.
        /// </summary>
        private static string _red = ColorUtils.ColorToHex(ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red]);
        private static string _green = ColorUtils.ColorToHex(ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Green]);
        #endregion

        #region Student stats

        private bool isFirstStatsScreen = true;

        #endregion
        public static string objName = null;

        private bool dashboardShowsLastLesson = true;

        private string activityListUserId = "";

        private int selectedStudentId = -1;
        /// <summary>
        /// One entry per student: id, activity log items and lesson states keyed by lesson number
        /// then locale. ShowShortLessonMap searches it by student id for per-task statuses.
        /// </summary>
        private static (int id, User.LogItem[] items, Dictionary<int, Dictionary<string, User.LessonState>> lessonStates)[] classStats = null;
        /// <summary>
        /// Lesson states of the currently selected student, keyed by lesson number and then by
        /// locale; read for submitted/verified flags and task states.
        /// </summary>
        private Dictionary<int, Dictionary<string, User.LessonState>> selectedStudentLessonStates = new Dictionary<int, Dictionary<string, User.LessonState>>();
        private static float statsUpdateTimeout = 30;
        private string selStudentName = string.Empty;
        /// <summary>
        /// Rows of the currently shown map keyed by task id. Cleared and refilled on every build,
        /// because Dictionary.Add throws on a key left from an earlier build.
        /// </summary>
        private Dictionary<int, ShortMapItem> shortMapItems = new Dictionary<int, ShortMapItem>();

        // last loaded lesson params
        private int _shortMapLessonNum = -1;
        private string _shortMapLessonLocale = DBUtils.CurrentLocale;


        private string AddNewUserListItemId = "AddNewUser";
        private string editClickId = string.Empty;
        private string editClickIdLast = String.Empty;
        private readonly float teacherModeTimeoutVal = 15;
        private readonly float logoutTimeoutVal = 3;
        private float logoutTimeout = -1;

        /// <summary>
        /// Looks up the percentage stored for the given locale and falls back to 0 when progress is
        /// null or lacks that locale. For example, with progress {"en": 75} and locale "en" the
        /// result is the translated word "Progress" followed by " 75%".
        /// </summary>
        internal static string GetProgressText(User.LogItem logItem, string locale)
        {
            return Localization.Translate("Progress") + " " +
                   ((logItem.progress != null && logItem.progress.ContainsKey(locale) ? logItem.progress[locale] : 0) +
                    "%");
        }
        
        /// <summary>
        /// Creates a red circle sprite under pTrfm at lPos, with the same atlas sprite and colour
        /// as the per-row new-message marks in the short lesson map.
        /// </summary>
        internal static void CreateNewMessageMarker(Transform pTrfm, Vector2 size, Vector3 lPos)
        {
            SunSprite markObj = SunSprite.CreateSpriteFromAtlas("NewMessageMarker", pTrfm, size, "ButtonIconsAtlas",
                "circleR40", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            markObj.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];

            markObj.transform.localPosition = lPos;
        }
        
        /// <summary>
        /// Compares trimmed, upper-cased names against every entry in User.usersPropDict, skipping
        /// the entry whose id equals id, so a user keeping their own name is not a clash. On the
        /// first match it shows an alert and returns true; the alert's button only closes the
        /// dialog.
        /// </summary>
        internal static bool IsNameTaken(string n, int id=0)
        {
            foreach (var i in User.usersPropDict)
            {
                if (i.Value.name.Trim().ToUpper() == n.Trim().ToUpper() && i.Value.id != id)
                {
                    DialogM.Show("alert",
                        "The name '" + n + "' already exists in the class",
                        "",
                        new string[] { Localization.Translate("OK") },
                        false);
                    DialogM.SubscribeToButtonClick((b) => { DialogM.DestroyObj(); });
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The callback receives (code, taskId, submitted, verified). Back passes code 0 with task
        /// id 0, and a click on a chat row passes code 2 with that task's id. Nothing is shown when
        /// no lesson JSON exists for the number and locale.
        /// </summary>
        private void ShowShortLessonMap(int selStudentId, int lessonNum, string locale,
            Action<int, int, bool, bool> callback = null)
        {
            Lesson l = Lesson.CreateStubLesson(lessonNum, locale);
            StoriesViewer.appendPBtInfo = false;

            string lessonJson = DBUtils.GetLesson(lessonNum, locale);
            if (lessonJson == null)
                return;

            // Full task parsing fills the stub lesson with Task objects, which GetTaskByIndex
            // needs in the row loop below.
            l.UpdateFromJson(lessonJson, Lesson.TaskParsing.FullTaskParsing);
            // Stays an empty list when the student has no log item for this lesson and locale.
            List<Tuple<int, bool>> identifiedTasks = new List<Tuple<int, bool>>();
            bool isTaskStatesLocated = false;
            // Takes the first log item of the selected student that matches the lesson number and
            // has statuses for the locale; the flag lets the outer loop stop as soon as the inner
            // one finds it.
            foreach ((int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>) u in classStats)
            {
                if (u.Item1 == selStudentId)
                {
                    foreach (User.LogItem l1 in u.Item2)
                    {
                        if (l1.lessonNum == lessonNum && l1.taskStatuses != null && l1.taskStatuses.ContainsKey(locale))
                        {
                            identifiedTasks = l1.taskStatuses[locale];
                            isTaskStatesLocated = true;

                            break;
                        }
                    }
                }

                if (isTaskStatesLocated)
                {
                    break;
                }
            }
           
            shortMapItems.Clear();
            bool submitted = false;
            bool verified = false;
            // Defaults (not submitted, not verified, no task states) stay in place when there is
            // no stored state for this lesson and locale.
            Dictionary<int, User.TaskState> taskStates = new Dictionary<int, User.TaskState>();
            if (selectedStudentLessonStates.ContainsKey(lessonNum) &&
                    selectedStudentLessonStates[lessonNum].ContainsKey(locale))
            {
                User.LessonState lessonState = selectedStudentLessonStates[lessonNum][locale];
                submitted = lessonState.isSubmitted;
                verified = lessonState.isVerified;
                taskStates = lessonState.taskStates;
            }
            // Screen-sized backdrop placed at z -80 so it covers the users scene; every other
            // element of the map is parented to it.
            SunSprite panel = SunSprite.CreateSpriteFromAtlas("ShortLessonMapPanel", transform, 
                new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight), "ButtonIconsAtlas",
                "square16x16", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            panel.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
            panel.transform.localPosition = new Vector3(0, 0, -80);

            // Shared by Back, chat-row clicks and the chat-only toggle. Setting
            // shortLessonMapScroller to null is what the image-download callback checks to learn
            // that the map was closed. Failures are only logged as warnings.
            void DestroyMapPanel()
            {
                try
                {
                    if (shortMapDesc.gameObj != null)
                        Destroy(shortMapDesc.gameObj);
                    shortMapDesc = null;
                    if (panel.gameObject != null)
                        Destroy(panel.gameObject);
                    shortLessonMapScroller = null;
                }
                catch (Exception ex)
                {
                    Dbg.LogWarning("Exception on Destroy short lesson map: " + ex.Message);
                }
            }

            // yOffset accumulates the height taken by the header (title, description, gap) and
            // places both the list and its viewport; bottomOffset is the strip kept for the
            // buttons.
            float yOffset = 0f;
            int bottomOffset = 100;
            ISunText title = UTextCreate.CreateUiTextGO(panel.gameObject, "Title");
            // The text is first given a fixed width so it wraps, then resized to its
            // preferredHeight, so the container height matches the wrapped text.
            title.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding,
                100);
            title.FontSize(statsUpdateTimeoutValue);
            title.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            String lessonTypeInfo = GetLessonBTInfoString(l);
            // When the lesson is in another locale, spaces after the type info leave room on the
            // first line for the locale flag placed there below.
            title.text = lessonTypeInfo + (locale != DBUtils.CurrentLocale ? "       " : "") + "\n" +
                         TextUtils.quatationDefaultForLocaleLeft + l.title +
                         TextUtils.quatationDefaultForLocaleRight;
            title.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding,
                title.preferredHeight);
            title.transf.localPosition = new Vector3(0f, panelSize.y / 2 - title.TextContainerSize.y / 2, -0.1f);
                    
            yOffset += title.TextContainerSize.y;
            if (locale != DBUtils.CurrentLocale)
            {
                SunSprite markObj = CreateFlag(panel.transform, locale, statsUpdateTimeoutValue);

                // GetCharPosition at lessonTypeInfo.Length gives the spot right after the type
                // info, and the flag is moved right by half its width plus half a padding.
                markObj.transform.localPosition = title.GetCharPosition(lessonTypeInfo.Length) + new Vector3(markObj.Size.x / 2 + CyvibexController.padding / 2,
                                                      0.35f * markObj.Size.y, -1);
            }
            // The stored flag means "list all tasks". showStatesMarks is true when it is set or
            // the lesson has no chat. So for a chat lesson with the flag off, only chat tasks
            // become rows.
            bool showAll = Settings.HasFlag("enableShortMapAllTasks");
            bool showStatesMarks = showAll || !l.HasChat;
            // The chat-only checkbox exists only for chat lessons, and a checked box means chat
            // tasks only.
            if (l.HasChat)
            {
                Vector2 checkSize = new Vector2(40, 40);
                SunSprite checkMarkObj =
                    SunSprite.CreateSpriteFromAtlas("CheckBox Icon", panel.transform,
                        0.6f * Vector2.one * checkSize.y, "ButtonIconsAtlas", "chatIcon", false, false, 0, 1,
                        TaskUtils.Anchor.MiddleRight, true);
                checkMarkObj.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                checkMarkObj.transform.localPosition =
                    new Vector3(CyvibexController.ScreenWidth / 2 - CyvibexController.padding,
                        title.transf.localPosition.y + title.TextContainerSize.y / 2 - checkSize.y/2, -8);
                CheckBoxWithLabel scr = CheckBoxWithLabel.CreateObj("check", panel.transform, checkSize, "");
                
                // A default Color has all components zero, so the checkbox panel is fully
                // transparent.
                scr.PanelColor = new Color();
                scr.transform.localPosition = checkMarkObj.transform.localPosition +
                                              new Vector3(-checkMarkObj.Size.x - checkSize.x / 2 -
                                                          CyvibexController.padding, 0, 0);
                BoxCollider bc = scr.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    // The collider grows 40 wider and its centre moves 20 right, so the chat icon
                    // beside the box also takes the clicks.
                    Vector3 offsets = new Vector3(40, 5, statsUpdateTimeoutValue);
                    bc.size += offsets;
                    bc.center = new Vector3(offsets.x / 2, 0, 0);
                }

                if (!showAll)
                    scr.Check();
                // Stores the inverse of the check state, then tears down the panel and rebuilds it
                // with the same arguments so the row filter takes effect.
                void OnToggleHandle(bool isCheck)
                {
                    Settings.SetFlag("enableShortMapAllTasks", !isCheck);
                    DestroyMapPanel();
                    ShowShortLessonMap(selStudentId, lessonNum, locale, callback);
                }
                scr.SubscribeToToggleCheck(OnToggleHandle);
            }
            
            shortMapDesc = UTextCreate.CreateUiTextGO(panel.gameObject, "Description");
            shortMapDesc.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding,
                100);
            shortMapDesc.FontSize(18);
            shortMapDesc.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];

            // Student name followed by red Submitted and/or green Verified labels, for example
            // "Name : Submitted : Verified" when both are set.
            shortMapDesc.text =
                selStudentName +
                ((submitted) ? " : <color=" + _red + ">" + Localization.Translate("Submitted") + "</color>" : "") +
                ((verified) ? " : <color=" + _green + ">" + Localization.Translate("Verified") + "</color>" : "");
            shortMapDesc.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding,
                shortMapDesc.preferredHeight);
            // Placed directly under the title with an extra half padding gap.
            shortMapDesc.transf.localPosition = new Vector3(0, panelSize.y / 2 - yOffset - shortMapDesc.TextContainerSize.y / 2 - 0.5f * CyvibexController.padding, -0.1f);
                    
            yOffset += shortMapDesc.TextContainerSize.y;

            // With submit allowed, Response sits to the right and Back to the left, each shifted
            // by half a button plus half a padding; otherwise the offset stays 0 and Back is
            // centred.
            float responseButtonOffsetX = 0;
            if (l.AllowSubmit)
            {
                responseButtonOffsetX = buttonSize.x / 2 + CyvibexController.padding / 2;
                ButtonS_UI.CreateButtonS(panel.transform,
                    new Vector3(responseButtonOffsetX, -panel.Size.y / 2 + buttonSize.y / 2 + 2 * CyvibexController.padding, -8), 
                    CyvibexController.ButtonTypes.NoIcon,
                    buttonSize, CyvibexController.ButtonColors.Yellow, Localization.Translate("Response")).SubscribeOnButtonClick((id)=>
                {
                    // Re-reads the state at click time because it may have changed since the map
                    // was built. The captured locals are updated, so a later Back also reports the
                    // new values.
                    if (selectedStudentLessonStates.ContainsKey(lessonNum) &&
                        selectedStudentLessonStates[lessonNum].ContainsKey(locale))
                    {
                        User.LessonState lessonState = selectedStudentLessonStates[lessonNum][locale];
                        submitted = lessonState.isSubmitted;
                        verified = lessonState.isVerified;
                    }
                    ShowResponseButtons(submitted, verified, callback);
                });
            }
            ButtonS_UI.CreateButtonS(panel.transform,
                new Vector3(-responseButtonOffsetX, -panel.Size.y / 2 + buttonSize.y / 2 + 2 * CyvibexController.padding, -8), 
                CyvibexController.ButtonTypes.NoIcon,
                buttonSize, CyvibexController.ButtonColors.Blue, Localization.Translate("Back")).SubscribeOnButtonClick((id)=>
            {
                DestroyMapPanel();
                callback?.Invoke(0,0, submitted, verified);
            });

            yOffset += 1.5f * CyvibexController.padding;
            // Container for all rows, placed just under the header; rows are laid out downward
            // from it with negative y offsets.
            GameObject map = new GameObject("Lesson Map");
            map.transform.SetParent(panel.transform);         
            map.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - yOffset, -1.5f);
            float itemsOffset = 0;
            Vector2 iconSize = new Vector2(50, 50);
            // Text width leaves room for the thumbnail on the left and the state mark on the
            // right.
            float textWidth = panel.Size.x - 2 * iconSize.x - 1.5f * CyvibexController.padding;
            for (int i = 0; i < l.TaskCount; i++)
            {
                Task t = l.GetTaskByIndex(i);
                // Skips missing tasks and tasks whose version is not valid, and applies the
                // chat-only filter chosen above.
                if (t != null && t.isVersionValid && (t.isChat || showStatesMarks))
                {
                    ShortMapItem shortMapItem = new ShortMapItem();
                    // An untitled task with a non-positive id is labelled "Bible reading".
                    // Otherwise braces become parentheses and square brackets and soft hyphens are
                    // removed.
                    shortMapItem.taskTitle = (String.IsNullOrEmpty(t.title) && t.taskId <= 0)
                        ? "Bible reading"
                        : t.title.Replace("{", "(").Replace("}", ")").Replace("[", "")
                            .Replace("]", "").Replace(TextUtils.hyphenSoft.ToString(), "");
                    // Uses the thumbnail title when present, otherwise the thumbnail alias,
                    // translated in both cases.
                    shortMapItem.taskType = Localization.Translate(String.IsNullOrEmpty(t.thumbnailTitle) ? t.ThumbnailAlias : t.thumbnailTitle);
                    ISunText tgo = UTextCreate.CreateUiTextGO(map.gameObject, $"MapItem_{i}");
                    tgo.TextContainerSize = new Vector2(textWidth, iconSize.y + CyvibexController.padding / 4);
                    tgo.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                    tgo.alignment = TextAnchor.UpperLeft;
                    const float taskInfoFontSize = 18;
                    tgo.SetFont(CyvibexController.systemFontName);
                    tgo.fontStyle = FontStyle.Normal;
                    tgo.FontSize(taskInfoFontSize);
                    // For task 12 this gives "#12 <type>", then the title line when the title is
                    // non-empty, then "not opened" as the last line.
                    tgo.text = "#" + t.taskId + " " + shortMapItem.taskType +
                               "\n" + shortMapItem.taskTitle + ((!String.IsNullOrEmpty(shortMapItem.taskTitle)) ? "\n" : "") + 
                               "not opened";
                    // The row height is at least the container height (icon plus a quarter
                    // padding), so a short text never makes a row lower than its thumbnail.
                    float maxTextTitleH = tgo.preferredHeight > tgo.TextContainerSize.y ?
                                tgo.preferredHeight : tgo.TextContainerSize.y;
                    tgo.TextContainerSize = new Vector2(textWidth, maxTextTitleH);
                    // x is the left edge plus padding, icon width and half padding, plus half the
                    // text width, so the text starts just right of the thumbnail.
                    tgo.transf.localPosition = new Vector3(-panel.Size.x / 2 + CyvibexController.padding +
                                                               iconSize.x + CyvibexController.padding / 2 + textWidth / 2, -itemsOffset - maxTextTitleH / 2, -0.1f);
                    shortMapItem.descGO = tgo;
                    // The green check mark sits at the right edge level with the row text and
                    // starts inactive.
                    shortMapItem.taskStateMark = SunSprite.CreateSpriteFromAtlas("Done Mark", map.transform,
                        iconSize / 2, "ButtonIconsAtlas",
                        "checkMarkIcon", false, false, 0f, 1, TaskUtils.Anchor.MiddleCenter, true);
                    shortMapItem.taskStateMark.transform.localPosition = new Vector3(
                        panelSize.x / 2 - shortMapItem.taskStateMark.Size.x / 2 - CyvibexController.padding/2,
                        tgo.transf.localPosition.y, -0.1f);
                    shortMapItem.taskStateMark.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Green];
                    shortMapItem.taskStateMark.gameObject.SetActive(false);
                    // Only chat and colorize_image tasks get a clickable, fully transparent sprite
                    // over the row text; its ButtonS is created disabled.
                    if (t.isChat || t.type == "colorize_image")
                    {
                        shortMapItem.type = (t.isChat ? ShortMapItemType.Chat : ShortMapItemType.Colorize);
                        shortMapItem.btnSprite =
                            SunSprite.CreateSpriteFromAtlas("Btn", map.transform, new Vector2(
                                tgo.TextContainerSize.x + CyvibexController.padding / 2,
                                maxTextTitleH + CyvibexController.padding / 2),
                                "ButtonIconsAtlas", "circleR40", true, false, 0.5f, 0.2f, TaskUtils.Anchor.MiddleCenter);
                        shortMapItem.btnSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Blue];
                        shortMapItem.btnSprite.Alpha = 0;
                        shortMapItem.btnSprite.transform.localPosition =
                            new Vector3(tgo.transf.localPosition.x,
                        tgo.transf.localPosition.y - CyvibexController.padding / 4, -0.01f);
                        shortMapItem.btnScript =
                            shortMapItem.btnSprite.gameObject.AddComponent<ButtonS>();
                        shortMapItem.btnScript.SetNotScaleOnClick = true;
                        shortMapItem.btnScript.Id = t.taskId;
                        // Chat rows close the map and report code 2 with the task id. Colorize
                        // rows fetch the student record, then download "ci-<imageId>.png" for each
                        // image of the task for this lesson and locale.
                        shortMapItem.btnScript.SubscribeOnButtonClick(taskId=>
                        {
                            if (shortMapItem.isChat)
                            {
                                DestroyMapPanel();
                                callback?.Invoke(2, taskId, submitted, verified);
                            }
                            else
                            {
                                CyvibexController.ShowWaitingIndicator();
                                DBUtils.GetUserForClass(User.ClassId, selectedStudentId, userProp =>
                                {
                                    // The cast holds because a row only gets the Colorize type
                                    // when the task type is colorize_image.
                                    var colorableImages = ((TaskColorizeImage)t).images;
                                    List<string> imagePaths = new List<string>();
                                    foreach (ColorableImage image in colorableImages)
                                    {
                                        imagePaths.Add("ci-" + image.imageId + ".png");
                                    }
                                    StartCoroutine(DBUtils.DownloadImagesAsTexture(userProp.dbId, locale, l.number,
                                        imagePaths.ToArray(), images =>
                                        {
                                            CyvibexController.HideWaitingIndicator();
                                            // The download may finish after the map was closed;
                                            // then only the waiting indicator is hidden and
                                            // nothing is drawn.
                                            if (map.gameObject == null || shortLessonMapScroller == null)
                                                return;

                                            if (images.Count > 0)
                                            {
                                                ShowImages(map.transform, images);
                                            }
                                        }));
                                });
                            }
                        });
                        shortMapItem.btnScript.Enabled = false;
                        // Small red dot at the upper right of the state mark, 0.6 of its width
                        // right and 0.8 of its height up, created inactive.
                        shortMapItem.newMessageMark = SunSprite.CreateSpriteFromAtlas("NewMessageMarker", map.transform, iconSize/3.5f, "ButtonIconsAtlas",
                            "circleR40", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false);
                        shortMapItem.newMessageMark.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
                        shortMapItem.newMessageMark.transform.localPosition = shortMapItem.taskStateMark.transform.localPosition 
                            + new Vector3(0.6f *shortMapItem.taskStateMark.Size.x,  0.8f *shortMapItem.taskStateMark.Size.y);
                        shortMapItem.newMessageMark.gameObject.SetActive(false);
                    }

                    // Thin separator drawn along the top edge of each row.
                    SunSprite line = SunSprite.CreateSpriteFromAtlas("Line",
                        map.transform, new Vector2(panel.Size.x - 2 * CyvibexController.padding, 1),
                        "ButtonIconsAtlas", "square16x16", false, false, Vector4.zero);
                    line.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
                    line.transform.localPosition = new Vector3(0, tgo.transf.localPosition.y + maxTextTitleH / 2, -0.1f);

                    string thumbPath = Storage.GetThumbnailResourcePath(t.ThumbnailAlias);
                    // The thumbnail position and task id are captured now because the texture
                    // arrives asynchronously, after the loop has moved on.
                    Vector3 pos = new Vector3(-panel.Size.x / 2 + CyvibexController.padding + iconSize.x / 2,
                        -itemsOffset - iconSize.y / 2 - CyvibexController.padding / 4, -0.1f);
                    // The row is added before the texture request so the callback can find it and
                    // attach the icon.
                    shortMapItems.Add(t.taskId, shortMapItem);
                    if (!String.IsNullOrEmpty(thumbPath))
                    {
                        var taskId = t.taskId;
                        Storage.GetTexture(thumbPath, (texture) =>
                        {
                            try
                            {
                                if (map != null && texture != null)
                                {
                                    SunSprite sunSprite = SunSprite.CreateSpriteFromTexture("Icon", map.transform,
                                        iconSize, texture, false, false, 0f, 0f, TaskUtils.Anchor.MiddleCenter, "Sprites/GrayScale");
                                    sunSprite.transform.localPosition = pos;
                                    if (shortMapItems.ContainsKey(taskId))
                                    {
                                        // Because ShortMapItem is a struct, the icon is set on a
                                        // copy and the copy is stored back; without the write-back
                                        // the icon would be lost.
                                        ShortMapItem item = shortMapItems[taskId];
                                        item.icon = sunSprite;
                                        shortMapItems[t.taskId] = item;
                                    }
                                }
                            }
                            catch (MissingReferenceException ex)
                            {
                                Debug.LogWarning("Student short lesson map: " + ex.Message);
                            } 
                            catch (Exception ex)
                            {
                                Debug.LogWarning("Student short lesson map: "  + ex.Message);    
                            }
                        });
                    }

                    // Next row starts below this one's text height plus half a padding.
                    itemsOffset += maxTextTitleH + CyvibexController.padding / 2;
                }
            }

            // The viewport height is the screen height minus header and bottom strip; for example,
            // 1280 − 300 − 100 gives 880.
            shortLessonMapScroller = map.AddComponent<ScrollingHelper>();
            shortLessonMapScroller.SetScrollController(CyvibexController.DirectionMode.Vertical,
                new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight - yOffset - bottomOffset),
                true, true, 1.5f * CyvibexController.padding, 0, null, true, true);

            shortLessonMapScroller.BottomMask.depth = 1;
            shortLessonMapScroller.TopMask.depth = 1;

            // Separators mark the bottom of the header and the top of the button strip, framing
            // the scrolling list.
            SunSprite line2 = SunSprite.CreateSpriteFromAtlas("Line",
                panel.transform, new Vector2(panel.Size.x, 1),
                "ButtonIconsAtlas", "square16x16", false, false, Vector4.zero);
            line2.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
            line2.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - yOffset, -0.1f);

            SunSprite line3 = SunSprite.CreateSpriteFromAtlas("Line",
                panel.transform, new Vector2(panel.Size.x, 1),
                "ButtonIconsAtlas", "square16x16", false, false, Vector4.zero);
            line3.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
            line3.transform.localPosition = new Vector3(0, -panel.Size.y / 2 + bottomOffset, -0.1f);
            
            // Runs last because it needs every row already in shortMapItems, and it gets both the
            // logged task statuses and the lesson's task states.
            UpdateShortLessonMap(identifiedTasks, taskStates);
        }
    }
}
