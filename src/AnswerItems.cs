/*
 * Builds and animates the row of answer stars for the current task, inside a child object created
 * by Init. SetAnswerCount lays out AnswerItemPoint markers, and SetAnswerSelected updates them as
 * answers come in. AnimToCorrectAnswer shows a ResultStar and maybe a diamond bonus, turns every
 * star gold, then AnimAnswItemsIe flies the stars into the result star. StarFlyIe moves the result
 * star away and hides the diamond reward. The fields rs, dr, wasRewarded and isHidingDiamondReward
 * are shared by these coroutines and OnDestroy, which credits any bonus not yet paid out.
 */
using DG.Tweening;
using Cyvibex;
using Cyvibex.Handlers;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnswerItems : CyvibexController
{   
    private AnswerItemPoint[] answerItemPoints; //list of item score (empty, gold, gray)   
    Vector3 pointsAreaSize;
    public GameObject[] answerItemObjs; //container (for multiple the items)   

    /// <summary>
    /// Stays -1 unless Init finds a current task; OnDestroy uses it to look the task up again
    /// later.
    /// </summary>
    int currentTaskId = -1;
    bool _forceOneRow;

     tk2dSlicedSprite indicatorSpr;
    tk2dSlicedSprite borderSpr;

    private ResultStar rs;
    private DiamondReward dr;
    private bool wasRewarded;
    private bool isHidingDiamondReward;
    /// <summary>
    /// Wait between the result star leaving and the diamond reward hiding; raised to 1.2 s when a
    /// streak bonus is shown.
    /// </summary>
    private float delayBeforeHideDiamondReward = 0.3f;
    public static AnswerItems Init(Transform parentTrf, Vector2 size, Vector3 lPos, bool forceOneRow = false)
    {
        var go = new GameObject ("AnswItemsArea");
        go.transform.SetParent(parentTrf);
        go.transform.localPosition = lPos;

        var items = go.AddComponent<AnswerItems>();
        items.CreatePrefab(size, forceOneRow);

        var lesson = _LessonScene.lesson;
        if (lesson != null)
        {
            var curTask = lesson.CurrentTaskScript.CurrentTask;
            if (curTask != null)
            {
                items.currentTaskId = curTask.taskId;
            }
        }

        return items;
    }
    private void CreatePrefab(Vector2 size, bool forceOneRow)
    {
        // The collider stays disabled and is used only to store the area size; pointsAreaSize
        // keeps the original, so repeated layouts do not compound the shrinking below.
        var area = gameObject.AddComponent<BoxCollider> ();
        pointsAreaSize = area.size = size; 
        area.enabled = false;
        _forceOneRow = forceOneRow;
    }

    private void AddAnswerPoints (int answerCount, int minCount, bool isInvisible = false)
    {       
        Vector2 areaSize = pointsAreaSize;
        int xCount = 1;
        int yCount = 1;
        // xCount and yCount are passed to CreatePrefabsInArea in the order yCount, xCount.
        if (_forceOneRow)
        {
            xCount = 1;
            yCount = answerCount;

        }
        else if (answerCount < 6)
        {
            if (!_forceOneRow)
            {
                // With fewer than six answers the area height is cut, e.g. 180 becomes 100.
                areaSize.y /= 1.8f;
            }
            xCount = 1;
            yCount = answerCount;
        }
        else if (answerCount == 6)
        {
            xCount = 2;
            yCount = answerCount / 2;
        }
        else if (answerCount == 7)
        {
            // Seven answers get a 2 by 4 grid, leaving one slot unused.
            xCount = 2;
            yCount = 4;
        }
        else if (answerCount == 8)
        {
            xCount = 2;
            yCount = answerCount / 2;
        }
        else if (answerCount >= 9)
        {
            // Any count from nine up keeps the 2 by 5 grid.
            xCount = 2;
            yCount = 5;
        }

        // A temporary template sprite built from the blank texture path, so it carries the
        // constructor's suffix; it is destroyed once the clones exist.
        var prefab = SpriteWithMask.CreateSpriteFromTexture (string.Empty, null, new Vector2(50f, 50f), new AnswerItemPoint ().spriteTextureBlank, false, false, 0f, 0f, TaskUtils.Anchor.MiddleCenter, false).gameObject;

        areaSize *= 0.95f;

        gameObject.GetComponent<BoxCollider>().size = areaSize;        
        answerItemObjs = TaskUtils.CreatePrefabsInArea (
            prefab,
            null,
            gameObject,
            answerCount,
            yCount, xCount,
            new Vector2(areaSize.x * 0.1f,areaSize.y * 0.4f),
        -1f, false);
        
        int tlen = answerItemObjs.Length;
        answerItemPoints = new AnswerItemPoint[tlen];
        for (int i = 0; i < tlen; i++)
        {
            answerItemObjs [i].GetComponent<BoxCollider> ().enabled = false;
            // Records the laid-out position as the ItemAnim start position.
            answerItemObjs[i].GetComponent<ItemAnim>().startPosition = answerItemObjs[i].transform.localPosition;
            answerItemPoints[i] = new AnswerItemPoint ();
            answerItemPoints [i].sprite = answerItemObjs [i].GetComponent<SpriteWithMask> ();
            // Must follow the sprite assignment, or the ItemState setter ignores the call; the new
            // point starts at Unknown, so Blank counts as a change.
            answerItemPoints [i].ItemState = AnswerItemPoint.State.Blank;


            // With minCount 2, items 0, 1 and 2 show fully and the rest are hidden; with the
            // default -1, DisplayMode stays Unknown.
            if (minCount > -1)
            {
                if(i <= minCount)
                {
                    answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Full;
                }
                else
                {
                    answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Hidden;
                }
            }
        }
        if(isInvisible)
        {
            // Hidden is set before isInvisible, because the flag afterwards blocks every
            // DisplayMode change.
            for (int i = 0; i < answerItemPoints.Length; i++)
            {                              
                answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Hidden;              
                answerItemPoints[i].isInvisible = true;
            }           
        }
        Destroy (prefab);  
    }

    /// <summary>
    /// Destroys the current star objects, then builds a new set; a count of zero or less only
    /// clears.
    /// </summary>
    public void SetAnswerCount(int answerCount, int minCount = -1, bool isInvisible = false)
    {                          
        if(answerItemObjs!=null && answerItemObjs.Length>0)
        {
            foreach (var a in answerItemObjs) 
            {
                Destroy (a);              
            }                     
        }
        if(answerCount>0)AddAnswerPoints(answerCount,minCount,isInvisible); 
    }

    public void SetAnswerSelected(int selectedAnswerCount, int minCount = -1, bool isStarsAnswersCorrect = true)
    {
        // Runs as a coroutine so newly selected stars can appear one after another.
        StartCoroutine (AnimSetAnswerSelectedIe(selectedAnswerCount, minCount, isStarsAnswersCorrect));
    }

    IEnumerator AnimSetAnswerSelectedIe(int selectedAnswerCount, int minCount, bool isStarsAnswersCorrect)
    {        
        if (selectedAnswerCount >= 0 && answerItemObjs != null)
        {
            for (int i = 0; i < answerItemObjs.Length; i++)
            {
                // A destroyed object compares equal to null in Unity, which ends the pass early.
                if (answerItemObjs [i] == null)
                {
                    break;
                }
                if (i < selectedAnswerCount)
                {
                    if(!answerItemPoints[i].selected) {                          
                        // Adds a 0.1 s step before each star that was not already selected, unless
                        // the current task is all correct.
                        if(Task.CurrentTask != null && !Task.CurrentTask.isAllCorrect) {                                                                                                                                      
                            yield return new WaitForSeconds (0.1f);                               
                        }
                    }

                    answerItemPoints[i].ItemState = isStarsAnswersCorrect ? AnswerItemPoint.State.Gold : AnswerItemPoint.State.Gray;
                    answerItemPoints[i].DisplayMode = AnswerItemPoint.Mode.Full;
                }
                else if (minCount > -1 && i == selectedAnswerCount)
                {
                    answerItemPoints[i].ItemState = AnswerItemPoint.State.Blank;
                    answerItemPoints[i].DisplayMode = selectedAnswerCount < minCount && minCount > 0 ? AnswerItemPoint.Mode.Full : AnswerItemPoint.Mode.Half;
                }                
                else if (minCount > -1)
                {
                    answerItemPoints[i].ItemState = AnswerItemPoint.State.Blank;
                    if (minCount > 0) 
                    {
                        if(i == minCount) 
                        {
                            answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Half;
                        }
                        else if (i < minCount)
                        {
                            answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Full;
                        } else if (i > minCount)
                        {
                            answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Hidden;
                        }
                    } 
                    else 
                    {
                        answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Hidden;
                    }                   
                }
                else 
                {
                    answerItemPoints[i].ItemState = AnswerItemPoint.State.Blank;
                    answerItemPoints[i].DisplayMode = AnswerItemPoint.Mode.Full;
                }

                // анимация пустого элемента
                if (answerItemPoints.Length > 1 && selectedAnswerCount >= 0 && i == selectedAnswerCount && answerItemPoints[i].DisplayMode == AnswerItemPoint.Mode.Full) 
                {
                    answerItemPoints[i].AnimBlank();
                }
            }
        }
        yield return null;
    }

    /// <summary>
    /// анимация выигрыша звезд за задание
    /// </summary>
    public void AnimToCorrectAnswer()
    {    
        StartCoroutine (AnimToCorrectAnswerIe());    
    }

    IEnumerator AnimToCorrectAnswerIe()
    {        
        // The ElriRa flavor skips the result star and bonus entirely and goes straight to the gold
        // stars.
        if (AppConfig.flavor != AppConfig.Flavor.ElriRa)
        {                  
            rs = ResultStar.Create(_LessonScene.transform, 0f);
            rs.transform.localPosition = new Vector3(0f, doneStarPosY, donePanelPosZ + 10f);
            rs.transform.localScale = nearZeroVector;
            // The bonus logic runs only after the result star has finished popping in, and only if
            // no DiamondReward is already shown.
            rs.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack).OnComplete(() =>
            {
                var lesson = _LessonScene.lesson;
                if (dr == null && lesson != null)      
                {                    
                    var curTask = lesson.CurrentTaskScript.CurrentTask;
                    if (curTask != null)
                    {
                        string addPointsText = string.Empty ;
                        // A streak bonus applies in quiz mode or with allowTaskInRowReward, and
                        // only at 3, 5, 7, 10, 15 or 20 tasks in a row.
                        if ((lesson.quizMode || lesson.allowTaskInRowReward) && 
                            (lesson.tasksInRow == 3 ||
                                            lesson.tasksInRow == 5 ||
                                            lesson.tasksInRow == 7 ||
                                            lesson.tasksInRow == 10 ||
                                            lesson.tasksInRow == 15 ||
                                            lesson.tasksInRow == 20))
                        {
                            // The streak value is added only on the task's first play, not on
                            // replays.
                            if(lesson.TaskReplaysGetCount(curTask.taskId) == 0)
                            {
                                curTask.additionalPoints += lesson.tasksInRow;
                            }
                            // With tasksInRow 3 and no prior points, additionalPoints becomes 3
                            // and the "3" text gets "3". With tasksInRow 7, it becomes 7, so the
                            // other text is used with "5" replaced by "7".
                            if (curTask.additionalPoints < 5)
                            {
                                addPointsText += Cyvibex.L10n.Localization.Translate((lesson.quizMode) ? "questionsInRow3" : "tasksInRow3").Replace("3", curTask.additionalPoints.ToString());
                            }
                            else
                            {
                                addPointsText += Cyvibex.L10n.Localization.Translate((lesson.quizMode) ? "questionsInRow" : "tasksInRow").Replace("5", lesson.tasksInRow.ToString());
                            }

                            delayBeforeHideDiamondReward = 1.2f;                                               
                        }
                        if (curTask.additionalPoints > 0)
                        {   
                            // Places the diamond 0.4 widths right of, 0.73 heights below and one
                            // unit in front of the result star.
                            var drPos = rs.transform.localPosition + new Vector3(0.4f * rs.Size.x, -0.73f * rs.Size.y, -1f);

                            // The standard path adds the score at once and marks it paid.
                            // Otherwise a DiamondReward stays on screen until StarFlyIe or
                            // OnDestroy hides it.
                            if (standardRewardDiamondAppearance)
                            {
                                DiamondReward.AddScore(curTask.additionalPoints, true, drPos);
                                wasRewarded = true;
                            }
                            else
                            {                                
                                isHidingDiamondReward = false;

                                dr = DiamondReward.Create(_LessonScene.transform, drPos, curTask.additionalPoints, addPointsText);
                            }
                        }
                    }
                }
            });

            // Set right after the pop-in starts, before its completion callback runs.
            rs.Score = _LessonScene.GetCurrentTaskScript().GetTaskPoints();
        }
        if (answerItemObjs != null)
        {
            for (int i = 0; i < answerItemObjs.Length; i++)
            {
                if (answerItemObjs [i] != null)
                {
                    // Stars turn gold 0.1 s apart; the Gold state also plays AnimGold, and an
                    // extra 1.25x double pulse is added on top.
                    yield return new WaitForSeconds (0.1f);

                    answerItemPoints [i].ItemState = AnswerItemPoint.State.Gold;
                    answerItemPoints [i].DisplayMode = AnswerItemPoint.Mode.Full;
                    answerItemPoints [i].sprite.transform.DOScale (1.25f, 0.2f).SetLoops (2, LoopType.Yoyo);
                }
                else
                {
                    // A missing star ends the coroutine here, so AnimAnswItemsIe is not started.
                    yield break;
                }
            }
        }
        else
        {
            // With no stars laid out, the score panel is refreshed directly.
            StarScorePanel.Instance.UpdateScore ();
        }

        StartCoroutine (AnimAnswItemsIe ());
    }

    public void DoFade(float value, float duration = 0.2f)
    {
        if (answerItemObjs != null && answerItemObjs.Length > 0)
        {
            for (int i = 0; i < answerItemObjs.Length; i++)
            {
                if (answerItemObjs [i] != null)
                {
                    // Each remaining star fades through its own SpriteWithMask.
                    answerItemObjs [i].GetComponent<SpriteWithMask> ().DoFade (value, duration);
                }
            }
        }
    }

    public IEnumerator AnimAnswItemsIe()
    {             
        yield return new WaitForSeconds (0.2f);
        var isEndAnim = false;
        var newPos = new Vector3 (0f, doneStarPosY, -1f);
        if (answerItemObjs != null)
        {
            // Spreads the fly-in over about one second, e.g. 5 stars gives 0.2 s each.
            var dur = 1f / answerItemObjs.Length;
            if (rs != null)
            {
                // Runs the result star's scale tween to 1 again and empties its fill.
                rs.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
                rs.Fill = 0f;
            }
            for (int i = 0; i < answerItemObjs.Length; i++)
            {
                if (answerItemObjs != null && answerItemObjs[i] != null)
                {
                    // Stars move in world space to x 0 and y doneStarPosY, each keeping its own
                    // depth.
                    newPos.z = answerItemObjs[i].transform.position.z;
                    // A per-iteration copy is needed because the lambda would otherwise capture
                    // the shared loop variable.
                    var i1 = i;
                    answerItemObjs[i].transform.DOMove(newPos, dur).OnComplete(() =>
                    {
                        if (answerItemObjs != null && i1 < answerItemObjs.Length)
                        {
                            answerItemObjs[i1].transform.localScale = nearZeroVector;
                            if (rs != null)
                            {
                                // Each arrival hides the star and fills the result star
                                // proportionally, e.g. the third of five sets Fill to 0.6.
                                rs.Fill = (i1 + 1f) / answerItemObjs.Length;

                                // Only the last star's arrival, with a result star present, marks
                                // the end and starts StarFlyIe.
                                if (i1 == answerItemObjs.Length - 1)
                                {
                                    isEndAnim = true;
                                    StartCoroutine(StarFlyIe());
                                }
                            }
                        }                        
                    });                    
                }
                yield return new WaitForSeconds(dur);
            }
        }
        // Polls for at most 300 frames; if isEndAnim never becomes true, the coroutine ends after
        // that many frames.
        for (var i = 0; i < 300; i++)
        {            
            if (isEndAnim)
            {
                break;
            };
            
            yield return null;
        }                
    }

    IEnumerator StarFlyIe()
    {        
        // Lets the filled result star stay in view for 1.2 s before it leaves.
        yield return new WaitForSeconds(1.2f);

        if(rs != null)
        {
            var dur = 0.4f;
            // The target is 42% of the screen width left and 48.5% of the screen height up,
            // brought forward by padding.
            var pos = new Vector3(-ScreenWidth * 0.42f, ScreenHeight * 0.485f, rs.transform.localPosition.z - padding);
            Sequence s = DOTween.Sequence();
            s.Append(rs.transform.DOLocalMove(pos, dur).SetEase(Ease.InCirc));
            // The shrink to 0.2 starts 10% into the move and ends with it.
            s.Insert(dur * 0.1f, rs.transform.DOScale(Vector3.one * 0.2f, dur * 0.9f));
            s.OnComplete(() =>
            {
                // The result star is destroyed and cleared only once the flight completes, and
                // then the lesson progress updates.
                if (rs != null && rs.gameObject != null)
                {
                    Destroy(rs.gameObject);
                    rs = null;
                    StartCoroutine(UpdateProgressIe());
                }
            });

            // Refreshes the score panel as soon as the flight begins.
            StarScorePanel.Instance.UpdateScore();
        }
        if (dr != null)
        {
            yield return new WaitForSeconds(delayBeforeHideDiamondReward);

            // Skipped when the reward is already being hidden, e.g. by OnDestroy.
            if (!isHidingDiamondReward)
            {
                HideDiamondReward();
            }
        }
        yield return null;
    }

    void HideDiamondReward()
    {
        // Set before the call so StarFlyIe and OnDestroy do not start a second hide; the callback
        // then marks the bonus as paid and releases the reward.
        isHidingDiamondReward = true;
        dr.AddScoreAndHide(() =>
        {
            wasRewarded = true;
            Destroy(dr.gameObject);
            dr = null;
        });
    }

    IEnumerator UpdateProgressIe()
    {
        // After a 0.15 s pause, the progress indicator moves to the done-task count; the total
        // count is not used.
        yield return new WaitForSeconds(0.15f);  
        if (ScorePanel.lessonProgressInd != null)
        {                                         
            int tasksCount;
            var doneTasksCount = _LessonScene.DoneTasksCount(out tasksCount);
            ScorePanel.lessonProgressInd.SetProgressInPart(doneTasksCount, true);           
        }
    }

    void OnDestroy()
    {               
        if(rs != null)
        {
            Destroy(rs.gameObject);
        }

        // A diamond reward still showing is hidden, which pays it through AddScoreAndHide.
        if (dr != null && !isHidingDiamondReward)
        {
            HideDiamondReward();
        }
        else if (!wasRewarded)
        {
            var task = _LessonScene != null ? _LessonScene.lesson.GetTaskById(currentTaskId) : null;
            if (task != null && task.additionalPoints > 0)
            {
                Scores.currLangScores.CurrentLangTotalAdditionalScore += task.additionalPoints;
                DiamondScorePanel.Instance.AddAdditionalScore(task.additionalPoints);
                wasRewarded = true;
            }
        }

        // The star score panel refreshes on every destroy.
        StarScorePanel.Instance.UpdateScoreOnly();
    }
}
