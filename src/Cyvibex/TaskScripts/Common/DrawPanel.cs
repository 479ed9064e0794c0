/*
 * Builds and runs a drawing toolbar that sits under the camera: a strip of colour swatches that
 * scrolls sideways, and a tool menu that slides up and down. Init lays out the panel, clones the
 * first swatch once for each palette entry, sizes the strip's collider and picks the starting
 * tool. After that, Update handles each frame's taps, strip swipes, menu drags, eyedropper
 * sampling and button releases, and it does nothing until Init has set isInit. Tool changes go
 * through SelectTool, which sets drawMode and brushSize and recolours the menu icons. Other code
 * reads the outcome through eDrawMode, BrushSize, selectedColor, isMagicColor and the zoomPressed
 * and undoPressed flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Utils;
using Cyvibex.Handlers;

namespace Cyvibex.TaskScripts.Common
{
    /// <summary>
    /// A few fields decide what each Update pass does: the hit flags, selectedPaintNum, toolName
    /// and pickToolSelected. Any change to one of them has to keep it consistent with the others.
    /// </summary>
    public class DrawPanel : CyvibexController
    {
        /// <summary>
        /// Трекает режим рисования
        /// </summary>
        Utils.ColorUtils.DrawMode drawMode;

        /// <summary>
        /// Максимальное количество кисточек на палитре (* Features <BR/>
        /// </summary>
        int maxPaintsNum;

        /// <summary>
        /// Ссылка на компонент палитры с кисточками
        /// </summary>
        Transform paints;

        /// <summary>
        /// Содержит ссылки на все кнопки палитры
        /// </summary>
        List<ButtonS> paintBtns = new List<ButtonS>();

        /// <summary>
        /// Графический элемент, указывающий на выбранный цвет
        /// </summary>
        Transform paintSelector;

        /// <summary>
        /// Ссылка на меню
        /// </summary>
        Transform menu;

        /// <summary>
        /// Цвета палитры по умолчанию
        /// </summary>
        string defPaletteColors = "#1970FF;#19CEFF;#19FFAF;#19FF34;#A0FF19;#FFEA19;#FF9919;#FF3119;#FF195B;#FF28C5;#A328FF;#4528FF;#FFFFFF;161616";


        #region Кнопки
        ButtonS magicColorBtn;
        ButtonS menuBtn;
        ButtonS pencilBtn;
        ButtonS brushBtn;
        ButtonS bucketBtn;
        ButtonS pickBtn;
        ButtonS zoomBtn;
        ButtonS undoBtn;
        ButtonS eraseBtn;
        #endregion

        #region Характеристики меню
        /// <summary>
        /// Tracks the menu's logical state. The ShowMenu setter is the only code that changes it,
        /// and it starts the slide animation at the same moment.
        /// </summary>
        bool menuShown = false;
        /// <summary>
        /// Horizontal distance between neighbouring swatches in the strip's local units. It is also
        /// used for the collider width and for the scroll margins.
        /// </summary>
        float paintStep = 80f;
        /// <summary>
        /// Read once in Init from the menu sprite's height. The hidden menu position is 45 -
        /// menuHeight.
        /// </summary>
        float menuHeight;
        float menuWidth = 100f;
        /// <summary>
        /// Width of the strip's collider, kept in step with it. PaintsPositionControl uses it to
        /// compute the furthest left the strip may scroll, which is ScreenWidth - paintsWidth.
        /// </summary>
        float paintsWidth;
        #endregion

        /// <summary>
        /// Index into paintBtns of the selected swatch. A value of -1 means the magic colour is
        /// selected and no swatch is.
        /// </summary>
        int selectedPaintNum;
        Vector3 colorChooseInitPos;

        Color menuIconDefColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.DrawMenuDefault];
        Color menuIconDisableColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.DrawMenuDisabled];

        /// <summary>
        /// Builds a new list on every read, holding each swatch sprite's current colour in strip
        /// order. This includes colours the user has edited or picked.
        /// </summary>
        public List<Color> PaletteColors
        {
            get
            {
                List<Color> outColorsList = new List<Color> { };
                foreach (ButtonS pB in paintBtns)
                {
                    outColorsList.Add(pB.GetComponent<tk2dSprite>().color);
                }

                return outColorsList;
            }
        }

        /// <summary>
        /// basic, pencilFirst and bucketFirst differ only in the starting tool. drawingOnly
        /// disables the bucket. The markWords modes disable the bucket or the menu button, and they
        /// stop the menu hint.
        /// </summary>
        public enum PanelMode
        {
            basic, pencilFirst, bucketFirst,
            drawingOnly,
            markWords, markWordsStrikeOut, markWordsColorize
        };

        PanelMode panelMode;

        /// <summary>
        /// Written by swatch taps, the colour picker callback and the eyedropper. It keeps its last
        /// value while the magic colour is selected.
        /// </summary>
        public Color selectedColor;
        public bool isMagicColor;

        /// <summary>
        /// Создавалась ли панель на данной сцене?
        /// </summary>
        static bool isInit = false;
        /// <summary>
        /// Static, so it reflects whichever panel last ran Init or was destroyed.
        /// </summary>
        public static bool Initialized { get { return isInit; } }

        void OnDestroy()
        {
            // Clears the static flag so that, after a scene change, Initialized and PanelHeight
            // report no panel until a new Init runs.
            isInit = false;
        }

        static float _panelHeight;
        /// <summary>
        /// Returns 0 before Init, and the stored strip height (90) afterwards.
        /// </summary>
        public static float PanelHeight
        {
            get
            {
                if (!Initialized)
                {
                    return 0;
                }
                else
                {
                    return _panelHeight;
                }
            }
        }

        public bool MenuShown { get { return menuShown; } }
        /// <summary>
        /// Reports None while the menu is open, so drawing is suppressed whenever the menu covers
        /// the screen.
        /// </summary>
        public ColorUtils.DrawMode eDrawMode { get { return MenuShown ? ColorUtils.DrawMode.None : drawMode; } }
        public int BrushSize { get { return brushSize; } }

        public void SetPauseDraw(bool value)
        {
            // Disabling the component stops Unity from calling Update, which freezes all panel
            // input handling.
            enabled = !value;
        }

        /// <summary>
        /// Инициализация панели
        /// </summary>
        public void Init(PanelMode mode = PanelMode.basic, string paletteColors = "")
        {
            // Init must run once before Update does anything. It builds swatches by cloning, so a
            // second call would add duplicates to paintBtns.
            panelMode = mode;
            drawMode = ColorUtils.DrawMode.Paint;

            // шкала меняющейся высоты для масштабирования всех элементов
            float scaleScale = 90;

            // расположение панели как дочернего элемента камеры
            transform.localPosition = new Vector3(
                -ScreenWidth / 2,
                -ScreenHeight / 2 + scaleScale + 33, //90 - высота, 33 - отступ
                -300);

            // размазывание маски
            GetComponent<tk2dSlicedSprite>().dimensions = new Vector2(
                ScreenWidth, scaleScale);
            // Stretches the bottom mask across the full screen width at a fixed height of 100.
            transform.Find("Mask").Find("bottomMask").GetComponent<tk2dSlicedSprite>().dimensions = new Vector2(ScreenWidth, 100);

            // расположение меню
            menu = transform.Find("Menu");
            menuHeight = menu.GetComponent<tk2dSlicedSprite>().dimensions.y;
            // Starts the menu in its hidden position. This matches the target the ShowMenu setter
            // uses when hiding.
            menu.localPosition = new Vector3(
                -40,
                -menuHeight + 45,
                -1);

            // связывание с кнопками
            pencilBtn   = menu.transform.Find("tool_pencil")    .GetComponent<ButtonS>();
            brushBtn    = menu.transform.Find("tool_brush")     .GetComponent<ButtonS>();
            bucketBtn   = menu.transform.Find("tool_bucket")    .GetComponent<ButtonS>();
            pickBtn     = menu.transform.Find("tool_pick")      .GetComponent<ButtonS>();
            zoomBtn     = menu.transform.Find("tool_zoom")      .GetComponent<ButtonS>();
            undoBtn     = menu.transform.Find("tool_undo")      .GetComponent<ButtonS>();
            eraseBtn    = menu.transform.Find("tool_eraser")    .GetComponent<ButtonS>();
            menuBtn = transform.Find("Mask").Find("MenuButton") .GetComponent<ButtonS>();
            
            // размещение кисточек на палитре
            paints = transform.Find("Paints");
            paintSelector = paints.Find("selector");

            // The feature value falls back to 30 and is clamped to the range 3 to 100. For
            // example, 150 becomes 100 and 1 becomes 3.
            maxPaintsNum = Mathf.Clamp(Features.GetInt("DrawPanelMaxPaintsNum", /* default */ 30), 3, 100);

            // An empty or null argument selects the default palette of 14 entries separated by
            // semicolons.
            string[] paints_colors = (string.IsNullOrEmpty(paletteColors) ?
                defPaletteColors :
                paletteColors).Split(';');

            var firstPaint = paints.Find("paint_1");
            // The first entry always recolours the existing paint_1 object. Only the later entries
            // create clones.
            firstPaint.GetComponent<tk2dSprite>().color = ColorUtils.HexToColor(paints_colors[0]);
            paintBtns.Add(firstPaint.GetComponent<ButtonS>());

            // Each new swatch is cloned from the last one added and placed paintStep to its right.
            // With the default palette and a cap of 30, this gives 14 swatches at local x offsets
            // of 0, 80, …, 1040 from paint_1.
            for (int i = 1; i < paints_colors.Length; i++)
            {
                // Empty entries are skipped, but they still use up an index. The cap is checked
                // against the entry index i, not the button count, so a cap of 3 lets only entries
                // 0 to 2 become swatches.
                if (paints_colors[i] != "" && i < maxPaintsNum)
                {
                    int btnNum = paintBtns.Count;
                    var newBtn = Instantiate(paintBtns[btnNum - 1]);
                    newBtn.name = "paint_" + (i+1);
                    newBtn.transform.SetParent(paints);
                    newBtn.transform.localPosition = new Vector3(
                        paintBtns[btnNum - 1].transform.localPosition.x + paintStep,
                        0,
                        -1);
                    newBtn.GetComponent<tk2dSprite>().color = ColorUtils.HexToColor(paints_colors[i]);
                    paintBtns.Add(newBtn);
                }
            }


            var collider = paints.GetComponent<BoxCollider>();
            Vector3 size;

            size = collider.size;
            // The width is one step wider than the swatches and is clamped between ScreenWidth -
            // menuWidth and 100 * ScreenWidth. For example, 14 swatches give 80 * 15 = 1200, which
            // stays 1200 when ScreenWidth is 1280 because the minimum is then 1180.
            paintsWidth = size.x = Mathf.Clamp(paintStep * (paintBtns.Count + 1), ScreenWidth - menuWidth, 100 * ScreenWidth);
            // Centring the collider at half its width makes it extend rightwards from the strip's
            // origin, which is where the swatches are laid out.
            collider.center = new Vector3(size.x / 2, 0, 0);
            collider.size = size;




            // The count of menu button presses persists across sessions. While it is below 3,
            // Update pulses the menu button every 8 seconds.
            menuUsed = PlayerPrefs.GetInt("DrawMenuUsedTimes", 0);
            toolName =
                panelMode == PanelMode.pencilFirst ? "tool_pencil" :
                panelMode == PanelMode.bucketFirst ? "tool_bucket" : "tool_brush";

            // The bucket is disabled and its icon greyed in drawingOnly, markWords and
            // markWordsStrikeOut. markWordsColorize keeps it.
            if (panelMode == PanelMode.drawingOnly || panelMode == PanelMode.markWords || panelMode == PanelMode.markWordsStrikeOut)
            {
                bucketBtn.Enabled = false;
                bucketBtn.transform.Find("icon").GetComponent<tk2dSprite>().color = menuIconDisableColor;
            }
            if (panelMode == PanelMode.markWords || panelMode == PanelMode.markWordsStrikeOut)
            {
                menuBtn.Enabled = false;
                // In markWords the start tool is tool_marker. SelectTool has no case for that
                // name, so its default case sets drawMode to None.
                toolName = panelMode == PanelMode.markWords ? "tool_marker" : "tool_pencil";
                // Setting the count to 3 stops the menu hint pulse in these modes, where the menu
                // button is disabled.
                menuUsed = 3;
            }
            else if (panelMode == PanelMode.markWordsColorize)
            {
                menuBtn.Enabled = false;
                menuUsed = 3;
            }
            else if (Features.HasFlag("disableColoringUndo"))
            {
                undoBtn.gameObject.SetActive(false);
                menu.Find("separator").gameObject.SetActive(false);
                var dimmensions = menu.GetComponent<tk2dSlicedSprite>().dimensions;
                dimmensions.y -= 90;
                menu.GetComponent<tk2dSlicedSprite>().dimensions = dimmensions;
            }
                

            magicColorBtn = paints.Find("paint_magic").GetComponent<ButtonS>();

            // The panel starts with the magic colour selected and no swatch selected. pickBtn
            // relies on this pair when it forces a real swatch to be selected first.
            selectedPaintNum = -1;

            isMagicColor = true;

            string initialToolName = toolName;
            // Setting toolName to a placeholder first keeps SelectTool from taking its "same tool,
            // just close the menu" early return. It also means no previous tool icon gets reset,
            // unless a menu child is actually named "none".
            toolName = "none";
            SelectTool(initialToolName);
            // The eyedropper returns to this tool on release, so it must hold a real tool name
            // from the start.
            lastSelectedToolName = toolName;

            isInit = true;

            _panelHeight = scaleScale;
        }

        /// <summary>
        /// Позиция мыши при последнем передвижении по палитре
        /// </summary>
        Vector2 prevMousePos;

        /// <summary>
        /// Обработка тапов и смены инструментов
        /// </summary>
        void Update()
        {
            if (!isInit) return;

            // The hint pulse runs until the menu button has been pressed three times. menuUseTimer
            // is reset on each press, so the pulse waits a full 8 seconds again.
            if (menuUsed < 3)
            {
                menuUseTimer += Time.deltaTime;
                if (menuUseTimer > 8)
                {
                    menuUseTimer = 0;
                    menuBtn.DoPingPong(1f, 32);
                }
            }

            // While the strip is not being dragged, the velocity from the last drag frame is
            // turned into a fling once and then zeroed. Later frames only apply the bounds
            // snap-back.
            if (!hitToPaints)
            {
                PaintsPositionControl(paintsVelocity);
                paintsVelocity = 0;
            }

            RaycastHit hit;
            if (InputS.GetMouseButtonDown(0))
            {
                // Тапы по палитре или panel'ке! :3
                Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance);
                if (hit.collider != null)
                {
                    // A tap on any collider outside the panel closes the menu. Taps that hit no
                    // collider leave everything unchanged.
                    if (!(hit.collider.gameObject.name == "Menu" ||
                          hit.collider.gameObject.name == "Paints" ||
                          hit.collider.gameObject.name.Contains("paint_"  ) ||
                          hit.collider.gameObject.name.Contains("tool_") ||
                          hit.collider.gameObject.name == "MenuButton"))
                    {
                        ShowMenu = false;
                    }
                    else if (hit.collider.gameObject.name == "Paints" ||
                    hit.collider.gameObject.name.Contains("paint"))
                    {
                        // Stores the screen-x offset between the strip origin and the finger, so
                        // dragging moves the strip without jumping. It also kills any running
                        // fling or snap tween so the finger takes control.
                        firstPressPos = prevMousePos = new Vector2(InputS.mousePosition.x, InputS.mousePosition.y);
                        diffBetweenMouseAndPaints = mainCamera.WorldToScreenPoint(paints.transform.localPosition).x - firstPressPos.x;
                        hitToPaints = true;
                        if (DOTween.IsTweening(paints.transform))
                            DOTween.Kill(paints.transform);
                    }
                    else if (hit.collider.gameObject.name == "Menu" ||
                        hit.collider.gameObject.name.Contains("tool_"))
                    {
                        firstPressPos = new Vector2(InputS.mousePosition.y, InputS.mousePosition.y);
                        diffBetweenMouseAndPaints = mainCamera.WorldToScreenPoint(paints.transform.localPosition).y - firstPressPos.y;
                        // Starts a menu drag. The menu follows the finger only downward, and the
                        // drag is resolved on release.
                        hitToMenu = true;
                    }
                }
            }
            if (InputS.GetMouseButton(0))
            {
                if (hitToPaints)
                {
                    // свайпы по палитре
                    float velocityDirect = Input.mousePosition.x - prevMousePos.x;
                    prevMousePos = Input.mousePosition;
                    // Pixels per second of horizontal finger movement during this frame. The last
                    // value becomes the fling speed after release.
                    paintsVelocity = velocityDirect / Time.deltaTime;

                    Vector3 screenPos = mainCamera.WorldToScreenPoint(paints.transform.localPosition);
                    Vector3 worldPos = mainCamera.ScreenToWorldPoint(new Vector3(
                        InputS.mousePosition.x + diffBetweenMouseAndPaints,
                        screenPos.y,
                        screenPos.z));
                    paints.transform.localPosition = worldPos;
                }
                else if (hitToMenu)
                {
                    // опускание меню вниз
                    float diff = Input.mousePosition.y - firstPressPos.y;
                    Vector3 screenPos = mainCamera.WorldToScreenPoint(menu.transform.localPosition);
                    Vector3 worldPos = mainCamera.ScreenToWorldPoint(new Vector3(
                        screenPos.x,
                        InputS.mousePosition.y + diffBetweenMouseAndPaints,
                        screenPos.z));

                    // Only drags below the press point move the menu, so the menu cannot be pulled
                    // above its open position.
                    if (diff < 0)
                    {
                        menu.localPosition = worldPos;
                    }
                    // Once dragged below -70, the menu snaps fully closed and the drag ends
                    // immediately.
                    if (menu.localPosition.y < -70)
                    {
                        hitToMenu = false;
                        ShowMenu = false;
                    }
                }
                else if (pickToolSelected)
                {
                    Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance);
                    // The eyedropper samples only colliders whose names contain "goPic_". It reads
                    // their material's main texture at the touch UV on every frame the finger is
                    // held.
                    if (hit.collider != null && hit.collider.gameObject.name.Contains("goPic_"))
                    {
                        Texture2D texture = (Texture2D)hit.collider.gameObject.GetComponent<MeshRenderer>().material.mainTexture;
                        Vector2 pixelUV = Vector2.zero;
                        try
                        {
                            pixelUV = hit.textureCoord;
                        }
                        catch (Exception)
                        {
                        }
                        Color col = texture.GetPixelBilinear(pixelUV.x, pixelUV.y);
                        // Pure black is swapped for a near-black value, so a picked colour never
                        // compares equal to Color.black.
                        if (col == Color.black)
                        {
                            col = new Color(0.005f, 0.005f, 0.005f, 1);
                        }
                        // The sampled colour is written straight into the swatch created for the
                        // eyedropper, so the swatch updates live as the finger moves.
                        selectedPaintSprite.color = selectedColor = col;
                    }
                }
            }
            if (InputS.GetMouseButtonUp(0))
            {
                // A menu released between 0 and -70 springs back open. A menu dragged further than
                // that was already closed during the drag.
                if (hitToMenu &&
                    menu.transform.localPosition.y < 0 &&
                    menu.transform.localPosition.y >= -70)
                {
                    menu.DOLocalMoveY(0, 0.2f);
                }
                else if (pickToolSelected)
                {
                    // Releasing ends the eyedropper. The picked swatch returns to normal size and
                    // the tool active before the eyedropper is reselected.
                    pickToolSelected = false;
                    paintBtns[selectedPaintNum].transform.DOScale(Vector3.one, 0.2f);
                    SelectTool(lastSelectedToolName);
                }
                // Both drag flags are cleared on every release, so the next Update pass turns the
                // strip's stored velocity into a fling.
                hitToPaints = false;
                hitToMenu = false;
            }

            // все варианты нажатия на кнопки
            for (int i = 0; i < paintBtns.Count; i++)
            {
                // Only the first released swatch is handled in a frame, because every path out of
                // the match hits a break.
                if (paintBtns[i] != null)
                if (paintBtns[i].IsUpCheckOnce)
                {
                    // выбор цвета из палитры
                    selectedPaintSprite = paintBtns[i].GetComponent<tk2dSprite>();
                    paintSelector.SetParent(paintBtns[i].transform);
                    paintSelector.localPosition = new Vector3(0, 0, 0.5f);
                    paintSelector.localScale = Vector3.one;
                    isMagicColor = false;
                    if (i == selectedPaintNum)
                    {
                        // A double-click or long press on the swatch that is already selected
                        // opens the colour editor. It then breaks before reselecting, so
                        // selectedColor keeps its value.
                        if (paintBtns[i].IsDoubleClick || paintBtns[i].isLongPress)
                        {
                            ShowColorChoose(paintBtns[i].transform.position, paintBtns[i].GetComponent<tk2dSprite>());
                            break;
                        }
                    }
                    selectedPaintNum = i;
                    selectedColor = selectedPaintSprite.color;

                    // Only basic and drawingOnly recolour the active tool's icon. The eraser keeps
                    // its neutral icon.
                    if (toolName != "tool_eraser" && (panelMode == PanelMode.basic || panelMode == PanelMode.drawingOnly))
                    {
                        var toolIconTr = menu.Find(toolName);
                        toolIconTr.GetComponent<tk2dSprite>().color = IsBrightColor(selectedColor) ? ColorUtils.HexToColor("EEEEEE") : Color.white;
                        var icon = toolIconTr.Find("icon").GetComponent<tk2dSprite>();
                        // isMagicColor was cleared just above, so the icon always takes the
                        // selected swatch colour here.
                        icon.color = isMagicColor ? Color.white : selectedColor;
                        icon.SetSprite(toolName);
                    }
                    break;
                }
            }
            // This else-if chain handles at most one of the magic, menu and tool buttons per
            // frame, in the order written.
            if (magicColorBtn != null && magicColorBtn.IsUpCheckOnce)
            {
                // кнопка "магический цвет"
                paintSelector.SetParent(magicColorBtn.transform);
                paintSelector.localPosition = new Vector3(0, 0, 0.5f);
                paintSelector.localScale = Vector3.one;
                isMagicColor = true;
                // An index of -1 marks the magic colour. Code that indexes paintBtns with
                // selectedPaintNum needs a real swatch selected first, as the pickBtn branch
                // ensures.
                selectedPaintNum = -1;

                if (toolName != "tool_eraser" && (panelMode == PanelMode.basic || panelMode == PanelMode.drawingOnly))
                {
                    var iconSp = menu.Find(toolName).Find("icon").GetComponent<tk2dSprite>();
                    iconSp.color = Color.white;
                    iconSp.SetSprite(toolName + "Magic");
                }
            }
            else if (menuBtn != null && menuBtn.IsUpCheckOnce)
            {
                // нажатие на кнопку "показать / скрыть меню"
                ShowMenu = !menuShown;
                menuUsed++;
                // The press count is saved at once, so the hint pulse stays off after three
                // presses even in later sessions.
                PlayerPrefs.SetInt("DrawMenuUsedTimes", menuUsed);
                menuUseTimer = 0;
            }
            else if (pencilBtn != null && pencilBtn.IsUpCheckOnce)
            {
                // выбор карандаша
                SelectTool(pencilBtn.name);
                // The pencil, brush, bucket and eraser branches each record themselves as the tool
                // to return to after the eyedropper. Zoom and the eyedropper do not.
                lastSelectedToolName = pencilBtn.name;
                pickToolSelected = false;
            }
            else if (brushBtn != null && brushBtn.IsUpCheckOnce)
            {
                // выбор кисточки
                SelectTool(brushBtn.name);
                lastSelectedToolName = brushBtn.name;
                pickToolSelected = false;
            }
            else if (bucketBtn != null && bucketBtn.IsUpCheckOnce)
            {
                // выбор ведра
                SelectTool(bucketBtn.name);
                lastSelectedToolName = bucketBtn.name;
                pickToolSelected = false;
            }
            else if (eraseBtn != null && eraseBtn.IsUpCheckOnce)
            {
                // выбор ластика
                SelectTool(eraseBtn.name);
                lastSelectedToolName = eraseBtn.name;
                pickToolSelected = false;
            }
            else if (pickBtn != null && pickBtn.IsUpCheckOnce)
            {
                // выбор пипетки
                if (isMagicColor)
                {
                    // When the magic colour is active, the first swatch is selected first. This
                    // gives InsertNewPaintToPaints a valid index to clone and insert at.
                    selectedPaintSprite = paintBtns[0].GetComponent<tk2dSprite>();
                    paintSelector.SetParent(paintBtns[0].transform);
                    paintSelector.localPosition = new Vector3(0, 0, 0.5f);
                    isMagicColor = false;
                    selectedPaintNum = 0;
                }
                SelectTool(pickBtn.name);
                // Adds a white swatch, or reuses the selected one when the strip is full, and
                // makes it the target for sampled colours. The strip then scrolls it into view.
                selectedPaintSprite = InsertNewPaintToPaints();
                pickToolSelected = true;
                RewindToScreenSelectedPaint();
            }
            else if (zoomBtn != null && zoomBtn.IsUpCheckOnce)
            {
                // зум.
                SelectTool(zoomBtn.name);
                // The zoom and undo flags stay true until other code reads and clears them.
                // SelectTool only toggles the zoom icon, so the current drawing tool is kept.
                zoomPressed = true;
                pickToolSelected = false;
            }
            else if (undoBtn != null && undoBtn.IsUpCheckOnce)
            {
                undoPressed = true;
            }
        }

        bool IsBrightColor(Color color)
        {
            // A colour counts as bright when r + g + b exceeds 2.91. White (3.0) qualifies, while
            // (1, 1, 0.9), which sums to 2.9, does not.
            return color.r + color.g + color.b > 0.97f * 3;
        }

        void ShowColorChoose(Vector3 initPos, tk2dSprite paintSprite)
        {
            // Returns at once if the picker is already open, so a repeated long press does not
            // open a second one.
            if (ColorPicker.IsShown) return;

            paintBtns[selectedPaintNum].transform.DOScale(Vector3.one, 0.2f);
            
            colorChooseInitPos = initPos;
            colorChooseInitPos.z = -450;

            ShowMenu = false;

            ColorPicker.Show(transform, colorChooseInitPos, paintSprite.color);
            ColorPicker.SubscribeToColorSelect(() =>
            {
                // The callback runs later. If the magic colour was selected meanwhile, the picked
                // colour is ignored; otherwise it overwrites the swatch sprite captured when the
                // picker opened.
                if (selectedPaintNum >= 0)
                {
                    paintSprite.color = selectedColor = ColorPicker.SelectedColor;

                    if (panelMode == PanelMode.basic || panelMode == PanelMode.drawingOnly)
                    {
                        var toolIconTr = menu.Find(toolName);
                        toolIconTr.GetComponent<tk2dSprite>().color = IsBrightColor(selectedColor) ? ColorUtils.HexToColor("EEEEEE") : Color.white;

                        if (toolName != "tool_eraser")
                            toolIconTr.Find("icon").GetComponent<tk2dSprite>().color = isMagicColor ? Color.white : selectedColor;
                    }
                }
            });
        }

        void RewindToScreenSelectedPaint()
        {
            // If the selector sits left of the area the menu covers, the strip moves right by the
            // overshoot plus one step. If it lies past the right edge, the strip moves left by the
            // overshoot plus half a step.
            if (paintSelector.position.x < -ScreenWidth / 2 + menuWidth)
            {
                float shift = paintSelector.position.x + (ScreenWidth / 2 - menuWidth);
                // Duration grows with distance: a 500-unit shift takes 0.0004 * 500 = 0.2 s.
                paints.DOLocalMoveX(paints.localPosition.x - shift + paintStep, 0.0004f * Mathf.Abs(shift))
                    .SetEase(Ease.InOutSine);
                return;
            }
            if (paintSelector.position.x > ScreenWidth / 2)
            {
                float shift = Math.Abs(paintSelector.position.x - (ScreenWidth / 2));
                paints.DOLocalMoveX(paints.localPosition.x - shift - paintStep / 2, 0.0004f * Mathf.Abs(shift))
                    .SetEase(Ease.InOutSine);
                return;
            }
        }

        /// <summary>
        /// Предыдущий новый выбранный инструмент
        /// </summary>
        string lastSelectedToolName = "";

        /// <summary>
        /// Текущий выбранный инструмент
        /// </summary>
        string toolName = "";

        /// <summary>
        /// Смена инструмента
        /// </summary>
        void SelectTool(string name)
        {
            // These are local copies, so the eraser and eyedropper can show a neutral, non-magic
            // icon without changing the selected colour state.
            bool magicColor = isMagicColor;
            Color tintColor = magicColor ? Color.white : selectedColor;

            // With this feature flag, picking any tool closes the menu and continues. Otherwise,
            // picking the current tool again only closes the menu and returns.
            if (Features.HasFlag("hideDrawMenuByTap"))
            {
                ShowMenu = false;
            }
            else if (toolName == name)
            {
                ShowMenu = false;
                return;
            }

            // Zoom toggles its icon between the zoomIn and zoomOut sprites. It returns before
            // drawMode, the highlight or toolName change, so the previous tool stays active.
            if (name == "tool_zoom")
            {
                var icon = menu.Find(name).Find("icon").GetComponent<tk2dSprite>();
                if (icon.CurrentSprite.name == "tool_zoomIn")
                    icon.SetSprite("tool_zoomOut");
                else
                    icon.SetSprite("tool_zoomIn");
                return;
            }
            else
            {
                switch (name)
                {
                    case "tool_pencil":
                        brushSize = 8;
                        drawMode = ColorUtils.DrawMode.Paint;
                        break;
                    case "tool_brush":
                        brushSize = 32;
                        drawMode = ColorUtils.DrawMode.Paint;
                        break;
                    // The bucket leaves brushSize as it was. Switching from pencil to bucket and
                    // back to pencil keeps the size at 8.
                    case "tool_bucket":
                        drawMode = ColorUtils.DrawMode.Fill;
                        break;
                    case "tool_eraser":
                        brushSize = 32;
                        drawMode = ColorUtils.DrawMode.Erase;
                        magicColor = false;
                        tintColor = menuIconDefColor;
                        break;
                    case "tool_pick":
                        drawMode = ColorUtils.DrawMode.None;
                        magicColor = false;
                        tintColor = menuIconDefColor;
                        break;
                    // Any unknown name, such as tool_marker, disables drawing by setting drawMode
                    // to None.
                    default:
                        drawMode = ColorUtils.DrawMode.None;
                        break;
                }
            }

            // исправление предыдущего инструмента
            var tool = menu.Find(toolName);
            // Transform.Find returns null when no child matches, so a placeholder or unknown
            // previous name skips the reset.
            if (tool != null)
            {
                var icon = tool.Find("icon").GetComponent<tk2dSprite>();
                icon.SetSprite(toolName);
                icon.color = menuIconDefColor;
                // An alpha of zero hides the previous tool's highlight background.
                tool.GetComponent<tk2dSprite>().color = new Color(1, 1, 1, 0);
            }

            // выделение текущего выбранного инструмента
            toolName = name;
            tool = menu.Find(name);
            if (tool != null)
            {
                // The highlight background is slightly darker (EEEEEE) for near-white colours, so
                // it stays visible behind a very bright icon.
                tool.GetComponent<tk2dSprite>().color = IsBrightColor(selectedColor) ? ColorUtils.HexToColor("EEEEEE") : Color.white;
                var icon = tool.Find("icon").GetComponent<tk2dSprite>();
                icon.color = tintColor;
                icon.SetSprite(toolName + (magicColor ? "Magic" : ""));
            }

            // The menu button shows the active tool's sprite. The ShowMenu animation later
            // replaces it with "dots" while the menu is open.
            menuBtn.GetComponent<tk2dSprite>().SetSprite(name);
        }

        /// <summary>
        /// Устанавливает значение для сообщения о закрытости меню
        /// </summary>
        bool ShowMenu
        {
            get { return menuShown; }
            set
            {
                menuShown = value;
                // The open position is y = 0 and the hidden position is 45 - menuHeight. The
                // button sprite switches only when the 0.3 s slide completes, using the menuShown
                // and toolName values at that moment.
                menu.DOLocalMoveY(menuShown ? 0 : 45 - menuHeight, 0.3f)
                    .SetEase(Ease.OutSine).OnComplete(() =>
                    { menuBtn.GetComponent<tk2dSprite>().SetSprite(menuShown ? "dots" : toolName); });
            }
        }

        /// <summary>
        /// Хит на кнопку palletse
        /// </summary>
        bool hitToPaints = false;

        /// <summary>
        /// Хит на кнопку меню
        /// </summary>
        bool hitToMenu = false;

        /// <summary>
        /// Выбран ли инструмент пипетки
        /// </summary>
        bool pickToolSelected = false;

        /// <summary>
        /// Нажата ли кнопка zoom'а?
        /// </summary>
        public bool zoomPressed = false;

        /// <summary>
        /// Нажата ли кнопка undo?
        /// </summary>
        public bool undoPressed = false;

        /// <summary>
        /// Позиция соприкосновения для перетягивания поля с кисточками
        /// и меню
        /// </summary>
        Vector2 firstPressPos;

        /// <summary>
        /// Разница между позицией точки касания и позиции центра полосы 
        /// с кисточками палитры
        /// </summary>
        float diffBetweenMouseAndPaints;

        
        /// <summary>
        /// Добавить новый цвет в общую палитру
        /// </summary>
        /// <returns>Спрайт, к которому прикреплена кисточка добавленного цвета</returns>
        tk2dSprite InsertNewPaintToPaints()
        {
            tk2dSprite result;
            if (paintBtns.Count < maxPaintsNum)
            {
                // The selector is moved out of the selected swatch before cloning. Instantiate
                // copies child objects, so this keeps a second selector out of the clone.
                paintSelector.SetParent(paints);

                // вставка цвета в палитру
                var newBtn = Instantiate(paintBtns[selectedPaintNum]);
                newBtn.transform.SetParent(paints);
                newBtn.transform.localPosition = paintBtns[selectedPaintNum].transform.localPosition;
                newBtn.ScaleDef = 1;

                // новый цвет выбирается по умолчанию
                paintSelector.SetParent(newBtn.transform);

                result = newBtn.GetComponent<tk2dSprite>();
                result.color = selectedColor = Color.white;
                // The new swatch takes over the selected index, so selectedPaintNum now points at
                // it. For example, with index 2 out of 5, the old swatches 2 to 4 become 3 to 5.
                paintBtns.Insert(selectedPaintNum, newBtn);

                // цвет сдвигает те цвета, что следуют после него, на одну кнопку вправо
                for (int i = selectedPaintNum + 1; i < paintBtns.Count; i++)
                {
                    // Each shifted swatch slides one step right over 0.2 s, opening a gap at the
                    // clone's position.
                    paintBtns[i].transform.DOLocalMoveX(
                        paintBtns[i].transform.localPosition.x + paintStep,
                        0.2f);
                }

                // анимация появления нового цвета 
                newBtn.transform.localScale = nearZeroVector;

                var collider = paints.GetComponent<BoxCollider>();
                Vector3 size;
                size = collider.size;
                paintsWidth = size.x = Mathf.Clamp(paintStep * (paintBtns.Count + 1), ScreenWidth - menuWidth, 100 * ScreenWidth);
                collider.center = new Vector3(size.x / 2, 0, 0);
                collider.size = size;
            }
            else
            {
                // At the cap no swatch is added. The eyedropper then overwrites the colour of the
                // selected swatch.
                result = paintBtns[selectedPaintNum].GetComponent<tk2dSprite>();
            }
            
            // Both paths enlarge the target swatch to mark it during sampling. The release handler
            // in Update scales it back to 1.
            result.transform.DOScale(Vector3.one * 1.2f, 0.2f);
            return result;
        }

        tk2dSprite selectedPaintSprite;

        float menuUseTimer = 0;
        /// <summary>
        /// Counts menu button presses and is loaded from PlayerPrefs in Init. The markWords modes
        /// force it to 3.
        /// </summary>
        int menuUsed = 0;

        float paintsVelocity = 0;
        void PaintsPositionControl(float velocity)
        {
            // Speeds are scaled by 0.01, so flings start only above 100 px/s. A 300 px/s swipe
            // gives 3, which moves the strip 3 * 3 * 3.5 = 31.5 units over 0.3 s, with the sign of
            // the swipe.
            velocity = 0.01f * velocity;
            if (Mathf.Abs(velocity) > 1)
            {
                int sign = Math.Sign(velocity);
                paints.transform.DOLocalMoveX(paints.transform.localPosition.x + sign * velocity * velocity * 3.5f, 0.1f * Mathf.Abs(velocity));
            }
            // Whenever the strip is past either limit, any running tween is stopped and it snaps
            // back over 0.12 s. The left edge may not pass menuWidth, and the right end may not
            // move left of ScreenWidth - paintsWidth.
            if (paints.transform.localPosition.x > menuWidth || paints.transform.localPosition.x < -paintsWidth + ScreenWidth)
            {
                if (DOTween.IsTweening(paints.transform))
                    DOTween.Kill(paints.transform);
                if (paints.transform.localPosition.x > menuWidth)
                    paints.transform.DOLocalMoveX(menuWidth, 0.12f);
                else
                    paints.transform.DOLocalMoveX(-paintsWidth + ScreenWidth, 0.12f);
            }
            
        }

        /// <summary>
        /// The default matches the brush. Only pencil (8), brush and eraser (32) change it.
        /// </summary>
        int brushSize = 32;
    }
}
