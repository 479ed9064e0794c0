/*
 * Builds a looping circular busy indicator. CreateInstance makes a translucent round sprite, adds
 * this component and a CircleTimerScript, and places it in front, while FixedUpdate sweeps the
 * sector fill repeatedly.
 */
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using Cyvibex.Utils;
public class SimpleTimer : MonoBehaviour
{
    private CircleTimerScript circleTimerScript;
    private int progress;
    public static SimpleTimer CreateInstance(Transform parentTrf = null){
        //创建一个底面，灰色半透明
        var size = new Vector2(67f, 67f);
        var sp = SunSprite.CreateSpriteFromCollection("SimoleTimer", parentTrf, size, "FrameCollection", "circleR40");
        sp.Color = new Color(0f, 0f, 0f, 0.12f);
        SimpleTimer timer = sp.gameObject.AddComponent<SimpleTimer>();
        // Without a parent, depth comes from the message layer minus padding; with one, it sits
        // padding units in front locally.
        if(parentTrf == null){
            timer.transform.localPosition = new Vector3(0, 0, CyvibexController.messagePosZ - CyvibexController.padding);
        }
        else{
            timer.transform.SetParent(parentTrf);
            timer.transform.localPosition = new Vector3(0, 0, -CyvibexController.padding);
        }
        timer.circleTimerScript = timer.gameObject.AddComponent<CircleTimerScript>();
        timer.circleTimerScript.SetShowMode(false, false, 1f, 16f, default(Color), 35f);
        return timer;
    }

    void FixedUpdate(){
        circleTimerScript.UpdateSector(progress);
        progress += 2;
        // Steps run 0, 2, …, 100; after 100 is drawn, 102 wraps to 0.
        if(progress > 100)progress = 0;
    }
}
