/*
 * Shows a countdown number over a fillable overlay image. CreateObj makes a child GameObject, adds
 * this component and builds the prefab under it. The caller then calls CoundownUpdate repeatedly
 * to advance the fill and tick the number down.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class CountdownControl : MonoBehaviour
{

    ISunText titleText ;
    Image overlayImage;
    int  _timeCount;

    public static CountdownControl CreateObj(string name, Transform parentTrf, int timeCount)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parentTrf);

        CountdownControl q_control = go.AddComponent<CountdownControl>();
        q_control.CreatePrefab(timeCount);
        return q_control;
    }

    /// <summary>
    /// Loads the prefab from Resources and sizes the text box to 90% of the overlay's width and 12%
    /// of its height. Finally it scales the whole prefab by 1.8.
    /// </summary>
    void CreatePrefab(int timeCount)
    {
        GameObject prefObj = Instantiate(Resources.Load("Prefabs/NoTk2d/prefCountDown")) as GameObject;
        prefObj.transform.SetParent(transform);
        prefObj.transform.localPosition = Vector3.zero;
        prefObj.GetComponent<Canvas>().overrideSorting = true;

        var overlay = prefObj.transform.Find("overlay");
        overlayImage = overlay.GetComponent<Image>();
        Vector2 overlayOriginalSize = overlayImage.rectTransform.sizeDelta;
        _timeCount = timeCount;

        titleText = UTextCreate.CreateUiTextGO(prefObj, "titleText", false);
        titleText.TextContainerSize = new Vector2(overlayOriginalSize.x * 0.9f, overlayOriginalSize.y * 0.12f);
        titleText.verticalOverflow = VerticalWrapMode.Overflow;
        titleText.FontSize(45f);
        titleText.color = Color.black;
        titleText.text = timeCount.ToString();
        titleText.transf.localPosition = new Vector3(0f, 0f, -CyvibexController.padding / 5f);

        prefObj.transform.localScale = Vector3.one * 1.8f;
    }

    /// <summary>
    /// Unity clamps fillAmount to 0..1, so repeated steps land exactly on 1, and the next call
    /// resets it to 0, lowers the count and shows it. Starting from an empty fill with timeStep
    /// 0.25 and a count of 3, the fill goes 0.25, 0.5, 0.75, 1, and the fifth call shows 2. Nothing
    /// here stops the count below zero.
    /// </summary>
    public void CoundownUpdate(float timeStep)
    {
        if (overlayImage.fillAmount == 1)
        {
            overlayImage.fillAmount = 0;
            _timeCount--;
            titleText.text = _timeCount.ToString();
        }
        overlayImage.fillAmount += timeStep;
    }
}
