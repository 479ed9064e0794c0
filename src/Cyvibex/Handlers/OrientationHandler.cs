/*
 * Watches the device orientation and the main camera's aspect every frame and re-runs the
 * controller's safe-area setup when the layout changes. GetPortraitStatus sorts the aspect into
 * portrait, landscape or, on a Chromebook, a square Wrong case. ResizeOnOrient compares that
 * status with a baseline set by SetLastPortraitStatus and raises OnChangeOrient on a switch;
 * failing that, with auto-rotation allowed, it re-lays out when the aspect widens. The last seen
 * orientation is kept in a static field that IsTouchKeybAllowedForCurrentOrient reads.
 */
using System;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using UnityEngine.Events;

namespace Cyvibex.Handlers
{
	public class OrientationHandler : MonoBehaviour
	{
		public bool isEnable = true;
		public bool isVideoMode;

		/// <summary>
		/// -1 means no aspect has been recorded yet; the first ResizeOnOrient call fills it in.
		/// </summary>
		private float unSafeAspectLast = -1f;
		private static DeviceOrientation orientForShow;
		/// <summary>
		/// Stays None until SetLastPortraitStatus runs, and ResizeOnOrient reads it without
		/// changing it, so the baseline holds until that method is called again.
		/// </summary>
		private static PortraitStatus portraitStatusLast;

		void Update()
		{
			if (isEnable)
				ResizeOnOrient();
		}

		private static PortraitStatus GetPortraitStatus()
		{
			// On a Chromebook an aspect of exactly 1 (within TOLERANCE) counts as Wrong, not as
			// landscape.
			if (CyvibexController.isChromebookMode && Mathf.Abs(CyvibexController.mainCamera.unSafeAspect - 1f) < CyvibexController.TOLERANCE)
				return PortraitStatus.Wrong;
			else if (CyvibexController.mainCamera.unSafeAspect < 0.75f)
				return PortraitStatus.Yes;
			else
				return PortraitStatus.No;
		}

		public static void SetLastPortraitStatus()
		{
			portraitStatusLast = GetPortraitStatus();
		}

		private void ResizeOnOrient()
		{
			DeviceOrientation orientation = Input.deviceOrientation;

			if (unSafeAspectLast == -1)
				unSafeAspectLast = CyvibexController.mainCamera.unSafeAspect;

			PortraitStatus portraitStatus = GetPortraitStatus();

			bool isPortrait = orientation == DeviceOrientation.Portrait || orientation == DeviceOrientation.PortraitUpsideDown;
			bool desactivateChangeOrient = CyvibexController.isChromebookMode && isPortrait
				&& portraitStatus == PortraitStatus.Wrong;

			// Suppresses the switch when the baseline was the square Chromebook case and the
			// device now reports LandscapeLeft with a landscape aspect.
			bool causeToUpdateOnWeakPhoneOrientation = orientation == DeviceOrientation.LandscapeLeft && portraitStatusLast == PortraitStatus.Wrong
				&& portraitStatus == PortraitStatus.No;

			if (portraitStatusLast != PortraitStatus.None && portraitStatusLast != portraitStatus && !desactivateChangeOrient && !causeToUpdateOnWeakPhoneOrientation)
			{
				CyvibexController.InitSafeArea(true, false);
				unSafeAspectLast = CyvibexController.mainCamera.unSafeAspect;
				OnChangeOrient?.Invoke();
			}
			else if (CyvibexController.isAutoRotationAllowedForAll)
			{
				if (orientation != orientForShow)
					Screen.orientation = ScreenOrientation.AutoRotation;
				// Only growth counts: going from 0.56 to 0.62 gives a difference of 0.06 and
				// re-lays out in portrait mode since 0.62 < 0.75, while any shrink in aspect is
				// ignored.
				if (CyvibexController.mainCamera.unSafeAspect - unSafeAspectLast > 0.05f)
				{
					unSafeAspectLast = CyvibexController.mainCamera.unSafeAspect;
					CyvibexController.InitSafeArea(CyvibexController.mainCamera.unSafeAspect < 0.75f, isVideoMode);
				}
			}

			orientForShow = orientation;
		}

		public static bool IsTouchKeybAllowedForCurrentOrient
		{
			get { return !CyvibexController.isChromebookMode || orientForShow != DeviceOrientation.FaceUp; }
		}

		private enum PortraitStatus
		{
			None,
			Yes,
			No,
			Wrong
		}

		public event Action OnChangeOrient;

		public void SubscribeOnChangeOrient(Action callback)
		{
			OnChangeOrient += callback;
		}

		public void UnSubscribeOnChangeOrient(Action callback)
		{
			OnChangeOrient -= callback;
		}

		private static bool DeviceAutoRotationIsOn()
		{
			return true;
		}
	}
}
