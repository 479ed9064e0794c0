using System;
using System.Collections;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Utils;
using UnityEngine;

/// <summary>
/// A clickable crystal in animated stories and slideshows. It draws the object's own sprite (or a
/// crystal picture of its own when the object has none), blinks while shown, and on a click reports its
/// score, local x and index to the subscriber, then by default bursts into sparks and shrinks away.
/// </summary>
public class CrystalScrt : CyvibexController
{
	static readonly Color darkened = new Color(0.35f, 0.35f, 0.35f, 1f);

	/// <summary>Seconds after showing before blinking starts; negative: no blinking.</summary>
	public float blinking_delay = 1f;
	/// <summary>Seconds of blinking after it starts.</summary>
	public float blinking_time = 5f;
	/// <summary>Blinks one at a time with a pause between, instead of pulsing without stop.</summary>
	public bool isBlinkingStep = true;
	public bool isShowScoreOnClick = true;
	public bool DisableParticleEffect;
	/// <summary>A click bursts the crystal and shrinks it away; off, it stays (a marker).</summary>
	public bool isDefEffectOnClick = true;
	/// <summary>The crystal keeps reporting clicks after the first one.</summary>
	public bool isSetEvent;
	/// <summary>The crystal belongs to a clickable animation.</summary>
	public bool isClickAnim;
	public bool isDone;
	public int CrystalScore;
	public int idx;
	public float defaultScale = 1f;

	bool visible = true, paused;
	Action<int, float, int> onClick;
	Coroutine blinkCo;
	SunSprite ownSprite;

	public void SubscribeOnCristalClick(Action<int, float, int> callback) { onClick = callback; }

	public bool isVisible
	{
		get { return visible; }
		set
		{
			visible = value;
			foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = value;
			foreach (var c in GetComponents<Collider>()) c.enabled = value;
			foreach (var c in GetComponents<Collider2D>()) c.enabled = value;
			if (blinkCo != null) StopCoroutine(blinkCo);
			blinkCo = null;
			if (value && blinking_delay >= 0f && isActiveAndEnabled)
				blinkCo = StartCoroutine(BlinkIe(blinking_delay, blinking_time, isBlinkingStep ? 2f : 0.6f));
		}
	}

	void Awake()
	{
		if (GetComponentInChildren<Renderer>() == null)
			ownSprite = SunSprite.CreateSpriteFromTexture("CrystalSprite", transform, new Vector2(40f, 40f), "Textures/diamond_100");
	}

	/// <summary>Shown, bright or darkened (a crystal not reached yet).</summary>
	public void SetVisibleDarkened(bool isDarkened)
	{
		isVisible = true;
		var c = isDarkened ? darkened : Color.white;
		var spr = ownSprite != null ? ownSprite : GetComponent<SunSprite>();
		if (spr != null) spr.Color = c;
		var tk = GetComponent<tk2dSlicedSprite>();
		if (tk != null) tk.color = c;
	}

	/// <summary>Pauses or resumes blinking and the crystal's tweens.</summary>
	public void SetPause(bool value)
	{
		paused = value;
		if (value) transform.DOPause();
		else transform.DOPlay();
	}

	/// <summary>After the delay, blinks every period seconds for duration seconds.</summary>
	public void EffectBlink(float delay, float duration, float period)
	{
		if (blinkCo != null) StopCoroutine(blinkCo);
		blinkCo = isActiveAndEnabled ? StartCoroutine(BlinkIe(delay, duration, period)) : null;
	}

	IEnumerator BlinkIe(float delay, float duration, float period)
	{
		yield return new WaitForSeconds(delay);
		float end = Time.time + duration;
		while (Time.time < end && visible && !isDone)
		{
			if (!paused)
			{
				transform.DOComplete();
				transform.DOPunchScale(transform.localScale * 0.25f, 0.5f, 2);
			}
			yield return new WaitForSeconds(Mathf.Max(period, 0.5f));
		}
		blinkCo = null;
	}

	protected override void OnMouseUpAsButtonS()
	{
		if (!visible || paused || (isDone && !isSetEvent)) return;
		bool first = !isDone;
		isDone = true;
		if (onClick != null) onClick(CrystalScore, transform.localPosition.x, idx);
		if (!first) return;
		if (isShowScoreOnClick && CrystalScore > 0)
			ScoreFly.Show(objectsTrf != null ? objectsTrf : transform.parent, "+" + CrystalScore, transform.position);
		if (!DisableParticleEffect)
		{
			var sparks = CustomParticles.CreateInstance(transform.parent, "Textures/starBlink");
			sparks.transform.position = transform.position;
			sparks.PresetFlyStars();
			sparks.Play();
			Destroy(sparks.gameObject, sparks.duration + 1f);
		}
		if (soundControl) soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
		if (isDefEffectOnClick)
		{
			transform.DOComplete();
			transform.DOScale(transform.localScale * 1.5f, 0.2f).OnComplete(() =>
				transform.DOScale(nearZeroVector, 0.3f).OnComplete(() => isVisible = false));
		}
	}
}
