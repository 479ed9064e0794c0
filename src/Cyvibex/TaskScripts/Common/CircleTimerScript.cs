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
		bool _running, _showTime;
		float _parentScale = 1f, _radiusMaxShift = 16f, _radiusMinShift = 35f;
		Color _color = Color.red;
		int _sector;
		MeshFilter _ring;
		ISunText _timeText;
		Action _onEnd;
		CyvibexController.ButtonTypes _buttonType = CyvibexController.ButtonTypes.Forward;

		public bool IsTimerRun => _running;

		/// <summary>
		/// How the ring is drawn: the time shown in the middle or not, scale to the parent, the outer and inner radius
		/// shifts and the colour (clear keeps the current one).
		/// </summary>
		public void SetShowMode(bool showText, bool showTime, float parentScale, float radiusMaxShift, Color color, float radiusMinShift)
		{
			_showTime = showTime;
			_parentScale = parentScale;
			_radiusMaxShift = radiusMaxShift;
			_radiusMinShift = radiusMinShift;
			if (color != Color.clear) _color = color;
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
			DrawRing();
		}

		/// <summary>
		/// The sector as a band from 12 o'clock clockwise, in front of the object: its outer and inner radius are the
		/// object's radius (times the parent scale) less the max and the min shift.
		/// </summary>
		void DrawRing()
		{
			if (_ring == null)
			{
				var go = new GameObject("Ring");
				go.transform.SetParent(transform, false);
				go.transform.localPosition = new Vector3(0f, 0f, -0.1f);
				_ring = go.AddComponent<MeshFilter>();
				go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Unlit/Color"));
			}
			_ring.GetComponent<MeshRenderer>().material.color = _color;
			Vector2 size = TaskUtils.GetObjSize(gameObject);
			var rt = GetComponent<RectTransform>();
			if (size == Vector2.zero && rt != null) size = rt.sizeDelta;
			float r = Mathf.Min(size.x, size.y) / 2f * _parentScale, outer = Mathf.Max(0f, r - _radiusMaxShift), inner = Mathf.Max(0f, r - _radiusMinShift);
			int n = Mathf.Max(1, _sector / 6);
			var verts = new Vector3[(n + 1) * 2];
			var tris = new int[n * 6];
			for (int i = 0; i <= n; i++)
			{
				float a = (90f - _sector * (float)i / n) * Mathf.Deg2Rad;
				var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
				verts[i * 2] = d * inner;
				verts[i * 2 + 1] = d * outer;
				if (i < n) System.Array.Copy(new[] { i * 2, i * 2 + 1, i * 2 + 3, i * 2, i * 2 + 3, i * 2 + 2 }, 0, tris, i * 6, 6);
			}
			var mesh = new Mesh { name = "Sector" };
			mesh.vertices = verts;
			mesh.triangles = tris;
			_ring.mesh = mesh;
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

		/// <summary>The end of the countdown: the button it runs on, kept disabled while it ran, takes presses again.</summary>
		void Finish()
		{
			_running = false;
			UpdateSector(360);
			var button = GetComponent<Cyvibex.Handlers.ButtonS>();
			if (button != null) button.EnableButtonUI();
			var cb = _onEnd;
			_onEnd = null;
			cb?.Invoke();
		}
	}
}
