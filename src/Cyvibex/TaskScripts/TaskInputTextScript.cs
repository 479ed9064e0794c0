/*
 * Builds a free-text writing task: a header with the title bubble, an inkpot sprite, a multiline
 * SunInputText window and a footer with the hint, then restores any saved text. Keyboard open and
 * close events run areasMoveAnim, which moves the header, input window and footer and resizes the
 * window to the space above the keyboard. Update pumps the input each frame and, once the text is
 * longer than 3 characters and its length changes, counts it as an answer and switches the
 * navigation bar to check-mark mode. SaveResult stores the text and marks the task Done when it is
 * longer than 10 characters.
 */
using UnityEngine;
using System.Collections;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;

namespace Cyvibex.TaskScripts
{
    public class TaskInputTextScript : TaskScript
    {
        TaskInputText task;
        GameObject bgHeaderArea;
        GameObject bgInkArea;
        animInkpot sctInkpot;

        Rect rectHeaderArea;
        /// <summary>
        /// Header y positions: the default one sits answerAreaHeight below mid-screen, the top one
        /// is used while the keyboard covers the lower screen.
        /// </summary>
        private float headerAreaYpos;
        private float headerAreaYPosDef;
        private float headerAreaYPosTop;

        private GameObject oFooterArea;
        private float footerAreaYpos;
        /// <summary>
        /// Current and default heights of the input window; the current one shrinks while the
        /// keyboard is open.
        /// </summary>
        private float windowScrollAreaHeight;
        private float windowScrollAreaHeightDefault;
        private float WindowScrollAreaYpos;
        private bool isKeybOpen = false;
        private float footerAreaYposDef;

        TaskInputTextResult result;
        Rect rectFooterArea;
        GameObject bgTitleArea1;


        SunInputText sunInputText;
        /// <summary>
        /// Both inkpot positions share x and y; z is -5 in front by default and 5 behind while the
        /// keyboard is open.
        /// </summary>
        private Vector3 inkpotAreaPosDef;
        private Vector3 inkpotAreaPosTop;

        /// <summary>
        /// Text length at the last answer update, so Update reacts only when the length changes.
        /// </summary>
        private int textLengthLast;
        

        void Start()
        {
            task = (TaskInputText)InitCurrentTask();
            if (task == null)
            {
                return;
            }

            // An empty title still gives the header bubble a string to show.
            if (task.title == null) task.title = string.Empty;

            CreateInputTextView();

            SetTask();
        }



        private void CreateInputTextView()
        {
            string headerText = task.title;
            string headerText2 = string.Empty; // optional

            GameObject prefInkpotObj = (GameObject)Resources.Load("Prefabs/tk2d_1/prefInkPot");



            rectHeaderArea = new Rect(0, 0, 0, 0);
            // Example: ScreenHeight 1920 and answerAreaHeight 200 put the header at 960 - 200 =
            // 760.
            this.headerAreaYPosDef = (CyvibexController.ScreenHeight / 2) - answerAreaHeight;
            headerAreaYpos = headerAreaYPosDef;
            this.bgHeaderArea = TaskUtils.CreateAreaUI("headerArea", this.gameObject, this.headerAreaYpos, 20, 100, out rectHeaderArea, depth: -50, withBg: true);
            this.headerAreaYPosTop = (CyvibexController.ScreenHeight / 2) + rectHeaderArea.height;

            // headerText2 is set to empty just above, so the title area uses 20 here and the
            // second-title branch below does not run.
            float yPosOfTitleArea1 = headerText2 == string.Empty ? 20 : 7;
            Rect rectTitleArea1 = new Rect();
            float yPosOfTitleArea1PX = ((CyvibexController.ScreenHeight / 100f) * 0);
            float hOfTitleArea1Percent = 74;
            bgTitleArea1 = TaskUtils.CreateAreaUI("titleArea1", bgHeaderArea, yPosOfTitleArea1, hOfTitleArea1Percent, out rectTitleArea1,
                position: new Vector3(0, yPosOfTitleArea1PX, -50),
                targetPosition: new Vector3((-CyvibexController.ScreenWidth / 100 * 28) / 2, yPosOfTitleArea1PX, -50));

            BubbleUI_Script.Create(headerText,
                new Vector2(rectTitleArea1.width * 0.9f, rectTitleArea1.height * 0.9f),
                "Title", bgTitleArea1.transform, padding: -1, cacheAnimHelpers: false,
                anchor: TaskUtils.Anchor.UpperCenter, withBg: false, color: task.headerTextColor);
            var pos = bgTitleArea1.transform.localPosition;
            // Puts the left edge of the 74%-wide title area at the screen edge: on a 1000-wide
            // screen x = -500 + 370 = -130, spanning -500 to 240.
            pos.x = -CyvibexController.ScreenWidth / 2 + hOfTitleArea1Percent * CyvibexController.ScreenWidth / 100 / 2;
            bgTitleArea1.transform.localPosition = pos;

            if (headerText2 != string.Empty)
            {
                Rect rectTitle2 = new Rect();
                GameObject bgTitleArea2 = TaskUtils.CreateAreaUI("titleArea2", bgHeaderArea, 10, 72, out rectTitle2,
                    position: new Vector3(-CyvibexController.ScreenWidth / 100 * 28 / 2, rectTitleArea1.y - rectTitleArea1.height - ((CyvibexController.ScreenHeight / 100f) * 0), -50),
                    targetPosition: new Vector3(-CyvibexController.ScreenWidth / 100 * 28 / 2, rectTitleArea1.y - rectTitleArea1.height - ((CyvibexController.ScreenHeight / 100f) * 0), -50));


                // The title area is cloned, and its text component is moved into the second area,
                // resized and given the second title.
                var bubble = ((GameObject)GameObject.Instantiate(bgTitleArea1, Vector3.zero, Quaternion.identity, bgHeaderArea.transform))
                .GetComponentInChildren<ISunText>();

                bubble.rectTransform.SetParent(bgTitleArea2.transform);
                bubble.rectTransform.localPosition = new Vector3(0, 0, -1);

                bubble.TextContainerSize = new Vector2(rectTitle2.width * 0.8f, rectTitle2.height * 0.9f);
                bubble.FontSize(45, 15);
                bubble.text = headerText2;
            }




            Rect rectInkArea = new Rect(0, 0, 0, 0);

            
            
            float widthOfInkArea = 28; // in percents of screen width
            bgInkArea = TaskUtils.CreateAreaUI("inkpotArea", this.gameObject, 20, widthOfInkArea, out rectInkArea,
                position: new Vector3(rectTitleArea1.width / 2, (((CyvibexController.ScreenHeight / 100f) * 0)), -50),
                targetPosition: new Vector3(0f + rectTitleArea1.width/2, (((CyvibexController.ScreenHeight / 100f) * 0)), -50)); 
            GameObject inkpotObj = TaskUtils.CreatePrefabInArea(prefInkpotObj, bgInkArea,
                new Vector2(40,40), // width%, height% of given Sprite object (prefInkpot)
                depth: -5);
            Vector3 inkpotAreaPos = bgInkArea.transform.localPosition;
            // The inkpot y follows the header rule but with ScreenHeight / 2.5 instead of / 2.
            inkpotAreaPos.y = (CyvibexController.ScreenHeight / 2.5f) - answerAreaHeight;
            inkpotAreaPos.z = -5f; // on the foreground
            bgInkArea.transform.localPosition = inkpotAreaPos;
            inkpotAreaPosDef = inkpotAreaPos;
            inkpotAreaPos.z = 5f; // background
            inkpotAreaPosTop = inkpotAreaPos;


            // The window height is a percent of screen height: 29% of 1920 gives 556.8.
            float windowScrollAreaHeightPercent = widthOfInkArea + 1;
            windowScrollAreaHeight = (CyvibexController.ScreenHeight / 100f) * windowScrollAreaHeightPercent;
            windowScrollAreaHeightDefault = windowScrollAreaHeight;
            // The input window starts right under the header.
            WindowScrollAreaYpos = headerAreaYpos - rectHeaderArea.height;

            // (menu / keyb) text
            sunInputText = SunInputText.CreateNewObj("SunInputText", this.transform, new Vector2(CyvibexController.ScreenWidth, windowScrollAreaHeight),
                new Vector3(0, WindowScrollAreaYpos, -1), TextAnchor.UpperLeft,
                pen: true, fontSize: 40, flags: SunInputText.Flag.Multiline);
            // sctInkpot is assigned only further down, so the lambdas check it before forwarding
            // typing animations to the inkpot.
            sunInputText.SubscribeOnAnimNextEvent(() =>
            {
                if (sctInkpot)
                {
                    sctInkpot.animNext();
                }
            });
            sunInputText.SubscribeOnAnimStartEvent(() =>
            {
                if (sctInkpot)
                {
                    sctInkpot.animStart();
                }
            });
            sunInputText.SubscribeOnKeybStatusEvent(OnKeybStatus);



            // default(Color) is transparent black (0,0,0,0), which is read as "no colour set" and
            // leaves the component's own colour.
            if (task.inputBgColor != default(Color))
            {
                var sprite = sunInputText.gameObject.GetComponent<tk2dSlicedSprite>();
                if (sprite != null) sprite.color = task.inputBgColor;
            }

            if (task.inputTextColor != default(Color))
            {
                var sunText = sunInputText.gameObject.GetComponentInChildren<ISunText>();
                if (sunText != null) sunText.color = task.inputTextColor;
            }


            sctInkpot = inkpotObj.GetComponent<animInkpot>();
            var inkpotBoxCollider = sctInkpot.transform.GetComponent<BoxCollider>();

            // The cursor rests at the top centre of the inkpot sprite, in world coordinates.
            sunInputText.SetCursorIdlePos(new Vector3(
                sctInkpot.transform.position.x,
                sctInkpot.transform.position.y + (sctInkpot.GetComponent<tk2dSprite>().GetBounds().size.y / 2),
                sctInkpot.transform.position.z));


            // The footer starts below the header and the input window.
            footerAreaYpos = headerAreaYpos - rectHeaderArea.height - sunInputText.Size.y;
            footerAreaYposDef = footerAreaYpos;

            rectFooterArea = new Rect(0, 0, 0, 0);
            // Footer height is 100 - 29 - 20 = 51 percent.
            oFooterArea = TaskUtils.CreateAreaUI("footerArea", this.gameObject, footerAreaYpos, 100 - windowScrollAreaHeightPercent - 20, 100, out rectFooterArea, depth: -50);


            Rect rectHintArea = new Rect();
            float yPosOfHintArea2PX = 0;
            GameObject bgHintArea2 = TaskUtils.CreateAreaUI("HintArea2", oFooterArea, 10, 95, out rectHintArea,
                position: new Vector3(0, yPosOfHintArea2PX, -5),
                targetPosition: new Vector3(0, yPosOfHintArea2PX, -5));
            BubbleUI_Script.Create(HintText,
                new Vector2(rectHintArea.width * 0.9f, rectHintArea.height * 1f),
                "HintText", bgHintArea2.transform, padding: -1, cacheAnimHelpers: false,
                anchor: TaskUtils.Anchor.UpperCenter, withBg: false, color: CyvibexController.defaultBlackColor);

            // Aligns the hint area's top with the footer's top: y = footer height / 2 - hint
            // height / 2.
            bgHintArea2.transform.localPosition = new Vector3(0, (rectFooterArea.height)/2 - (rectHintArea.height / 2), 0);


            // Fetched before LoadResult, which reads this field; RunTask reads it as well.
            result = LessonResult.GetTaskResult(task) as TaskInputTextResult;

            // restore saved result
            LoadResult();

        }



        /// <summary>
        /// Everytime when keyboard is opened or closed!
        /// </summary>
        /// <param name="posY">Top position of virtual keyboard</param>
        /// <param name="isClose">Keyboard status (open / close)</param>
        private void OnKeybStatus(float posY, bool isClose)
        {
            // A coroutine is used because the move waits across frames for the footer animation.
            StartCoroutine(areasMoveAnim(posY, isClose));
        }


        IEnumerator areasMoveAnim(float keybPosY_top, bool bClose = false)
        {
            // When the keyboard top is above the footer's default y, the header moves to its top
            // position and the window height becomes the gap down to the keyboard. Example: header
            // default 760 and keyboard top -100 give 860. The inkpot also drops behind at 60%
            // alpha. Otherwise every value goes back to its default.
            if (keybPosY_top > footerAreaYposDef)
            {
                this.headerAreaYpos = headerAreaYPosTop;
                windowScrollAreaHeight = headerAreaYPosDef - keybPosY_top;

                bgInkArea.transform.localPosition = inkpotAreaPosTop;
                var spriteInk = bgInkArea.GetComponentInChildren<tk2dSprite>();
                spriteInk.color = new Color(1, 1, 1, 0.6f);

            }
            else
            {
                this.headerAreaYpos = headerAreaYPosDef;
                windowScrollAreaHeight = windowScrollAreaHeightDefault;

                bgInkArea.transform.localPosition = inkpotAreaPosDef;
                var spriteInk = bgInkArea.GetComponentInChildren<tk2dSprite>();
                spriteInk.color = new Color(1, 1, 1, 1);
            }


            var animHeaderArea = bgHeaderArea.GetComponent<ItemAnim>();
            animHeaderArea.targetPosition = new Vector3(bgHeaderArea.transform.position.x, headerAreaYpos, bgHeaderArea.transform.position.z);
            animHeaderArea.animToTargetLine = true;



            // The footer target subtracts half the footer height because it is a centre position.
            footerAreaYpos = headerAreaYpos - rectHeaderArea.height - windowScrollAreaHeight;
            var animFooter = this.oFooterArea.GetComponent<ItemAnim>();
            animFooter.targetPosition = new Vector3(oFooterArea.transform.position.x, footerAreaYpos - (rectFooterArea.height/2), oFooterArea.transform.position.z);
            oFooterArea.GetComponent<ItemAnim>().animToTargetLine = true;


            WindowScrollAreaYpos = headerAreaYpos - rectHeaderArea.height;


            var oWindowScroll = sunInputText.transform;
            var oWindowScrollPos = oWindowScroll.localPosition;
            oWindowScrollPos.y = WindowScrollAreaYpos;
            oWindowScroll.DOMove(oWindowScrollPos, PERCENT_WIDTH_TO_MOVE_IN);

            float elapsedTime = 0f;
            // Waits one frame per loop until the footer animation ends or one second has passed,
            // whichever comes first.
            while (this.oFooterArea.GetComponent<ItemAnim>().animToTargetLine)
            {
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= 1f) break;
                yield return null;
            }

            // The window size is applied only after that wait.
            sunInputText.Size = new Vector2(sunInputText.Size.x, windowScrollAreaHeight);

            
            Vector3 inputtextPos = sunInputText.transform.localPosition;
            // With the keyboard open, the cursor is shown and the pending delayed done-check is
            // stopped. On close, the window snaps to its y, the cursor returns to the inkpot and
            // scrolling is reset.
            if (!bClose) // if keyboard is opened
            {
                sunInputText.SetCursorStatus(true, 0, -1);
                this.isKeybOpen = true;

                StopCheckDoneWithDelayCo();
            }
            else
            {
                inputtextPos.y = WindowScrollAreaYpos;
                sunInputText.transform.localPosition = inputtextPos;

                sunInputText.AnimCursorToIdlePos();
                this.isKeybOpen = false;

                sunInputText.InitScrollPos();
            }


            // The mask is resized to match the final window size.
            sunInputText.UpdateMask(sunInputText.Size);
        }





        public override void RunTask(bool isRunPlayVoiceover = true)
        {
            base.RunTask(true);
            
            // The 5 timer that marks the task viewed starts only when there is no saved result or
            // its status is still Opened.
            if (result != null)
            {
                if (result.status == TaskResult.Status.Opened)
                {
                    frwButtonTScript.SetCircleTimer(5, false, CyvibexController.ButtonTypes.NoIcon).OnEndTimer(() =>
                    {
                        SetViewed();
                    });
                }
            }
            else
            {
                frwButtonTScript.SetCircleTimer(5, false, CyvibexController.ButtonTypes.NoIcon).OnEndTimer(() =>
                {
                    SetViewed();
                });
            }
        }




        // Update is called once per frame
        void Update ()
		{
            // updateForceIfDone is set again every frame before the base update runs.
            updateForceIfDone = true;

            bool forceAllInteractions = true;
            // The skip check is turned off while the keyboard is open.
            bool checkSkip = isKeybOpen == false;
            // When the base update returns false, input is not pumped this frame.
            if (this.InitBaseTaskUpdate(forceAllInteractions, checkSkip) == false) return;

            this.sunInputText.UpdateInputText();

            // Example: typing a 4th character changes the length from 3 to 4 and triggers this
            // block. Every later length change triggers it again, while text of 3 or fewer
            // characters never does.
            if (this.sunInputText.Text.Length > 3 && this.sunInputText.Text.Length != textLengthLast)
            {
                this.textLengthLast = this.sunInputText.Text.Length;

                // The answer count only goes from 0 to 1, so repeated edits do not raise it.
                if (this.SelectedAnswCount == 0)
                {
                    this.SelectedAnswCount = 1;
                }





                CyvibexController._NavigationBar.SetCheckMarkMode();
                StopForwardNextTask();
            }
        }




        /// <summary>
        /// Animate / show next task button
        /// </summary>
        protected override bool AnimHelper()
        {
            // In AutoTest mode the status is forced to Done before the helper animation runs.
            if (Cyvibex.Common.Settings.AutoTest)
            {
                this.currStatus = TaskResult.Status.Done;
            }

            CyvibexController._LessonNavigation.AnimHelperToFwd(0.0f, false);

            return true;
        }


        public override void SaveResult()
        {
            if (PreviewMode == true || _loaded == false) return;

            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }


            TaskInputTextResult result = new TaskInputTextResult(task.taskId);
            result.text = this.sunInputText.Text;

            // save status
            if (this.sunInputText.Text.Length > 10 && currStatus <= TaskResult.Status.FullyViewed)
            {
                this.isCorrectAllAnswers = true;
                this.currStatus = TaskResult.Status.Done;
                if (task.points > 0) this.bShowStarScoreOnExit = true; // show star score only in exit animation!
            }


            SaveCurrentResult(result);
        }


        /// <summary>
        /// Fill layout with text if result was restored!
        /// </summary>
        void LoadResult()
        {
            // Restoring also sets textLengthLast, so Update does not treat the restored text as a
            // new edit. A saved Done status gets its answer count and notification again.
            if (result != null && !string.IsNullOrEmpty(result.text))
            {
                this.sunInputText.Text = this.result.text;
                this.textLengthLast = this.sunInputText.Text.Length;
                sunInputText.SetCursorStatus(true, 0, -1);

                if (result.status == TaskResult.Status.Done)
                {
                    this.SelectedAnswCount = 1;
                    NotifyOnNewAnswerGiven(true, true);
                }
                
            }
            else
            {
                // With no saved text the cursor starts hidden.
                sunInputText.SetCursorStatus(false, 0, -1);
            }
        }

    }
}
