/*
 * Turns pointer input into presses and horizontal drags of slide-out answer buttons, and drives a
 * hand hint toward the next answer to pick. UpdateAnswers takes the current pointer position on
 * each call. A press picks a button by raycast and records the grip, and later calls move the
 * button along x. A release either toggles the answer's check or settles the button at its start
 * or target line. The button, state and drag fields carry over between calls, and SetTaskScript
 * must run first to provide the task. AnimHelper picks a button from the task's correct answers
 * and plays a hand animation over it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Cyvibex.TaskScripts
{
    public class AnswerButtonsInput : CyvibexController
    {
        /// <summary>
        /// Answer data of the current task: the choice mode, and answers indexed by a button's
        /// idMark or by its child order.
        /// </summary>
        TaskChooseAnswers task;
        
        public enum State { Hidden, Showing, Shown, Hiding }
        /// <summary>
        /// Slide position of the pressed button, set on press by exact comparison of its x with the
        /// start and target positions; if the x matches neither, the previous value is kept.
        /// </summary>
        [HideInInspector] public State state;

        Transform buttonObj;
        AwButtonAnim buttonAnim;
        bool buttonCoreDown;
        bool buttonCoreUp;
        float mouseDragStartedPosX;

        /// <summary>
        /// While true, the drag-follow and drag-settle step below is skipped.
        /// </summary>
        bool freeze = false;

        /// <summary>
        /// dragCan means the drag may move the button, dragBegan means a drag is in progress, and
        /// dragEnd means the pointer was released during a drag and the drag must be settled on
        /// this call.
        /// </summary>
        bool dragCan = false;
        bool dragBegan = false;
        bool dragEnd = false;
        /// <summary>
        /// Pointer x minus button x at drag start, so the button keeps its offset to the pointer
        /// instead of jumping to it.
        /// </summary>
        float dragObjShiftPosX;
        float mouseDragShiftX;
        /// <summary>
        /// Threshold in x for a radio press to turn into a drag, and for a drag to count as a full
        /// slide; set on each press.
        /// </summary>
        float dragDistance;
        /// <summary>
        /// Limit on how far a hidden button may be dragged out.
        /// </summary>
        float dragDistanceMax;

        private float movingSpeed = 1000f;

        /// <summary>
        /// Radio pressed on an enabled button; null after release or when the button's IsEnabled is
        /// false.
        /// </summary>
        Transform hitDown;

        float buttonSizeX;
        float sticksSizeX;
        
        private TaskChooseAnswersPositionedButtonsScript _taskScript;
        /// <summary>
        /// Set when a check produced an answer, so the end of the same UpdateAnswers call runs
        /// CheckAllCorrect once and clears it.
        /// </summary>
        private bool isAnswerGiven = false;

        /// <summary>
        /// Must run before UpdateAnswers or AnimHelper, since both read task and _taskScript;
        /// CurrentTask is cast to TaskChooseAnswers, so any other task type throws here.
        /// </summary>
        public void SetTaskScript(TaskChooseAnswersPositionedButtonsScript taskScript)
        {
            _taskScript =  taskScript;
            task = (TaskChooseAnswers)_taskScript.CurrentTask;
        }
        /// <summary>
        /// posDrag is not read. Returns false while a drag is in progress and true otherwise,
        /// including on the call that settles a drag, because dragBegan is cleared before the
        /// return.
        /// </summary>
        public bool UpdateAnswers(Vector3 posMouse, Vector3 posDrag)
        {
            if (InputS.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                // Only colliders named Radio or AwButton start an interaction; any other hit, or a
                // miss, leaves all state as it was.
                Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance);
                if (hit.collider != null && (hit.collider.name == "Radio" || hit.collider.name == "AwButton"))
                {
                    if (_taskScript != null)
                    {
                        _taskScript.StopAnimOnStartCo();
                    }
                    
                    // A radio press may become a click or, after enough movement, a drag;
                    // buttonCoreDown marks that path.
                    if (hit.collider.name == "Radio")
                    {
                        hitDown = hit.collider.transform;
                        buttonCoreDown = true;

                        // On a disabled button only hitDown is dropped; buttonCoreDown stays set,
                        // so the press can still end in a click.
                        if (!hitDown.parent.GetComponent<AwButtonAnim>().IsEnabled)
                        {
                            hitDown = null;    
                        }

                        buttonObj = hit.collider.transform.parent;
                        
                    }
                    else if (hit.collider.name == "AwButton")
                    {
                        buttonObj = hit.collider.transform;
                    }

                    buttonAnim = buttonObj.GetComponent<AwButtonAnim>();
                    
                    // Stops a running hint tween so that it does not fight the pointer for the
                    // button's position.
                    buttonAnim.DoKillAnimEffect();
                    
                    buttonAnim.isShown = true;

                    // Exact float comparison: a button caught mid-animation matches neither
                    // position.
                    if (buttonAnim.startPosition.x == buttonObj.position.x)
                    {
                        state = State.Hidden;
                    }
                    else if (buttonAnim.targetPosition.x == buttonObj.position.x)
                    {
                        state = State.Showing;
                    }


                    buttonSizeX = buttonAnim.buttonBkgWidth;
                    sticksSizeX = buttonAnim.buttonWidth;

                    // Ten percent of the button width, e.g. a width of 200 gives a threshold of
                    // 20.
                    dragDistance = sticksSizeX / 100 * 10;

                    // Background width minus button width, e.g. 500 - 200 = 300.
                    dragDistanceMax = buttonSizeX - sticksSizeX;

                    buttonAnim.anim_speedLine = movingSpeed;

                    soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
                    
                    // A radio press waits for movement past dragDistance before dragging; a body
                    // press starts the drag at once with the grip offset recorded.
                    if (buttonCoreDown)
                    {
                        mouseDragStartedPosX = posMouse.x;
                        dragCan = false;
                        dragBegan = false;
                    }
                    else
                    {
                        dragEnd = false;
                        mouseDragStartedPosX = posMouse.x;
                        dragObjShiftPosX = posMouse.x - buttonObj.position.x;
                        dragCan = true;
                        dragBegan = true;
                    }
                }
            }
            else if (InputS.GetMouseButtonUp(0))
            {                  
                if (hitDown != null)
                {
                    hitDown = null;
                }

                RaycastHit hit;
                Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance);

                if (hit.collider != null)
                {
                    switch (hit.collider.name)
                    {
                        // buttonCoreUp is set only when the release is also over a radio, so a
                        // press on a radio released over the body or over empty space is no click.
                        case "Radio":
                            if (buttonCoreDown)
                            {
                                buttonCoreUp = true;
                            }
                            break;
                        case "AwButton":
                            break;
                    }

                    // A click is a press and release on a radio without the move threshold being
                    // crossed.
                    if (buttonCoreDown && buttonCoreUp && !dragBegan)
                    {
                        
                        soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
                        if (state == State.Showing)
                        {
                            // Single choice first unchecks every other child button, told apart by
                            // itemId, so at most one stays checked.
                            if (task.choice == TaskChooseAnswers.Choice.Single)
                            {
                                for (int i = 0; i < gameObject.transform.childCount; i++)
                                {

                                    AwButtonAnim awButtonAnim = transform.GetChild(i).GetComponent<AwButtonAnim>();
                                  
                                    if(buttonAnim.itemId != awButtonAnim.itemId)
                                       awButtonAnim.Uncheck();
                                }
                                buttonAnim.ToggleCheck();
                            }
                            else
                            {
                               
                                buttonAnim.ToggleCheck();
                            }
                            
                            // A new check plays the answer's voiceover and defers CheckAllCorrect
                            // to the end of this call; removing a check runs it right away.
                            if (buttonAnim.IsChecked()) //just turning on, not off
                            {
                               ClickUpItemEffect(buttonAnim.idMark); 
                            }
                            else{
                                _taskScript.CheckAllCorrect(false);
                            }
                        }
                        
                        // A clicked hidden button is sent to its target line; check toggling above
                        // happens only in Showing state.
                        if (state == State.Hidden)
                        {
                            buttonAnim.animToTargetLine = true;
                            buttonAnim.isShown = true;
                        }
                        else
                        {
                            // In any other state the button only has isShown cleared and does not
                            // move.
                            buttonAnim.isShown = false;
                        }

                        // Any click enables the button, which switches its icon to the check mark.
                        buttonAnim.IsEnabled = true;
                    }

                }

                // Reset on every release, also over empty space, so no later move starts a drag.
                buttonCoreDown = false;
                buttonCoreUp = false;

                // The drag is not settled here: dragEnd makes the drag block below finish it on
                // this same call.
                if (dragBegan)
                {
                    dragEnd = true;
                }
            }


            // A radio press that is not yet dragging compares the move since the press with
            // dragDistance. E.g. pressed at x 400 and now at 375: the shift is 25 > 20, so the
            // drag starts with the start x reset to 375 and the grip offset taken now.
            if (buttonCoreDown && !dragCan)
            {
                mouseDragShiftX = mouseDragStartedPosX - posMouse.x;
                if (Mathf.Abs(mouseDragShiftX) > dragDistance)
                {

                    dragEnd = false;
                    mouseDragStartedPosX = posMouse.x;
                    dragObjShiftPosX = posMouse.x - buttonObj.position.x;
                    dragCan = true;
                    dragBegan = true;
                }
            }


            if (dragBegan && dragCan && !freeze)
            {
                // A positive shift means the pointer moved left, since the start x is larger than
                // the current x.
                mouseDragShiftX = mouseDragStartedPosX - posMouse.x;

                // For text "right", a Showing button follows only rightward moves, and a Hidden
                // one only leftward moves shorter than dragDistanceMax; "left" mirrors this. Other
                // moves leave the button where it is.
                if (buttonAnim.text == "right")
                {
                    if (mouseDragShiftX < 0 && state == State.Showing ||
                        mouseDragShiftX > 0 && state == State.Hidden && Mathf.Abs(mouseDragShiftX) < dragDistanceMax)
                    {
                        buttonObj.position = new Vector3(posMouse.x - dragObjShiftPosX, buttonObj.position.y,
                            buttonObj.position.z);
                    }
                }
                else if (buttonAnim.text == "left")
                {
                    if (mouseDragShiftX > 0 && state == State.Showing ||
                        mouseDragShiftX < 0 && state == State.Hidden && Mathf.Abs(mouseDragShiftX) < dragDistanceMax)
                    {
                        buttonObj.position = new Vector3(posMouse.x - dragObjShiftPosX, buttonObj.position.y,
                            buttonObj.position.z);
                    }
                }

                if (dragEnd)
                {
                    // A long drag settles by direction alone: for "right", a leftward move (shift
                    // > 0) goes to the target line and a rightward one to the start line, and
                    // "left" is the mirror. Both state branches set the same flag.
                    if (Mathf.Abs(mouseDragShiftX) > dragDistance)
                    {
                        soundControl.PlayNewAudioOnce(soundControl.dragSound);
                        if (buttonAnim.text == "right")
                        {
                            if (mouseDragShiftX > 0)
                            {
                                if (state == State.Showing)
                                {
                                    buttonAnim.animToTargetLine = true;
                                }
                                else if (state == State.Hidden)
                                {
                                    buttonAnim.animToTargetLine = true;
                                }
                            }
                            else
                            {
                                if (state == State.Showing)
                                {
                                    buttonAnim.animToStartLine = true;
                                    
                                }
                                else if (state == State.Hidden)
                                {
                                    buttonAnim.animToStartLine = true;
                                }
                            }
                        }
                        else if (buttonAnim.text == "left")
                        {
                            if (mouseDragShiftX > 0)
                            {
                                if (state == State.Showing)
                                {
                                    buttonAnim.animToStartLine = true;
                                    
                                }
                                else if (state == State.Hidden)
                                {
                                    buttonAnim.animToStartLine = true;
                                }
                            }
                            else
                            {
                                if (state == State.Showing)
                                {
                                    buttonAnim.animToTargetLine = true;
                                    
                                }
                                else if (state == State.Hidden)
                                {
                                    buttonAnim.animToTargetLine = true;
                                }
                            }
                        }
                        
                        buttonAnim.IsEnabled = true;


                    }
                    else
                    {

                        // A short drag snaps back whatever its direction: a Showing button returns
                        // to the target line and a Hidden one to the start line.
                        if (mouseDragShiftX > 0)
                        {
                            if (state == State.Showing)
                            {
                                buttonAnim.animToTargetLine = true;
                                
                            }
                            else if (state == State.Hidden)
                            {
                                buttonAnim.animToStartLine = true;
                            }
                        }
                        else
                        {
                            if (state == State.Showing)
                            {
                                buttonAnim.animToTargetLine = true;
                                
                            }
                            else if (state == State.Hidden)
                            {
                                buttonAnim.animToStartLine = true;
                            }
                        }

                    }

                    // Clearing both ends the drag; dragCan stays as it is until the next press
                    // sets it.
                    dragBegan = false;
                    dragEnd = false;
                }

                // isShown stays true during a drag, which makes the trigger callbacks of
                // overlapping buttons send them to their start line.
                buttonAnim.isShown = true;
            }



            // Runs after ClickUpItemEffect on the same call as the click, so the voiceover is
            // started before the check.
            if (isAnswerGiven)
            {
                _taskScript.CheckAllCorrect(false);
                isAnswerGiven = false;
            }
            
            return !dragBegan;
        }

        /// <summary>
        /// idMark indexes task.answers; a negative value skips the voiceover, and the answer flag
        /// is set either way.
        /// </summary>
        protected void ClickUpItemEffect(int selectIdx)
        {
            if (selectIdx > -1)
                if (!string.IsNullOrEmpty(task.answers[selectIdx].imageSoundPath))
                    _taskScript.playVoiceover4Answer(task.answers[selectIdx].imageSoundPath);
            isAnswerGiven = true;
        }

        /// <summary>
        /// Plays the hand hint over one button, or stops the hand and returns false when no button
        /// fits. A non-negative targetAnswerIdx picks a button by child order. A negative one
        /// searches for the first unchecked button whose itemId is a correct answer; in multiple
        /// choice, failing that, it takes the first checked button with a wrong answer.
        /// </summary>
        public bool AnimHelper(int targetAnswerIdx)
        {
            // The correct indexes come from the parent object's script, not from _taskScript.
            int[] correctIndexes = gameObject.transform.parent.GetComponent<TaskChooseAnswersPositionedButtonsScript>().GetCorrectAnswIdxs();
            AwButtonAnim[] awButtonAnims = gameObject.transform.GetComponentsInChildren<AwButtonAnim>();

            int pressedIndex = targetAnswerIdx;
            if (pressedIndex<0) {
                for(int i = 0;i<awButtonAnims.Length;i++){
                    for (int j = 0; j < correctIndexes.Length; j++)
                    {
                        if (correctIndexes[j] == awButtonAnims[i].itemId && !awButtonAnims[i].IsChecked())
                        {
                            pressedIndex = i;
                            break;
                        }
                    }
                    if (pressedIndex != -1) {break;}
                }                
            }

            // Here buttons and answers are matched by child order: button i stands for
            // task.answers[i].
            if (task.choice == TaskChooseAnswers.Choice.Multiple && pressedIndex == -1)
            {
                for (int i = 0; i < awButtonAnims.Length; i++)
                {
                    if (!task.answers[i].isCorrect && awButtonAnims[i].IsChecked())
                    {
                        pressedIndex = i;
                        break;
                    }                
                }
            }

            if (pressedIndex<0 || pressedIndex >= awButtonAnims.Length) {
                HandHelper.AnimHelperStop();
                return false;
            }
            
            AwButtonAnim pressedAwButtonAnim = awButtonAnims[pressedIndex].GetComponent<AwButtonAnim>();

            Vector3 animStart, targerPos;

            GetAwButtonPos(pressedAwButtonAnim, out animStart, out targerPos);
                
            
            Vector3 clickPos = animStart;
            // Click point: the radio position lowered by half the hand's height.
            clickPos.y -= HandHelper.size.y / 2;

            // If the button is already at the target line, the hand moves to the radio and clicks.
            // If it is at the start line, the hand clicks the radio, goes to targerPos, clicks and
            // presses, then moves to clickPos and releases. Otherwise the button is moving, so the
            // coroutine waits for it.
            if (pressedAwButtonAnim.targetPosition.x == awButtonAnims[pressedIndex].transform.position.x) {
                DoAnimHelper(animStart, clickPos, Vector3.zero, true);
            }
            else if (pressedAwButtonAnim.startPosition.x == awButtonAnims[pressedIndex].transform.position.x) {
                DoAnimHelper(animStart, targerPos, clickPos);
            }
            else {
                StartCoroutine(AnimHelperLatence(pressedAwButtonAnim));
            }
            
            return true;
        }

        private void DoAnimHelper(Vector3 move1, Vector3 move2, Vector3 move3, bool isTargetPos = false)
        {
            // In the target variant move2 is clickPos, and the script string never uses move3.
            string animStr = isTargetPos 
                ? "move1(1.0);click(0.2);down(0.2);upfake(0.2);move2(1.0);" 
                : "move1(1.0);click(0.5);move2(0.4);click(0.2);down(0.2);upfake(0.2);down(0.1);move3(1.0);up(0.1);";
            HandHelper.Instance.AnimHelper(move1, move2, move3, animStr);
        }

        private void GetAwButtonPos(AwButtonAnim animScpt, out Vector3 startPos, out Vector3 endPos)
        {
            var circle = animScpt.transform.Find("Radio").GetComponent<BoxCollider>();
            startPos = circle.transform.position;

            var textSize = animScpt.GetComponentInChildren<ISunText>().TextContainerSize.x; 
            // The offset is the text width plus half the radio collider width, e.g. 300 + 80 / 2 =
            // 340; "right" subtracts it and any other text adds it.
            var textPosAddition = textSize + circle.size.x / 2;
            
            endPos = startPos;
            endPos.x += (animScpt.text=="right"?-textPosAddition : textPosAddition);
        }

        /// <summary>
        /// Waits for the yoyo tween to finish, at most about 10 seconds of summed frame time. It
        /// then plays the start-line hint with positions taken after the wait.
        /// </summary>
        private IEnumerator AnimHelperLatence(AwButtonAnim animScpt)
        {
            float elapsedTime = 0f;
            while (animScpt.IsYoYoComplete == false)
            {
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= 10f)
                    break;
                
                yield return null;
            }

            Vector3 animStart, targerPos;

            GetAwButtonPos(animScpt, out animStart, out targerPos);
            
            Vector3 clickPos = animStart;
            clickPos.y -= HandHelper.size.y / 2;

            DoAnimHelper(animStart, targerPos, clickPos);
        }
    }
}
