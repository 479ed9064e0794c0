/*
 * Gives a UI element press feedback: a press grows it to 1.2 times its resting scale and plays a
 * down sound, and a release tweens it back and plays an up sound. The release is reported through
 * IsUp once the return tween completes.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cyvibex.Handlers
{
	public class PointButton : CyvibexController
	{
		private int id = -1;
		public int Id { get { return id; } set { id = value; } }

		private bool isUp = false;
		public bool IsUp { get { return isUp; } set { isUp = value; } }

		public bool IsUpCheckOnce
		{
			// Reading clears the flag, so each release is seen by one caller only.
			get { var result = isUp; isUp = false; return result; }
		}

		private bool _enabled = true;
		public bool IsEnabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		private bool isPaused = false;

		private Transform _tr;
		private Color defColor;

		private bool isWasDown;

		private bool enableInDeveloperMode = false;

		public bool pingpongStatusLast = false;

		private void Awake()
		{
			_tr = gameObject.transform;
			// -1000 marks the resting scale as unknown; it is captured from localScale on the
			// first press, so a resting scale of (1,1) is pressed to (1.2,1.2).
			scaleDef = new Vector2(-1000, -1000f);
		}

		private Vector2 scaleDef;

		public void ResetDown()
		{
			if (isWasDown)
			{
				isWasDown = false;
				if (_tr != null)
				{
					_tr.DOComplete();
					_tr.DOScale(scaleDef, .1f);
				}
			}
		}

		private Transform trFront;
		
		public bool isLongPress = false;

		protected override void OnMouseDownS()
		{
			if (!IsEnabled || isPaused || (mainScript != null && mainScript.IsLoadingProcessActive()))
				return;
			// Finishing any running tween first means the scale read below is a final value, not
			// one taken mid-animation.
			_tr.DOComplete();
			if (scaleDef.y == -1000f)
			{
				scaleDef = _tr.localScale;
			}
			_tr.DOScale(scaleDef*1.2f, .1f);
			isWasDown = true;
			if (soundControl)
				soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
			isLongPress = false;
		}

		protected override void OnMouseUpS()
		{
			// A release without a recorded press is ignored; pausing only mutes the sound here,
			// and the scale still returns.
			if (!IsEnabled || !isWasDown)
				return;

			_tr.DOComplete();
			if (scaleDef.y == -1000f)
			{
				scaleDef = _tr.localScale;
			}
			_tr.DOScale(scaleDef, .1f).OnComplete(() => { isUp = true; });
			Debug.Log("DoSCALE def = "+scaleDef);
			if (!isPaused && soundControl)
			{
				soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
			}
		}
	}
}
