using System;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
	/// <summary>
	/// A ring around a button or icon that fills as a countdown runs (or as a progress grows): the sector
	/// is the part done, in degrees. The countdown can pause, stop, and call back at its end; with the time
	/// shown, a text in the middle gives the seconds left.
	/// </summary>
	public class CircleTimerScript : MonoBehaviour
	{
		public bool timPaused;

		float _duration, _elapsed;
		bool _running, _showText, _showTime;
		float _parentScale = 1f, _radiusMaxShift = 16f, _radiusMinShift = 35f;
		Color _color = Color.red;
		int _sector;
		ISunText _timeText;
		Action _onEnd;
		CyvibexController.ButtonTypes _buttonType = CyvibexController.ButtonTypes.Forward;

		public bool IsTimerRun => _running;

		/// <summary>
		/// How the ring is drawn: its text and time shown, scale to the parent, the outer and inner radius
		/// shifts and the colour (clear keeps the current one).
		/// </summary>
		public void SetShowMode(bool showText, bool showTime, float parentScale, float radiusMaxShift, Color color, float radiusMinShift)
		{
			_showText = showText;
			_showTime = showTime;
			_parentScale = parentScale;
			_radiusMaxShift = radiusMaxShift;
			_radiusMinShift = radiusMinShift;
			if (color != Color.clear && color != default(Color)) _color = color;
		}

		/// <summary>
		/// Starts a countdown of the seconds; a negative count stops the timer, zero ends it at once.
		/// The button type says which icon the button shows while the timer runs.
		/// </summary>
		public CircleTimerScript SetCircleTimer(int seconds, bool paused = false, CyvibexController.ButtonTypes buttonType = CyvibexController.ButtonTypes.Forward)
		{
			_buttonType = buttonType;
			_onEnd = null;
			if (seconds < 0) { timStop(); return this; }
			_duration = seconds;
			_elapsed = 0f;
			_running = true;
			timPaused = paused;
			UpdateSector(0);
			if (seconds == 0) Finish();
			return this;
		}

		/// <summary>Called once when the running countdown ends.</summary>
		public CircleTimerScript OnEndTimer(Action callback)
		{
			_onEnd = callback;
			if (!_running && _duration == 0f && _elapsed == 0f) callback?.Invoke();
			return this;
		}

		/// <summary>Sets the countdown of the seconds (already at elapsed) without starting it; the time shows in the colour.</summary>
		public void SetStartTime(int seconds, int elapsed, string hexColor)
		{
			_duration = seconds;
			_elapsed = elapsed;
			_running = false;
			if (_showTime)
			{
				if (_timeText == null) _timeText = UTextCreate.CreateUiTextGO(gameObject, "Time", true);
				_timeText.color = ColorUtils.HexToColor(hexColor);
			}
			ShowTime();
			UpdateSector(seconds > 0 ? (int)(360f * elapsed / seconds) : 0);
		}

		public void timStart()
		{
			if (_duration <= 0f) return;
			_running = true;
			timPaused = false;
		}

		public void timStop()
		{
			_running = false;
			_elapsed = 0f;
			UpdateSector(0);
		}

		/// <summary>Stops the countdown and hides the ring.</summary>
		public void timDisable()
		{
			timStop();
			_duration = 0f;
			if (_timeText != null) _timeText.gameObj.SetActive(false);
		}

		/// <summary>Seconds left of the countdown.</summary>
		public float GetCurrentTime()
		{
			return Mathf.Max(0f, _duration - _elapsed);
		}

		/// <summary>Shows a progress in percent as the filled sector.</summary>
		public void UpdateProgress(int percent, bool withAnim = false)
		{
			UpdateSector((int)(Mathf.Clamp(percent, 0, 100) * 3.6f));
		}

		public void UpdateSector(int degrees)
		{
			_sector = Mathf.Clamp(degrees, 0, 360);
		}

		private void Update()
		{
			if (!_running || timPaused) return;
			_elapsed += Time.deltaTime;
			UpdateSector(_duration > 0f ? (int)(360f * _elapsed / _duration) : 360);
			ShowTime();
			if (_elapsed >= _duration) Finish();
		}

		void ShowTime()
		{
			if (_timeText != null) _timeText.text = Mathf.CeilToInt(GetCurrentTime()).ToString();
		}

		void Finish()
		{
			_running = false;
			UpdateSector(360);
			var cb = _onEnd;
			_onEnd = null;
			cb?.Invoke();
		}
	}
}
