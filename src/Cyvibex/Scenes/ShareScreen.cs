/*
 * Runs an interactive share scene. A phone slides up from below the screen, and the user drags an
 * app-icon bubble upward past a threshold to send it. Sending it opens a captcha, and passing the
 * captcha plays a jump animation, adds score, fires a "go_share" action and then shows a thanks
 * text before the scene closes. SetText, SetBubbles, SetImage and SetSpineGO fill fields that
 * InitScene later arranges into a phone hierarchy before it starts SlidePhone. LateUpdate ignores
 * input until SlidePhone clears is_slidephone. The SendingIcon flag is shared by LateUpdate,
 * MoveIcon, BubbleTransparency and the helper.
 */
using System;
using System.Collections;
using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.UI;
namespace Cyvibex.Scenes
{
[Serializable]
public class ShareScreen : SystemScene
{
	// Scene Objects
	private AudioSoundControl share_sounds;
	/// <summary>
	/// Parent created in InitScene for the phone sprite, hand, bubble and close button, so moving
	/// or swaying it carries all of them.
	/// </summary>
	private Transform PhoneTrf;
	/// <summary>
	/// Signal bubble that carries the app icon as its child; the user drags it and MoveIcon
	/// animates it, both in PhoneTrf local space.
	/// </summary>
	private Transform BubbleTrf;
	private SunSprite GlitterSprite;

	[SerializeField]
	public string titleTxt;

	[SerializeField]
	public string subtitleTxt;

	[SerializeField]
	private Vector3 IconTargetPos = new Vector3(158f, 568f, -2f);

	[SerializeField]
	private float aspectScale = .95f;

	[SerializeField]
	private string captcha_title = "Title";
	[SerializeField]
	private string captcha_note = "description";

	string thanksTxt;
	storyFrame[] movCamFrames;

	/// <summary>
	/// Counts time since the slide finished; after 5 seconds LateUpdate starts the glitter once.
	/// </summary>
	float idle_time;
	/// <summary>
	/// Restarts at zero each time the hint is re-shown, which gives a 7 second repeat while the
	/// icon is neither dragged nor sent.
	/// </summary>
	float helper_time;

	GameObject btn_back;
	/// <summary>
	/// Assigned in InitScene only when the phone sprite exists, and read by LateUpdate on every
	/// frame after the slide.
	/// </summary>
	public static ButtonS_UI btn_bcks;

	/// <summary>
	/// Set in InitScene to 22% of ScreenHeight, for example 220 units when ScreenHeight is 1000.
	/// </summary>
	float dragDistance;
	/// <summary>
	/// Extra world Y added on each MoveIcon step so a sent bubble overshoots upward; it is capped
	/// at 28 and decays by 80 per second.
	/// </summary>
	float IconImpulse;
	bool DraggedIcon = false;
	/// <summary>
	/// Stays true until the phone has stopped; while it is true LateUpdate returns early and
	/// ShowHelper does nothing.
	/// </summary>
	bool is_slidephone = true;
	/// <summary>
	/// Once true, it ends BubbleTransparency, makes MoveIcon shrink the bubble and open the
	/// captcha, and stops the hint from repeating.
	/// </summary>
	bool SendingIcon = false;
	/// <summary>
	/// Set once when the jump animation passes its end; on resume from background it gates the
	/// fast-forward to the thanks text.
	/// </summary>
	bool go_share = false;

	bool ShowGlitter = true;
	/// <summary>
	/// Makes sure GlitterAnim starts at most once per InitScene; clearing ShowGlitter makes the
	/// running animation fade out.
	/// </summary>
	bool IsShownGlitter = false;

	/// <summary>
	/// Bubble rest position, recorded only after the phone has stopped moving.
	/// </summary>
	Vector3 IconInitPos;

	protected override void SetText(storyImage storyImg)
	{
		// Keys that match none of these branches are ignored.
		if (storyImg.key == "THANKS")
			thanksTxt = storyImg.textContent;
		else if (storyImg.key == keyTitle)
			titleTxt = storyImg.textContent;
		else if (storyImg.key == keySubtitle)
			subtitleTxt = storyImg.textContent;
	}

	protected override void SetBubbles(Task.Area areaData, int i)
	{
		titleBubbleObj = areaData.oArea;

		Vector2 size = new Vector2(areaData.rect.width, areaData.rect.height);
		// Tail offset is (tailLeft - 50) times 0.95 × width / 100. For example, tailLeft 70 and
		// width 400 give 20 × 3.8 = 76, and a tailLeft of 0 or less gives 0.
		float x = task.tailLeft > 0 ? (task.tailLeft - 50) * (((95f * size.x) / 100f) / 100f) : 0;
		titleBubbleObj.GetComponentInChildren<BubbleUI_Script>().SetTail(true, task.tailTop, x, areaData.bgColor);

		// Stays hidden until SlidePhone scales it in.
		titleBubbleObj.SetActive(false);
	}

	protected override void SetImage(Texture2D texture, storyImage storyImg, int i)
	{
		if (CyvibexController.safeAspect <= 0.5f)
			aspectScale = 0.89f;

		Vector2 size;
		// The index picks the size: InitScene uses 0 as the phone, 1 as the hand, 2 as the app
		// icon and 3 as the bubble, and any other index gets 100 × 100.
		switch (i)
		{
		case 0:
			size = new Vector2(460f * aspectScale, 853f * aspectScale);
			break;
		case 1:
			size = new Vector2(1047f * aspectScale, 1077f * aspectScale);
			break;
		case 2:
			size = new Vector2(150f * aspectScale, 150f * aspectScale);
			break;
		case 3:
			size = new Vector2(200f * aspectScale, 200f * aspectScale);
			break;
		default:
			size = new Vector2(100f * aspectScale, 100f * aspectScale);
			break;
		}
		taskAnswerImageObjs[i] = TaskUtils.CreateSpriteQuad(texture, size);

		// The collider matches the quad so the raycast in LateUpdate can hit the icon; InitScene
		// also reads the phone collider size to place the close button.
		taskAnswerImageObjs[i].AddComponent<BoxCollider>().size = size;
		// Parks the quad just below the bottom edge of the screen, at y = -ScreenHeight/2 -
		// height/2 - padding.
		taskAnswerImageObjs[i].transform.localPosition = new Vector3(0,
			-CyvibexController.ScreenHeight / 2 - size.y / 2 - CyvibexController.padding);
	}

	protected override void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
	{
		if (CyvibexController.safeAspect <= 0.5f)
			aspectScale = 0.89f;

		skeletonAnimCtrls = skAnimCtrls;

		// With the default aspectScale this is 0.475 × 0.95 ≈ 0.451.
		float specSkeleScale = 0.475f * aspectScale;

		if (skeletonAnimCtrls == null || skeletonAnimCtrls.Length == 0)
		{
			Debug.LogWarning("! skeletonObjs = null , Spine not loaded!");
		}
		else
		{
			skelAnimCtrl = skeletonAnimCtrls[0];
			skeletonAnimCtrls[0].name = "SpineGO";
			skeletonAnimCtrls[0].transform.SetParent(this.transform);
			skeletonAnimCtrls[0].transform.localScale *= specSkeleScale;
			skeletonAnimCtrls[0].transform.localPosition = new Vector3(139 * aspectScale, -58 * aspectScale, -1);

			// Loops this pose until a passed captcha switches it to the jump.
			skeletonAnimCtrls[0].PlayAnim(0, "3_seephone", 0.8f, true, 0, 0);
		}

		base.SetSpineGO(skAnimCtrls); // Need to call this, is very important
	}

	IEnumerator SlidePhone()
	{
		// The tween callback writes this length after 0.65 seconds, so it is set before the 1.2
		// second wait below ends.
		float len = 0f;

		// Two-stage slide, first to -0.2 H over 0.65 s and then to -0.532 H over 0.55 s; the input
		// is enabled only when the second stage completes.
		PhoneTrf.DOLocalMoveY(-0.2f * CyvibexController.ScreenHeight, .65f).OnComplete(() =>
		{
			PhoneTrf.DOLocalMoveY(-0.532f * CyvibexController.ScreenHeight, .55f).OnComplete(() =>
			{
				IconInitPos = BubbleTrf.transform.localPosition;

				btn_back.SetActive(true);
				btn_back.transform.DOScale(Vector3.one, .5f).SetEase(Ease.OutBack);

				idle_time = 0;
				is_slidephone = false;
				ShowHelper();

				StartCoroutine(BubbleTransparency());
				StartCoroutine(PhoneMotion());
			});

			// The bubble pops in when the first stage completes, and the title voice-over starts
			// at the same moment.
			titleBubbleObj.transform.localScale = CyvibexController.nearZeroVector;
			if (share_sounds != null) share_sounds.PlayNewAudioOnce(share_sounds.bubbleApear);
			titleBubbleObj.SetActive(true);
			titleBubbleObj.transform.DOScale(new Vector3(1, 1, 1), .6f).SetEase(Ease.OutBack);


			len = CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, keyTitle);
		});

		// 1.2 seconds matches the total length of both tweens, so the subtitle voice waits for the
		// slide and then for the title audio.
		yield return new WaitForSeconds(1.2f);

		if (isVoiceSystemScenes)
		{
			if (len > 0)
				yield return new WaitForSeconds(len);
			CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, keySubtitle);
		}

		yield return null;
	}

	IEnumerator MoveIcon(Vector3 Target)
	{
		if (BubbleTrf != null)
		{
			// Speed is 700 × (1.01 − progress) per second, where progress is the fraction already
			// covered. For example, from 200 with 50 left, progress is 0.75 and speed is 182. A
			// zero start distance skips the loop, so nothing divides by zero.
			float start_distance = Vector3.Distance(BubbleTrf.transform.localPosition, Target);
			float distance = start_distance;
			float sin = 0;
			float a = 1;
			for (int i = 0; distance > .001f && i < 150; i++)
			{
				if (BubbleTrf == null) yield break;

				BubbleTrf.transform.localPosition = Vector3.MoveTowards(BubbleTrf.transform.localPosition, Target, 700f * (1.01f - sin) * Time.deltaTime);
				BubbleTrf.transform.position = new Vector3(BubbleTrf.transform.position.x, BubbleTrf.transform.position.y + IconImpulse, BubbleTrf.transform.position.z);
				if (IconImpulse > 0) IconImpulse -= 80 * Time.deltaTime;
				else IconImpulse = 0;
				distance = Vector3.Distance(BubbleTrf.transform.localPosition, Target);
				sin = (start_distance - distance) / start_distance;
				if (SendingIcon)
				{
					// While sending, the scale shrinks with the remaining fraction of the
					// distance; Epsilon keeps it above zero.
					a = Mathf.Abs(distance / start_distance) + Mathf.Epsilon;
					BubbleTrf.transform.localScale = new Vector3(a, a, 1);
				}

				yield return new WaitForFixedUpdate();
			}

			// The captcha opens once, after a sending move either arrives or uses up its 150
			// steps.
			if (!captchaShow && SendingIcon)
			{
				captchaShow = true;
				ShowCaptcha();
			}

			yield return null;
		}
	}

	IEnumerator GlitterAnim()
	{
		float alpha = 0;

		// While enabled, the glitter fades in at 0.9 alpha per second and spins at 10° per second;
		// afterwards it fades out at 2 per second and ends fully transparent.
		while (ShowGlitter)
		{
			if (alpha <= 1)
			{
				alpha += .9f * Time.deltaTime;
				GlitterSprite.Color = new Color(1, 1, 1, alpha);
			}

			GlitterSprite.gameObject.transform.rotation = Quaternion.Euler(
				new Vector3(0, 0, GlitterSprite.transform.rotation.eulerAngles.z + (10 * Time.deltaTime)));

			yield return null;
		}

		while (alpha > 0)
		{
			alpha -= 2f * Time.deltaTime;
			GlitterSprite.Color = new Color(1, 1, 1, alpha);
			yield return null;
		}

		GlitterSprite.Color = new Color(1, 1, 1, 0);

		yield return null;
	}

	IEnumerator BubbleTransparency()
	{
		Color color;
		color = BubbleTrf.GetComponent<MeshRenderer>().material.color;

		while (!SendingIcon)
		{
			// Opacity follows height above the rest position, so 100 units up gives 0.5. At or
			// below rest the last alpha is kept.
			if (IconInitPos.y < BubbleTrf.transform.localPosition.y)
			{
				color.a = Vector3.Distance(IconInitPos, BubbleTrf.transform.localPosition) / 200;
			}

			BubbleTrf.GetComponent<MeshRenderer>().material.color = color;
			yield return null;
		}

		yield return null;
	}

	/// <summary>
	/// Sways the phone at 30 units per second, reverses once |x| passes 70, nudges y opposite to
	/// the sway and tilts the phone by x/10 degrees, with no exit condition.
	/// </summary>
	IEnumerator PhoneMotion()
	{
		float dir = 1;
		while (true)
		{

			if (Math.Abs(PhoneTrf.localPosition.x) > 70)
			{
				dir = -dir;
			}

			PhoneTrf.localPosition = new Vector3(
					PhoneTrf.localPosition.x + dir * 30 * Time.deltaTime,
					PhoneTrf.localPosition.y - dir * 3 * Time.deltaTime,
					PhoneTrf.localPosition.z);
			PhoneTrf.rotation = Quaternion.Euler(new Vector3(0, 0, PhoneTrf.localPosition.x / 10));

			yield return null;
		}
	}

	protected override string sceneName()
	{
		return "share";
	}

	protected override void InitScene()
	{
		is_slidephone = true;
		if (isVoiceSystemScenes)
		{
			TaskAnimatedStory t = (TaskAnimatedStory)CurrentTask;
			if (t != null)
			{
				movCamFrames = new storyFrame[t.FramesData.Length];
				movCamFrames = t.FramesData;
			}
		}

		titleBubbleObj.GetComponentInChildren<BubbleUI_Script>(true).BubbleAllUpdate(titleTxt + "[" + subtitleTxt + "]", "");


		PhoneTrf = new GameObject("Phone").transform;
		PhoneTrf.SetParent(this.transform);
		// Starts below the screen at -0.97 × ScreenHeight × aspectScale, and SlidePhone then
		// raises it.
		PhoneTrf.localPosition = new Vector3(0, -.97f * CyvibexController.ScreenHeight * aspectScale, -10);

		Transform PhoneSpriteTrf = null;
		// The phone and hand are built only when images 0 and 1 both exist; the bubble, icon and
		// glitter need images 2 and 3.
		if (taskAnswerImageObjs[0] != null && taskAnswerImageObjs[1] != null)
		{
			PhoneSpriteTrf = taskAnswerImageObjs[0].transform;
			PhoneSpriteTrf.name = "PhoneSprite";
			PhoneSpriteTrf.SetParent(PhoneTrf);
			PhoneSpriteTrf.localPosition = new Vector3(0, 0, -1);

			Transform Hand = taskAnswerImageObjs[1].transform;
			Hand.name = "Hand";
			Hand.SetParent(PhoneTrf);
			Hand.localPosition = new Vector3(160.32f * aspectScale, - 189.12f * aspectScale, -1);
		}

		if (taskAnswerImageObjs[2] != null && taskAnswerImageObjs[3] != null)
		{
			BubbleTrf = taskAnswerImageObjs[3].transform;
			BubbleTrf.name = "Signal_bubble";
			BubbleTrf.SetParent(PhoneTrf);
			BubbleTrf.localPosition = new Vector3(-120.9f * aspectScale, 257.4f * aspectScale, -4);
			// The bubble starts invisible, and BubbleTransparency reveals it while it is dragged
			// upward.
			BubbleTrf.GetComponent<MeshRenderer>().material.color = new Color(1f, 1f, 1f, 0);

			Transform AppIcon = taskAnswerImageObjs[2].transform;
			// LateUpdate's raycast compares against this name to start a drag.
			AppIcon.name = "Phone_App_Icon";
			AppIcon.SetParent(BubbleTrf);
			AppIcon.localPosition = new Vector3(0, 0, -8);

			GlitterSprite = SunSprite.CreateSpriteFromCollection("GlitterSprite",
			BubbleTrf, new Vector2(100, 100), "TaskCollection", "glitter", false, false, 0, 1, TaskUtils.Anchor.MiddleCenter, false);
			GlitterSprite.Color = new Color(1, 1, 1, 0);
			GlitterSprite.transform.localPosition = new Vector3(-2 * aspectScale, 0, -7);
			GlitterSprite.transform.localScale *= 1.8f;
		}

		// Resets the interaction flags so every InitScene starts from the idle state.
		SendingIcon = false;
		DraggedIcon = false;

		ShowGlitter = true;
		IsShownGlitter = false;

		go_share = false;

		share_sounds = CyvibexController.soundControl;

		if (PhoneSpriteTrf != null)
		{
			Vector2 PhoneSpriteSize = PhoneSpriteTrf.GetComponent<BoxCollider>().size;

			// Places the close button at the top-right corner of the phone sprite, inset by 2 ×
			// padding on each axis.
			btn_bcks = ButtonS_UI.CreateButtonS(PhoneTrf,
				new Vector3((PhoneSpriteSize.x / 2) - ((CyvibexController.padding * 6) / 3),
						(PhoneSpriteSize.y / 2) - ((CyvibexController.padding * 6) / 3),
						-1 * CyvibexController.padding),
				CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Yellow, "", 0);

			btn_back = btn_bcks.gameObject;
			btn_back.SetActive(false);
			btn_back.transform.localScale = CyvibexController.nearZeroVector;
		}

		dragDistance = CyvibexController.ScreenHeight * 22 / 100;

		StartCoroutine(SlidePhone());
		_loaded = true;
	}

	/// <summary>
	/// Switches the bubble to the thanks text, then closes the scene after the delay.
	/// </summary>
	IEnumerator SayThanksIe(float delay)
	{
		titleBubbleObj.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(thanksTxt, "");
		yield return new WaitForSeconds(delay);
		CloseSceneNoAction();
	}

	void OnEnable()
	{
		AppStateController.OnAppStateChangeEvent += OnApplicationStateChange;

	}

	void OnDisable()
	{
		AppStateController.OnAppStateChangeEvent -= OnApplicationStateChange;
	}

	/// <summary>
	/// Going to background cancels a pending close. Returning after the share action jumps the
	/// animation to 1.9 s at speed 0.9 and closes after 1.3 s.
	/// </summary>
	void OnApplicationStateChange(bool isBackground, string flavor)
	{
		if (isBackground)
		{
			if (SayThanksCoroutine != null)
				StopCoroutine(SayThanksCoroutine);
			SayThanksCoroutine = null;
		}
		else
		{
			if (skelAnimCtrl != null && go_share)
			{
				skelAnimCtrl.SkeletonAnimation.timeScale = 0.9f;

				ti = skelAnimCtrl.SkeletonAnimation.state.GetCurrent(0);
				ti.TrackTime = 1.9f;

				SayThanksCoroutine = StartCoroutine(SayThanksIe(1.3f));
			}
		}
	}

	Coroutine MoveIconCo;
	private Coroutine SayThanksCoroutine;
	bool isAdded = false;

	void LateUpdate()
	{
		if (!_loaded)
		{
			return;
		}

		if (is_slidephone)
		{
			return;
		}

		idle_time += Time.deltaTime;
		helper_time += Time.deltaTime;

		Vector3 pointer = CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition);

		// A press on the icon starts dragging and stops the hint and any running MoveIcon so they
		// do not fight over the bubble.
		if (Input.GetMouseButtonDown(0))
		{
			Ray ray = CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition);
			RaycastHit hit;
			Physics.Raycast(ray, out hit, CyvibexController.RayDistance);

			if (hit.collider != null)
			{
				if (hit.collider.gameObject.name == "Phone_App_Icon")
				{
					DraggedIcon = true;
					ShowGlitter = false;
					HandHelper.AnimHelperStop();
					if (MoveIconCo != null)
						StopCoroutine(MoveIconCo);
				}
			}
		}

		if (Input.GetMouseButton(0) && DraggedIcon)
		{
			if (BubbleTrf == null)
				return;

			// Past the threshold the bubble is sent: the pointer-to-bubble gap becomes the
			// impulse, capped at 28, and the close button is destroyed.
			if (Vector3.Distance(BubbleTrf.localPosition, IconInitPos) > dragDistance)
			{
				IconImpulse = (Math.Abs(pointer.y - BubbleTrf.position.y));
				if (IconImpulse > 28)
					IconImpulse = 28;
				DraggedIcon = false;
				SendingIcon = true;
				MoveIconCo = StartCoroutine(MoveIcon(IconTargetPos));
				Destroy(btn_back);
			}
			else
			{
				// The bubble follows the pointer only while the resulting height stays no more
				// than 10 units below its rest position.
				if (BubbleTrf.localPosition.y - (BubbleTrf.position.y - pointer.y) >= IconInitPos.y - 10)
				{
					if (BubbleTrf.transform.position.y < pointer.y)
						BubbleTrf.localPosition += Vector3.up * (pointer.y - BubbleTrf.position.y);
					else
						BubbleTrf.localPosition += Vector3.down * (BubbleTrf.position.y - pointer.y);
				}
			}
		}

		if (Input.GetMouseButtonUp(0) && DraggedIcon)
		{
			// Releasing before the threshold sends the bubble back to rest.
			MoveIconCo = StartCoroutine(MoveIcon(IconInitPos));
			DraggedIcon = false;
		}

		if (btn_bcks.IsUpCheckOnce)
		{
			HandHelper.AnimHelperStop();
			if (MoveIconCo != null)
				StopCoroutine(MoveIconCo);
			CloseScene(false, "back");
		}

		if (skelAnimCtrl != null)
		{
			// The jump is started by OnInputDialogOkButtonClick; isAdded limits the 20 points to
			// once per component.
			if (skelAnimCtrl.SkeletonAnimation.AnimationName == "1_jump")
			{
				if (!isAdded)
				{
					AddScoreAndSave(20);
					isAdded = true;
				}

				ti = skelAnimCtrl.SkeletonAnimation.state.GetCurrent(0);

				// This condition holds on every frame after 0.2 s of the jump; the field check
				// makes sure only one thanks coroutine is started and kept in the field.
				if (ti.TrackTime > 0.2f && SayThanksCoroutine == null)
				{
					SayThanksCoroutine = StartCoroutine(SayThanksIe(4.5f));
				}

				// Fires the share action once, when the jump's track time passes the animation
				// end.
				if (ti.TrackTime > ti.AnimationEnd && !go_share)
				{
					go_share = true;

					ActionOnScene(true, "go_share", "");
				}
			}
		}

		// After 5 idle seconds the glitter draws attention to the icon, unless the icon was
		// already touched.
		if (idle_time > 5 && ShowGlitter && !IsShownGlitter)
		{
			IsShownGlitter = true;
			StartCoroutine(GlitterAnim());
		}

		if (helper_time > 7 && !DraggedIcon && !SendingIcon)
		{
			helper_time = 0;
			ShowHelper();
		}
	}

	//Captcha
	string capQuestionTxt;
	string capAnswerTxt;

	Cyvibex.Utils.Captcha cap;

	bool captchaShow = false;


	void ShowCaptcha()
	{
		captcha_title = Cyvibex.L10n.Localization.Translate("captcha_share_title");
		captcha_note = Cyvibex.L10n.Localization.Translate("captcha_share_note");

		cap = Cyvibex.Utils.Captcha.CreateCaptcha("Captcha",
		CyvibexController.oObjects.transform,
		new Vector3(0, 0, -200),
		new Vector3(0, -1.1f * CyvibexController.ScreenHeight, -200),
		captcha_title, captcha_note, "OK", "123456789.0<");

		// A failed captcha does nothing here, and only a pass starts the jump.
		cap.SubscribeToOkButtonClick((bool passed) =>
		{
			if (passed) OnInputDialogOkButtonClick();
		});
		cap.SubscribeToCancelButtonClick(OnInputDialogCancelButtonClick);
	}

	void OnInputDialogOkButtonClick()
	{
		if (skelAnimCtrl != null)
		{
			if (SendingIcon)
			{
				Spine.Unity.SkeletonAnimation skelAnim = skelAnimCtrl.SkeletonAnimation;

				ti = skelAnim.state.GetCurrent(0);
				// If the looping pose is between 0.66 and 1.66 s, the jump starts at 0.33 s;
				// otherwise it starts at 0. In both cases it plays once at speed 1.2.
				if (ti != null && ti.TrackTime > 0.66f && ti.TrackTime < 1.66f)
				{
					skelAnim.state.ClearTracks();
					skelAnim.AnimationName = "1_jump";
					ti = skelAnim.state.GetCurrent(0);
					if (ti != null)
						ti.TrackTime = .33f;
				}
				else
				{
					skelAnim.state.ClearTracks();
					skelAnim.AnimationName = "1_jump";
					ti = skelAnim.state.GetCurrent(0);
					if (ti != null)
						ti.TrackTime = 0;
				}

				skelAnim.timeScale = 1.2f;
				skelAnim.loop = false;

				if (isVoiceSystemScenes)
				{
					CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "THANKS");
				}
			}
		}
	}

	void OnInputDialogCancelButtonClick()
	{
		CloseSceneNoAction();
	}

	/// <summary>
	/// In auto-test the hint is stopped. Otherwise the hand drags from just below the bubble up 150
	/// units: its "drag" callback lifts the bubble with it, and any other callback returns the
	/// bubble to rest.
	/// </summary>
	public override void ShowHelper(bool isHint = false)
	{
		if (HandHelper.isInAutoTest)
		{
			HandHelper.AnimHelperStop();
		}
		else
		{
			if (BubbleTrf != null && !is_slidephone)
			{
				Vector3 pos = BubbleTrf.position + new Vector3(0, -10, -100);
				Vector3 fin = pos + new Vector3(0, 150, 0);

				HandHelper.Instance.Show(new Vector3(0, 0, -100), Quaternion.identity);
				HandHelper.Instance.AnimHelper(pos, fin, Vector3.zero, "pause(0.2);move1(1.0);down(0.1);call(drag);move2(0.5);up(0.5);call(back);", true,
					(s) =>
					{
						if (s == "drag")
							MoveIconCo = StartCoroutine(MoveIcon(IconInitPos + new Vector3(0, 150, 0)));
						else
							MoveIconCo = StartCoroutine(MoveIcon(IconInitPos));
					});
			}
		}
	}
}
}
