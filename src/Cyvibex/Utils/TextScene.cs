/*
 * Builds full-screen scrolling panels that list lesson entries or plain strings, with an optional
 * search field that filters the list as the user types. CreateTextScene stores the full list and
 * the layout settings, then lays out rows through AddTextInfoObjects. OnUpdate watches the input
 * text and, through OnClickFindBtn and SearchTextIe, rebuilds the rows from the stored full list
 * filtered by FilterLessonsList. Awake saves the two score panels' visibility modes and forces
 * mode 1, and InitScene hides the navigation and home objects; DestroyInstance undoes both, so
 * closing goes through ReturnToPreviousScene or DestroyInstance. Lesson row clicks go to the
 * single callback set with SubscribeOnTextItemClick.
 */
using Cyvibex.Common;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Handlers;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Cyvibex.Utils {
    /// <summary>
    /// Этот класс в основном нужен для отображения текста с прокруткой
    /// </summary>
    public class TextScene : ScrollArea {
        /// <summary>
        /// Title heights are set in CreateTextScene. CreateSearchPanel reads titleHeight and
        /// titleExtAreaHeight to size the input field and place it under the title.
        /// </summary>
        private ScrollArea.TitleProp titleProp = new ScrollArea.TitleProp();
        /// <summary>
        /// Stays null unless a search panel was created, and OnUpdate skips all input handling
        /// while it is null.
        /// </summary>
        private SunInputText sunInputText = null;
        /// <summary>
        /// Non-null while a search rebuild is pending. OnClickFindBtn starts a rebuild only when
        /// this is null, and SearchTextIe clears it at its end, so at most one rebuild runs at a
        /// time.
        /// </summary>
        private Coroutine SearchTextCo = null;
        /// <summary>
        /// Root object of the rows now shown. It is destroyed and recreated on each layout.
        /// </summary>
        private GameObject oTextsScrolled = null;
        /// <summary>
        /// The unfiltered list from CreateTextScene. Each search filters this list, not the last
        /// result, so shortening the search text can bring entries back.
        /// </summary>
        private ArrayList alllessonsInfoList = null;
        /// <summary>
        /// fontSize and verticalStep are kept so that search rebuilds use the same layout as the
        /// first listing.
        /// </summary>
        private int fontSize = 0;
        private float verticalStep = 0;

        public string Verse { get => verseStr; }
        public string Refer { get => referStr; }
        /// <summary>
        /// Modes are saved in Awake and restored in DestroyInstance.
        /// </summary>
        private int ScoreBoardVisibilityMode = 1;
        private int StarBoardVisibilityMode = 1;

        private string verseStr = string.Empty;
        private string referStr = string.Empty;
        /// <summary>
        /// Static, so the last search survives closing and reopening the screen. CreateTextScene
        /// with search pre-fills the field with it and filters the first listing by it.
        /// </summary>
        public static string lastSearchText = string.Empty;

        /// <summary>
        /// Saves each score panel's current visibility mode and switches both panels to mode 1
        /// while this screen is open.
        /// </summary>
        void Awake() {
            ScoreBoardVisibilityMode = DiamondScorePanel.Instance.CurrentVisibilityMode;
            DiamondScorePanel.Instance.SetVisibilityMode(1);

            StarBoardVisibilityMode = StarScorePanel.Instance.CurrentVisibilityMode;
            StarScorePanel.Instance.SetVisibilityMode(1);
        }
        /// <summary>
        /// Создает пользовательскую область экрана (типа ScrollArea) с фоновым цветом (обычно белым) для расположения на ней других объектов
        /// </summary>
        public static TextScene CreateCustomArea(string scrollName, Transform parentTrf, Vector3 lpos, Vector2 sizeA, string sTitle = "", bool isPlayButton = false) {
            // A zero size means the whole screen minus one padding on each side. For example, with
            // a width of 1080 and a padding of 20, the width becomes 1040.
            sizeA = (sizeA == Vector2.zero) ? new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding * 2, CyvibexController.ScreenHeight - CyvibexController.padding * 2) : sizeA;
            var panelObj = TaskUtils.CreatePanel(parentTrf, lpos, sizeA, 0.8f, CyvibexController.CyvibexColors.White,
                0, CyvibexController.CyvibexColors.Red, TaskUtils.Anchor.MiddleCenter, 0.5f);
            // The panel is created first and the component is added to it, so this component's
            // transform is the panel itself.
            TextScene item = panelObj.gameObject.AddComponent<TextScene>();
            item.CreateBaseObj(scrollName, parentTrf, lpos, sizeA, sTitle, "", isPlayButton, false);
            return item;
        }

        /// <summary>
        /// Returns null when infoItems is null. Each entry must be either a string, which becomes a
        /// plain row, or a HomeScene.LessonInfo, which becomes a clickable row. Any other type
        /// fails the casts in the filter and layout code.
        /// </summary>
        public static TextScene CreateTextScene(string name, string sTitle, ArrayList infoItems, int fontSize = 36, float verticalStep = 0, bool isSearch = false) {
            if (infoItems == null) { return null; }
            // The panel leaves 0.8 padding on each side of the screen.
            Vector2 size = new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding * 1.6f, CyvibexController.ScreenHeight - CyvibexController.padding * 1.6f);
            Transform parentTrf = CyvibexController.oObjects.transform;
            Vector3 lpos = new Vector3(0f, 0f, -300f);
            var item = TaskUtils.CreateCustomPanel(parentTrf, lpos, size, 
                "panelCircle", 1f, TaskUtils.Anchor.MiddleCenter, 0.5f).gameObject.AddComponent<TextScene>();
            // The heights are set before CreateBaseObj because the base object receives titleProp
            // there. Without search, a default TitleProp is passed instead.
            item.titleProp.titleHeight = CyvibexController.padding * 4;
            item.titleProp.titleExtAreaHeight = CyvibexController.padding * 4;
            item.CreateBaseObj(name, parentTrf, lpos, size, sTitle, "", true, false, true, true,
                isSearch ? item.titleProp : default(ScrollArea.TitleProp));
            if (isSearch) {
                // The field is pre-filled with the saved search, so the first listing and the
                // field match.
                item.CreateSearchPanel(null, lastSearchText);
            }
            item.alllessonsInfoList = infoItems;
            item.fontSize = fontSize;
            item.verticalStep = verticalStep;
            // A scene without search, or an empty saved search, shows the list as given. Otherwise
            // the saved text is applied before the first layout.
            var lessonInfoList = (!isSearch || string.IsNullOrEmpty(lastSearchText)) ? infoItems : item.FilterLessonsList(infoItems, lastSearchText);
            // The rows are laid out before the colliders are set and before InitScene hides the
            // scenes underneath.
            item.AddTextInfoObjects(lessonInfoList, fontSize, verticalStep);
            item.SetBoxColliders(size);
            item.InitScene();
            return item;
        }

        /// <summary>
        /// The back button closes this screen after 0.1 seconds.
        /// </summary>
        protected override void OnBackBtnClick(string id) {
            ReturnToPreviousScene(0.1f);
        }

        protected void InitScene() {
            ShowLessonObj(false);
        }

        /// <summary>
        /// False hides the navigation bar and the home scene, and true shows them again. The bar is
        /// touched only when a lesson scene exists. The home scene is touched only when it exists
        /// and oObjects has no child named "InfoScene".
        /// </summary>
        private void ShowLessonObj(bool value) {
            if (CyvibexController._LessonScene != null) {
                CyvibexController._NavigationBar.gameObject.SetActive(value);
            }
            if(HomeScene.isGameObject && !CyvibexController.oObjects.transform.Find("InfoScene")) {
                HomeScene.HideScene(!value);
            }
        }

        public void ReturnToPreviousScene(float delay = 0) {
            StartCoroutine(ReturnToPreviousSceneIe(delay));
        }

        /// <summary>
        /// DestroyInstance runs before the scene controller returns, so the panel modes and the
        /// hidden objects are restored first.
        /// </summary>
        private IEnumerator ReturnToPreviousSceneIe(float delay) {
            yield return new WaitForSeconds(delay);
            DestroyInstance();
            ScenesCtrl.UnsetSceneAndReturnToPrevious();
        }

        public void DestroyInstance() {
            DiamondScorePanel.Instance.SetVisibilityMode( ScoreBoardVisibilityMode);
            StarScorePanel.Instance.SetVisibilityMode( StarBoardVisibilityMode);

            ShowLessonObj(true);
            Destroy(gameObject);
        }

        /// <summary>
        /// The field is as wide as the scroll view minus four paddings and starts at the scroll
        /// view's left edge. For example, with a scroll view width of 1000 and a padding of 20, it
        /// is 920 wide and centered at -500 + 460 = -40. Its top lies one title height and one
        /// padding below the top of the area.
        /// </summary>
        private SunInputText CreateSearchPanel(Transform parentTrf = null, string defText = "", string labelText = "") {
            if (parentTrf == null) { parentTrf = transform; }
            var oSize = new Vector2(scrollViewSize.x - CyvibexController.padding * 4, titleProp.titleExtAreaHeight - CyvibexController.padding);
            var oPos = new Vector3(-scrollViewSize.x * 0.5f + oSize.x / 2f, AreaSize.y / 2f - CyvibexController.padding - titleProp.titleHeight, -CyvibexController.padding);
            float fontSize = 24;
            sunInputText = SunInputText.CreateNewObj("SunInputText", parentTrf, oSize, oPos, TextAnchor.UpperCenter, false, fontSize);
            sunInputText.CharCountMax = 15;
            sunInputText.Text = defText;
            sunInputText.SetColorScheme(CyvibexController.defaultBlackColor, new Color(0.8f, 1f, 0.8f), Color.cyan);
            // An empty field sets the cursor's idle position to the origin, while a pre-filled
            // field hides the cursor.
            if (string.IsNullOrEmpty(defText)) {
                sunInputText.SetCursorIdlePos(new Vector3(0f, 0f));
            } else {
                sunInputText.SetCursorStatus(false); //Показывать ли курсор
            }
            sunInputText.InitCursor();
            return sunInputText;
        }

        /// <summary>
        /// goName is ignored, and OnUpdate passes null.
        /// </summary>
        private void OnClickFindBtn(string goName) {
            if(SearchTextCo == null) {
                SearchTextCo = StartCoroutine(SearchTextIe());
            }
        }

        private IEnumerator SearchTextIe() {
            // The old rows are removed at once, so the list is blank during the short wait.
            if (oTextsScrolled != null) {
                TaskUtils.DestroyTrf(oTextsScrolled.transform);
            }
            // The text is read after the wait, so characters typed during it are included. A
            // cleared field waits 0.01 seconds and any other text waits 0.1 seconds.
            yield return new WaitForSeconds(string.IsNullOrEmpty(sunInputText.Text) ? 0.01f : 0.1f);
            var lessonInfoList = FilterLessonsList(alllessonsInfoList, sunInputText.Text);
            AddTextInfoObjects(lessonInfoList, fontSize, verticalStep);
            // The text is saved only after the rebuild. OnUpdate compares against it, so the same
            // text does not start another search.
            lastSearchText = sunInputText.Text;
            SearchTextCo = null;
        }

        protected override void OnUpdate() {
            if (sunInputText != null) {
                if (sunInputText.IsSelected) {
                    sunInputText.UpdateInputText();
                } 
                // A search starts when the text is longer than two characters and differs from the
                // last search, or when the field was cleared after a non-empty search. For
                // example, typing "a" and then "ab" starts nothing, and "abc" searches. Deleting
                // back to "ab" starts nothing either, so the "abc" results stay on screen.
                if (!string.IsNullOrEmpty(sunInputText.Text) && sunInputText.Text.Length > 2&& sunInputText.Text != lastSearchText ||
                    string.IsNullOrEmpty(sunInputText.Text) && !string.IsNullOrEmpty(lastSearchText)) {
                    OnClickFindBtn(null);
                }
                RaycastHit hit;
                // On mouse release over any named collider other than the input field, and not
                // during scrolling, an open keyboard is closed.
                if (!scrolling && Input.GetMouseButtonUp(0) && Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance)
                    && !string.IsNullOrEmpty(hit.collider.name) && hit.collider.name != sunInputText.name && sunInputText.IsKeybActive) {
                    sunInputText.CloseKeyb();
                }
            }
        }

        /// <summary>
        /// Keeps, in their original order, only the LessonInfo entries whose title, optional
        /// btLabel, groupTitle or bibleRefs contain the search text. Matching ignores case under
        /// the current culture. All string entries are dropped.
        /// </summary>
        protected ArrayList FilterLessonsList(ArrayList lessonInfo, string searchText) {
            ArrayList list = new ArrayList();
            StringComparison strCompar = StringComparison.CurrentCultureIgnoreCase;
            for (int i = 0; i < lessonInfo.Count; i++) {
                if (lessonInfo[i].GetType() != typeof(string)) {
                    HomeScene.LessonInfo itemInfo = (HomeScene.LessonInfo)lessonInfo[i];
                    string title, btLabel, groupTitle, bibleRefs;
                    // For Russian, "ё" is folded to "е" in both the fields and the search text, so
                    // spellings with and without it match. The search text is folded again on each
                    // pass, which leaves it unchanged.
                    if(Settings.Language == "ru") {
                        title = itemInfo.title.Replace('ё', 'е').Replace('Ё', 'E');
                        // btLabel may be null, and ?. keeps it null. Title, groupTitle and
                        // bibleRefs must not be null, because they are used without a null check.
                        btLabel = itemInfo.btLabel?.Replace('ё', 'е').Replace('Ё', 'E');
                        groupTitle = itemInfo.groupTitle.Replace('ё', 'е').Replace('Ё', 'E');
                        bibleRefs = itemInfo.bibleRefs.Replace('ё', 'е').Replace('Ё', 'E');
                        searchText = searchText.Replace('ё', 'е').Replace('Ё', 'E');
                    } else {
                        title = itemInfo.title;
                        btLabel = itemInfo.btLabel;
                        groupTitle = itemInfo.groupTitle;
                        bibleRefs = itemInfo.bibleRefs;
                    }
                    // IndexOf returns -1 when the text is absent. An empty search text matches at
                    // index 0, so every lesson is kept.
                    if (title.IndexOf(searchText, strCompar) <= -1 && !(!string.IsNullOrEmpty(btLabel) && btLabel.IndexOf(searchText, strCompar) > -1) && groupTitle.IndexOf(searchText, strCompar) <= -1 && bibleRefs.IndexOf(searchText, strCompar) <= -1) {
                        continue;
                    }
                    list.Add(itemInfo);
                }
            }
            return list;
        }

        /// <summary>
        /// Rebuilds all rows under a new root, and height tracks how far down the next row starts.
        /// A group header is added each time a lesson's groupTitle differs from the previous
        /// lesson's. Headers therefore repeat unless the list is sorted by group. The total height
        /// then sets the scroller's content size.
        /// </summary>
        private void AddTextInfoObjects(ArrayList lessonInfo, int fontSize = 36, float verticalStep = 0) {
            if(lessonInfo == null) { return; }
            if (oTextsScrolled != null) {
                TaskUtils.DestroyTrf(oTextsScrolled.transform);
            }
            oTextsScrolled = new GameObject("oTextsScrolled");
            oTextsScrolled.transform.SetParent(transform);
            // The root sits at the top edge of the scroll view.
            oTextsScrolled.transform.localPosition = new Vector3(0, scrollViewYpos + scrollViewSize.y / 2, -4);
            var canvas = oTextsScrolled.AddComponent<Canvas>();
            float height = 0;
            var padding = new Vector2(CyvibexController.padding * 2, CyvibexController.padding * 2);
            var areaWidth = scrollViewSize.x - CyvibexController.padding * 3;
            // The header tracker starts empty, so lessons with an empty group get no header until
            // a named group appears.
            string groupTitle = string.Empty;
            for (int i = 0; i < lessonInfo.Count; i++) {
                string bibleRefs = string.Empty;
                int idx = -1;
                if (lessonInfo[i].GetType() != typeof(string) ) {
                    HomeScene.LessonInfo itemInfo = (HomeScene.LessonInfo)lessonInfo[i];
                    if (itemInfo.groupTitle != groupTitle) {
                        groupTitle = itemInfo.groupTitle;
                        var groupText = UTextCreate.CreateUiTextGO(oTextsScrolled, "groupText");
                        groupText.alignByGeometry = false;
                        groupText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                        groupText.Pivot = new Vector2(0, 1);
                        groupText.alignment = TextAnchor.UpperLeft;
                        groupText.TextContainerSize = new Vector2((int)areaWidth, 30);
                        groupText.FontSize((int)(1.3f * fontSize));
                        groupText.text = groupTitle;
                        // The header is placed two paddings plus one font size below the height
                        // used so far.
                        groupText.transf.localPosition = new Vector3(-scrollViewSize.x / 2 + 0.5f * CyvibexController.padding, CyvibexController.padding * 2 - height - fontSize - 4 * CyvibexController.padding, -2);
                        var gHeight = groupText.preferredHeight + 5 * CyvibexController.padding;
                        // The header uses the larger of its text height plus five paddings and
                        // verticalStep plus three paddings. For example, with a padding of 10, a
                        // text height of 47 gives 97 and a verticalStep of 80 gives 110, so 110 is
                        // used.
                        height += gHeight > verticalStep + 3 * CyvibexController.padding ? gHeight : verticalStep + 3 * CyvibexController.padding;
                    }
                }
                // Every row, string or lesson, gets a star sprite as its container. The row's
                // texts are its children, so they move with it.
                SunSprite sprite = SunSprite.CreateSpriteFromCollection("textItemContainer", oTextsScrolled.transform, padding,
                    "LessonsIconsCollection", "icon-star-gold", true);
                Vector3 pos = sprite.transform.localPosition;
                pos.x = - scrollViewSize.x / 2+ CyvibexController.padding * 1f;
                pos.y = -CyvibexController.padding * 2 - height;
                pos.z = -1;
                sprite.transform.localPosition = pos;
                
                var text = UTextCreate.CreateUiTextGO(sprite.gameObject, "itemText");
                text.alignByGeometry = false;
                text.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                text.Pivot = new Vector2(0, 1);
                text.alignment = TextAnchor.UpperLeft;
                text.TextContainerSize = new Vector2((int)areaWidth, 30);
                text.FontSize(fontSize);
                string strForDisplay = string.Empty;
                if (lessonInfo[i].GetType() == typeof(string)) {
                    strForDisplay = (string)lessonInfo[i];
                    text.text = strForDisplay;
                    // String rows are shown as they are, with no truncation and no button.
                    text.transf.localPosition = new Vector3(CyvibexController.padding * 1.9f, fontSize / 2f + CyvibexController.padding * 0.4f, -2);
                } else {
                    HomeScene.LessonInfo item = (HomeScene.LessonInfo)lessonInfo[i];
                    // Line breaks in the title become a spaced en dash, so the title fits on one
                    // line. A btLabel is shown in front as "label : title".
                    strForDisplay = item.title.Replace(TextUtils.spaceNewLine.ToString(), " " + TextUtils.dashEn + " ");
                    if (!string.IsNullOrEmpty(item.btLabel)) {
                        strForDisplay = item.btLabel + " : " + strForDisplay;
                    }
                    idx = item.idx;
                    bibleRefs = item.bibleRefs;
                    text.text = strForDisplay;
                    // Overflow mode lets preferredWidth measure the text without wrapping. Each
                    // pass cuts two characters and adds an ellipsis, so after the first pass the
                    // text shrinks one character at a time. For example, "abcdef" becomes "abcd…",
                    // then "abc…", until it fits within 97.5% of the width.
                    text.horizontalOverflow = HorizontalWrapMode.Overflow;
                    while (text.preferredWidth >  0.975f * areaWidth) {
                        text.text = text.text.Substring(0, text.text.Length - 2)+ TextUtils.ellipsisHorizontal;
                    }
                    text.transf.localPosition = new Vector3(CyvibexController.padding * 1.9f, fontSize / 2f + CyvibexController.padding * 0.4f, -2);
                    if (!string.IsNullOrEmpty(bibleRefs)) {
                        var descText = UTextCreate.CreateUiTextGO(sprite.gameObject, "itemDesc", true);
                        descText.alignByGeometry = false;
                        descText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextAlternative];
                        descText.Pivot = new Vector2(0, 1);
                        descText.alignment = TextAnchor.UpperLeft;
                        descText.TextContainerSize = new Vector2((int)areaWidth, 30);
                        descText.FontSize((int)(0.76f * fontSize));
                        // The references are shown in italic rich text. In the loop below, each
                        // pass cuts six characters, which are the four of "</i>" and two more, and
                        // then adds back the ellipsis and the tag. For example, "<i>abcdef</i>"
                        // becomes "<i>abcd…</i>", then "<i>abc…</i>".
                        descText.text = "<i>" + bibleRefs + "</i>";
                        descText.transf.localPosition = new Vector3(CyvibexController.padding * 1.9f, -fontSize / 2f, -2);
                        descText.horizontalOverflow = HorizontalWrapMode.Overflow;
                        while (descText.preferredWidth > 0.975f * areaWidth) {
                            descText.text = descText.text.Substring(0, descText.text.Length - 6) + TextUtils.ellipsisHorizontal + "</i>";
                        }
                    }
                    var col = sprite.gameObject.GetComponent<BoxCollider>();
                    // The click area spans the whole row width plus two paddings and is
                    // verticalStep high.
                    col.size = new Vector3(scrollViewSize.x + 2 * CyvibexController.padding, verticalStep, 1);
                    col.center = new Vector3(scrollViewSize.x / 2, -verticalStep / 2 + 1.5f * CyvibexController.padding, 0);
                    ButtonS button = sprite.gameObject.AddComponent<ButtonS>();
                    // The lesson's idx is the value passed to the click callback. String rows get
                    // no button.
                    button.Id = idx;
                    button.SubscribeOnButtonClick(OnClickTextAsBtn);
                }
                // The row advances by verticalStep when it is positive, or else by the title's
                // height plus one padding. The references line is not counted.
                height += verticalStep > 0 ? verticalStep : text.preferredHeight + CyvibexController.padding;
            }
            height += CyvibexController.padding * 5; // Дополнительное место под скроллером
            AddScroller(oTextsScrolled, scrollViewSize);
            // After this, the scroller's collider is widened by sliderOffset and its center is
            // shifted by half of that, so the extra width lies on the positive x side.
            scrollingHelper.UpdateContentSize(new Vector2(scrollViewSize.x, height));
            scrollingHelper.SliderBtnOffset = sliderOffset;
            var col1 = scrollingHelper.ScrollerCollider;
            col1.size = new Vector3(col1.size.x + sliderOffset, col1.size.y);
            col1.center = new Vector3(sliderOffset / 2, col1.center.y);
            // Sorting override lets this canvas use its own sort order instead of its parent's.
            canvas.overrideSorting = true;
        }
        private void OnClickTextAsBtn(int btnId) {
            // Clicks are ignored while scrolling, so a drag does not pick a row.
            if(OnClick != null && !scrolling) {
                OnClick(btnId);
            }
        }
        Action<int> OnClick = null;
        /// <summary>
        /// Only one callback is kept, and a new one replaces the old.
        /// </summary>
        public void SubscribeOnTextItemClick(Action<int> callback) {
            OnClick = callback;
        }

        /// <summary>
        /// Создает кнопки-картинки, каждая из которых центрирована горизонтально
        /// </summary>
        public ButtonS[] AddButtonImgObjects(Sprite[] buttonsImgs, string[] imgNames) {
            // Stacks image buttons top-down, each centered on x = 0 of a container placed half the
            // scroll view width to the right. imgNames needs at least as many entries as
            // buttonsImgs.
            GameObject oButtonImgScrolled = new GameObject("oButtonImgScrolled");
            var oButtonImgRectTrf = oButtonImgScrolled.AddComponent<RectTransform>();
            oButtonImgRectTrf.anchorMax = new Vector2(0.5f, 1);
            oButtonImgRectTrf.anchorMin = new Vector2(0.5f, 1);
            oButtonImgRectTrf.pivot = new Vector2(0.5f, 1);
            oButtonImgRectTrf.anchoredPosition = new Vector2(0.5f, 1);
            oButtonImgRectTrf.SetParent(transform);
            oButtonImgRectTrf.localPosition = new Vector3(scrollViewSize.x / 2, 0, -1);
            
            float offset = 0;

            ButtonS[] buttons = new ButtonS[buttonsImgs.Length];
            var sampleBtnGO = (GameObject)Resources.Load("Prefabs/NoTk2d/buttonUI");
            float width = scrollViewSize.x - CyvibexController.padding * 2;
            for (int i = 0; i < buttonsImgs.Length; i++) {
                var btnGO = Instantiate(sampleBtnGO);
                btnGO.name = "imgItem";
                btnGO.transform.SetParent(oButtonImgScrolled.transform);
                btnGO.GetComponent<Image>().sprite = buttonsImgs[i];
                var size = btnGO.GetComponent<RectTransform>().sizeDelta;
                Vector3 pos = btnGO.transform.localPosition;
                pos.x = 0;
                // Each button is centered half its height plus one padding below the space used so
                // far. For example, with a height of 200 and a padding of 10, the first center is
                // at -110 and the offset becomes 260, so the second center is at -370.
                pos.y = 0 - CyvibexController.padding - size.y / 2 - offset;
                pos.z = -1;
                btnGO.transform.localPosition = pos;
                // The collider is 1.2 times the image size, which enlarges the tap area.
                btnGO.AddComponent<BoxCollider2D>().size = size * 1.2f;
               
                buttons[i] = btnGO.GetComponent<ButtonS>();
                var textV1 = UTextCreate.CreateUiTextGO(btnGO, "Text");
                // The caption sits 55 units below the button's center.
                textV1.transf.localPosition = new Vector3(0f, -55f, -1f);
                textV1.TextContainerSize = new Vector2((int)width, 40);
                textV1.FontSize(45f, 25f);
                textV1.SetShadow(Color.white, new Vector2());
                textV1.color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
                textV1.text = imgNames[i];
                offset += size.y + 50 + CyvibexController.padding;
            }
            return buttons;
        }
    }
}
