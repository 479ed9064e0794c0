/*
 * Builds and drives a horizontal progress bar from a border sprite, a fill sprite and a depth mask
 * that hides the unfilled right part of the fill. The first CreateNewObj call builds a template
 * once and keeps it in a static field. Each call then clones the template, attaches this
 * component, and colors and sizes the clone. Progress is shown by setting the mask width to (1 -
 * percent/100) × bar width. This happens either at once or through a coroutine in small timed
 * steps. progressValueLast holds the percent currently on screen, so each animation starts from
 * it.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

public class ProgressIndicator : MonoBehaviour
{
	private SunSprite borderSpr, indicatorSpr, highlightSpr;
	private tk2dUIMask mask;
	private float progressValue;
	private static GameObject prefabObj;
	private Vector2 _size, maskSizeMax;
	private float progressValueLast = 0f;
	private Coroutine anim;

	private static void CreatePrefab()
	{
		//Creating indicator background only time
		prefabObj = SunSprite.CreateSpriteFromCollection("IndPrefab", CyvibexController.objectsTrf, new Vector2(400f, 32f),
			"FrameCollection", "loading_border", false, false).gameObject;
		// Moves the template away from the origin, using offsets scaled by screen height.
		prefabObj.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0f, CyvibexController.ScreenHeight * 2f);

		//Creating indicator only
		SunSprite indSpr = SunSprite.CreateSpriteFromCollection("Indicator", prefabObj.transform, new Vector2(493f, 32f),
			"FrameCollection", "loading_fon3", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleLeft);
		indSpr.transform.localPosition = new Vector3(-197f, 0f, -1f);

		//Setup mask and indicators rect objects
		tk2dUIMask indMask = (new GameObject("IndicatorMask", typeof(MeshRenderer))).AddComponent<tk2dUIMask>();
		Material mat = Resources.Load<Material>("Materials/DepthMask");
		indMask.GetComponent<MeshRenderer>().material = mat;
		indMask.createBoxCollider = false;
		indMask.transform.SetParent(prefabObj.transform);
		indMask.transform.localPosition = Vector3.zero;
		indMask.anchor = tk2dBaseSprite.Anchor.MiddleRight;
		indMask.size = Vector2.one * 30f;
		indMask.depth = 1f;
		indMask.Build();
	}

	public static ProgressIndicator CreateNewObj(Transform parentTrf, Vector2 bgrSize, Vector3 lPos, Color indColor, Color brdColor, bool simpleMode = false)
	{
		// The template is built lazily and shared by every instance. If it has been destroyed, it
		// is rebuilt.
		if (prefabObj == null) CreatePrefab();
		ProgressIndicator resp = Instantiate(prefabObj).AddComponent<ProgressIndicator>();
		resp.transform.SetParent(parentTrf);
		resp.CreateInstance(bgrSize, lPos, indColor, brdColor, simpleMode);
		return resp;
	}

	private void CreateInstance(Vector2 bgrSize, Vector3 lPos, Color indColor, Color brdColor, bool simpleMode)
	{
		borderSpr = gameObject.GetComponent<SunSprite>();
		borderSpr.Color = brdColor;

		// The lookups depend on the child names "Indicator" and "IndicatorMask" given in
		// CreatePrefab.
		indicatorSpr = transform.Find("Indicator").GetComponent<SunSprite>();
		indicatorSpr.Color = indColor;

		mask = transform.Find("IndicatorMask").GetComponent<tk2dUIMask>();
		mask.Build();

		if (simpleMode)
		{
			borderSpr.SetSprite("circleR16");
			indicatorSpr.SetSprite("circleR16");

			// Parented to this instance so the highlight moves with this bar.
			highlightSpr = SunSprite.CreateSpriteFromCollection("IndicatorHighlight", transform, Vector2.one * 30f,
				"FrameCollection", "circleR16", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleLeft);
			highlightSpr.Color = new Color(1f, 1f, 1f, 0.15f);
		}

		_size = bgrSize;
		SetObjsSizes();

		// A zero lPos is taken as "not given", so the bar goes to (0,-2,-2) instead.
		transform.localPosition = (lPos != Vector3.zero ? lPos : new Vector3(0f, -2f, -2f));
	}

	private void SetObjsSizes()
	{
		borderSpr.Size = _size;

		indicatorSpr.Size = _size;
		// The fill is anchored middle-left, so this lines its left edge up with the bar's left
		// edge.
		indicatorSpr.transform.localPosition = new Vector3(-_size.x / 2f, 0f, -1f);

		// The mask is anchored middle-right at the bar's right edge, so its width covers the fill
		// leftward from there. It is 5% taller than the bar. maskSizeMax keeps the full width used
		// for 0%.
		mask.size = maskSizeMax = new Vector2(_size.x, _size.y * 1.05f);
		mask.transform.localPosition = new Vector3(_size.x * 0.5f, 0f, -0.5f);
		mask.Build();

		if (highlightSpr != null)
		{
			highlightSpr.Size = new Vector2(_size.x - 2f * CyvibexController.padding, _size.y * 0.2f);
			highlightSpr.transform.localPosition = new Vector3(-_size.x / 2f + CyvibexController.padding,
				(_size.y - 1.3f * CyvibexController.padding) / 2f, -2f);
		}
	}

	private int partsCount = 1;

	public float Width
	{
		get { return _size.x; }
		// Setting the width resets the mask to full width, so the bar shows empty until the next
		// SetProgress.
		set { _size.x = value; SetObjsSizes(); }
	}

	public Color IndicatorColor
	{
		set { indicatorSpr.Color = value; }
	}

	public void SetProgress(float iPercent, bool withAnim = true)
	{
		progressValue = Mathf.Clamp(iPercent, 0f, 100f);
		if (withAnim)
		{
			if (anim != null) StopCoroutine(anim);
			// Stops any running animation first, so that only one coroutine changes the mask.
			anim = StartCoroutine(AnimProgress(progressValue));
		}
		else
		{
			StopRunningCoroutines();
			float newValue = iPercent / 100f;
			// Example: 25% on a 400-wide bar gives a 300-wide mask, which hides the right three
			// quarters.
			float w = (1f - newValue) * maskSizeMax.x;
			Vector2 maskSize = mask.size;
			maskSize.x = w;
			mask.size = maskSize;
			mask.Build();

			progressValueLast = progressValue;
		}
	}

	public void StopRunningCoroutines()
	{
		if (anim != null) StopCoroutine(anim);
		anim = null;
	}

	private IEnumerator AnimProgress(float toPercent, float dur = 0.3f)
	{
		float toSize = (100f - toPercent) * _size.x / 100f;

		float timeStep = 0.02f, percentStep, step;
		float animTime = 0f, targetStepCount;
		// With the defaults this is 0.3/0.02+1 = 16 steps. Example: going from 0% to 50% on width
		// 400 moves the mask from 400 to 200, at -12.5 per step.
		targetStepCount = dur / timeStep + 1;

		//Calc percent changes per 1 step
		percentStep = (toPercent - progressValueLast) / targetStepCount;
		//Calc indicator`s width changes per 1 step
		step = (toSize - mask.size.x) / targetStepCount;

		while ((animTime < dur) || (Mathf.Abs(mask.size.x - toSize) < step))
		{
			mask.size = new Vector2(mask.size.x + step, mask.size.y);
			mask.Build();
			progressValueLast += percentStep;

			yield return new WaitForSeconds(timeStep);
			// Elapsed time is summed from Time.deltaTime, not from timeStep.
			animTime += Time.deltaTime;
		};

		// Snaps to the exact target, since timed stepping can stop short of it or pass it.
		if ((mask.size.x != toSize) || (progressValueLast != toPercent))
		{
			mask.size = new Vector2(toSize, mask.size.y);
			mask.Build();

			progressValueLast = toPercent;
		}

		// A null anim tells SetProgress and StopRunningCoroutines that nothing is running.
		anim = null;
		yield return null;
	}

	public int SetPartsCount
	{
		get { return partsCount; }
		set { partsCount = value; }
	}

	public void SetProgressInPart(int part, bool withAnim = true)
	{
		// Example: with 4 parts, part 3 gives 75. With 3 parts, part 1 gives 33.33, which is
		// truncated to 33.
		float percIndicatorBlock = 100f / partsCount;

		float f = part * percIndicatorBlock;
		SetProgress((int)f, withAnim);
	}

	private void OnDestroy()
	{
		// Ends DOTween tweens on the fill sprite when the bar is destroyed.
		if (DOTween.IsTweening(indicatorSpr.Size))
		{
			DOTween.Kill(indicatorSpr.Size);
			indicatorSpr.transform.DOKill();
		}
	}
}
