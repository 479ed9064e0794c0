/*
 * Rotates a transform between two stored local Euler angles with DOTween and tracks a four-value
 * state. Moving states are reported when a tween starts and resting ones when it completes. Only
 * one listener is kept, and subscribing replaces it.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Handlers
{
	public class RotateHandler : CyvibexController
	{
		[HideInInspector]
		public enum StateOfShow
		{
			ToFirst = 0,
			ToSecond = 1,
			First = 2,
			Second = 3
		}

		private StateOfShow _state = StateOfShow.First;
		public StateOfShow State
		{
			get { return _state; }
		}

		private Action<StateOfShow> OnChangeState;
		public void SubscribeOnChangeStateEvent(Action<StateOfShow> callback) 
		{
			OnChangeState = callback;
		}
		public void UnSubscribeOnChangeStateEvent() 
		{
			OnChangeState = null;
		}

		private Vector3 _firstPos,
			_secondPos;

		private Ease _easeType = Ease.InOutSine;

		private Transform _tr;

		public bool isFirst;

		void OnDestroy()
		{
			OnChangeState = null;
			transform.DOKill();
		}

		/// <summary>
		/// Without this call the rotation targets this component's own transform, and both angles
		/// are zero.
		/// </summary>
		public void SetProp(Transform trfm, Vector3 firstPos, Vector3 secondPos, Ease easeType = Ease.InOutSine)
		{
			_tr = trfm;
			_firstPos = firstPos;
			_secondPos = secondPos;
			_easeType = easeType;
		}

		public void AnimToFirst(float duration = 0.5f, bool toSecondAfterFirst = false)
		{
			Transform targetTr = _tr == null ? transform : _tr;

			_state = StateOfShow.ToFirst;
			// Killing the previous tween drops its OnComplete, so a reversal mid-turn never
			// reports the old resting state or runs its chained AnimToSecond.
			targetTr.DOKill();
			OnChangeState?.Invoke(_state);
			targetTr.DOLocalRotate(_firstPos, duration).SetEase(_easeType).OnComplete(() =>
			{
				_state = StateOfShow.First;
				OnChangeState?.Invoke(_state);
				// The chained turn uses the default 0.5 seconds, not this call's duration.
				if (toSecondAfterFirst)
					AnimToSecond();
			});
		}

		public void AnimToSecond(float duration = 0.5f)
		{
			Transform targetTr = _tr == null ? transform : _tr;

			targetTr.DOKill();
			_state = StateOfShow.ToSecond;
			OnChangeState?.Invoke(_state);
			targetTr.DOLocalRotate(_secondPos, duration).SetEase(_easeType).OnComplete(() =>
			{
				_state = StateOfShow.Second;
				OnChangeState?.Invoke(_state);
			});
		}
	}
}
