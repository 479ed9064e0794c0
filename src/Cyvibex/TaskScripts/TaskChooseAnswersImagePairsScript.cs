/*
 * Runs a timed memory pairs game on top of the choose-answers task: each answer becomes a card
 * with a back child, and cards whose ItemAnim idMark values are equal form a pair. UpdateThis
 * drives three phases: a face-up countdown from prepareTime, a single switch that flips every card
 * face down and enables play, and a running playTime countdown that reveals all cards and marks
 * the task Done when it passes zero. ClickUpItemEffect tracks two selections, and each match calls
 * CheckAllCorrect. The last match computes reward from remaining time and multiplier, and
 * FinalScoreCount animates it into the shared BestResult counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.TaskScripts
{
	public class TaskChooseAnswersImagePairsScript : TaskChooseAnswersScript
	{


		#region Fields

		bool textMode = true;
		bool enableTimer = true;

		/// <summary>
		/// Seconds of face-up viewing before play starts; also drives the countdown digits shown in
		/// bestResult.
		/// </summary>
		float prepareTime = AppConfig.flavor == AppConfig.Flavor.ElriRa ? 3 : 5;
		float playTime = 30f;
		float timeScaler = 1f;

		ItemAnim firstSelection;
		ItemAnim secondSelection;

		BestResult bestResult;

		int multiplier = 0;
		int reward = 0;

		Coroutine flipCardsCo = null;

		bool userCanPlay = false;
		bool userWin = false;

		#endregion

		#region Overrired

		protected override void SetOnStart()
		{
			// One star per pair, so 12 answer cards give 6.
			task.AnswerStarsCount = answers.Count / 2;
		}

		protected override GameObject GetAreaPrefabs()
		{
			GameObject acImagePref = new GameObject("ItemSize");
			// Card size comes from the work area collider height: a height of 1000 gives an 80 by
			// 100 item.
			acImagePref.AddComponent<RectTransform>().sizeDelta =
				new Vector2(oWorkArea.GetComponent<BoxCollider>().size.y * 0.08f, oWorkArea.GetComponent<BoxCollider>().size.y * 0.1f);
			return acImagePref;
		}

		protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor)
		{
			areaSpacing = itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(0, 0);
			areaPadding = itemsPadding != Vector2.zero ? itemsPadding : new Vector2(CyvibexController.padding * 1f, CyvibexController.padding * 1f);
			areasColor = new Color(1, 1, 1, 0.5f);
		}

		protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false)
		{
			// keep cards from getting too wide
			for (int i = 0; i < answerObjects.Length; i++)
			{
				var sprite = answerObjects[i].GetComponent<tk2dSlicedSprite>();
				var dimensions = sprite.dimensions;
				// Width is capped at 1.1 times the height, so 150 by 100 becomes 110 by 100.
				if (dimensions.x / dimensions.y > 1.1f)
				{
					dimensions.x = 1.1f * dimensions.y;
					sprite.dimensions = dimensions;
				}
			}

			TaskUtils.CreateImageTextPlholder(answerObjects, textures, texts, areasColors, CyvibexController.defaultBlackColor,
											CyvibexController.padding, null, isBgTextures, !task.checkMarkDisable,
											null, true, task.itemType, task.sharedAnswersBackground, task.isFillShape);
			return -1;
		}

		protected override void CreateAnswersButtons(GameObject prefObj, GameObject parentArea, Texture2D[] textures, Texture2D[] bgTextures)
		{
			base.CreateAnswersButtons(prefObj, parentArea, textures, bgTextures);
			foreach (var answerObject in answerObjects)
			{
				// Each card gets a back child without highlight or collider, so only the front
				// receives clicks and FlipCard turns both together.
				var cardBack = GameObject.Instantiate(TaskUtils.CreateItemAreaPref());
				cardBack.name = "CardBack";
				Destroy(answerObject.transform.Find("highlightSprite").gameObject);
				Destroy(cardBack.transform.Find("highlightSprite").gameObject);

				var checkBox = answerObject.transform.Find("Checkbox");
				if (checkBox != null) 
				{
					Destroy(checkBox.gameObject);
				} // if checkbox 
				Destroy(cardBack.GetComponent<BoxCollider>()); 
				cardBack.transform.SetParent(answerObject.transform);

				cardBack.transform.localPosition = new Vector3(0, 0, 1); // if use near zero - card pics will jump on rotate

				var av = answerObject.GetComponent<tk2dSlicedSprite>();
				var cv = cardBack.GetComponent<tk2dSlicedSprite>();
				cv.dimensions = av.dimensions;
				// The 3% larger scale lets the back's edge show around the face.
				cv.scale = av.scale * 1.03f;

				cv.color = itemFontShadowColorDef == default(Color) ? new Color(PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN, 1f) : itemFontShadowColorDef;

				// A single card with empty text turns text mode off for the whole set.
				if (string.IsNullOrEmpty(answerObject.GetComponent<ItemAnim>().text)) textMode = false;
			} // each answerObjects

			// In text mode, for each distinct text, the first card in a shuffled order has its
			// image and text panel replaced by a caption, while its twin keeps the image, so pairs
			// match a word to a picture.
			if (textMode)
			{	// unique cards
				List<string> uniqueTexts = new List<string>();
				var shufled = new int[answerObjects.Length];
				for (int i = 0; i < shufled.Length; i++) shufled[i] = i;
				TaskUtils.ShuffleArray(shufled);

				for (int i = 0; i < shufled.Length; i++)
				{
					var card = answerObjects[shufled[i]];
					var item = card.GetComponent<ItemAnim>();
					if (uniqueTexts.Exists((s) => { return (s == item.text); })) continue;
					uniqueTexts.Add(item.text);

					var textPanel = card.transform.Find("TextPanel");
					if (textPanel != null)
					{
						Destroy(card.transform.Find("Image").gameObject);
						Destroy(textPanel.gameObject);

						var m_oTextField = UTextCreate.CreateUiTextGO(card, "AnswerCaption", true);
						m_oTextField.TextContainerSize = (Vector2) card.GetComponent<BoxCollider>().size;

						m_oTextField.FontSize(30f, 15f);
						var colorOrg = card.GetComponent<tk2dSlicedSprite>().color;
						// The caption uses the inverse of the card colour, so a (0.2, 0.4, 1) card
						// gets (0.8, 0.6, 0) text.
						m_oTextField.color = new Color(1f-colorOrg.r, 1f-colorOrg.g, 1f-colorOrg.b);
						m_oTextField.text = item.text;
					}
				}

			} // textMode;

			if (Cyvibex.Common.Settings.LevelOfDifficulty == 0) enableTimer = false;

			int myBestResult = LessonResult.currentLessonResult.GetTaskBestResult(task.taskId);
			// The stored best is shown only if it is above zero and the timer is on.
			string bestResultText = (myBestResult > 0 && enableTimer) ? Cyvibex.L10n.Localization.Translate("BestResult").Replace("_", " ") + ": " + myBestResult : "";


			bestResult = BestResult.Init(((int)prepareTime).ToString(), bestResultText, BestResult.Flag.ShowBestResult, null);
			bestResult.BestResultColor = bestResult.CounterColor = itemFontColorDef == default(Color) ? Color.white : itemFontColorDef;
            bestResult.transform.SetParent(oWorkArea.transform);
            // Places the counter above the work area: half its height plus 32 plus two paddings.
            bestResult.transform.localPosition = new Vector3(0, oWorkArea.GetComponent<BoxCollider>().size.y / 2 + 32 + 2f * CyvibexController.padding, 0);


			float playTimeScale;
			var march2020TaskTimeData = Cyvibex.Common.Features.GetString("imagePairsPlayTimeScale", "1.0");
			// The feature value is parsed with the invariant culture so "1.5" reads the same in
			// every locale; anything unparsable falls back to 1.
			if(!float.TryParse(march2020TaskTimeData, NumberStyles.Float, CultureInfo.InvariantCulture, out playTimeScale)) playTimeScale = 1f;
			// Seconds per card are 2 above difficulty 1, 2.8 at difficulty 1 and 1000 at 0. For
			// example, 12 cards at difficulty 2 with scale 1 give 25 s, and text mode raises that
			// to 43.75 s.
			playTime = answers.Count *	(Cyvibex.Common.Settings.LevelOfDifficulty > 1 ? 2f :
										Cyvibex.Common.Settings.LevelOfDifficulty > 0 ? 2.8f :1000f) * playTimeScale + 1f;
			if (textMode) playTime *= 1.75f;

		}


		// disable item clicks
		protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false)
		{
		}

		// reveal card
		protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false)
		{
			// The first card is marked at once so it cannot also be taken as the second. While
			// both selections are held, neither branch matches, so further clicks are ignored
			// until the flip callback clears them.
			if (isClickOutsideButton) return;

			var currentItem = answerObjects[idx].GetComponent<ItemAnim>();

			if (firstSelection == null && !currentItem.isMarked)
			{
				firstSelection = currentItem;
				firstSelection.isMarked = true;
				FlipCard(firstSelection, true);

			}
			else if (secondSelection == null && !currentItem.isMarked)
			{
				secondSelection = currentItem;
				FlipCard(secondSelection, true, false, () =>
				{
					// On a mismatch, both cards turn back, the first card's mark is cleared and
					// the streak multiplier resets to zero.
					if (firstSelection.idMark != secondSelection.idMark)
					{
						firstSelection.isMarked = false;
						FlipCard(firstSelection, false);
						FlipCard(secondSelection, false);
						multiplier = 0;
					}
					else
					{
						secondSelection.isMarked = true;
						// The voiceover uses the answer at the second card's index when it has a
						// sound path, and a random bell plays otherwise.
						if (idx > -1 && !(string.IsNullOrEmpty(answers[idx].imageSoundPath))) playVoiceover4Answer(answers[idx].imageSoundPath);
						else CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.bells, "bell_");

						if (CheckAllCorrect()) { userCanPlay = false; userWin = true; }
						else if (textMode) playTime += 3.5f;

						if (!textMode) multiplier++;
					}
					firstSelection = null;
					secondSelection = null;
				});
			}

		}

		void FlipCard(ItemAnim item, bool faceup, bool carefully = false, Action callback = null)
		{
			CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.swipes, "swipe_");
			// Killing running tweens lets a new flip override a half-finished one.
			item.transform.DOKill();

			// A Y rotation of 0 shows the face and 180 shows the back. Unless carefully is set, a
			// random Z tilt of up to 1.6 degrees is added. The callback runs only after the
			// rotation completes.
			item.transform.DOLocalRotate(new Vector3(0, faceup ? 0 : 180, carefully ? 0 : UnityEngine.Random.Range(-1.6f, 1.6f)), PERCENT_WIDTH_TO_MOVE_IN) //duration
											   .OnComplete(() => { if(callback != null) callback(); });
		}

		private IEnumerator FlipCardsIE(bool faceup)
		{
			var shufled = new int[answerObjects.Length];
			for (int i = 0; i < shufled.Length; i++) shufled[i] = i;
			TaskUtils.ShuffleArray(shufled);

			for (int i = 0; i < shufled.Length; i++)
			{
				var item = answerObjects[shufled[i]].GetComponent<ItemAnim>();
				// Face-down passes flip every card, and face-up passes flip only unmarked cards,
				// since marked ones already show their face.
				if (faceup != item.isMarked || !faceup) FlipCard(item, faceup, true);
				// The 0.02 s stagger in shuffled order makes the cards turn in a ripple.
				yield return new WaitForSeconds(0.02f);
			}

			// Clearing the handle lets UpdateThis tell that no flip pass is running.
			flipCardsCo = null;
			yield return null;
		}


		protected override void UpdateThis()
		{
			if (prepareTime > 0f && !userCanPlay)
			{
				prepareTime -= Time.deltaTime;
				bestResult.Flags = BestResult.Flag.ShowCounter;
				// Adding 1 before truncating shows 4.3 s left as "5", so the counter reaches 1,
				// not 0, in the last second.
				bestResult.CounterText = ((int)(prepareTime + 1)).ToString();
			}
			else if (playTime > 0f && !userCanPlay && !userWin)
			{
				prepareTime = 0;

				if (flipCardsCo != null) StopCoroutine(flipCardsCo);
				flipCardsCo = StartCoroutine(FlipCardsIE(false));
				userCanPlay = true;

			}

			if (userCanPlay)
			{

				// Near the end, with few cards left and at most 4 s remaining, the clock slows to
				// 0.75 speed.
				if(((answerObjects.Length - SelectedAnswCount) <= 4) && playTime <= 4f)
				{
					timeScaler = 0.75f;
				}

				playTime -= Time.deltaTime * timeScaler;
				var ts = TimeSpan.FromSeconds((int)playTime);
				if (enableTimer)
				{
					// For example, 65.7 s with a multiplier of 3 shows "1:05 X3".
					bestResult.CounterText = ts.ToString(@"m\:ss") + (multiplier > 0 ? " " + "X" + multiplier : "");
					bestResult.Flags = (multiplier > 0 ? BestResult.Flag.CounterColorMultiply | BestResult.Flag.CounterDefault : BestResult.Flag.CounterDefault);

				}
				else bestResult.CounterText = "";
				base.UpdateThis();
			}

			// On timeout, all unmatched cards are revealed, the streak resets and the task status
			// becomes Done. This block is skipped after a win, because CheckAllCorrect keeps
			// playTime at 1 or more.
			if (playTime < 0f)
			{
				playTime = 0;
				userCanPlay = false;
				if (flipCardsCo != null) StopCoroutine(flipCardsCo);
				flipCardsCo = StartCoroutine(FlipCardsIE(true));
				multiplier = 0;
				CurrStatus = Cyvibex.Models.Results.TaskResult.Status.Done;
			}

		}

		#endregion

		#region Save/Load

		public override void SaveResult()
		{
			// Nothing is saved in preview mode or before loading completes.
			if (PreviewMode || !_loaded)
				return;
			if (task == null)
			{
				Debug.LogWarning("no task init, can't save result!");
				return;
			}
			TaskChooseAnswersResult result = new TaskChooseAnswersResult(task.taskId);

			// The final reward is stored as the best-result candidate.
			result.currentBestResult = reward;

			SaveCurrentResult(result);
		}

		public override void LoadResult()
		{
			// Only the status is restored; card state and reward are not rebuilt.
			if (result != null) CurrStatus = result.status;
		}

		IEnumerator FinalScoreCount(int startScore, int finishScore, float duration, Action callback = null) {
			int start = startScore;

			TimeSpan ts = TimeSpan.FromSeconds((int)playTime);
			bestResult.CounterText = ts.ToString(@"m\:ss");

			// Image mode shows the remaining time in the multiply colour to hint that it will be
			// multiplied.
			bestResult.Flags = (textMode ? BestResult.Flag.CounterDefault : BestResult.Flag.CounterColorMultiply | BestResult.Flag.CounterDefault);



			yield return new WaitForSeconds(0.5f);

			int bestResValue = ShowBestResult();

			// In text mode with the timer on, the counter shrinks over 0.2 s and then shows the
			// score at its original scale, with no count-up.
			if (textMode && enableTimer)
			{	// animate time to score counter
				var scaleOrg = bestResult.transform.localScale;
				bestResult.transform.DOScale(CyvibexController.nearZeroVector, .2f)
				.SetEase(Ease.InOutSine)
				.OnComplete(() =>
				{
					bestResult.CounterText = finishScore.ToString();
					bestResult.Flags = BestResult.Flag.CounterDefault;
					bestResult.transform.localScale = scaleOrg;
				});
			}
			else bestResult.IncreaseCounter(start, finishScore, duration, null);

			yield return new WaitForSeconds(duration + 0.1f);

			// ShowBestResult returns reward when no best is stored yet. On a first play,
			// finishScore therefore equals bestResValue, and no new record is announced.
			if (finishScore > bestResValue && enableTimer) 
			{
				bestResult.transform.localScale = Vector3.one*.65f;
				bestResult.Flags = BestResult.Flag.CounterDefault;
				bestResult.CounterText = Localization.Translate("newrecord") + "!" + " " + finishScore;
				CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.newRecord);
			}
			else
			{
				bestResult.Flags = BestResult.Flag.ShowBestResult | BestResult.Flag.ShowCounter | BestResult.Flag.ShowDiamond;
			}
			yield return new WaitForSeconds(0.4f);

			// The callback runs only after the whole sequence, about 1 s plus duration.
			if (callback != null) callback();
			yield return null;
		}

		public override void OnClickCheckMarkBtn()
		{
			// The reward is passed on as extra points when the check mark is pressed.
			task.additionalPoints = reward;
		}


		int ShowBestResult()
		{
			var bestResVal = LessonResult.currentLessonResult.GetTaskBestResult(task.taskId);
			// With no stored best, the current reward is shown as the best.
			if (bestResVal == 0) bestResVal = reward;
			bestResult.BestResultText = Cyvibex.L10n.Localization.Translate("BestResult").Replace("_", " ") + ": " + bestResVal;
			bestResult.Flags |= BestResult.Flag.ShowBestResult;
			return bestResVal;
		}


		#endregion


		public override bool CheckAllCorrect(bool isLoad = false)
		{
			bool allCorrect = true;
			int score = 0;
			foreach (var item in answerObjects)
			{
				// score counts marked cards, including a first selection whose twin is still
				// hidden.
				if (!item.GetComponent<ItemAnim>().isMarked) allCorrect = false;
				else score++;
			}





			forceHideDonePanelForOldNav = (task.choice == Cyvibex.Models.Tasks.TaskChooseAnswers.Choice.Multiple) && task.allAnswersCorrect;

			showDonePanelDelayedForOldNav = true;
			if (allCorrect)
			{
				// A win always scores at least 1 s of remaining time.
				playTime = (playTime < 1f) ? 1f : playTime;
				if (textMode) multiplier = 1;

				// For example, 17.6 s left with a multiplier of 3 gives 17 × 3 = 51. Text mode
				// forces the multiplier to 1, so the score is just the whole seconds left.
				reward = (int)playTime * multiplier;

				// Without a timer, the reward is a flat 10.
				if (!enableTimer) { playTime = 0; reward = 10; }

				// The count-up lasts 0.25 s per multiplier step, capped at 1 s. Completion is
				// reported only after the animation ends.
				StartCoroutine(FinalScoreCount((int)playTime, reward, Mathf.Clamp(multiplier * 0.25f, 0f, 1f), () => NotifyOnNewAnswerGiven(true, isLoad)));
			}
			else if (playTime <= 0f && enableTimer) ShowBestResult();
			// Marked cards are halved into pairs, so 7 marked cards give 3.
			SelectedAnswCount = score / 2;
			if (!allCorrect) 
				NotifyOnNewAnswerGiven(false, isLoad);

			return allCorrect;
		}


		protected override bool AnimHelperT(int targetAnswerIdx)
		{
			// Finds the target card's twin by idMark. If there is none, both hint points are the
			// target's own position.
			var curId = answerObjects[targetAnswerIdx].GetComponent<ItemAnim>().idMark;
			Vector3 p1 = answerObjects[targetAnswerIdx].transform.position, p2 = p1;

			for (int i = 0; i < answerObjects.Length; i++)
			{	// find other twin answer
				if (i != targetAnswerIdx && answerObjects[i].GetComponent<ItemAnim>().idMark == curId)
					p2 = answerObjects[i].transform.position;
			}

			// The hand hint moves from the target card to its twin.
			HandHelper.Instance.AnimHelper(p1, p2, Vector3.zero, "pause(0.2);move1(0.7);clreal(0.4);move2(0.4);clreal(0.4)");


			return true;
		}

	}
}
