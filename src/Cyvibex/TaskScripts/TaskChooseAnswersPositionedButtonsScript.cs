/*
 * Builds a choose-answers task whose answer buttons sit at the left or right screen edge, each
 * with a start and a target position and a height given by a per-answer percentage offset, clamped
 * to the task's "work" area. SetAreas reads the work area bounds first, then SetButtonPositions
 * clones one button per positioned answer from a shared static prefab and restores checked states
 * from the saved result, and only then does SetTask run. RunAnimOnStart plays the start effect for
 * fresh tasks, and ShowHelper cancels it. SaveResult writes enabled buttons back as signed answer
 * ids, the same format SetButtonPositions reads, while UpdateThis and AnimHelperT hand pointer
 * input and hint animation to the AnswerButtonsInput on the "AwButtons" child.
 */
using UnityEngine;
using System.Collections;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.TaskScripts
{
    public class TaskChooseAnswersPositionedButtonsScript : TaskChooseAnswersScript
    {
        /// <summary>
        /// Full screen height captured in SetAreas; each answer's buttonOffset is a percentage of
        /// it.
        /// </summary>
        float unclippedHeight;
        Transform trAwButtons;
        /// <summary>
        /// Vertical limits of the work area in local units; every button is clamped to lie between
        /// them.
        /// </summary>
        float buttonPosYtop, buttonPosYbottom;
        AnswerButtonsInput answerButtonsScript;
        /// <summary>
        /// Handle of the running start animation; null means none is running, which stops
        /// RunAnimOnStart from starting a second one.
        /// </summary>
        Coroutine RunAnimOnStartCo;
        /// <summary>
        /// Static, so it is shared by every instance: built once by CreateButtonPrefab and cloned
        /// for each answer button.
        /// </summary>
        static SunSprite panelCirclePref;

        protected override void SetOnStart()
        {
            // The image loads asynchronously and is placed centred when the callback arrives; an
            // empty path loads nothing.
            if (!string.IsNullOrEmpty(task.imagePath))
                Storage.GetTexture(task.imagePath, (Texture2D texture) => { TextureLoaded(texture); }, false, false, 0ul, false, 0);
            
        }

        void TextureLoaded(Texture2D texture)
        {
            TaskUtils.CreateSpriteInScreen(gameObject, texture, TaskUtils.Anchor.MiddleCenter, false);
        }

        protected override void LoadTextures(Texture2D imageTexture, string itemsBgImagePath)
        {
            if (imageTexture != null)
            {
                imageTexture.name = "TaskCAImages";
                TaskUtils.CreateSpriteInScreen(gameObject, imageTexture, TaskUtils.Anchor.LowerCenter, false);       
            }

            // The image is passed on as null, so the base receives only the item background path.
            base.LoadTextures(null, itemsBgImagePath);
        }
        
        protected override void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            // If several areas are named "work", the last one wins.
            for (var i = 0; i < areasData.Length; i++)
                if (areasData[i].name == "work")
                    oWorkArea = areasData[i].oArea;

            // Bounds are centre plus or minus half the collider height, e.g. y 0 and height 600
            // give top 300 and bottom -300. They and unclippedHeight must be set before
            // SetButtonPositions, which clamps with them.
            buttonPosYtop = oWorkArea.transform.localPosition.y + oWorkArea.GetComponent<BoxCollider>().size.y / 2;
            buttonPosYbottom = oWorkArea.transform.localPosition.y - oWorkArea.GetComponent<BoxCollider>().size.y / 2;
            unclippedHeight = CyvibexController.ScreenHeight;
            SetButtonPositions();
            // Only found after SetButtonPositions has created this child.
            trAwButtons = transform.Find("AwButtons");

            Vector3 vecFix = transform.localPosition;
            vecFix.z = -10f;
            transform.localPosition = vecFix;
            
            SetTask();
        }

        protected override void RunAnimOnStart()
        {
            // When the task is past Opened or the animation is already running, OnEndAnimOfStart
            // is called at once so the start sequence still completes.
            if (currStatus <= TaskResult.Status.Opened && RunAnimOnStartCo == null)
                RunAnimOnStartCo = StartCoroutine(RunAnimOnStartIe());
            else
                OnEndAnimOfStart();
            
        }

        IEnumerator RunAnimOnStartIe()
        {
            yield return new WaitForSeconds(0.6f);

            for (int i = 0; i < trAwButtons.childCount; i++)
            {
                AwButtonAnim awButtonAnimScr = trAwButtons.GetChild(i).GetComponent<AwButtonAnim>();

                // Only the last button carries the callback, so OnEndAnimOfStart fires once, when
                // that button's effect ends.
                if (i < trAwButtons.childCount - 1)
                    awButtonAnimScr.DoAnimEffect(null);
                else
                    awButtonAnimScr.DoAnimEffect(() => { OnEndAnimOfStart(); });
            }

            // Cleared so a later RunAnimOnStart can start the animation again.
            RunAnimOnStartCo = null;
        }

        public void StopAnimOnStartCo()
        {
            if (RunAnimOnStartCo != null) {
                StopCoroutine(RunAnimOnStartCo);
                RunAnimOnStartCo = null;
            }
        }

        void StopAnimOnStart()
        {
            StopAnimOnStartCo();

            // Each effect is killed and the button snapped back to its startPosition, so none is
            // left part-way.
            for (int i = 0; i < trAwButtons.childCount; i++)
            {
                AwButtonAnim awButtonAnimScr = trAwButtons.GetChild(i).GetComponent<AwButtonAnim>();
                awButtonAnimScr.DoKillAnimEffect();
                awButtonAnimScr.setToStartPos();
            }
        }

        /// <summary>
        /// Builds a root panel carrying AwButtonAnim, a child "Radio" carrying ButtonS and a
        /// grandchild "icon". SetButtonPositions finds "Radio" by that name. The prefab is parked
        /// at x -ScreenHeight and z 2*ScreenHeight, outside the visible layout.
        /// </summary>
        void CreateButtonPrefab()
        {
            panelCirclePref = SunSprite.CreateSpriteFromCollection("ButtonPrefab", CyvibexController.objectsTrf, Vector2.one * 80, "FrameCollection", "panelCircle", true, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            panelCirclePref.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0, CyvibexController.ScreenHeight * 2);
            panelCirclePref.gameObject.AddComponent<AwButtonAnim>();

            SunSprite sunSpriteRadio = SunSprite.CreateSpriteFromCollection("Radio", panelCirclePref.transform, Vector2.one * 80, "FrameCollection", "button2", true, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            sunSpriteRadio.transform.localPosition = new Vector3(0f, 2f, -2f);
            sunSpriteRadio.Color = ColorUtils.HexToColor("B5795F");
            sunSpriteRadio.gameObject.AddComponent<ButtonS>();

            Vector2 vecSize = new Vector2(32f, 48f);
            SunSprite.CreateSpriteFromCollection("icon", sunSpriteRadio.transform, vecSize, "FrameCollection", "questionIcon", false, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false).transform.localPosition = new Vector3(0f, 2f, -0.1f);
        }

        void SetButtonPositions()
        {
            if (panelCirclePref == null)
                CreateButtonPrefab();

            GameObject parentAwButtons = new GameObject("AwButtons");
            answerButtonsScript = parentAwButtons.AddComponent<AnswerButtonsInput>();
            answerButtonsScript.SetTaskScript(this);
            parentAwButtons.transform.SetParent(transform);

            Vector3 vecFix = parentAwButtons.transform.localPosition;
            vecFix.z = -5f;
            parentAwButtons.transform.localPosition = vecFix;

            // The radio's collider height plus 10 serves as button width; maxWidth leaves room for
            // it and four paddings.
            float buttonWidth = panelCirclePref.transform.Find("Radio").GetComponent<BoxCollider>().size.y + 10;
            float maxWidth = CyvibexController.ScreenWidth - buttonWidth - CyvibexController.padding * 4;
            
            float yPos = 0;
            result = (TaskChooseAnswersResult) LessonResult.GetTaskResult(task);

            // Sized to all answers; answers without a buttonPosition leave null entries, so
            // indexes still match task.answers.
            this.answerObjects = new GameObject[task.answers.Length];

            for (int i = 0; i < task.answers.Length; i++)
            {
                if (string.IsNullOrEmpty(task.answers[i].buttonPosition))
                    continue;

                SunSprite awButton;

                // Only the exact string "right" goes to the right side; any other non-empty value
                // is laid out on the left.
                if ("right" == task.answers[i].buttonPosition)
                {
                    awButton = Instantiate(panelCirclePref);
                    awButton.SetAnchor(TaskUtils.Anchor.MiddleLeft);
                }
                else
                {
                    awButton = Instantiate(panelCirclePref);
                    awButton.SetAnchor(TaskUtils.Anchor.MiddleRight);
                }

                awButton.name = "AwButton";
               
                awButton.transform.SetParent(parentAwButtons.transform);

                answerObjects[i] = awButton.gameObject;

                Vector2 vecSize = awButton.Size;
                float textHeight = vecSize.y - CyvibexController.padding;

                ISunText buttonText = UTextCreate.CreateUiTextGO(awButton.gameObject, "Text", true);
                float width = ScaleTextUIToFitWidth(buttonText, TextUtils.ToTwoLines(task.answers[i].text), maxWidth, textHeight, 1f);
                // Width is the text's preferred width plus padding, capped at the container width
                // set to maxWidth; e.g. preferred 200, padding 10, maxWidth 500 gives 210.
                width = width + CyvibexController.padding < buttonText.TextContainerSize.x ? width + CyvibexController.padding : buttonText.TextContainerSize.x;
                buttonText.TextContainerSize = new Vector2(width, buttonText.TextContainerSize.y);

                GameObject radio = awButton.transform.Find("Radio").gameObject;
                vecFix = radio.transform.localPosition;
                
                // The radio moves half a button width toward its side so it stays at the panel's
                // outer end.
                if ("right" == task.answers[i].buttonPosition)
                    vecFix.x += buttonWidth/2;
                else
                    vecFix.x -= buttonWidth/2;
                
                radio.transform.localPosition = vecFix;

                // Panel width covers text, radio and two paddings; it is scaled by 1.15 on both
                // axes below.
                vecSize.x = width + buttonWidth + CyvibexController.padding * 2;
                vecFix = buttonText.rectTransform.localPosition;
                vecFix.y = 1;

                // Places the text centre past the radio and one padding, mirrored by side.
                float fixTextX = buttonWidth + CyvibexController.padding + width / 2;
                vecFix.x += ("right" == task.answers[i].buttonPosition) ? fixTextX : -fixTextX;

                buttonText.rectTransform.localPosition = vecFix;
                awButton.Size = vecSize * 1.15f ;

                AwButtonAnim awButtonAnimScr = awButton.GetComponent<AwButtonAnim>();
                awButtonAnimScr.isPreventSelect = true;
                awButtonAnimScr.itemId = task.answers[i].id;
                awButtonAnimScr.idMark = i;
                awButtonAnimScr.text = task.answers[i].buttonPosition;

                vecFix = awButton.transform.localPosition;
                // buttonOffset counts down from the top in percent of screen height: height 1000
                // and offset 30 give 500 - 300 = 200. The bottom clamp runs last, so a button
                // taller than the work area ends up aligned to the bottom edge.
                vecFix.y = yPos + unclippedHeight * 0.5f - unclippedHeight * task.answers[i].buttonOffset * 0.01f;
                if (vecFix.y + awButton.Size.y / 2 > buttonPosYtop)
                    vecFix.y = buttonPosYtop - awButton.Size.y / 2;
                if (vecFix.y - awButton.Size.y / 2 < buttonPosYbottom)
                    vecFix.y = buttonPosYbottom + awButton.Size.y / 2;
                
                vecFix.z = -5;

                Vector3 targetPos = vecFix;
                // Start x sits one button width inside the screen edge and the target moves inward
                // by text width plus two paddings; e.g. ScreenWidth 1000, buttonWidth 90, width
                // 210, padding 10 give start 410 and target 180 on the right.
                if (task.answers[i].buttonPosition == "right")
                {
                    vecFix.x = CyvibexController.ScreenWidth / 2 - buttonWidth;
                    targetPos.x = vecFix.x - width - CyvibexController.padding * 2;
                }
                else
                {
                    vecFix.x = -CyvibexController.ScreenWidth / 2 + buttonWidth;
                    targetPos.x = vecFix.x + width + CyvibexController.padding * 2;
                }

                awButtonAnimScr.buttonWidth = buttonWidth;
                // Read before the size is widened below, so it reflects the panel before the extra
                // third of screen width is added.
                awButtonAnimScr.buttonBkgWidth = awButton.GetComponent<Collider>().bounds.size.x;
                awButtonAnimScr.startPosition = vecFix;
                awButtonAnimScr.targetPosition = targetPos;

                awButton.transform.localPosition = vecFix;

                // Buttons start disabled; only answers found in the saved result are enabled again
                // below.
                awButtonAnimScr.IsEnabled = false;
                awButton.Size += new Vector2(CyvibexController.ScreenWidth / 3f, 0);

                // Saved ids are signed: the absolute value identifies the answer, positive means
                // checked and negative unchecked. Matching stops at the first hit.
                if (result != null && result.answerIds != null)
                {
                    for (var j = 0; j < result.answerIds.Length; j++)
                    {
                        if (task.answers[i].id == Mathf.Abs(result.answerIds[j]))
                        {
                            awButtonAnimScr.IsEnabled = true;
                            if (result.answerIds[j] > 0)
                                awButtonAnimScr.Check();
                            else
                                awButtonAnimScr.Uncheck();
                            break;
                        }
                    }
                }
            }

            if (result != null)
                CheckAllCorrect(true);
        }

        /// <summary>
        /// Styles the text, sets its box to maxWidth by maxHeight, centres it and returns its
        /// preferred width. A null text logs a warning and yields 0.
        /// </summary>
        public float ScaleTextUIToFitWidth(ISunText scptTextUI, string sText, float maxWidth, float maxHeight, float scaleMax)
        {
            if (scptTextUI == null)
            {
                Debug.LogWarning("! ISunText scptTextUI = null");
                return 0;
            }

            scptTextUI.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            scptTextUI.lineSpacing = CyvibexController.defaultFontLineSpacing * 0.85f;
            scptTextUI.alignment = TextAnchor.MiddleCenter;
            scptTextUI.TextContainerSize = new Vector2(maxWidth, maxHeight);
            scptTextUI.FontSize(40,15);
            scptTextUI.text = sText;
            scptTextUI.rectTransform.localPosition = new Vector3(0, 0, 0);

            return scptTextUI.preferredWidth;
        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded)
                return;

            if (task == null)
            {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }

            // Enabled buttons are written in child order as signed ids, e.g. id 3 selected and id
            // 5 unselected give [3, -5]; disabled buttons are left out.
            int _length = 0;
            int[] answersMarked = new int[task.answers.Length];

            for (var i = 0; i < trAwButtons.childCount; i++)
            {
                AwButtonAnim _currBut = trAwButtons.GetChild(i).gameObject.GetComponent<AwButtonAnim>();
                if (_currBut.IsEnabled)
                {
                    answersMarked[_length] = _currBut.isSelected ? _currBut.itemId : -_currBut.itemId;
                    _length++;
                }
            }

            TaskChooseAnswersResult tResult = new TaskChooseAnswersResult(task.taskId);

            // When no button is enabled, answerIds is not assigned.
            if (_length > 0)
            {
                int[] answers = new int[_length];
                for (int k = 0; k < _length; k++)
                    answers[k] = answersMarked[k];
                tResult.answerIds = answers;
            }

            // Only raises the status: a task already Done keeps it.
            if (currStatus < TaskResult.Status.Done && isCorrectAllAnswers)
            {
                bShowStarScoreOnExit = true;
                currStatus = TaskResult.Status.Done;
            }

            SaveCurrentResult(tResult);
        }

        public override void SetPause(bool value)
        {
            base.SetPause(value);
            // Freezes every button's animation and disables this component while paused; nothing
            // happens before the buttons exist.
            if (trAwButtons != null)
            {
                AwButtonAnim[] awButtonAnims = trAwButtons.GetComponentsInChildren<AwButtonAnim>();
                foreach (AwButtonAnim awScript in awButtonAnims)
                    awScript.freeze = value;

                enabled = !value;
            }
        }
        
        public override void ShowHelper(bool isHint = false)
        {
            // Resets buttons to their start positions before the base helper runs.
            StopAnimOnStart();
            base.ShowHelper(isHint);
        }

        protected override void UpdateThis()
        {
            // Pointer positions go to AnswerButtonsInput, whose return value decides whether the
            // helper may animate.
            if (answerButtonsScript != null)
                isCanAnimHelper = answerButtonsScript.UpdateAnswers(posMouse, posDrag);
        }

        /// <summary>
        /// Despite the name, returns the task's correct answer ids.
        /// </summary>
        public int[] GetCorrectAnswIdxs()
        {
            return task.GetCorrectAnswerIds();
        }

        public void OnVoiceoverFinished()
        {
            // Starts a 15-unit circle timer on the forward button without an icon.
            frwButtonTScript.SetCircleTimer(15, false, CyvibexController.ButtonTypes.NoIcon);
        }

        protected override bool AnimHelperT(int targetAnswerIdx)
        {
            // Delegates the hint animation for the given answer to AnswerButtonsInput.
            return answerButtonsScript.AnimHelper(targetAnswerIdx);
        }

    }
}
