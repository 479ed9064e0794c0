/*
 * Runs a crossword task. It builds a grid of letter cells from horizontal and vertical word data,
 * lets the player pick a word by tapping one of its letters, and reads characters from a hardware,
 * system touch-screen or on-screen custom keyboard. Each character is written into the selected
 * cell, recorded in lettersGridInput, checked against the answer, and solved words and progress
 * are saved. Start asks the base class to load areas; the SetAreas callback builds the description
 * panel, the optional custom keyboard and the grid, then restores saved input before SetTask.
 * Update runs selection and typing every frame: a tap goes through SelectWordByLetter and
 * SelectingNewWord (move the areas, zoom to the word), and typed characters are applied and
 * checked with CheckWordCorrect. All methods share one word numbering: horizontal words come
 * first, vertical words follow offset by the horizontal count, and wordsIdxGrid maps each word to
 * its grid cells.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using Cyvibex.Utils;
using System.Linq;
using DG.Tweening;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Results;
using Cyvibex.L10n;

namespace Cyvibex.TaskScripts
{
	/// <summary>
	/// Crossword task behaviour. Grid cells hold one letter object each; a letter object named
	/// "ltr" still accepts typing, while one renamed "lt_" is locked as correct. Update,
	/// UnSelectWord, the hint code and the tap test all branch on that name.
	/// </summary>
	public class TaskCrosswordScript : TaskScript
    {
        /// <summary>
        /// Task model cast from InitCurrentTask; when it is null Start returns before anything is
        /// built.
        /// </summary>
        private TaskCrossword task;
        private GameObject oTitleBubbleArea;

		private Vector2 workAreaSize;
        private Vector2 descriptionPanelSize;
        private Vector2 descrBubbleSize;

        private GameObject letterPrefab;

        /// <summary>
        /// Vertical word data. Its words get word indexes after all horizontal words.
        /// </summary>
        private CwData[] m_vWordsData;
        /// <summary>
        /// Horizontal word data. Its words get word indexes starting at 0.
        /// </summary>
        private CwData[] m_hWordsData;

        /// <summary>
        /// Word index to the flat row-major grid cell indexes of its letters, in letter order. A
        /// crossing cell appears in the lists of both its words.
        /// </summary>
        private Dictionary<int, List<int>> wordsIdxGrid = new Dictionary<int, List<int>>();
        /// <summary>
        /// One entry for each word start, pairing the word index with its clue number; sorted by
        /// number once the grid is built and walked by AutoSelectNextWordNumber.
        /// </summary>
        private List<WordNumEx> wordNums = new List<WordNumEx>();

        /// <summary>
        /// Characters gathered for the current frame from every input source; cleared at the end of
        /// each Update. The string "\b" stands for backspace.
        /// </summary>
        private string inputStr = string.Empty;
        /// <summary>
        /// Input from the custom keyboard, the system touch keyboard or a letter hint, merged into
        /// inputStr on the next Update.
        /// </summary>
        private string inputStrTouch = string.Empty;
        /// <summary>
        /// Last tapped letter and the word chosen for it; tapping the same letter again switches to
        /// its crossing word.
        /// </summary>
        private Transform lastSelectedLetter;
        private int inxLastSelectedWord = -1;
        /// <summary>
        /// Face sprite of the cell that receives the next typed character; it moves forward or back
        /// as letters are entered or deleted.
        /// </summary>
        private SunSprite selectedLetter = null;
        private string descriptionText = string.Empty;
        private string newdescrText = string.Empty;
        /// <summary>
        /// Index of the selected word, or -1 when none is selected.
        /// </summary>
        private int inxWordSel = -1;

        /// <summary>
        /// Grid position and scale taken at build time; wordsScaleReset tweens back to them after a
        /// zoom.
        /// </summary>
        private Vector3 wordsPosStart = Vector3.zero;
        private Vector3 wordsScaleStart = Vector3.zero;
        private Color wordSelectedColor;
        private Color correctColor;
        private Color letterColorDef;
        private Color letterBgColorDef;
        private bool isSimplePref = false;
        private Color customKeybBgColor = new Color(0.3f, 0.3f, 0.3f, 0.7f);

        private CustomParticles pEmitter = null;

        private Transform gridTrf = null;

        /// <summary>
        /// Y of the keyboard's top edge in local coordinates (screen centre at 0). The previous
        /// value is -1000 while the areas are in default layout, and taps test it against
        /// -ScreenHeight/2 + 50 to see whether a zoom is active.
        /// </summary>
        private float keybPosY_top = 0;
        private float keybPosY_top_prev = -1000;
        private float titleAreaDefPosY = 0;
        /// <summary>
        /// True from the request to open the system keyboard until it reports its final position.
        /// </summary>
        private bool isOpeningKeyb = false;
        private float openKeybStartedTime = 0;
        /// <summary>
        /// Tween duration for the title and work area moves; other moves use
        /// PERCENT_WIDTH_TO_MOVE_IN as their duration.
        /// </summary>
        private float moveDuration = 0.3f;

        private GameObject descriptionPanelObj;
        private BubbleUI_Script descriptionBubbleScrt;
        private string[] descriptTexts = null;
        /// <summary>
        /// Set while AnimateAutoSelection runs. Update then reads and throws away all input so keys
        /// pressed during the transition are not applied.
        /// </summary>
        private bool isIgnoringInput = false;
        /// <summary>
        /// True after setZoomAnim has moved the areas into typing layout; SetAreasToDefPos clears
        /// it.
        /// </summary>
        private bool isAreasOnTop = false;
        /// <summary>
        /// Chosen in Start from the task's keyboard type; it selects between the on-screen custom
        /// keyboard and the system touch keyboard in nearly every layout method.
        /// </summary>
        private bool isCustomKeyboard = false;
        private bool isQwertyKeyb = true;
        private bool isZoomMode = false;
        private Vector2 titleAreaSize = Vector2.zero;
        private float topBarPosBottom = 0;
        private float descrPosBottom = 0;
        private float custKeybHiddenPosY = 0;
        private float custKeybShownPosY = 0;

        private Vector3 findBtnPos = Vector3.zero;
        private ButtonS_UI findBtnScrt;

        private float workAreaDefPosY = 0;
        private float workAreaDefHeight = 0;
        private float workAreaHeightNew = 0;
        private float workAreaNewPosY = 0;
        private float descrHiddenPozY = 0;

        /// <summary>
        /// Cell objects of the grid in row-major order; an empty cell has no letter child.
        /// </summary>
        private GameObject[] lettersGrid = null;
        /// <summary>
        /// Typed letter per cell, parallel to lettersGrid. Null or empty means no input;
        /// CheckWordCorrect and SaveResult read only this array, not the displayed text.
        /// </summary>
        private string[] lettersGridInput = null;
        private bool isDescripOnTop = false;

        private float customKeybHeight = 0;
        private CustomKeyboard customKeyboard;
        private Transform keybTrf;
        private Vector2 keybAreaSize;
        private GameObject[] keybLettersObjs = null;

        /// <summary>
        /// Not changed in the code shown, so it stays true. Correct typed letters therefore keep
        /// the name "ltr", simulated hint input is not stored in lettersGridInput, and
        /// InterruptHideWordLetters restores letters shown by a hint.
        /// </summary>
        private bool isRestoreLetterAfterHint = true;

        /// <summary>
        /// Guards the zoom reset on system keyboard close so it runs once per close.
        /// </summary>
        private bool isStartMoveAnim = false;
        private Transform tLetterSel = null;
        /// <summary>
        /// Tap gesture state: 0 idle, 1 after a press was handled, 2 after a release was handled or
        /// after a press on an object that is not a letter. It keeps one press or release from
        /// being handled twice and makes a press off the letters skip the release.
        /// </summary>
        private int mouseDoubleClickProtection = 0;
        /// <summary>
        /// Word the hand-helper animation works on; during that animation a tap selects this word
        /// instead of the one picked from the letter.
        /// </summary>
        private int wordIdxForAnimHelper = -1;
        /// <summary>
        /// Cell of letter 0 of every word, filled by ShowWordsFirstLetters.
        /// </summary>
        private int[] firstLettersIdxs = null;

        /// <summary>
        /// Coroutine handles are kept so a running effect can be stopped or can block a new one;
        /// each coroutine clears its own handle when it ends.
        /// </summary>
        private Coroutine showWordsCoroutine;
        private Coroutine HideWordLettersCo;
        private CustomParticles customParticles;

        private Coroutine OpenSelectedLetterEffectCo = null;
        private Coroutine AnimHelperLetterCo = null;

        private string strGuiTest = string.Empty;

        /// <summary>
        /// Pairs a word index with the clue number drawn at its first letter.
        /// </summary>
        private struct WordNumEx
        {
            public int wordIdx;
            public int wordNum;
        }

        // Use this for instancialize
        private void Start()
		{
            // Setup ends early without a crossword task model, so no grid or areas are created.
            task = (TaskCrossword) InitCurrentTask();
            if (task == null)
            {
                return;
            }

            // Any keyboard type other than None uses the on-screen custom keyboard instead of the
            // system one.
            isCustomKeyboard = task.keyboardType != CustomKeyboard.KeybType.None;
            isZoomMode = task.isZoomMode;
            Main.SendEvent("TaskCrossword", new Dictionary<string, object> { { "CustomKeyboard", isCustomKeyboard } });

            // Keyboard top starts at the screen bottom plus the navigation bar height, which means
            // no keyboard is covering the screen yet.
            keybPosY_top = - CyvibexController.ScreenHeight / 2f + CyvibexController.GetNaviBarHeight();
            
            // Only logs; an empty vertical list still builds, and CreateWordsGrid then sizes rows
            // from the horizontal word count.
            if (task.vcwData.Length < 1)
            {
                Debug.LogWarning("No vcwData found!");
            }
            this.m_vWordsData = task.vcwData;
            this.m_hWordsData = task.hcwData;

            // A missing title becomes an empty string so later text code does not receive null.
            if (task.title == null || task.title.Length <= 0)
            {
                Debug.LogWarning("No title text!");
                task.title = string.Empty;
            }
            
            // Bottom edge of the top bar, taken as 35% of its height below the top of the screen;
            // the typing layout places areas under it.
            topBarPosBottom = CyvibexController.ScreenHeight / 2f - ScorePanel.topbarHeight * 0.35f;

            // The grid and panels are built in SetAreas once the areas are loaded, so most fields
            // stay unset until that callback runs.
            LoadTaskAreas(SetAreas);
        }

        /// <summary>
        /// Callback for loaded areas. The "bubble" area is the title and the "work" area hosts the
        /// description panel, the optional custom keyboard and the grid. LoadResult runs after the
        /// loop because it writes into grid cells that only exist after CreateWordsGrid.
        /// </summary>
        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "bubble")
                {
                    oTitleBubbleArea = areasData[i].oArea;

                    Vector3 localPos = oTitleBubbleArea.transform.localPosition;
                    // Moves the title to local z -100; its y and collider size are kept so
                    // SetAreasToDefPos and the work area sizing can return to or measure from it.
                    localPos.z = -100;
                    oTitleBubbleArea.transform.localPosition = localPos;
                    titleAreaDefPosY = localPos.y;
                    titleAreaSize = oTitleBubbleArea.GetComponent<BoxCollider>().size;
                }
                if (areasData[i].name == "work")
                {
                    // Without the base class work area object there is nothing to build the grid
                    // on, so this area is skipped.
                    if (oWorkArea == null) { continue; }
                    workAreaSize = oWorkArea.GetComponent<BoxCollider>().size;
                    // The description panel spans the screen width and is seven paddings tall.
                    descriptionPanelSize = new Vector2(CyvibexController.ScreenWidth, CyvibexController.padding * 7);

                    descriptionPanelObj = SunSprite.CreateSpriteFromTexture("DescriptionPanel",
                        transform, descriptionPanelSize, "Textures/bg-option", false, false, 0,0, TaskUtils.Anchor.MiddleCenter, true).gameObject;

                    Vector3 hintPanelPos = descriptionPanelObj.transform.localPosition;
                    // Hidden position of the panel: just below the work area's bottom edge, offset
                    // by half the panel height and one padding.
                    hintPanelPos.y = descrHiddenPozY = (oWorkArea.transform.localPosition.y - oWorkArea.GetComponent<BoxCollider>().size.y / 2)
                                                                    - descriptionPanelSize.y / 2 - CyvibexController.padding;
                    hintPanelPos.z = -CyvibexController.ScreenHeight * PERCENT_WIDTH_TO_MOVE_IN;

                    // The clue bubble takes 85% of the panel width; the rest on the right holds
                    // the find-letter button.
                    descrBubbleSize = new Vector2(descriptionPanelSize.x * 0.85f, descriptionPanelSize.y);

                    descriptionBubbleScrt = TaskUtils.CreateBubble(" ", descrBubbleSize, "DescriptionBubble",
                        descriptionPanelObj.transform, -CyvibexController.padding, false, 0, 0,
                        new Vector4(CyvibexController.padding * (isCustomKeyboard ? 4 : 1), 0, 0, CyvibexController.padding * 1.2f), "Textures/bg-option",
                        new Color(1, 1, 1, 0.93f), areasData[i].fontColor, areasData[i].itemsFontEffectColor, false).GetComponentInChildren<BubbleUI_Script>();
                    
                    // Left-aligns the bubble in the panel and places the button right after it.
                    // Example: panel width 1000 and bubble 850 give p_x = -500 + 425 = -75, and
                    // the button centre at -75 + 425 + half the button width.
                    float p_x = 0 - descriptionPanelSize.x * 0.5f + descrBubbleSize.x * 0.5f;
                    descriptionBubbleScrt.transform.localPosition = new Vector3(p_x, 0, -1);
                    Vector2 findBtnSize = new Vector2(CyvibexController.padding * 5, CyvibexController.padding * 5);
                    float findBtnPosX = p_x + descrBubbleSize.x * 0.5f + findBtnSize.x * 0.5f;
                    findBtnScrt = ButtonS_UI.CreateButtonS(descriptionPanelObj.transform, new Vector3(findBtnPosX, 0, -5), 
                        CyvibexController.ButtonTypes.FindLetter,  findBtnSize);
                    // The find button buys a letter hint for score through OnClickFindBtn.
                    findBtnScrt.SubscribeOnButtonClick(OnClickFindBtn);
                    
                    if (isCustomKeyboard)
                    {
                        // With the custom keyboard, the panel hides fully below the bottom of the
                        // screen instead of under the work area.
                        hintPanelPos.y = descrHiddenPozY = -(CyvibexController.ScreenHeight * 0.5f + descriptionPanelSize.y * 0.5f + CyvibexController.padding * 0.5f);

                        customKeybHeight = CreateCustomKeybObj();
                        // Distance from the title's bottom edge down to the top of the shown
                        // custom keyboard, used as the new work area height. Example: screen
                        // height 1000, nav bar 50, keyboard 150, title bottom at 300: 300 + 500 -
                        // 50 - 150 = 600, which spans from y 300 down to the keyboard top at -300.
                        float titleAreaTopShownPosY = titleAreaDefPosY - titleAreaSize.y * 0.5f +
                                         (CyvibexController.ScreenHeight * 0.5f - CyvibexController.GetNaviBarHeight() - customKeybHeight);

                        Vector3 pos = oWorkArea.transform.localPosition;
                        BoxCollider bx = oWorkArea.GetComponent<BoxCollider>();
                        oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions = workAreaSize = new Vector3(workAreaSize.x, titleAreaTopShownPosY);
                        bx.size = workAreaSize;

                        // Distance from the title bottom to the top of the navigation bar. The
                        // work area centre goes halfway along it: title bottom 300, screen 1000,
                        // nav 50 give 750, so the centre is at 300 - 375 = -75.
                        float titleBottomPos = titleAreaDefPosY - titleAreaSize.y * 0.5f + (CyvibexController.ScreenHeight * 0.5f - CyvibexController.GetNaviBarHeight());
                        pos.y = titleAreaDefPosY - titleAreaSize.y * 0.5f - titleBottomPos * 0.5f;
                        oWorkArea.transform.localPosition = pos;
                    }
                    descriptionPanelObj.transform.localPosition = hintPanelPos;
                    descriptionPanelObj.SetActive(false);

                    // When the area sets no item background colour (equal to new Color()), the
                    // rotating letter prefab is used with built-in colours. Otherwise a plain
                    // circle prefab takes the area's colours.
                    if (areasData[i].itemsBgColor == new Color())
                    {
                        letterPrefab = TaskUtils.CreateRotatingLetterPrefab();
                        Transform faceSpr = letterPrefab.transform.Find("faceSpr");

                        letterColorDef = new Color32(110, 30, 0, 255);
                        faceSpr.Find("letterMesh").GetComponent<ISunText>().color =
                            letterColorDef;

                        letterBgColorDef = faceSpr.GetComponent<SunSprite>().Color = new Color(0.9f, 0.7f, 0.9f, 1);

                        // Unset selected-item colours fall back to light blue for the selected
                        // word and white for correct letters.
                        wordSelectedColor = areasData[i].selectedItemsBgColor == new Color() ? new Color(0.6f, 0.8f, 0.99f, 1) : areasData[i].selectedItemsBgColor;
                        correctColor = areasData[i].selectedItemsFontColor == new Color() ? Color.white : areasData[i].selectedItemsFontColor;
                    }
                    else
                    {
                        letterColorDef = areasData[i].itemsFontColor;
                        letterBgColorDef = areasData[i].itemsBgColor;

                        wordSelectedColor = areasData[i].selectedItemsBgColor;
                        correctColor = areasData[i].selectedItemsFontColor;

                        letterPrefab = TaskUtils.CreateCustomLetterPrefab("circleR32", 55, 0.5f, letterBgColorDef, letterColorDef).gameObject;
                        letterPrefab.AddComponent<LetterScript>();
                        // Marks the plain prefab; CheckAllCorrect skips the final flip animation
                        // for it.
                        isSimplePref = true;
                    }

                    // Needs letterPrefab and the colours chosen above; CreateWordsGrid destroys
                    // the prefab when it is done.
                    CreateWordsGrid(oWorkArea);

                    // Stores the default work area size and position after any custom keyboard
                    // resize above, so SetAreasToDefPos returns to this layout.
                    workAreaDefHeight = workAreaSize.y;
                    workAreaDefPosY = oWorkArea.transform.localPosition.y;
                }
            }
            LoadResult();
            SetTask();
        }

        /// <summary>
        /// Switches to typing layout: the title slides above the screen, the description panel
        /// appears, and the work area is resized and moved so the panel and the keyboard fit below
        /// it. keybTopPos is the keyboard top plus the panel height, passed in by SelectingNewWord.
        /// </summary>
        void SetAreasToTopPos(float keybTopPos)
        {
            Vector3 o_title_Pos = oTitleBubbleArea.transform.localPosition;
            // Title goes half its height plus 10 above the top edge, so it is fully off screen.
            o_title_Pos.y = CyvibexController.ScreenHeight / 2 + titleAreaSize.y / 2 + 10;
            oTitleBubbleArea.transform.DOLocalMove(o_title_Pos, moveDuration);

            Vector3 work_Pos = oWorkArea.transform.localPosition;
            descriptionPanelObj.SetActive(true);

            Vector3 descrip_Pos = descriptionPanelObj.transform.localPosition;
            if (isCustomKeyboard)
            {
                if (!isDescripOnTop)
                {
                    // Panel below the grid: the work area shrinks by the panel height and sits on
                    // top of the panel, which sits on the shown keyboard. From the bottom up:
                    // keyboard top at custKeybShownPosY + keyboard height/2, then the panel, then
                    // the work area centred at half its new height above the panel.
                    workAreaHeightNew = workAreaDefHeight - descriptionPanelSize.y;

                    oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions = workAreaSize = new Vector2(oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions.x, workAreaHeightNew);
                    workAreaNewPosY = custKeybShownPosY + keybAreaSize.y * 0.5f + descriptionPanelSize.y + workAreaHeightNew * 0.5f;
                    descrip_Pos.y = workAreaNewPosY - workAreaHeightNew * 0.5f - descriptionPanelSize.y * 0.5f;
                }
                else
                {
                    // Panel at the top: it goes just under the top bar, the work area keeps its
                    // default height and is centred in the gap between the panel bottom and the
                    // keyboard top.
                    descrip_Pos.y = topBarPosBottom - CyvibexController.padding * 0.5f - descriptionPanelSize.y * 0.5f;
                    workAreaHeightNew = workAreaDefHeight;
                    descrPosBottom = topBarPosBottom - CyvibexController.padding * 0.5f - descriptionPanelSize.y;

                    // Gap from the panel bottom down to the custom keyboard top, which lies at
                    // -ScreenHeight/2 + navigation bar + keyboard height.
                    float spaceBetweenWorkAndKeyboard = descrPosBottom + (CyvibexController.ScreenHeight * 0.5f - CyvibexController.GetNaviBarHeight() - customKeybHeight);
                    
                    workAreaNewPosY = descrPosBottom - spaceBetweenWorkAndKeyboard * 0.5f;
                }

                // Slides the custom keyboard up into view.
                keybTrf.DOLocalMoveY(custKeybShownPosY, PERCENT_WIDTH_TO_MOVE_IN);
            }
            else
            {
                // System keyboard: the work area stretches from the top bar bottom down to
                // keybTopPos. The panel goes one padding below it, in the space the panel height
                // reserved above the keyboard.
                workAreaHeightNew = topBarPosBottom - (isCustomKeyboard? customKeybHeight :  keybTopPos);
                oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions = workAreaSize = new Vector2(oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions.x, workAreaHeightNew);
                workAreaNewPosY = topBarPosBottom - workAreaHeightNew / 2;
                descrip_Pos.y = workAreaNewPosY - workAreaHeightNew / 2 - descriptionPanelSize.y / 2 - CyvibexController.padding;
            }
            descriptionPanelObj.transform.DOLocalMove(descrip_Pos, PERCENT_WIDTH_TO_MOVE_IN);

            work_Pos.y = workAreaNewPosY;
            oWorkArea.transform.DOLocalMove(work_Pos, moveDuration);
        }

        /// <summary>
        /// Undoes SetAreasToTopPos. The work area height is set at once while the title, work area,
        /// panel and keyboard tween back. The panel is deactivated only after its slide finishes,
        /// so it stays visible while moving.
        /// </summary>
        void SetAreasToDefPos()
        {
            Vector3 o_title_Pos = oTitleBubbleArea.transform.localPosition;
            o_title_Pos.y = titleAreaDefPosY;
            oTitleBubbleArea.transform.DOLocalMove(o_title_Pos, PERCENT_WIDTH_TO_MOVE_IN);

            oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions = new Vector2(oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions.x, workAreaDefHeight);
            workAreaSize = oWorkArea.GetComponent<tk2dSlicedSprite>().dimensions;

            Vector3 work_Pos = oWorkArea.transform.localPosition;
            work_Pos.y = workAreaDefPosY;
            oWorkArea.transform.DOLocalMove(work_Pos, PERCENT_WIDTH_TO_MOVE_IN);

            Vector3 descrip_Pos = descriptionPanelObj.transform.localPosition;
            descrip_Pos.y = descrHiddenPozY;
            descriptionPanelObj.transform.DOLocalMove(descrip_Pos, PERCENT_WIDTH_TO_MOVE_IN)
                .OnComplete(() =>
                {
                    descriptionPanelObj.SetActive(false);
                });
            keybTrf.DOLocalMoveY(custKeybHiddenPosY, PERCENT_WIDTH_TO_MOVE_IN);
            // Lets the next tap re-enter typing layout.
            isAreasOnTop = false;
        }
		
		/// <summary>
		/// Builds the grid from the word data. It sizes rows and columns from the furthest word
		/// ends, creates one letter object per cell and shares a cell where a vertical word crosses
		/// a horizontal one. It fills wordsIdxGrid, descriptTexts and wordNums, then applies preset
		/// or shown letters.
		/// </summary>
		void CreateWordsGrid(GameObject parentArea)
		{
			////////  Find start and end cols  ////////////
			int endColIdx = 0;
			// find end col
			for (int i = 0; i < m_hWordsData.Length; i++)
			{
				// Columns are 1-based: a 5-letter word starting at iCol 3 ends at column 3 + 5 - 1
				// = 7, so the widest such end gives the column count.
				if ((m_hWordsData[i].word.Length + m_hWordsData[i].iCol - 1) > endColIdx)
				{
					endColIdx = m_hWordsData[i].word.Length + (int)m_hWordsData[i].iCol - 1;
				}
			}
            // if no horizontal words - use vertical
            if (endColIdx == 0)
            {
                // Without horizontal words the column count falls back to the number of vertical
                // words.
                endColIdx = m_vWordsData.Length;
            }

            int endRowIdx = 0;
            // find end row
            for (int i = 0; i < m_vWordsData.Length; i++)
            {
                if ((m_vWordsData[i].word.Length + m_vWordsData[i].iRow - 1) > endRowIdx)
                {
                    endRowIdx = m_vWordsData[i].word.Length + (int)m_vWordsData[i].iRow - 1;
                }
            }
            // if no vertical words - use horizontal
            if (endRowIdx == 0)
            {
                endRowIdx = m_hWordsData.Length;
            }

            // Creates the cell objects (rows by columns) in the work area, anchored at the upper
            // centre; the spacing and scale arguments differ for the custom keyboard layout.
            lettersGrid = TaskUtils.CreateObjsGrid(endRowIdx, endColIdx, parentArea, isCustomKeyboard? new Vector2(1, 0.5f) : new Vector2(1, 2),
                TaskUtils.Anchor.UpperCenter, isCustomKeyboard ? 1f : 0.95f); 
			lettersGridInput = new string[lettersGrid.Length];

			// Lays out the cells row by row using the column count.
			TaskUtils.ArrangeObjsGridInRect(lettersGrid, endColIdx);
            // The grid parent is found by the name "GridArea"; it is the transform that
            // setZoomAnim moves and scales.
            gridTrf = oWorkArea.transform.Find("GridArea");
            wordsPosStart = gridTrf.localPosition;
            wordsScaleStart = gridTrf.localScale;

            // Disables the grid area's own collider so it is not a tap target.
            gridTrf.GetComponent<BoxCollider>().enabled = false;

            int colCount = endColIdx;

            // Clue texts, indexed by the shared word index.
            descriptTexts = new string[m_hWordsData.Length + m_vWordsData.Length];

            List<int> cellIdxs = new List<int>();
            // All cells used by horizontal words, so vertical words can detect where they cross an
            // existing letter.
            List<int> cellIdxs_wordsCrossed = new List<int>();
            //////////// Create horizontal words //////////////
            for (int wordIdx = 0; wordIdx < m_hWordsData.Length; wordIdx++)
            {
                int rowIdx = (int)m_hWordsData[wordIdx].iRow - 1;
                
                for (int idxLetter = 0; idxLetter < m_hWordsData[wordIdx].word.Length; idxLetter++)
                {
                    // Row-major cell index with 1-based iRow and iCol: colCount 8, iRow 2, iCol 3,
                    // letter 1 give 8*1 - 1 + 3 + 1 = 11, which is row 1, column 3 counting from
                    // zero.
                    int cellIdx = colCount * rowIdx - 1 + (int)m_hWordsData[wordIdx].iCol + idxLetter;
                    cellIdxs.Add(cellIdx);
                    cellIdxs_wordsCrossed.Add(cellIdx);

                    // A clue number of 0 or less falls back to the word index.
                    int number = m_hWordsData[wordIdx].number > 0 ? m_hWordsData[wordIdx].number : wordIdx;
                    CreateLetterObj(cellIdx, wordIdx, idxLetter, m_hWordsData[wordIdx].word[idxLetter].ToString(), number);
                }
                descriptTexts[wordIdx] = m_hWordsData[wordIdx].description;

                // The list goes into the dictionary and a new list is started for the next word.
                wordsIdxGrid.Add(wordIdx, cellIdxs);
                cellIdxs = new List<int>();
            }

            //////////// Create vertical words //////////////
            for (int wordIdx = 0; wordIdx < m_vWordsData.Length; wordIdx++)
            {
                int rowIdx = (int)m_vWordsData[wordIdx].iRow - 1;

                // Vertical words are numbered after the horizontal ones in every shared array.
                int descrWordIdx = m_hWordsData.Length + wordIdx;
                int number = m_vWordsData[wordIdx].number > 0 ? m_vWordsData[wordIdx].number : descrWordIdx;
                for (int idxLetter = 0; idxLetter < m_vWordsData[wordIdx].word.Length; idxLetter++)
                {
                    // Steps down one row per letter: iRow 1, iCol 4, letter 2 and colCount 8 give
                    // (0 + 2)*8 + 3 = 19.
                    int cellIdx = (rowIdx + idxLetter) * colCount + (int)m_vWordsData[wordIdx].iCol - 1;
                    cellIdxs.Add(cellIdx);

                    // At a crossing the horizontal letter object is reused. It gets the vertical
                    // word as its second word, and a second clue number on the other corner if the
                    // vertical word starts there.
                    if (cellIdxs_wordsCrossed.Contains(cellIdx))
                    {
                        var letterScript = lettersGrid[cellIdx].GetComponentInChildren<LetterScript>();
                        letterScript.inxLetter2 = idxLetter;
                        letterScript.inxWord2 = descrWordIdx;
                        if(idxLetter == 0)
                        {
                            CreateLetterNum(letterScript ,descrWordIdx, number, true);
                        }
                    }
                    else
                    {
                        CreateLetterObj(cellIdx, descrWordIdx, idxLetter, m_vWordsData[wordIdx].word[idxLetter].ToString(), number);
                    }
                }
                descriptTexts[descrWordIdx] = m_vWordsData[wordIdx].description;

                wordsIdxGrid.Add(descrWordIdx, cellIdxs);
                cellIdxs = new List<int>();
            }
            
            // Words are ordered by clue number. The order of equal numbers depends on the sort's
            // internals.
            wordNums.Sort((wn1, wn2) => wn1.wordNum.CompareTo(wn2.wordNum));
            // Applies preset and shown letters to every word; with isForceComplete false, words
            // with neither stay empty.
            for (int i = 0; i < descriptTexts.Length; i++)
            {
                SetWordCompleted(i, false);
            }

            // Only the instances are kept, so the prefab is destroyed.
            Destroy(letterPrefab);
        }

        /// <summary>
        /// Creates one letter object in a cell, scales it to the cell width and records its word
        /// and position in the word. The second-word fields start at -1, meaning no crossing word.
        /// The name "ltr" marks the letter as open for input.
        /// </summary>
        void CreateLetterObj(int iCell, int iWord, int idxLetterInWord, string letterStr, int number)
        {
            GameObject newLetterObj = Instantiate(letterPrefab);
            LetterScript letterScr = newLetterObj.GetComponent<LetterScript>();
            letterScr.inxLetter2 = -1;
            letterScr.inxLetter = idxLetterInWord;
            letterScr.correctLetter = letterStr;
            // Scale that fits the prefab into the cell: cell collider width 60 and prefab width
            // 120 give 0.5.
            float letterScale = lettersGrid[iCell].GetComponent<BoxCollider>().size.x / newLetterObj.GetComponent<BoxCollider>().size.x;
            newLetterObj.transform.localScale = new Vector3(letterScale, letterScale, letterScale);
            newLetterObj.transform.parent = lettersGrid[iCell].transform;
            newLetterObj.transform.localPosition = Vector3.zero;
            letterScr.inxWord = iWord;
            letterScr.inxWord2 = -1;
            newLetterObj.name = "ltr";
            Transform checkObj = newLetterObj.transform.Find("check");

            // Only the rotating prefab has a "check" child. Its letter text starts as a single
            // space and its text objects get override sorting. TweenHelper goes on the face
            // sprite, where BlinkColor and UnSelectWord look for it.
            if (checkObj != null)    // Rotating letter
            {
                checkObj.gameObject.SetActive(false);

                Transform letterMeshObj = newLetterObj.transform.Find("faceSpr");
                letterMeshObj.gameObject.AddComponent<TweenHelper>();
                ISunText letterMesh = letterMeshObj.Find("letterMesh").GetComponent<ISunText>();

                letterMesh.canvasOverrideSorting = true;

                letterMesh.canvasOverrideSorting = true;
                letterMeshObj.Find("topSpr/letterMeshC").GetComponent<ISunText>().canvasOverrideSorting = true;

                letterMesh.text = " ";
            }
            else    // Custom letter
            {
                // The plain prefab holds the sprite and TweenHelper on its root object.
                newLetterObj.AddComponent<TweenHelper>();
                newLetterObj.GetComponentInChildren<ISunText>().canvasOverrideSorting = true;
            }

            // The first letter of each word gets the clue number.
            if (idxLetterInWord == 0)
            {
                CreateLetterNum(letterScr, iWord, number);
            }
        }

        /// <summary>
        /// Registers the word's clue number in wordNums and clones the letter's text object as a
        /// small number label in the top corner: left for the first word of a cell, right for the
        /// second (is2nd). Label positions differ for letters with and without a face sprite.
        /// </summary>
        void CreateLetterNum(LetterScript letterScript, int iWord, int number, bool is2nd = false)
        {
            WordNumEx wordNum;
            wordNum.wordIdx = iWord;
            wordNum.wordNum = number;
            wordNums.Add(wordNum);

            Transform letterMeshObj = letterScript.transform.Find("faceSpr");
            Vector2 letterSize = (letterMeshObj != null)? letterMeshObj.GetComponent<BoxCollider>().size : letterScript.GetComponent<BoxCollider>().size;

            Transform letterMesh = letterMeshObj.Find("letterMesh");

            GameObject newWordNum = GameObject.Instantiate(letterMesh.gameObject);
            newWordNum.name = "numLetterMesh";
            newWordNum.transform.SetParent( letterMeshObj != null? letterMeshObj : letterScript.transform);
            newWordNum.transform.localPosition = letterMeshObj != null?
                new Vector3(is2nd? 21 : -21, 23, -1) : new Vector3(is2nd ? 31 : -31, 31, -1);
            newWordNum.transform.localScale = new Vector3(0.4f, 0.4f, 1);

            ISunText letterTMpro = newWordNum.GetComponent<ISunText>();
            // The number label box is 36% of the letter size; its text is 0.4 scale with font size
            // 30, minimum 5.
            letterTMpro.TextContainerSize = new Vector2(letterSize.x * 0.36f, letterSize.y * 0.36f);
            letterTMpro.FontSize(30, 5);
            letterTMpro.text = number.ToString();
            letterTMpro.canvasOverrideSorting = true;
        }

        /// <summary>
        /// Builds the on-screen keyboard from the uppercase letters of all words, after
        /// GetNotDuplicateLetters is applied, so it holds only keys the answers need. It subscribes
        /// the key handlers, parks the keyboard below the screen, adds a background and returns the
        /// keyboard height.
        /// </summary>
        float CreateCustomKeybObj()
        {
            string allKeybButtonValues = string.Empty;

            foreach(CwData data in m_vWordsData)
            {
                if (data != null)
                {
                    allKeybButtonValues += data.word.ToUpper();
                }
            }

            foreach (CwData data in m_hWordsData)
            {
                if (data != null)
                {
                    allKeybButtonValues += data.word.ToUpper();
                }
            }

            allKeybButtonValues = Utils.TextUtils.GetNotDuplicateLetters(allKeybButtonValues);

            // Screens with safeAspect below 0.57 get a full-width keyboard 20% of the screen tall;
            // others get 90% width and 15% height.
            keybAreaSize = new Vector2(CyvibexController.ScreenWidth * (CyvibexController.safeAspect < 0.57f ? 1f : 0.9f), 
                CyvibexController.ScreenHeight * (CyvibexController.safeAspect < 0.57f ? 0.2f : 0.15f));
            
            Vector2 keybLetterSpace = new Vector2(CyvibexController.padding * (CyvibexController.safeAspect < 0.57f? 0.6f : 1), CyvibexController.padding * 0.7f);

            ISimpleKeyboard keyb = null;

            if (isQwertyKeyb)
            {
                keyb = CustomKeyboard.CreateInstanceWithNewLine(transform, task.keyboardType, allKeybButtonValues, keybAreaSize,
                    CustomKeyboard.BackSpcPos.Default, true, keybLetterSpace, new Vector2(CyvibexController.padding * 0.01f, CyvibexController.padding * 0.01f), task.keybTextBgColorIndex);
            }
            else
            {
                keyb = CustomKeyboard.CreateInstance(transform, task.keyboardType, allKeybButtonValues, true, keybAreaSize,
                    CustomKeyboard.BackSpcPos.Default, true, Vector2.one * CyvibexController.padding * 1.9f, task.keybTextBgColorIndex);
            }

            // The cast assumes both factory methods return a CustomKeyboard.
            customKeyboard = (CustomKeyboard)keyb;
            // Backspace and letter keys only set inputStrTouch; Update applies them on the next
            // frame.
            customKeyboard.SupscribeOnInputEvents(null, OnMouseUpBackSpBtn, OnMouseUpButton);

            // Key objects are kept so AnimHelperLetter can find the key showing a given letter.
            keybLettersObjs = customKeyboard.GetButtonsObjs();

            keybTrf = customKeyboard.transform;
            // Hidden Y puts the keyboard one navigation bar height plus half its own height below
            // the bar's top; the shown Y puts its bottom edge on the bar's top.
            custKeybHiddenPosY = CyvibexController.NaviBarTopYPos - CyvibexController.NaviBarHeight - keybAreaSize.y * 0.5f;
            keybTrf.localPosition = new Vector3(0, custKeybHiddenPosY, -CyvibexController.ScreenHeight * PERCENT_WIDTH_TO_MOVE_IN);

            custKeybShownPosY = CyvibexController.NaviBarTopYPos + keybAreaSize.y * 0.5f;

            // The background covers the keys plus one padding and the navigation bar height. It is
            // shifted down by half the extra height, scaled by its own y scale, so it reaches
            // below the keys.
            Vector2 backgroundDim = new Vector2(CyvibexController.ScreenWidth, keybAreaSize.y + CyvibexController.padding + CyvibexController.NaviBarHeight);

            SunSprite bgdKeyb = SunSprite.CreateSpriteFromTexture("subtitleBgd", customKeyboard.transform, backgroundDim, 
                TaskUtils.CreateTexture2x2(customKeybBgColor), false, false, 0, 0, TaskUtils.Anchor.MiddleCenter);

            bgdKeyb.transform.localPosition = new Vector3(0, -(backgroundDim.y - keybAreaSize.y) * 0.5f * bgdKeyb.transform.localScale.y, 1);

            return keybAreaSize.y;
        }

        public void OnMouseUpBackSpBtn()
        {
            // Backspace becomes the "\b" input that Update handles as a step back.
            inputStrTouch = "\b";
        }

        public void OnMouseUpButton(string btnText, int btnIdx = -1)
        {
            // The key's text becomes next frame's input; btnIdx is not used.
            inputStrTouch = btnText;
        }

        /// <summary>
        /// Pulses the sprite colour toward the target and back with 1000 yoyo loops. The tween is
        /// stored on the sprite's TweenHelper so UnSelectWord can kill it; the sprite must carry
        /// that component.
        /// </summary>
        public void BlinkColor(SunSprite sprite, Color color)
        {
            Tweener tw = DG.Tweening.DOTween.To(() => sprite.Color, x => sprite.Color = x, color, PERCENT_WIDTH_TO_MOVE_IN)
                .SetLoops(1000, LoopType.Yoyo).SetEase(Ease.InOutQuad);
            sprite.GetComponent<TweenHelper>().tweener = tw;
        }

        /// <summary>
        /// Selects a word for a tapped letter: highlights it, blinks the letter, shows its clue and
        /// updates the hint panel. With wordIdx &lt; 0 it picks a word from the letter's two words;
        /// otherwise it uses the given index. Returns true when a word was selected.
        /// </summary>
        private bool SelectWordByLetter(Transform tLetterSel, int wordIdx = -1)
        {
            bool isSelected = false;
            if (wordIdx < 0)
            {
                LetterScript letterScr = tLetterSel.GetComponent<LetterScript>();
                var isWrd1Correct = CheckWordCorrect(letterScr.inxWord);
                var isWrd2Correct = letterScr.inxLetter2 < 0 ? true : CheckWordCorrect(letterScr.inxWord2);
                // Prefers an unsolved word that starts at this cell, the first word before the
                // second. Otherwise it takes the second word when only the first is solved, else
                // the first. A letter without a second word counts that word as solved, so it
                // always resolves to its own word.
                wordIdx = letterScr.inxLetter == 0 && !isWrd1Correct ? letterScr.inxWord : (letterScr.inxLetter2 == 0 && !isWrd2Correct) ? letterScr.inxWord2 :
                    isWrd1Correct && !isWrd2Correct ? letterScr.inxWord2 :
                    letterScr.inxWord;

                // Tapping the same letter again while both its words are unsolved switches between
                // them. Example: a cell at letter 2 of word 0 and letter 0 of word 5 selects word
                // 5 first, then word 0 on the next tap.
                if (inxLastSelectedWord == wordIdx && lastSelectedLetter == tLetterSel && !isWrd1Correct && !isWrd2Correct)
                {
                    wordIdx = wordIdx == letterScr.inxWord ? letterScr.inxWord2 : letterScr.inxWord;
                }
                lastSelectedLetter = tLetterSel;
            }
            
            inxWordSel = wordIdx;
            if (tLetterSel != null && inxWordSel >= 0)
            {
                SunSprite spr = tLetterSel.GetComponentInChildren<SunSprite>();
                // Restores the default colour of the previously highlighted word before the new
                // one is coloured.
                if (inxLastSelectedWord > -1 && inxLastSelectedWord != inxWordSel)
                {
                    UnSelectWord(inxLastSelectedWord, letterBgColorDef);
                    inxLastSelectedWord = -1;
                }

                // UnSelectWord returns true for any index other than -1, so this branch runs
                // whenever a word is selected.
                if (UnSelectWord(inxWordSel, wordSelectedColor))
                {
                    BlinkColor(spr, Color.cyan);
                    selectedLetter = spr;
                    inxLastSelectedWord = inxWordSel;

                    newdescrText = descriptTexts[inxWordSel];
                    // The bubble and hint panel are updated only when the clue text changes.
                    if (descriptionText != newdescrText)
                    {
                        descriptionBubbleScrt.BubbleAllUpdate(newdescrText, "", descrBubbleSize);
                        descriptionText = newdescrText;

                        string tst = string.Empty;

                        if (BibleHintPanel.IsInstance)
                        {
                            // The hint panel reference comes from the text between the first "{"
                            // and the next "}" in the clue, or in the title subtitle when the clue
                            // has none. For "a {b} c" it passes "b".
                            if (newdescrText.IndexOf("{") > -1)
                            {
                                tst = newdescrText;
                            }
                            else
                            {
                                tst = oTitleBubbleArea.GetComponentInChildren<BubbleUI_Script>().SubTitleText;
                            }
                            
                            if (!string.IsNullOrEmpty(tst))
                            {
                                int idx1 = tst.IndexOf("{") + 1;
                                if (idx1 > 0)
                                {
                                    int idx2 = tst.IndexOf("}", idx1);
                                    tst = tst.Substring(idx1, (idx2 - idx1));
                                    BibleHintPanel.Instance.SetBibleTexts(CyvibexController._LessonScene.lesson.bibleTexts, string.Empty, tst);
                                }
                            }
                        }
                    }
                    isSelected = true;
                }
            }
            return isSelected;
        }

        /// <summary>
        /// Runs after a word is solved and blocks input until it ends. It picks the next word right
        /// away, waits, resets the zoom unless the custom keyboard is used without zoom mode, and
        /// then selects the first unsolved letter of that word and zooms to it.
        /// </summary>
        IEnumerator AnimateAutoSelection(int doneIdx, Vector3 donePos)
        {
            isIgnoringInput = true;
            // With followNsequenceNumber the next word follows clue-number order; otherwise it is
            // the unsolved word whose first letter lies nearest the solved one.
            var autoSelectNextWordCo = task.followNsequenceNumber? AutoSelectNextWordNumber(doneIdx) :
                AutoSelectNextWord(doneIdx, donePos);
            yield return new WaitForSeconds(0.5f);

            if (!isCustomKeyboard || isZoomMode)
            {
                wordsScaleReset();
                yield return new WaitForSeconds(0.5f);
            }

            if (autoSelectNextWordCo >= 0)
            {
                // Starting from -1 scans the whole word from letter 0; the result is a grid cell
                // index, not a letter position.
                int idx = GetNextIncorrectLetterIdxByIdx(-1, autoSelectNextWordCo);
                if (idx > -1 && SelectWordByLetter(lettersGrid[idx].transform, autoSelectNextWordCo))
                {
                    SelectingNewWord(true);
                }
            }

            isIgnoringInput = false;
        }

        /// <summary>
        /// Nearest unsolved word measured between world positions of first letters; 77777 is the
        /// starting distance cap. Returns -1 when every other word is solved.
        /// </summary>
        int AutoSelectNextWord(int doneIdx, Vector3 donePos)
        {
            int minDistWordIdx = -1;
            float minDist = 77777;
            // find nearest word to complete selected
            for (int i = 0; i < wordsIdxGrid.Count; i++)
            {
                if (i != doneIdx && !CheckWordCorrect(i))
                {
                    float dist = Vector3.Distance(lettersGrid[wordsIdxGrid[i][0]].transform.position, donePos);
                    if (minDist > dist)
                    {
                        minDist = dist;
                        minDistWordIdx = i;
                    }
                }
            }
            return minDistWordIdx;
        }

        /// <summary>
        /// Finds the solved word's place in wordNums, which is sorted by clue number. It scans
        /// forward for an unsolved word, then wraps to the start. An index not found leaves the
        /// start at 0; -1 means all words are solved.
        /// </summary>
        int AutoSelectNextWordNumber(int doneIdx)
        {
            var wrIdx = 0;
            for (int i = 0; i < wordNums.Count; i++)
            {
                if (wordNums[i].wordIdx == doneIdx)
                {
                    wrIdx = i;
                    break;
                }
            }
            for (int i = wrIdx; i < wordNums.Count; i++)
            {
                var idx = wordNums[i].wordIdx;
                if (!CheckWordCorrect(idx))
                {
                    return idx;
                }
            }
            for (int i = 0; i < wordNums.Count; i++)
            {
                var idx = wordNums[i].wordIdx;
                if (!CheckWordCorrect(idx))
                {
                    return idx;
                }
            }
            return -1;
        }

        /// <summary>
        /// When the helper is interrupted, any pending delayed restore is stopped and the selected
        /// word's letters are restored immediately, without a fade.
        /// </summary>
        protected override void OnInterruptHelper()
        {
            if (inxWordSel > -1)
            {
                if (HideWordLettersCo != null)
                {
                    StopCoroutine(HideWordLettersCo);
                    HideWordLettersCo = null;
                }
                InterruptHideWordLetters(inxWordSel, true);
            }
        }

        /// <summary>
        /// Per-frame driver. It handles tap selection, system keyboard state, then applies at most
        /// one character to the selected cell. After that it moves the selection, checks the
        /// affected words, and at the end clears the per-frame input.
        /// </summary>
        void Update()
		{
            if (!InitBaseTaskUpdate(false, true))
            {
                return;
            }

            // During auto-selection every input source is read and thrown away, so nothing typed
            // in that window is applied later.
            if (isIgnoringInput)
            {
                if (!isCustomKeyboard && CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
                {
                    inputStrTouch = TouchScreenKeyb.getInputChar();
                }
                if (InputS.inputString.Length > 0)
                {
                    foreach (char c in InputS.inputString)
                    {
                        inputStr += c.ToString();
                    }
                }
                
                inputStr = string.Empty;
                inputStrTouch = string.Empty;
                mouseDoubleClickProtection = 0;

                return;
            }

            isCanAnimHelper = true;
            // Set when this frame had a tap or applied input; at the end it stops the hint helper
            // for non-simulated interaction.
            bool gavnokod = false;

            posMouse = InputS.mousePosition;
            if (customKeyboard != null)
            {
                // The custom keyboard gets the pointer position every frame for its key handling.
                customKeyboard.UpdateThis(posMouse);
            }

            if (InputS.GetMouseButtonDown(0) && mouseDoubleClickProtection != 1)
            {
                mouseDoubleClickProtection = 1;
                gavnokod = true;
                tLetterSel = null;

                RaycastHit hit;

                Ray ray = CyvibexController.mainCamera.ScreenPointToRay(posMouse);
                if (Physics.Raycast(ray, out hit, CyvibexController.RayDistance))
                {
                    string hitObjName = hit.collider.transform.name;
                    // Letter objects are recognised by the first three characters of their name,
                    // "ltr" for open and "lt_" for locked letters. The word is chosen on release.
                    if (hitObjName.Substring(0, 3) == "ltr" || hitObjName.Substring(0, 3) == "lt_")
                    {
                        tLetterSel = hit.collider.transform;
                        inxWordSel = -1;
                    }
                    else if (hitObjName == "workArea")
                    {
                        // A tap on the empty work area clears the selection, closes the system
                        // keyboard and, if the layout is zoomed, returns to the default layout.
                        inxWordSel = -1;

                        TouchScreenKeyb.Active = false;
                        strGuiTest += "Try CLOSE Keyb\n";

                        if (keybPosY_top_prev > ( - CyvibexController.ScreenHeight / 2 + 50))
                        {
                            wordsScaleReset();
                        }
                    }
                    else
                    {
                        // A press on any other object makes the release be ignored.
                        mouseDoubleClickProtection = 2;
                    }
                }
            }
            else if (InputS.GetMouseButtonUp(0) && mouseDoubleClickProtection != 2)
            {
                mouseDoubleClickProtection = 2;
                // During the hand-helper animation the tap is forced onto the helper's word
                // instead of the usual choice.
                int letterWordIdx = HandHelper.isAnimation ? wordIdxForAnimHelper : -1;
                if (tLetterSel != null && SelectWordByLetter(tLetterSel, letterWordIdx))
                {
                    bool skipDefKeybInput = false;
                    // System keyboard: the first selection opens it and records the time; the zoom
                    // waits until the keyboard reports its position. With the keyboard already
                    // open, the new word is zoomed at once.
                    if (!isCustomKeyboard && CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
                    {
                        if (!TouchScreenKeyb.Active)
                        {
                            isOpeningKeyb = true;
                            strGuiTest += "Try   TouchKeyb  Open\n";
                            TouchScreenKeyb.Open(TouchScreenKeyboardType.Default, true, false, false);

                            inputStr = string.Empty;
                            inputStrTouch = string.Empty;

                            openKeybStartedTime = Time.realtimeSinceStartup;
                        }
                        else
                        {
                            SelectingNewWord(false);
                        }
                        skipDefKeybInput = true;
                    }

                    if (!skipDefKeybInput)
                    {
                        if (isCustomKeyboard)
                        {
                            inputStrTouch = string.Empty;
                        }
                        // Hardware or custom keyboard: the keyboard top is taken as the screen
                        // bottom plus the navigation bar plus 15% of the screen height, and the
                        // zoom starts right away.
                        keybPosY_top = -CyvibexController.ScreenHeight / 2 + CyvibexController.GetNaviBarHeight() + CyvibexController.ScreenHeight * 0.15f;
                        keybPosY_top_prev = keybPosY_top;

                        SelectingNewWord(!isAreasOnTop);
                    }
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);
                }
            }
            else
            {
                // No press or release this frame re-arms the tap state.
                mouseDoubleClickProtection = 0;
            }

            
            if (!isCustomKeyboard && CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
            {
                if (isOpeningKeyb && TouchScreenKeyb.Active)
                {
                    // Reports a keyboard that stays in the opening state for over 4 seconds; the
                    // start time is then zeroed so the report is sent once.
                    float f = Time.realtimeSinceStartup - openKeybStartedTime;
                    if (openKeybStartedTime > 0 && f > 4)
                    {
                        Dbg.SendEventOnWarning("the keyboard is not open for 4 seconds", "TaskCrossword",
                            "Keyboard", Cyvibex.Common.Settings.Language, CyvibexController._LessonScene.lesson.number);
                        openKeybStartedTime = 0;
                    }
                }

                // On close the zoom is reset once; isStartMoveAnim blocks repeats until the
                // keyboard reports visible again.
                if (TouchScreenKeyb.IsClose())
                {
                    if (!isStartMoveAnim)
                    {
                        isStartMoveAnim = true;
                        strGuiTest += "Keyboard Closed!!! \n";

                        wordsScaleReset();

                        isOpeningKeyb = false;
                    }
                }
                else if (TouchScreenKeyb.visible )
                {
                    if (isOpeningKeyb)
                    {
                        bool isOpenRight = false;
                        keybPosY_top = TouchScreenKeyb.getPosY_top(out isOpenRight);

                        // Once the keyboard reports its real top, zoom to the selected word, or
                        // close the keyboard and reset the zoom if no word is selected.
                        if (isOpenRight)
                        {
                            if (inxWordSel > -1)
                            {
                                SelectingNewWord(true);
                            }
                            else
                            {
                                TouchScreenKeyb.Active = false;

                                if (keybPosY_top > ( - CyvibexController.ScreenHeight / 2 + 50))
                                {
                                    wordsScaleReset();
                                }
                            }
                            isOpeningKeyb = false;
                        }
                        isStartMoveAnim = false;
                    }

                    // Typed characters from the system keyboard are read only after it has opened
                    // and the layout is zoomed. A character arriving calls InputS.InterruptSim.
                    if(!isOpeningKeyb && isAreasOnTop)
                    {
                        inputStr = TouchScreenKeyb.getInputChar();
                        if (!string.IsNullOrEmpty(inputStr))
                        {
                            InputS.InterruptSim();
                        }
                    }
                }
            }

            if (InputS.inputString.Length > 0)
            {
                foreach (char c in InputS.inputString)
                {
                    inputStr += c.ToString();
                }
            }

            if (!string.IsNullOrEmpty(inputStrTouch))
            {
                inputStr += inputStrTouch;
            }
            // Simulated input that is not auto-testing and has no touch input is treated as a hint
            // demonstration; such letters are not stored in lettersGridInput, so HideLetter can
            // bring back the player's letters.
            bool isHintAnswSelection = InputS.IsSimulationMode && !isAutoTestingByHelper && string.IsNullOrEmpty(inputStrTouch);
            // Input is applied only with a selected letter and word; otherwise it is dropped at
            // the end of the frame.
            if (inputStr.Length > 0 && selectedLetter != null && inxWordSel >= 0)
			{
                gavnokod = true;
                selectedLetter.Color = wordSelectedColor;
                Transform letterMesh = selectedLetter.transform.Find("letterMesh");
				ISunText letterTMpro = letterMesh != null ? letterMesh.GetComponent<ISunText>() : selectedLetter.GetComponentInChildren<ISunText>();
                LetterScript lttrScrpt = letterMesh != null ? 
                    selectedLetter.transform.parent.GetComponent<LetterScript>() : selectedLetter.GetComponent<LetterScript>();
                // Position of this cell within the selected word: the second-word position when
                // the selected word is the cell's crossing word.
                int inxSelLetter = inxWordSel == lttrScrpt.inxWord2 ? lttrScrpt.inxLetter2 : lttrScrpt.inxLetter;

                // An index outside the selected word's cells is logged and the frame ends.
                if(inxWordSel >= wordsIdxGrid.Count || inxSelLetter < 0 || inxSelLetter >= wordsIdxGrid[inxWordSel].Count)
                {
                    Dbg.LogWarning("Index out of range! inxWordSel = " + inxWordSel + " wordsIdxGrid.Count = " + wordsIdxGrid.Count +
                        (inxWordSel >= wordsIdxGrid.Count ? "" : " inxLetter = " + inxSelLetter + " wordsIdxGrid[inxWordSel].Count = " + wordsIdxGrid[inxWordSel].Count));
                    return;
                }

                int cellIdx = wordsIdxGrid[inxWordSel][inxSelLetter];

                SunSprite nextLetterSpr = null;

                // Two or more characters in one frame are not applied; the input is emptied.
                if (inputStr.Length > 1)
                {
                    inputStr = string.Empty;
                }
                
                inputStr = inputStr.ToUpperS();

                SunSprite prevLetterSpr = null;

                bool isRightLetter = true;
                bool isStepBack = false;
                bool isLetterCorrected = false;

                if (selectedLetter != null)
                {
                    // A cell whose words are all solved can still be retyped but plays no sound,
                    // does not move the selection and ignores backspace.
                    LetterScript selectedLetterScrt = GetSelectedLetterScrt();
                    if (selectedLetterScrt != null)
                    {
                        bool isWrd1Corr = CheckWordCorrect(selectedLetterScrt.inxWord);
                        bool isWrd2Corr = selectedLetterScrt.inxLetter2 < 0? true : CheckWordCorrect(selectedLetterScrt.inxWord2);

                        if (isWrd1Corr & isWrd2Corr)
                        {
                            isLetterCorrected = true;
                        }
                    }
                }

                if (inputStr != "\b")
                {
                    string realLetter = "";
                    // Only a cell still named "ltr" takes the character. A key that
                    // TextUtils.MakeSimilar maps to the same value as the stored letter is
                    // replaced by the stored letter, so it counts as correct.
                    if (lettersGrid[cellIdx].transform.GetChild(0).name == "ltr")
                    {
                        realLetter = selectedLetter.transform.parent.GetComponentInChildren<LetterScript>().correctLetter;
                        if (realLetter != inputStr && Utils.TextUtils.MakeSimilar(realLetter) == Utils.TextUtils.MakeSimilar(inputStr))
                        {
                            inputStr = realLetter;
                        }

                        letterTMpro.text = inputStr;

                        Transform topSprMesh = selectedLetter.transform.Find("topSpr");
                        if (topSprMesh != null)
                        {
                            topSprMesh.GetComponentInChildren<ISunText>().text = inputStr;
                        }

                        lttrScrpt.letterStr = inputStr;

                        if (!isRestoreLetterAfterHint || !isHintAnswSelection)
                        {
                            lettersGridInput[cellIdx] = inputStr;
                        }

                        if (realLetter != inputStr)
                        {
                            // A wrong letter stays in the cell and in lettersGridInput, and only
                            // the failure sound plays; locked cells leave isRightLetter true, so
                            // they only move the selection.
                            isRightLetter = false;
                        }
                    }
                    
                    if (isRightLetter)
                    {
                        if (lettersGrid[cellIdx].transform.GetChild(0).name == "ltr")
                        {
                            Vector3 flyScorePos = lettersGrid[cellIdx].transform.position;
                            // Each correct letter flies +1 score, except the last letter of the
                            // word and letters typed during the hand animation.
                            if (inxSelLetter < wordsIdxGrid[inxWordSel].Count - 1 && !HandHelper.isAnimation)
                            {
                                DoDiamondScoreFlyEffect(1, flyScorePos);
                            }

                            Transform parentObj = lettersGrid[cellIdx].transform.GetChild(0);
                            // With isRestoreLetterAfterHint true the cell keeps the name "ltr" and
                            // stays editable; only its colour shows it is correct.
                            if (!isRestoreLetterAfterHint)
                            {
                                parentObj.name = "lt_";
                            }
                            SunSprite spr = parentObj.Find("faceSpr").GetComponent<SunSprite>();
                            spr.Color = correctColor;
                            if (!isLetterCorrected)
                            {
                                CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
                            }
                        }
                    }
                    else
                    {
                        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.failureClip);
                    }
                }
                else if(!isLetterCorrected)
                {
                    // Backspace clears the current cell and moves the selection back to the
                    // nearest earlier cell that is still wrong or empty. Letters that already
                    // match are skipped.
                    isStepBack = true;

                    int lastLetterIdx = 0;
                    int wordIdxGridIdx = 0;
                    for (int i = 0; i < wordsIdxGrid[inxWordSel].Count; i++)
                    {
                        int idx = inxSelLetter;
                        // idx is always the current letter, so lastLetterIdx is the cell that gets
                        // cleared.
                        idx = idx < 0? wordsIdxGrid[inxWordSel].Count + idx : idx;
                        lastLetterIdx = wordsIdxGrid[inxWordSel][idx];

                        // Negative positions wrap to the end of the word: in a 4-letter word at
                        // letter 0, the first step back checks letter 3.
                        int idx1 = inxSelLetter - (i + 1);
                        idx1 = idx1 < 0 ? wordsIdxGrid[inxWordSel].Count + idx1 : idx1;
                        wordIdxGridIdx = wordsIdxGrid[inxWordSel][idx1];

                        var ltrScrt = lettersGrid[wordIdxGridIdx].GetComponentInChildren<LetterScript>();
                        string ltrScrtCorrLtr = ltrScrt.correctLetter;
                        string ltrLetterStr = ltrScrt.letterStr.Trim();

                        if (ltrScrt != null && ltrLetterStr == ltrScrtCorrLtr)
                        {
                            continue;
                        }

                        // Stops at the first earlier cell whose letter is still open; if the loop
                        // ends without stopping, the last cell checked becomes the new selection.
                        if (lettersGrid[wordIdxGridIdx].transform.name == "ltr" || lettersGrid[wordIdxGridIdx].transform.GetChild(0).name == "ltr")
                        {
                            break;
                        }
                    }

                    SunSprite spr = lettersGrid[wordIdxGridIdx].GetComponentInChildren<SunSprite>();
                    prevLetterSpr = spr;

                    spr = lettersGrid[lastLetterIdx].GetComponentInChildren<SunSprite>(); 
                    selectedLetter = spr != null? spr : lettersGrid[lastLetterIdx].GetComponentInChildren<SunSprite>();

                    // Clears the cell's text and stored input; rotating letters also clear their
                    // top text and use the parent's script.
                    if (selectedLetter.transform.parent.name == "ltr")
                    {
                        selectedLetter.transform.Find("letterMesh").GetComponent<ISunText>().text = " ";

                        selectedLetter.transform.Find("topSpr").GetComponentInChildren<ISunText>().text = " ";
                        selectedLetter.transform.parent.GetComponentInChildren<LetterScript>().letterStr = " ";
                        lettersGridInput[lastLetterIdx] = null;
                    }
                    else if (selectedLetter.transform.name == "ltr")
                    {
                        selectedLetter.GetComponentInChildren<ISunText>().text = " ";
                        selectedLetter.GetComponent<LetterScript>().letterStr = " ";
                        lettersGridInput[lastLetterIdx] = null;
                    }

                    CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.swipes, "swipe_");
                }

                if (!isStepBack && !isLetterCorrected)
                {
                    // Auto-testing steps to the next letter in order, wrapping to the first.
                    if (isAutoTestingByHelper)
                    {
                        nextLetterSpr = GetNextLetterSprByIdx(inxSelLetter);
                    }
                    else
                    {
                        // Scans the letters after the current one, then letter 0; the fallback
                        // from 0 covers letters 1 onward. With 5 letters at letter 2 it checks 3,
                        // 4, 0, then 1, 2, 3, 4, 0.
                        nextLetterSpr = GetNextIncorrectLetterSprByIdx(inxSelLetter);
                        if (nextLetterSpr == null)
                        {
                            nextLetterSpr = GetNextIncorrectLetterSprByIdx(0);
                        }
                    }
                }
                else if (isStepBack)
                {
                    nextLetterSpr = prevLetterSpr;
                }

                if (nextLetterSpr != null)
                {
                    selectedLetter = nextLetterSpr;
                }

				bool isNeedSelectNextWord = false;
                bool isWordCompleted = false;
				// Check words containing the changed letter
				for (int i = 0; i < wordsIdxGrid.Count; i++)
				{
                    if (i == inxWordSel || (lttrScrpt.transform.name == "ltr" && wordsIdxGrid[i].Contains(cellIdx)))
                    {
                        if (CheckWordCorrect(i))
                        {
                            isWordCompleted = true;
                            if(i == inxWordSel)
                            {
                                // Only the selected word being solved triggers stars, the +5 score
                                // and the move to the next word.
                                isNeedSelectNextWord = true;

                                if (!isLetterCorrected)
                                {
                                    Vector3 flyScorePos = lettersGrid[wordsIdxGrid[inxWordSel][inxSelLetter]].transform.position;

                                    if (pEmitter == null)
                                    {
                                        pEmitter = CustomParticles.CreateInstance(transform, "Textures/star");
                                        pEmitter.PresetHorizontalFlyingStars();
                                    }
                                    pEmitter.transform.position = new Vector3(flyScorePos.x, flyScorePos.y, flyScorePos.z - 50);
                                    StartCoroutine(StarsEffect());

                                    DoDiamondScoreFlyEffect(5, flyScorePos);
                                }
                            }
                            // Locks the solved word's cells and writes the correct spelling, since
                            // CheckWordCorrect also accepts words with some wrong letters.
                            SetWordCompleted(i, true);
                        }
                    }
                }
                
				if(isNeedSelectNextWord)
				{
                    if (!HandHelper.isAnimation)
                    {
                        // Auto select next word
                        StartCoroutine(AnimateAutoSelection(inxWordSel, lettersGrid[wordsIdxGrid[inxWordSel][0]].transform.position));
                    }
                    else
                    {
                        // During the hand animation the helper drives selection, so only the zoom
                        // is reset.
                        wordsScaleReset();
                    }
				}
				else
				{
                    // Word not finished: the highlight is redrawn and the new current letter
                    // blinks.
                    if (UnSelectWord(inxLastSelectedWord, wordSelectedColor))
                    {
                        BlinkColor(selectedLetter, Color.cyan);
                    }
                }
                CheckAllCorrect();
                if (isWordCompleted)
                {
                    // Saved only when some word was solved this frame.
                    SaveResult();
                }
            }

            if (gavnokod && !InputS.IsSimulationMode)
            {
                StopHintHelper();
            }
            inputStr = string.Empty;
            inputStrTouch = string.Empty;            
        }

		/// <summary>
		/// Enters typing layout for the selected word. The keyboard top plus the panel height
		/// becomes the work area bottom, and the zoom is set up. The word's current text is copied
		/// into the system keyboard, with any exception caught, and the hint panel is hidden. The
		/// bWait argument is not read.
		/// </summary>
		void SelectingNewWord(bool bWait = false)
		{
            float keybPosYtop = keybPosY_top + descriptionPanelSize.y;
            keybPosY_top_prev = keybPosY_top;
            // Must run before setZoomAnim, which fits the word into the workAreaSize set here.
            SetAreasToTopPos(keybPosYtop);
            setZoomAnim(keybPosYtop);
            string widText = string.Empty;
            for (int i = 0; i < wordsIdxGrid[inxWordSel].Count; i++)
            {
                widText += lettersGrid[wordsIdxGrid[inxWordSel][i]].GetComponentInChildren<ISunText>().text;
            }

            try
            {
                strGuiTest += "Try Set TEXT = " + widText + "\n";
                strGuiTest = strGuiTest + TouchScreenKeyb.setText(widText) + "\n";
            }
            catch (System.Exception ex)
            {
                strGuiTest += "NO Set TEXT!!! = " + ex.Message + "\n";
            }

            if (BibleHintPanel.IsInstance && !BibleHintPanel.Instance.IsPanelHidden)
            {
                BibleHintPanel.Instance.HidePanel();
            }
        }

		/// <summary>
		/// Returns the grid and the areas to default layout, marks the keyboard top as inactive
		/// (-1000) and removes the selected word's highlight.
		/// </summary>
		void wordsScaleReset()
		{
            strGuiTest += "wordsScaleReset()\n";
            SetAreasToDefPos();
            keybPosY_top_prev = -1000;
            gridTrf.DOLocalMove(wordsPosStart, 0.4f);
            gridTrf.DOScaleX(wordsScaleStart.x, 0.4f);
            gridTrf.DOScaleY(wordsScaleStart.y, 0.4f);
            if(inxLastSelectedWord > -1)
            {
                UnSelectWord(inxLastSelectedWord, letterBgColorDef);
                inxLastSelectedWord = -1;
            }
        }

        /// <summary>
        /// Scales and moves the grid so the selected word fills 95% of the work area. The bounding
        /// box spans from the first to the last letter plus one cell. Vertical words fit by height,
        /// horizontal and one-letter words by width. The scale is capped at 2.5 and is 1 for the
        /// custom keyboard without zoom mode.
        /// </summary>
        void setZoomAnim(float keybPosYtop)
        {
            Vector2 descrArea = workAreaSize * 0.95f;

            int firstIdx = wordsIdxGrid[inxWordSel][0];
            int lastIdx = wordsIdxGrid[inxWordSel][wordsIdxGrid[inxWordSel].Count - 1];

            // Example: a 5-letter horizontal word with 60-unit cells at x 0 to 240 gives width 300
            // and height 60; a 900-wide area gives 855 / 300 = 2.85, capped to 2.5.
            float maxHeigth = Mathf.Abs(lettersGrid[firstIdx].transform.localPosition.y - lettersGrid[lastIdx].transform.localPosition.y) + lettersGrid[firstIdx].GetComponent<BoxCollider>().size.y;
            float maxWidth = Mathf.Abs(lettersGrid[firstIdx].transform.localPosition.x - lettersGrid[lastIdx].transform.localPosition.x) + lettersGrid[firstIdx].GetComponent<BoxCollider>().size.x;

            float h_scale = descrArea.y / maxHeigth;
            float w_scale = descrArea.x / maxWidth;
            float scale = maxHeigth > maxWidth? h_scale : w_scale;

            if (isCustomKeyboard && !isZoomMode)
            {
                scale = 1;
            }
            else
            {
                scale = Mathf.Min(scale, 2.5f); 
            }
            
            
            // Centre of the word's box in grid space; in the example (300 - 60) / 2 = 120, so the
            // grid moves to x = -120 * 2.5 = -300 to centre the word.
            float lttrPosX = lettersGrid[firstIdx].transform.localPosition.x + (maxWidth - lettersGrid[firstIdx].GetComponent<BoxCollider>().size.x) / 2;
            float lttrPosY = lettersGrid[firstIdx].transform.localPosition.y - (maxHeigth - lettersGrid[firstIdx].GetComponent<BoxCollider>().size.y) / 2;

            float wordsPosX = 0 - lttrPosX * scale;
            float wordsPosY = 0 - lttrPosY * scale;

            Vector3 zoomWordsPos = gridTrf.localPosition;

            if (!isCustomKeyboard || isZoomMode)
            {
                zoomWordsPos.x = wordsPosX;
                zoomWordsPos.y = wordsPosY;
            }
            
            if (!isCustomKeyboard || isZoomMode)
            {
                gridTrf.DOLocalMove(zoomWordsPos, PERCENT_WIDTH_TO_MOVE_IN);
                gridTrf.DOScaleX(scale, PERCENT_WIDTH_TO_MOVE_IN);
                gridTrf.DOScaleY(scale, PERCENT_WIDTH_TO_MOVE_IN);
            }

            isAreasOnTop = true;
            strGuiTest += "Start ZOOM Word\n";
        } 
        
        /// <summary>
        /// Fills and locks a word's letters: every letter when the word is shown or isForceComplete
        /// is set, otherwise only its preset letter positions. Locked letters are renamed "lt_",
        /// coloured correct, marked isSelected, and their stored input is set to the right letter.
        /// The correctness timer and hint stop run on every call with a word index.
        /// </summary>
        void SetWordCompleted(int inxWord, bool isForceComplete)
        {
            if (inxWord == -1)
            {
                return;
            }
            // Word indexes at or above the horizontal count refer to vertical words.
            var wordData = inxWord >= m_hWordsData.Length ? m_vWordsData[inxWord - m_hWordsData.Length] : m_hWordsData[inxWord];
            bool isShown = wordData.shown;
            string word = wordData.word;
            var presetLetsIdxs = wordData.presetLettersIdxs;
            if (isShown || isForceComplete || (presetLetsIdxs != null && presetLetsIdxs.Length > 0))
            {
                for (int i = 0; i < wordsIdxGrid[inxWord].Count; i++)
                {
                    var ixLttr = wordsIdxGrid[inxWord][i];
                    if((presetLetsIdxs != null && presetLetsIdxs.Contains(i)) || isShown || isForceComplete)
                    {
                        Transform parentObj = lettersGrid[ixLttr].transform.GetChild(0);
                        parentObj.name = "lt_";
                        Transform spriteTrf = parentObj.Find("faceSpr");
                        SunSprite spr = spriteTrf.GetComponent<SunSprite>();
                        spr.Color = correctColor;
                        LetterScript ltrScrpt = lettersGrid[ixLttr].GetComponentInChildren<LetterScript>();
                        ltrScrpt.isSelected = true;
                        string letter = word[i].ToString();
                        // Text and stored input are rewritten only when the shown letter differs,
                        // so re-completing a word changes nothing visible.
                        if (ltrScrpt.letterStr != letter)
                        {
                            ltrScrpt.letterStr = letter;
                            lettersGridInput[ixLttr] = letter;

                            if (spriteTrf != null)
                            {
                                spriteTrf.Find("letterMesh").GetComponent<ISunText>().text = letter;
                                spriteTrf.Find("topSpr/letterMeshC").GetComponent<ISunText>().text = letter;
                            }
                            else
                            {
                                parentObj.GetComponentInChildren<ISunText>().text = letter;
                            }
                        }
                    }
                }
            }
            SetCorrectnessTimer();
            StopHintHelper();
        }

        /// <summary>
        /// Colours a word's open cells with colr and its locked cells with the correct colour,
        /// killing any blink tween first. Returns false only for -1, so callers use the result as
        /// "a word was given".
        /// </summary>
        bool UnSelectWord(int inxWord, Color colr)
        {
            if (inxWord == -1) { return false; }

            for (int i = 0; i < wordsIdxGrid[inxWord].Count; i++)
            {
                Transform parentObj = lettersGrid[wordsIdxGrid[inxWord][i]].transform.GetChild(0);
                SunSprite spr = parentObj.GetComponentInChildren<SunSprite>();
                TweenHelper tweenHlp = spr.GetComponent<TweenHelper>();
                if (tweenHlp.tweener != null)
                {
                    tweenHlp.tweener.Kill(false);
                }
                
                string lttrObjName = parentObj.name;
                if (lttrObjName == "ltr")
                {
                    spr.Color = colr;
                }
                else if (lttrObjName == "lt_")
                {
                    spr.Color = correctColor;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the system keyboard text and closes it when the task is torn down.
        /// </summary>
        protected override void OnDestroyTask()
        {
            base.OnDestroyTask();
            if (!isCustomKeyboard && CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
            {
                TouchScreenKeyb.setText(string.Empty);
                if (TouchScreenKeyb.Active)
                {
                    TouchScreenKeyb.Active = false;
                }
            }
        }

        /// <summary>
        /// Cell of letter 0 of each word; a cell where two words start appears twice.
        /// </summary>
        int[] FindWordsFirstLetters()
        {
            int[] firstLettersIdxs = new int[wordsIdxGrid.Count];
            for (int i = 0; i < wordsIdxGrid.Count; i++)
            {
                firstLettersIdxs[i] = wordsIdxGrid[i][0];
            }
            return firstLettersIdxs;
        }

        /// <summary>
        /// Restarts the first-letter reveal if it is already running.
        /// </summary>
        public override void StartTaskHintsEffect(float time = 0)
        {
            if (showWordsCoroutine != null)
            {
                StopCoroutine(showWordsCoroutine);
                showWordsCoroutine = null;
            }
            showWordsCoroutine = StartCoroutine(ShowWordsFirstLetters());
        }
        
        /// <summary>
        /// Hint effect: after 0.5 s it reveals the first letter of every word not marked
        /// isSelected. Each revealed letter fades in from transparent, is locked as "lt_" with the
        /// correct colour and is stored as input. Only rotating letters still named "ltr" are
        /// changed. The handle is cleared 5 s later.
        /// </summary>
        IEnumerator ShowWordsFirstLetters()
        {
            float timeToShow = 0.5f;
            float hideTime2 = 5;

            Color showColor = letterColorDef;
            Color hideColor = letterColorDef;
            hideColor.a = 0;

            firstLettersIdxs = FindWordsFirstLetters();

            yield return new WaitForSeconds(timeToShow);

            for (int i = 0; i < firstLettersIdxs.Length; i++)
            {
                bool isShow = true;

                if (lettersGrid[firstLettersIdxs[i]].GetComponentInChildren<LetterScript>().isSelected)
                {
                    isShow = false;
                }

                if (isShow)
                {
                    GameObject ltrObj = lettersGrid[firstLettersIdxs[i]];
                    string strLetter = ltrObj.GetComponentInChildren<LetterScript>().correctLetter;
                    Transform ltrTrf = ltrObj.transform.Find("ltr");
                    Transform letterMesh = ltrTrf != null ? ltrTrf.Find("faceSpr/letterMesh") : null;

                    if (letterMesh != null)
                    {
                        ISunText txtMesh = letterMesh.GetComponent<ISunText>();
                        txtMesh.color = hideColor;
                        txtMesh.text = strLetter;
                        txtMesh.DoColor(showColor, 0.5f);
                        ltrTrf.Find("faceSpr/topSpr/letterMeshC").GetComponent<ISunText>().text = strLetter;
                        ltrObj.GetComponentInChildren<SunSprite>().Color= correctColor;
                        ltrTrf.name = "lt_";
                        lettersGridInput[firstLettersIdxs[i]] = strLetter;
                        ltrObj.GetComponentInChildren<LetterScript>().letterStr = strLetter;

                        CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
                    }
                }
            }

            yield return new WaitForSeconds(hideTime2);
            showWordsCoroutine = null;
        }

        /// <summary>
        /// Restores every first letter with HideLetter using the given colours and duration.
        /// </summary>
        void HideFirstLetters(Color hideColor, Color showColor, float dur)
        {
            for (int i = 0; i < firstLettersIdxs.Length; i++)
            {
                HideLetter(firstLettersIdxs[i], hideColor, showColor, dur);
            }
        }

        /// <summary>
        /// Player input stored for the cell, or a single space when there is none.
        /// </summary>
        string RestoreLetterAfterHint(int idx)
        {
            if (!string.IsNullOrEmpty(lettersGridInput[idx]))
            {
                return lettersGridInput[idx];
            }
            return " ";
        }

        /// <summary>
        /// Puts the player's own input back into a rotating letter that is still open and not
        /// isSelected. Duration 0 sets it at once; any other value fades out over a fixed 1 passed
        /// to DoColor before swapping the text and fading in with showColor.
        /// </summary>
        void HideLetter(int idx, Color hideColor, Color showColor, float duration = 1f)
        {
            LetterScript letterScript = lettersGrid[idx].GetComponentInChildren<LetterScript>();
            if (!letterScript.isSelected)
            {
                Transform letterMeshTrf = lettersGrid[idx].transform.Find("ltr/faceSpr/letterMesh");

                if (letterMeshTrf != null && letterMeshTrf.GetComponent<ISunText>().text != "")
                {
                    ISunText letterTMpro = letterMeshTrf.GetComponent<ISunText>();
                    letterScript.letterStr = RestoreLetterAfterHint(idx);
                    if (duration == 0)
                    {
                        letterTMpro.text = RestoreLetterAfterHint(idx);
                        letterTMpro.color = letterColorDef;
                        return;
                    }
                    
                    letterTMpro.DoColor(hideColor, 1, () =>
                    {
                        if (letterTMpro != null)
                        {
                            letterTMpro.text = RestoreLetterAfterHint(idx);
                            letterTMpro.color = showColor;
                        }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Waits 0.2 s so the helper's typed letters stay visible briefly before being restored.
        /// </summary>
        IEnumerator HideWordLettersIe(int idx)
        {
            yield return new WaitForSeconds(0.2f);
            InterruptHideWordLetters(idx);
            HideWordLettersCo = null;
        }

        /// <summary>
        /// Restores the player's letters in a word after a helper demonstration; im skips the fade.
        /// </summary>
        void InterruptHideWordLetters(int idx, bool im = false)
        {
            Color hideColor = letterColorDef;
            hideColor.a = 0;
            if (isRestoreLetterAfterHint)
            {
                for (int i = 0; i < wordsIdxGrid[idx].Count; i++)
                {
                    HideLetter(wordsIdxGrid[idx][i], hideColor, letterColorDef, im ? 0 : 1);
                }
            }
        }

		/// <summary>
		/// Saves each word that has at least one typed letter as a string with one character per
		/// cell and a space for each blank. Example: a 3-letter word with the first and last cells
		/// filled saves "C T". Nothing is saved in preview mode or before loading finishes.
		/// </summary>
		public override void SaveResult()
		{
			if (PreviewMode || !_loaded)
			{
				return;
			}
            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            TaskCrosswordResult taskResult = new TaskCrosswordResult(task.taskId);
            for (int i = 0; i < wordsIdxGrid.Count; i++)
            {
                int wordIdx = i;
                string strInp = "";
                bool isAnswered = false;
                for (int j = 0; j < wordsIdxGrid[i].Count; j++)
                {
                    string strL = lettersGridInput[wordsIdxGrid[i][j]];

                    if (string.IsNullOrEmpty(strL))
                    {
                        strL = " ";
                    }
                    else
                    {
                        isAnswered = true;
                    }

                    strInp += strL;
                }
                if (isAnswered) 
                {
                    taskResult.AddWord(wordIdx, strInp);
                }
            }

			SaveCurrentResult(taskResult);
		}

		void LoadResult()
		{
			// Only a result of exactly TaskCrosswordResult is used; any other type is ignored.
			TaskResult taskRes = LessonResult.GetTaskResult(task);
			TaskCrosswordResult taskResult = taskRes != null && taskRes.GetType() == typeof(TaskCrosswordResult) ? (TaskCrosswordResult)taskRes : null;
            if (taskResult == null)
            {
                return;
            }

            for (int i = 0; i < wordsIdxGrid.Count; i++)
            {
                CrosswordWordResultPart wordPart = taskResult.GetWord(i);

                string rightWordStr = i >= m_hWordsData.Length? m_vWordsData[i - m_hWordsData.Length].word : m_hWordsData[i].word;

                if (wordPart != null)
                {
                    // A cell is coloured correct and locked when the whole saved word matches or
                    // its own letter matches. Spaces are skipped, so blanks stay empty.
                    bool isWordsRightMatch = rightWordStr == wordPart.word;

                    char[] outLetters = wordPart.word.ToCharArray();
                    for (int j = 0; j < wordsIdxGrid[i].Count; j++)
                    {
                        if (j < outLetters.Length && outLetters[j] != ' ')
                        {
                            ISunText letterTMpro;
                            Transform pObj = lettersGrid[wordsIdxGrid[i][j]].transform.GetChild(0);
                            Transform letterMesh = pObj.Find("faceSpr/letterMesh");
                            if (letterMesh != null)
                            {
                                letterTMpro = letterMesh.GetComponent<ISunText>();
                                letterTMpro.text = outLetters[j].ToString();
                                // Rotating letters show the text on the face and on the top
                                // sprite; the top text is the one compared below.
                                letterTMpro = pObj.Find("faceSpr/topSpr/letterMeshC").GetComponent<ISunText>();
                            }
                            else
                            {
                                letterTMpro = pObj.GetComponentInChildren<ISunText>();
                            }
                            letterTMpro.text = outLetters[j].ToString();

                            var isLetterRightMatch = rightWordStr[j].ToString() == letterTMpro.text;
                            
                            GameObject ltrObj = lettersGrid[wordsIdxGrid[i][j]];
                            if (isWordsRightMatch || isLetterRightMatch)
                            {
                                ltrObj.GetComponentInChildren<SunSprite>().Color = correctColor; 
                                pObj.name = "lt_";
                            }
                            ltrObj.GetComponentInChildren<LetterScript>().letterStr = outLetters[j].ToString();
                            lettersGridInput[wordsIdxGrid[i][j]] = outLetters[j].ToString();
                        }
                    }
                }
            }

			// With every word solved on load, each cell is marked done once; cellsInt keeps shared
			// crossing cells from being marked twice.
			if (CheckAllCorrect(true))
			{
                List<int> cellsInt = new List<int>();

                for (int i = 0; i < wordsIdxGrid.Count; i++)
				{
					for (int j = 0; j < wordsIdxGrid[i].Count; j++)
					{
                        int cellIdx = wordsIdxGrid[i][j];

                        if (!cellsInt.Contains(cellIdx))
                        {
                            cellsInt.Add(cellIdx);
                            lettersGrid[cellIdx].GetComponentInChildren<LetterScript>().MarkDone();
                        }
					}
				}
			}
		}

        /// <summary>
        /// Short star burst at the solved word, then the success sound.
        /// </summary>
        IEnumerator StarsEffect()
        {
            pEmitter.Play();
            yield return new WaitForSeconds(0.35f);
            pEmitter.Stop();
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);
        }

        public void OnVoiceoverFinished()
        {
            frwButtonTScript.SetCircleTimer(120, false, CyvibexController.ButtonTypes.NoIcon);
        }

        /// <summary>
        /// A word counts as solved when every cell has input and its letters either all match or
        /// match at least three quarters of them. Example: 8 letters with 6 matches pass (6 is not
        /// below 6), 5 do not; 4 letters need 3 matches, 3 letters need all 3. Only the first
        /// character of each input is compared, case-sensitively, and a pass stops the hint helper.
        /// </summary>
        bool CheckWordCorrect(int idxW)
        {
            bool isRight = true;
            int nonEmptyLettersCount = 0;
            int matches = 0;
            string rightWord = idxW >= m_hWordsData.Length ? m_vWordsData[idxW - m_hWordsData.Length].word : m_hWordsData[idxW].word;
            for (int j = 0; j < rightWord.Length; j++)
            {
                string letter = lettersGridInput[wordsIdxGrid[idxW][j]];

                if (string.IsNullOrEmpty(letter))
                {
                    isRight = false;
                    break;
                }

                nonEmptyLettersCount++;

                if (letter[0] == rightWord[j])
                {
                    matches++;
                }
            }
            
            if(matches < rightWord.Length && matches < 3.0f * nonEmptyLettersCount / 4.0f)
            {
                isRight = false;
            }

            if (isRight)
            {
                StopHintHelper();
            }

            return isRight;
        }

        /// <summary>
        /// Notifies the base class whether all words are solved. In live play a full solve flips
        /// the rotating letters, closes the system keyboard and resets the zoom; on load only the
        /// notification is made.
        /// </summary>
        public bool CheckAllCorrect(bool isLoad = false)
        {
			bool ok = (GetNextWrongWordIdx() == -1);
            NotifyOnNewAnswerGiven(ok, isLoad);
            if (ok && !PreviewMode && !isLoad)
            {
                for (int idx = 0; idx < wordsIdxGrid.Count; idx++)
                {
                    for (int j = 0; j < wordsIdxGrid[idx].Count; j++)
                    {
                        if (!isSimplePref)
                        {
                            lettersGrid[wordsIdxGrid[idx][j]].transform.DOLocalRotate(new Vector3(-90, 0, 0), 1, RotateMode.Fast);
                        }
                    }
                }

                if (TouchScreenKeyb.visible)
                {
                    TouchScreenKeyb.Active = false;
                    strGuiTest += "Try CLOSE Keyb\n";
                }

                wordsScaleReset();
            }
            return ok;
        }

        /// <summary>
        /// Returns the first unsolved word index, or -1, and stores the count of solved words in
        /// SelectedAnswCount.
        /// </summary>
        int GetNextWrongWordIdx()
        {
            int idxCor = 0;
			int idxWr = -1;
            for (int i = 0; i < wordsIdxGrid.Count; i++)
            {
                if (!CheckWordCorrect(i))
                {
                    if (idxWr == -1)
                    {
                        idxWr = i;
                    }
                    continue;
                }
                idxCor++;
            }
            SelectedAnswCount = idxCor;
            return idxWr;
        }

        /// <summary>
        /// A letter hint needs at least 5 score across the total and the task's extra score;
        /// otherwise a not-enough-points message appears above the button. The diamond score panel
        /// is made always visible in both cases.
        /// </summary>
        private void OnClickFindBtn(int idx)
        {
            int hintScore = 5;
            if (Scores.TotalAdditionalScores + TaskAdditionalScoreForGlobal >= hintScore)
            {
                OpenSelectedLetterInWord();
            }
            else
            {
                Vector2 panelBotPos = new Vector2(0, -CyvibexController.ScreenHeight / 2 - CyvibexController.padding);
                Vector2 messageBoxPos = new Vector2(0, findBtnScrt.transform.position.y + CyvibexController.padding * 5);
                MessageBox.ShowAsPanel(Localization.Translate("NotEnoughPoints"), panelBotPos, messageBoxPos, "", Localization.Translate("Cancel"));
            }

            DiamondScorePanel.Instance.SetVisibilityMode(DiamondScorePanel.ALWAYS_VISIBLE);
            DiamondScorePanel.Instance.AddAdditionalScore(0);
        }

        /// <summary>
        /// For rotating letters the selected sprite is the face child, so the script is on its
        /// parent.
        /// </summary>
        LetterScript GetSelectedLetterScrt()
        {
            if(selectedLetter.transform.Find("letterMesh") != null)
            {
                return selectedLetter.transform.parent.GetComponent<LetterScript>();
            }
            return selectedLetter.GetComponent<LetterScript>();
        }

        /// <summary>
        /// Sprite of the next letter in the selected word, wrapping from the last letter to the
        /// first.
        /// </summary>
        SunSprite GetNextLetterSprByIdx(int inxLetter)
        {
            int cellIdx = 0;
            if (inxLetter < wordsIdxGrid[inxWordSel].Count - 1)
            {
                cellIdx = wordsIdxGrid[inxWordSel][inxLetter + 1];
            }
            else
            {
                cellIdx = wordsIdxGrid[inxWordSel][0];
            }
            return lettersGrid[cellIdx].GetComponentInChildren<SunSprite>();
        }

        /// <summary>
        /// Returns the grid cell index, not the word position, of the first letter after
        /// curInxLetter whose shown text differs from the correct letter. The scan ends with a
        /// check of letter 0, and -1 means none was found; curInxLetter -1 scans the whole word
        /// from letter 0.
        /// </summary>
        int GetNextIncorrectLetterIdxByIdx(int curInxLetter, int inxWord)
        {
            int inxLetter = -1;
            for (int i = curInxLetter; i < wordsIdxGrid[inxWord].Count; i++)
            {
                int cellIdx = 0;
                if (i >= 0 && i < wordsIdxGrid[inxWord].Count - 1)
                {
                    cellIdx = wordsIdxGrid[inxWord][i + 1];
                }
                else
                {
                    cellIdx = wordsIdxGrid[inxWord][0];
                }

                LetterScript letterScpt = lettersGrid[cellIdx].GetComponentInChildren<LetterScript>();

                if(letterScpt == null)
                {
                    continue;
                }
                string correctLetter = letterScpt.correctLetter;
                string letterStr = letterScpt.letterStr.Trim();

                if (letterStr != correctLetter)
                {
                    inxLetter = cellIdx;
                    break;
                }
            }

            return inxLetter;
        }

        SunSprite GetNextIncorrectLetterSprByIdx(int curInxLetter)
        {
            SunSprite ltrSpr = null;
            int cellIdx = GetNextIncorrectLetterIdxByIdx(curInxLetter, inxWordSel);

            if (cellIdx > -1)
            {
                ltrSpr = lettersGrid[cellIdx].GetComponentInChildren<SunSprite>();
            }
            return ltrSpr;
        }

        /// <summary>
        /// Correct letter of the selected cell, whether its shown text already matches it, and its
        /// script.
        /// </summary>
        string GetCorrectSelectedLtr(out bool isCurrentLtrCorrect, out LetterScript letterScpt)
        {
            letterScpt = GetSelectedLetterScrt();
            string correctLetter = letterScpt.correctLetter;
            string letterStr = letterScpt.letterStr.Trim();
            Dbg.Log("  letterStr = " + letterScpt.letterStr + "  correctLetter = " + correctLetter, Color.magenta, false);
            isCurrentLtrCorrect = letterStr == correctLetter;
            return correctLetter;
        }

        /// <summary>
        /// Buys the next missing letter of the selected word. The custom keyboard gets a hand
        /// animation on the matching key; otherwise a particle effect flies to the cell. A running
        /// effect's coroutine handle blocks a second request, and solved or unselected words are
        /// ignored.
        /// </summary>
        void OpenSelectedLetterInWord()
        {
            if (inxWordSel < 0 || CheckWordCorrect(inxWordSel))
            {
                return;
            }
            if (isCustomKeyboard)
            {
                if (AnimHelperLetterCo != null)
                {
                    return;
                }

                string correctLetter;
                SunSprite nextLetter;
                int nextLetterIdx = GetNextIncorrectLetter(out correctLetter, out nextLetter);

                if (nextLetterIdx > -1)
                {
                    Vector3 flyScorePos = lettersGrid[wordsIdxGrid[inxWordSel][nextLetterIdx]].transform.position;
                    AnimHelperLetterCo = StartCoroutine(AnimHelperLetter(correctLetter, flyScorePos));
                }
            }
            else
            {
                if (OpenSelectedLetterEffectCo != null)
                {
                    return;
                }

                string correctLetter;
                SunSprite nextLetter;
                int nextLetterIdx = GetNextIncorrectLetter(out correctLetter, out nextLetter);

                if (nextLetterIdx > -1)
                {
                    Vector3 flyScorePos = lettersGrid[wordsIdxGrid[inxWordSel][nextLetterIdx]].transform.position;
                    OpenSelectedLetterEffectCo = StartCoroutine(OpenSelectedLetterEffectIe(correctLetter, flyScorePos));
                }
            }
        }
        
        /// <summary>
        /// Moves the selection forward through the selected word, up to its length, until it
        /// reaches a letter that is not yet correct. Returns that letter's position in the word
        /// with its correct letter, or -1 when all letters checked were correct. Each step redraws
        /// the highlight and blinks the new letter.
        /// </summary>
        int GetNextIncorrectLetter(out string correctLetter, out SunSprite nextLetter)
        {
            int nextLetterIdx = -1;
            correctLetter = string.Empty;
            nextLetter = null;
            for (int i = 0; i < wordsIdxGrid[inxWordSel].Count; i++)
            {
                bool isLetterCorrect;
                LetterScript letterScpt;
                correctLetter = GetCorrectSelectedLtr(out isLetterCorrect, out letterScpt);

                int inxSelLetter = inxWordSel == letterScpt.inxWord2 ? letterScpt.inxLetter2 : letterScpt.inxLetter;

                if (!isLetterCorrect)
                {
                    nextLetterIdx = inxSelLetter;
                    break;
                }

                nextLetter = GetNextLetterSprByIdx(inxSelLetter);
                if (nextLetter != null)
                {
                    selectedLetter = nextLetter;
                }

                if (UnSelectWord(inxLastSelectedWord, wordSelectedColor))
                {
                    BlinkColor(selectedLetter, Color.cyan);
                }
            }
            return nextLetterIdx;
        }

        /// <summary>
        /// Hint effect: stars fly from the find button to the letter and 5 score is charged. On
        /// arrival the correct letter is put into inputStrTouch, so the next Update types it into
        /// the selected cell like a key press. The handle clears after 1 s.
        /// </summary>
        IEnumerator OpenSelectedLetterEffectIe(string correctLetter, Vector3 targetPos)
        {
            customParticles = CustomParticles.CreateInstance(transform, "Textures/star");
            customParticles.PresetFlyStars();
            customParticles.Play();

            findBtnPos = findBtnScrt.transform.position;
            customParticles.transform.position = new Vector3(findBtnPos.x, findBtnPos.y, CyvibexController.biblePanelPosZ);

            Vector3 flyScorePos = findBtnScrt.transform.position;
            flyScorePos.x -= CyvibexController.padding * 2;
            DoDiamondScoreFlyEffect(-5, flyScorePos);

            customParticles.transform.DOMove(targetPos, PERCENT_WIDTH_TO_MOVE_IN).OnComplete(() =>
            {
                if (customParticles != null)
                {
                    customParticles.Stop();
                }

                inputStrTouch = correctLetter;
                CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
            });


            yield return new WaitForSeconds(1);
            OpenSelectedLetterEffectCo = null;
        }
        
        /// <summary>
        /// Shows the flying score text with a "+" for positive values. Non-zero scores also go to
        /// the diamond panel, and every call adds to the task's extra score.
        /// </summary>
        void DoDiamondScoreFlyEffect(int score, Vector3 firePos)
        {
            ScoreFly.Show(transform.parent, (score > 0 ? "+" : "") + score, firePos, -1, Color.cyan, true);
            if (score != 0)
            {
                DiamondScorePanel.Instance.AddAdditionalScore(score);
            }
            AddTaskAdditionalScore(score);
        }

        /// <summary>
        /// Hand-helper demonstration for one word. It picks the word in clue order, or keeps the
        /// selected unsolved word, or takes the first unsolved one. It then passes a script that
        /// taps the first letter and types the full answer. The "keyb" callback closes the system
        /// keyboard, and the "del" callback restores the player's letters after 0.2 s.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper())
            {
                return false;
            }

            ///////////////  Auto select word  ///////////////
            int wordIdx = task.followNsequenceNumber ? AutoSelectNextWordNumber(inxWordSel)
                : (inxWordSel >= 0 && !CheckWordCorrect(inxWordSel)) ? inxWordSel : GetNextWrongWordIdx();

            // Nothing left to solve: the helper stops and still reports success.
            if (wordIdx == -1)
            {
                HandHelper.AnimHelperStop(false);
                return true;
            }

            wordIdxForAnimHelper = wordIdx;
            string strToTouch = "";

            for (int i = 0; i < wordsIdxGrid[wordIdx].Count; i++)
            {
                strToTouch += lettersGrid[wordsIdxGrid[wordIdx][i]].GetComponentInChildren<LetterScript>().correctLetter;
            }

            HandHelper.StringCallback strCall;
            Vector3 move1 = lettersGrid[wordsIdxGrid[wordIdx][0]].transform.position;
            Vector3 move2 = descriptionPanelObj.transform.position;

            strCall = delegate (string s)
            {
                if (s == "del")
                {
                    HideWordLettersCo = StartCoroutine(HideWordLettersIe(wordIdx));
                }
                else if(s == "keyb")
                {
                    if (!isCustomKeyboard)
                    {
                        CloseTouchScreenKeyb();
                    }
                }
            };

            HandHelper.Instance.AnimHelper(move1, move2, Vector3.zero, "move1(1.0);click(1);string(" + strToTouch + ");" +
                "call(keyb);cafake(del);pause(0.5);", true, strCall);
            return true;
        }

        /// <summary>
        /// Custom keyboard hint: shows the hand near the find button and finds the key whose text
        /// equals the needed letter. It animates a tap on that key, stopping the helper when no key
        /// matches. After about 0.5 s it charges 3 score and clears the handle 1.5 s later.
        /// </summary>
        IEnumerator AnimHelperLetter(string correctLetter, Vector3 flyScorePos)
        {
            yield return new WaitForSeconds(0.1f); // wait for keybLettersObjs initialization

            // The word may have been solved or deselected during the 0.1 s wait.
            if (inxWordSel < 0 || CheckWordCorrect(inxWordSel))
            {
                AnimHelperLetterCo = null;
                yield break;
            }

            if (!base.AnimHelper())
            {
                AnimHelperLetterCo = null;
                yield break;
            }

            Vector3 startPos = findBtnScrt.transform.position;
            startPos.x -= CyvibexController.padding * 2;
            HandHelper.Instance.Show(new Vector3(startPos.x + CyvibexController.padding * 3, startPos.y - CyvibexController.padding * 6, CyvibexController.handPosZ), Quaternion.identity);
            HandHelper.IsTaskHelper = false;

            isHelperAnimated = true;
            Vector3 move1 = Vector3.zero;

            wordIdxForAnimHelper = inxWordSel;

            bool isBtnForward = true;
            int idxLetter = isBtnForward ? 0 : keybLettersObjs.Length - 1;
            // Forward scan of the keyboard keys for the first key showing the correct letter.
            while (isBtnForward ? idxLetter < keybLettersObjs.Length : idxLetter >= 0)
            {
                if (keybLettersObjs[idxLetter].GetComponentInChildren<ISunText>().text == correctLetter)
                {
                    move1 = keybLettersObjs[idxLetter].transform.position;
                    break;
                }
                idxLetter += isBtnForward ? 1 : -1;
            }

            if (move1 == Vector3.zero)
            {
                HandHelper.AnimHelperStop(false);
            }
            else
            {
                HandHelper.StringCallback strCall = delegate (string s)
                {
                    if (s == "stop")
                    {
                        HandHelper.AnimHelperStop(false);
                    }
                };

                HandHelper.Instance.AnimHelper(move1, move1, Vector3.zero, "move1(0.5);call(score);click(0.2f);move2(0.2);call(stop);pause(0.2)", false, strCall);
            }

            yield return new WaitForSeconds(0.49f);
            startPos = move1;
            startPos.y += CyvibexController.padding * 3;
            DoDiamondScoreFlyEffect(-3, startPos);
            yield return new WaitForSeconds(1.5f);
            AnimHelperLetterCo = null;
        }

        /// <summary>
        /// With the system keyboard in use it is closed; otherwise the layout returns to default.
        /// </summary>
        void CloseTouchScreenKeyb()
        {
            if (!isCustomKeyboard && CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
            {
                if (TouchScreenKeyb.Active)
                {
                    TouchScreenKeyb.Active = false;
                }
            }
            else
            {
                wordsScaleReset();
            }
        }
    }
}
