/*
 * Shows a slide-in dialog that lets the user share a picture (a given texture or a fresh
 * screenshot), or send or save it, behind a captcha and a privacy consent step. CreateAndShow
 * builds a single dialog kept in static fields and pauses the current task. Init lays out the
 * preview and buttons and slides the panel in, and the Hidden state handler destroys the dialog
 * and unpauses the task. The buttons go through TrySharePic or TrySendUsPic, then
 * OnCaptchaOkButtonClick, which picks a shareType for DoShareIt. OnShareEnd awards score and hides
 * the panel, and static flags carry captcha choices across dialogs.
 */
using DG.Tweening;
using static NativeGallery;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.Net;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
	public class SharingDialog : DraggingHandler
	{
		private ButtonS_UI shareToFriendButtonScpt;
		private ButtonS_UI sendUsButtonScpt;
		private ButtonS_UI closeButtonScpt;
		private Vector3 hiddenPos;
		private Vector3 shownPos;
		/// <summary>
		/// Static so CreateAndShow can compute it before AddComponent, because Awake runs inside
		/// AddComponent and reads it for hiddenPos.
		/// </summary>
		private static Vector2 dialogSize;
		private Envelope envelope;
		public static SharingDialog instance;
		public static GameObject instanceGO;

		private Coroutine ShareScreenShootCo;
		private SunSprite overlay;

		/// <summary>
		/// Empty until Init names the click-protection object; Update passes it to DragController
		/// each frame.
		/// </summary>
		private string dragName = "";

		private bool isShareCancel;
		private bool shareToFriends;

		/// <summary>
		/// Set by the "don't show captcha again" dialog and kept across dialog instances; shop and
		/// task sharing are tracked separately.
		/// </summary>
		private static bool dontShowCaptchaForTask, dontShowCaptchaForShop;

		/// <summary>
		/// Used both for the saved file name and as the first line of the share message.
		/// </summary>
		public static string titleTextForSend = "";

		/// <summary>
		/// Chosen once the captcha passes, and also reported to analytics when the dialog is closed
		/// without sharing.
		/// </summary>
		private shareType picSharingPrivacyDialogDestination;
		private bool didRejectPrivacy;

		public enum shareType {
			OS_Specific_Sharing,
			Printer,
			Email,
			Unknown,
			BackendOnly,
			SaveToDisk
		}

		public bool isAfterShareGoForward;

		private Texture2D shareTexture;
		private string shareFilePath;

		private bool isShareFromShop;

		/// <summary>
		/// The hidden position is the shown position moved left by half the screen, the whole
		/// dialog width and one padding. For example, width 1000, dialog 400 and padding 10 give x
		/// = -910.
		/// </summary>
		private void Awake() {
			instanceGO = gameObject;

			hiddenPos = new Vector3(-CyvibexController.ScreenWidth / 2 - dialogSize.x - CyvibexController.padding, 0,
				CyvibexController.SharingDialogPosZ);
			shownPos = new Vector3(0f, 0f, CyvibexController.SharingDialogPosZ);

			SetDragProperties(shownPos, hiddenPos, CyvibexController.DirectionMode.Horizontal,
				CyvibexController.padding * 4,
				CyvibexController.padding / 3);
		}

		/// <summary>
		/// The dialog is 70% of screen height tall and as wide as the smaller of 45% of height and
		/// 85% of width. A 1080x1920 screen gives min(864, 918) = 864 by 1344. A null texture means
		/// a screenshot is taken first; otherwise Init runs at once.
		/// </summary>
		public static void CreateAndShow(Texture2D texture, bool shareFromShopMode=false, Bounds scrShotBounds=new Bounds()) {
			if (instanceGO == null) {
				dialogSize = new Vector2(Mathf.Min(CyvibexController.ScreenHeight*0.45f, CyvibexController.ScreenWidth*0.85f), CyvibexController.ScreenHeight * 0.7f);
				instanceGO = TaskUtils.CreatePanel(CyvibexController.objectsTrf, new Vector3(0f, CyvibexController.ScreenHeight * 0.1f, -0.1f), dialogSize, 1, CyvibexController.CyvibexColors.Yellow, 15, CyvibexController.CyvibexColors.White, TaskUtils.Anchor.MiddleCenter, 0.5f, null).gameObject;
				instanceGO.name = "SharingDialog";

				instance = instanceGO.AddComponent<SharingDialog>();

				if (texture == null) {
					instance.ShareScreenShoot(scrShotBounds);
				}
				else {
					instance.Init(texture, shareFromShopMode);
				}
			}
			else {
				// An existing dialog only has its running tweens stopped and is slid back in; its
				// content is not rebuilt.
				instanceGO.transform.DOKill();
				instance.ShowPanel(true);
			}

			HandHelper.AnimHelperStop(false);
			// The task stays paused until the panel reaches Hidden, where the state handler
			// unpauses it.
			SetPauseForTask(true);
		}

		/// <summary>
		/// Replaces any open dialog, destroying it and unpausing the task, with a bare object that
		/// has no panel. The object only hosts the capture coroutine, which destroys it when done.
		/// </summary>
		public static void CreateTakeScreenshootAndSave(Bounds scrShotBounds=new Bounds()) {
			if (instanceGO != null) {
				instanceGO.transform.DOKill();
				TaskUtils.DestroyTrf(instanceGO.transform);
				SetPauseForTask(false);
			}

			instanceGO = new GameObject("SharingDialog");

			instance = instanceGO.AddComponent<SharingDialog>();
			HandHelper.AnimHelperStop(false);
			instance.StartCoroutine(instance.TakeScreenshootAndSaveIe(scrShotBounds));
		}
		/// <summary>
		/// Does nothing when no dialog exists; the actual destruction happens later, in the Hidden
		/// state handler set up by Init.
		/// </summary>
		public static void Hide() {
			if (instance != null && instanceGO != null) {
				instanceGO.transform.DOKill();
				instance.ShowPanel(false);
			}
		}

		/// <summary>
		/// Does nothing when there is no lesson scene or no current task script.
		/// </summary>
		private static void SetPauseForTask(bool value) {
			if (CyvibexController._LessonScene != null) {
				TaskScript ts = CyvibexController._LessonScene.GetCurrentTaskScript();
				if (ts != null) {
					ts.SetPause(value);
				}
			}
		}

		private void ShareScreenShoot(Bounds scrShotBounds) {
			// The stored coroutine blocks a second capture while one is still pending; it is
			// cleared once Init has run.
			if (ShareScreenShootCo == null) {
				ShareScreenShootCo = StartCoroutine(ShareScreenShootIe(scrShotBounds));
			}
		}

		private IEnumerator ShareScreenShootIe(Bounds scrShotBounds) {
			// Waiting for the end of the frame makes the capture happen after the frame has
			// rendered.
			yield return new WaitForEndOfFrame();
			// Default bounds (zero center and size) mean the whole screen. Only the size is set,
			// so the center stays at the origin, for example 1080x1920 around (0,0).
			if (scrShotBounds == new Bounds()) {
				scrShotBounds.size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
			}
			Texture2D tex = TextureUtils.GetScreenshot(scrShotBounds);
			Init(tex, false);
			ShareScreenShootCo = null;
		}

		private IEnumerator TakeScreenshootAndSaveIe(Bounds scrShotBounds) {
			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
				// Not awaited, so the capture and save below go ahead without waiting for the
				// permission answer.
				RequestPermissionAsynchronously(PermissionType.Write, MediaType.Image);
			}

			yield return new WaitForEndOfFrame();
			if (scrShotBounds == new Bounds()) {
				scrShotBounds.size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
			}
			Texture2D tex = TextureUtils.GetScreenshot(scrShotBounds);
			// The texture is saved first, then it and this helper object are destroyed.
			SaveToDisk(null, tex, false);
			Destroy(tex);
			Destroy(gameObject);
		}

		/// <summary>
		/// async void with the result only logged; callers cannot observe when it finishes.
		/// </summary>
		private async void RequestPermissionAsynchronously(PermissionType permissionType, MediaType mediaTypes) {
			Permission permission = await NativeGallery.RequestPermissionAsync(permissionType, mediaTypes);
			Debug.Log("Permission result: " + permission);
		}

		/// <summary>
		/// Builds all dialog content under this transform and then starts the slide-in. It assumes
		/// a non-null texture, since its width and height size the preview.
		/// </summary>
		private void Init(Texture2D textureForShare, bool shareFromShopMode) {
			shareTexture = textureForShare;
			isShareFromShop = shareFromShopMode;

			picSharingPrivacyDialogDestination = shareType.Unknown;

			dragName = "prot2dObj";
			GameObject go = new GameObject(dragName);
			go.transform.SetParent(transform);
			ClickProtection2d prot2d = go.AddComponent<ClickProtection2d>();
			// A click-protection area the size of the dialog stops taps from going through the
			// panel.
			prot2d.SetSize(dialogSize);

			ISunText titleText = UTextCreate.CreateUiTextGO(gameObject, "titleText", true);
			titleText.TextContainerSize = new Vector2(dialogSize.x * 0.9f, dialogSize.y * 0.12f);
			titleText.FontSize(40f);
			titleText.color = Color.white;
			titleText.text = shareFromShopMode ? Localization.Translate("ShareOrSaveToDisk") : Localization.Translate("ShareOrSendToContest");
			titleText.transf.localPosition = new Vector3(0, dialogSize.y / 2 - CyvibexController.padding - titleText.TextContainerSize.y / 2, -CyvibexController.padding / 2);

			// The preview quad and the envelope image both use the texture's pixel size, so the
			// envelope gets the image at its native proportions.
			Vector2 areaImageSize = new Vector2(textureForShare.width, textureForShare.height);

			GameObject imageQuad = TaskUtils.CreateSpriteQuad(shareTexture, areaImageSize);
			
			envelope = Envelope.CreateInstance("Envelope", transform);
			envelope.Size = new Vector2(dialogSize.y / 2.5f, dialogSize.y / 2.5f);
			envelope.Transf.localPosition = new Vector3(0, CyvibexController.padding * 0.5f,  -CyvibexController.padding / 10);
			envelope.SetImage(imageQuad, areaImageSize);
			// Mask placed below the envelope, at 45% of its height under its center and wider than
			// the dialog.
			TaskUtils.CreateTK2DMask("oMaskTk2dBot", envelope.Transf, new Vector2(dialogSize.x, CyvibexController.ScreenHeight * 0.5f),
				new Vector3(0, -envelope.Size.y * 0.45f, 0.1f));

			// Used only for layout offsets. Each button center sits at -dialogSize.y/2 + 2·padding
			// + 32.
			Vector2 buttonSize = new Vector2(64, 64);
			// On Android the left button shows a share icon and elsewhere a save icon, but either
			// one calls TrySharePic.
			CyvibexController.ButtonTypes curButtonType = Application.platform == RuntimePlatform.Android ? CyvibexController.ButtonTypes.SharePic : CyvibexController.ButtonTypes.SaveToDisk;
			shareToFriendButtonScpt = ButtonS_UI.CreateButtonS(transform, new Vector3(-dialogSize.x / 4,
				-dialogSize.y / 2 + CyvibexController.padding * 2 + buttonSize.y / 2, -CyvibexController.padding / 5), curButtonType,
				CyvibexController.ButtonColors.Red);
			shareToFriendButtonScpt.SubscribeOnButtonClick((idx) => {
				TrySharePic();
			});

			sendUsButtonScpt = ButtonS_UI.CreateButtonS(transform, new Vector3(dialogSize.x / 4,
				-dialogSize.y / 2 + CyvibexController.padding * 2 + buttonSize.y / 2, -CyvibexController.padding / 5), shareFromShopMode ? CyvibexController.ButtonTypes.SharePic : CyvibexController.ButtonTypes.ContestGodKids,
				CyvibexController.ButtonColors.Red);
			sendUsButtonScpt.SubscribeOnButtonClick((idx) => {
				TrySendUsPic();
			});

			closeButtonScpt = ButtonS_UI.CreateButtonS(transform, new Vector3(
				dialogSize.x / 2 - 6,
				dialogSize.y / 2 - 6, -CyvibexController.padding / 5), CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue);
			// Only this path sets isShareCancel, so only closing by hand triggers OnShareCancel on
			// Hidden.
			closeButtonScpt.SubscribeOnButtonClick((idx) => { ShowPanel(false, true); });

			// The two labels are clones of the title, so they keep its color and text settings;
			// only size, position and text change.
			ISunText textTry = GameObject.Instantiate<GameObject>(titleText.gameObj, transform).GetComponent<ISunText>();
			textTry.TextContainerSize = new Vector2(dialogSize.x * 0.4f, dialogSize.y * 0.1f);
			textTry.transf.localPosition = new Vector3(shareToFriendButtonScpt.transform.localPosition.x,
				shareToFriendButtonScpt.transform.localPosition.y + buttonSize.y/2 + textTry.TextContainerSize.y/2 + CyvibexController.padding, -CyvibexController.padding / 2);
			textTry.FontSize(40f);
			textTry.text = Localization.Translate("ShareWithFriends");

			ISunText textFeed = GameObject.Instantiate<GameObject>(titleText.gameObj, transform).GetComponent<ISunText>();
			textFeed.TextContainerSize = new Vector2(dialogSize.x * 0.4f, dialogSize.y * 0.1f);
			textFeed.transf.localPosition = new Vector3(sendUsButtonScpt.transform.localPosition.x,
				sendUsButtonScpt.transform.localPosition.y + buttonSize.y / 2 + textFeed.TextContainerSize.y / 2 + CyvibexController.padding, -CyvibexController.padding / 2);
			textFeed.FontSize(40f);
			textFeed.text = shareFromShopMode ? Localization.Translate("SaveToDisk") : Localization.Translate("SendToUs");

			// Starts at the hidden position so the ShowPanel call below animates it in.
			transform.localPosition = hiddenPos;

			if (overlay == null) {
				// Created once, one unit behind the dialog's z; OnDestroy fades it out.
				overlay = TaskUtils.OverlayFadeIn(transform.parent, shownPos.z+1f);
			}

			// On Shown, the envelope animation starts unless it is already running. On Hidden,
			// OnShareCancel runs if the close button was used, then the object is destroyed,
			// instanceGO is cleared and the task is unpaused.
			SubscribeOnChangeStatePanelEvent((state) => {
				if (state == StateOfShow.Shown) {
					if (instance != null && instanceGO != null && !envelope.IsAnim) {
						envelope.StartAnimation();
					}
				}
				else if (state == StateOfShow.Hidden) {
					if (instance != null && gameObject != null) {
						if (isShareCancel) {
							OnShareCancel();
						}
						Destroy(gameObject);
						instanceGO = null;
					}

					SetPauseForTask(false);
				}
			});

			ShowPanel(true);

			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
				RequestPermissionAsynchronously(PermissionType.Write, MediaType.Image);
			}
		}

		/// <summary>
		/// Every call overwrites isShareCancel, so a later Hide() resets a cancel flag set earlier.
		/// </summary>
		private void ShowPanel(bool value, bool isShareCancel=false) {
			this.isShareCancel = isShareCancel;

			if (value) {
				AnimToShowPanel();
			} else {
				if (envelope != null) {
					envelope.StopAnimation();
				}

				AnimToHidePanel();
			}
		}

		void Update () {
			DragController(CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition), dragName);
		}

		/// <summary>
		/// The dialog owns the texture it was given, including one passed in by CreateAndShow, and
		/// destroys it here.
		/// </summary>
		protected override void OnDestroy() {
			base.OnDestroy();

			TaskUtils.OverlayFadeOut(overlay);

			if (shareTexture != null) {
				Destroy(shareTexture);
			}
		}

		float ScrH => CyvibexController.ScreenHeight;

		/// <summary>
		/// Places the captcha just in front of the dialog, with its hidden spot below the screen.
		/// On pass, callback(true) fires right away, even while the optional "don't show again"
		/// dialog is still open. On cancel, callback(false) fires before the cancel handling.
		/// </summary>
		private void ShowCaptcha(Action<bool> callback) {
			string title = Localization.Translate("captcha_share_title");
			string msg = Localization.Translate("captcha_share_note");
			Captcha captcha = Captcha.CreateCaptcha("Captcha", CyvibexController.objectsTrf, new Vector3(0, 0, CyvibexController.SharingDialogPosZ - CyvibexController.padding),
				new Vector3(0, -1.1f*ScrH, CyvibexController.naviBarPosZ - CyvibexController.padding),
				title, msg, "OK", "123456789.0<");
			captcha.SubscribeToOkButtonClick((passed) => {
				if (passed) {
					if (Features.HasFlag("showDialogShareDontCaptcha")) {
						string[] buttonLabels = { Localization.Translate("Cancel"), Localization.Translate("Ok") };
						DialogM.Show("info", Localization.Translate("dontShowCaptcha"), Localization.Translate(isShareFromShop ? "dontShowCaptchaInShop" : "dontShowCaptchaInTask"), buttonLabels);
						// Button index 1 (Ok) opts out of future captchas for the current mode;
						// Cancel keeps them. Either way sharing continues.
						DialogM.SubscribeToButtonClick((int idx) => {
							if (isShareFromShop) dontShowCaptchaForShop = (idx == 1);
							else dontShowCaptchaForTask = (idx == 1);
							DialogM.DestroyObj();

							OnCaptchaOkButtonClick();
						});
					}
					else {
						OnCaptchaOkButtonClick();
					}

					callback?.Invoke(true);
				}
			});
			captcha.SubscribeToCancelButtonClick(() => {
				callback?.Invoke(false);
				OnCaptchaCancelButtonClick();
			});
		}

		/// <summary>
		/// Friends sharing goes through the OS share sheet, and shop mode saves to disk. If sending
		/// is not yet allowed, the privacy dialog is shown and sharing waits for its answer;
		/// otherwise ElriRa saves to disk and other flavors upload to the backend only.
		/// </summary>
		private void OnCaptchaOkButtonClick() {
			if (shareToFriends) {
				picSharingPrivacyDialogDestination = shareType.OS_Specific_Sharing;
			}
			else if (isShareFromShop) {
				picSharingPrivacyDialogDestination = shareType.SaveToDisk;
			} else if (!Settings.isPictureSendUsAllowed) {
				picSharingPrivacyDialogDestination = shareType.Email;

				DialogM.DestroyObj(true);
				string[] buttonLabels = { Localization.Translate("Read"), "Ok" };
				DialogM.Show("info", Localization.Translate("PicSharePrivacyTitle"), Localization.Translate("PicSharePrivacyText"), buttonLabels);
				DialogM.SubscribeToButtonClick(PrivacyDialogClick);
			}
			else {
				picSharingPrivacyDialogDestination = AppConfig.flavor == AppConfig.Flavor.ElriRa ? shareType.SaveToDisk : shareType.BackendOnly;
			}

			// Skipped in the Email case, where PrivacyDialogClick or OnPrivacyEvent later
			// continues the flow.
			if (Settings.isPictureSendUsAllowed || shareToFriends || isShareFromShop) {
				DoShareIt(picSharingPrivacyDialogDestination);
			}
		}

		/// <summary>
		/// Cancelling during the send flow closes the whole dialog; during friends sharing the
		/// dialog stays open.
		/// </summary>
		private void OnCaptchaCancelButtonClick() {
			if (!shareToFriends) {
				Hide();
			}
		}

		public string ShareFilePath {
			get => shareFilePath;
			set => shareFilePath = value;
		}

		/// <summary>
		/// Button 0 ("Read") opens the privacy web view and waits for its done event; button 1
		/// accepts directly. The subscription is removed after any click.
		/// </summary>
		private void PrivacyDialogClick(int buttonId) {
			switch (buttonId) {
				case 0:
					PrivacyScene.Instance.ShowWebView("privacy");
					PrivacyScene.Instance.SubscribeToDoneEvent(OnPrivacyEvent);
					break;
				case 1:
					OnSendUsPrivacyOk();
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}

		/// <summary>
		/// A privacy rejection was already reported with its own reason, so it is not reported
		/// again as a plain cancel.
		/// </summary>
		private void OnShareCancel() {
			Dbg.Log("OnShareCancel");
			if (!didRejectPrivacy) {
				OnShareSendEvent(picSharingPrivacyDialogDestination, true);
			}

			if (isAfterShareGoForward) {
				CyvibexController._LessonNavigation.GoForward();
			}
		}

		/// <summary>
		/// Reached from the platform share-end event, or directly after a save to disk or a
		/// backend-only upload. When an envelope exists, hiding waits for its finish animation to
		/// end. The subscription is removed so one share ends only once.
		/// </summary>
		private void OnShareEnd() {
			Envelope prevEnvelope = (envelope != null && envelope.gameObject != null) ? envelope.FinishAnimation() : null;
			if (prevEnvelope != null && prevEnvelope.gameObject != null) {
				prevEnvelope.OnEnd(() => {
					if (Settings.isPictureSendUsAllowed || shareToFriends || isShareFromShop) {
						Hide();
					}
				});
			}
			else {
				if (Settings.isPictureSendUsAllowed || shareToFriends || isShareFromShop) {
					Hide();
				}
			}

			PlatformAPIs.Instance.UnSubscribeToShareFileEnd(OnShareEnd);

			int addScore = Features.scoreToShareColoring;
			// Every finished share adds Features.scoreToShareColoring to the current task and
			// shows it as a flying score.
			CyvibexController._LessonScene.GetCurrentTaskScript().AddTaskAdditionalScore(addScore);

			ScoreFly.Show(transform, "+" + addScore, new Vector3(0, 0, 0), -1);
			CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);

			if (DiamondScorePanel.Instance != null) {
				DiamondScorePanel.Instance.AddAdditionalScore(addScore);
			}
			
			Dbg.Log("OnSharePicEnd()");
		}

		/// <summary>
		/// Consent is saved before retrying. Since a passed captcha has already set
		/// captchaWasShownForUs, a non-ElriRa retry takes the else branch with BackendOnly and
		/// calls DoShareIt.
		/// </summary>
		private void OnSendUsPrivacyOk() {
			Settings.isPictureSendUsAllowed = true;
			TrySendUsPic();
			Dbg.Log("OnSendUsPrivacyOk()");
		}

		private void OnSharePrivacyReject() {
			didRejectPrivacy = true;
			OnShareSendEvent(picSharingPrivacyDialogDestination, true, true);
		}

		/// <summary>
		/// For SaveToDisk the inner conditions always give "downldFileToDisk" and "disk", and no
		/// response is sent. Other types report contest or picture sharing with cancel,
		/// rejectPrivacy or willShare. The counters are always 0.
		/// </summary>
		private void OnShareSendEvent(shareType type, bool isCancelled, bool isDueToPrivacy=false)
        {
			if (type == shareType.SaveToDisk) {
				Main.SendEvent("shareShown", new Dictionary<string, object>()
				{
					{"request", type == shareType.SaveToDisk ? "downldFileToDisk" : "shareMediaFile"},
					{"destination", type == shareType.SaveToDisk ? "disk" : "unknown"},
					{"timesShown", 0},
					{"timesShared", 0},
				});
			}
			else {
				Main.SendEvent("shareShown", new Dictionary<string, object>()
				{
					{"request", type == shareType.Email ? "sendPictureToContest" : "sharePicture"},
					{"response", isCancelled ? (isDueToPrivacy ? "rejectPrivacy" : "cancel") : "willShare"},
					{"destination", type == shareType.Email ? "contest_email" : "unknown"},
					{"timesShown", 0},
					{"timesShared", 0},
				});
			}
		}

		/// <summary>
		/// A captcha is shown only if the current mode has not opted out and no captcha has passed
		/// yet for picture sharing. The captcha's OK handler continues the flow; every other case
		/// goes straight to OnCaptchaOkButtonClick.
		/// </summary>
		private void TrySharePic() {
			shareToFriends = true;

			// Only need captcha the first time
			if ((isShareFromShop && !dontShowCaptchaForShop) || (!isShareFromShop && !dontShowCaptchaForTask)) {
				if (!captchaWasShownForPic) {
					ShowCaptcha((s) => { if (s) captchaWasShownForPic = true; });
				}
				else {
					OnCaptchaOkButtonClick();
				}
			}
			else {
				OnCaptchaOkButtonClick();
			}
		}

		/// <summary>
		/// A first send from a task shows the captcha unless the task opt-out is set or the flavor
		/// is ElriRa. Shop mode and ElriRa skip it and save to disk.
		/// </summary>
		private void TrySendUsPic() {
			shareToFriends = false;

			if (!captchaWasShownForUs && !isShareFromShop && !dontShowCaptchaForTask && AppConfig.flavor != AppConfig.Flavor.ElriRa) {
				ShowCaptcha((s) => { if (s) captchaWasShownForUs = true; });
			}
			else {
				picSharingPrivacyDialogDestination = isShareFromShop ? shareType.SaveToDisk : (AppConfig.flavor == AppConfig.Flavor.ElriRa ? shareType.SaveToDisk : shareType.BackendOnly);
				if (isShareFromShop || Settings.isPictureSendUsAllowed || AppConfig.flavor == AppConfig.Flavor.ElriRa) {
					DoShareIt(picSharingPrivacyDialogDestination);
				}
				else {
					// Already past the captcha but without consent: a new captcha leads through
					// OnCaptchaOkButtonClick to the privacy dialog.
					ShowCaptcha((s) => { if (s) captchaWasShownForUs = true; });
				}
			}
		}

		private void OnPrivacyEvent(bool isAccept) {
			if (isAccept) {
				OnSendUsPrivacyOk();
			}
			else {
				OnSharePrivacyReject();
			}
		}

		/// <summary>
		/// Static, so once a captcha passes, later dialogs skip it.
		/// </summary>
		private static bool captchaWasShownForUs, captchaWasShownForPic;

		/// <summary>
		/// The name comes from titleTextForSend, with spaces turned to underscores, punctuation
		/// removed and the result cut to 20 characters, plus the source extension or ".png". An
		/// empty title is replaced with "Image" in the static field itself. On mobile the file goes
		/// to a gallery album named after the flavor; elsewhere it goes into the platform save
		/// folder.
		/// </summary>
		private static void SaveToDisk(string sourceFilePath, Texture2D texture, bool isShareFromShop) {
			string fileExt = !string.IsNullOrEmpty(sourceFilePath) ? Path.GetExtension(sourceFilePath) : ".png";
			if (string.IsNullOrEmpty(titleTextForSend)) titleTextForSend = "Image";
			string fileName = titleTextForSend.Replace(' ', '_').RemovePunctuationMark();
			if (fileName.Length > 20) fileName = fileName.Substring(0, 20);
			fileName = fileName + fileExt;

			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) {
				Permission permission = Permission.Denied;
				if (texture != null) {
					permission = NativeGallery.SaveImageToGallery(texture, AppConfig.flavor.ToString(), fileName, (success, path2) => {
						Debug.Log("Image save result: " + success + " " + path2);
					});
				}
				else {
					// With no texture, shop mode saves the source file as audio and task mode
					// saves it as an image.
					if (isShareFromShop) {
						permission = NativeGallery.SaveAudioToGallery(sourceFilePath, AppConfig.flavor.ToString(), fileName, (success, path2) => {
							Debug.Log("Image save result: " + success + " " + path2);
						});
					} else {
						permission = NativeGallery.SaveImageToGallery(sourceFilePath, AppConfig.flavor.ToString(), fileName, (success, path2) => {
							Debug.Log("Audio save result: " + success + " " + path2);
						});
					}
				}
				Debug.Log("Permission result: " + permission);
				MessageBox.Show(Localization.Translate("FileSavedToGallery"), string.Empty, 0, permission.ToString());
			}
			else {
				string saveFileMsg = string.Empty;
				string desktopFilePath = Path.Combine(PlatformAPIs.GetDirForSaveFile(), fileName);
				if (texture != null) {
					byte[] textureBytes = texture.EncodeToPNG();
					if (textureBytes != null) {
						Storage.WriteBytes(desktopFilePath, textureBytes, true);
					}
				} else if (!string.IsNullOrEmpty(sourceFilePath)) {
					// A non-empty string from FileCopy is treated as the failure message.
					saveFileMsg = Storage.FileCopy(sourceFilePath, desktopFilePath);
				}
				
				if (!string.IsNullOrEmpty(saveFileMsg)) {
					Dbg.LogDevWarning(saveFileMsg, "Save to disk failed", "MediaSaveToDisk", forceShowOnScreen:false);
				}
				else {
					MessageBox.Show(Localization.Translate("FileSavedToAppFolder"));
				}
			}
		}

		/// <summary>
		/// Shop mode shares the media file at shareFilePath. Otherwise the texture is written as
		/// PNG, uploaded for Email or BackendOnly when a session exists, and then saved or shared.
		/// If PNG encoding fails it returns early, so nothing is reported or unlocked.
		/// </summary>
		private void DoShareIt(shareType currentSharingType) {
			bool isEmail = false;
			string toAddr = "";
			string messageSubj = "";
			string fileAbsoluteLocalPath = "";
			string messageBody = string.Empty;

			if (isShareFromShop) {
				// The cast expects the current task to be a TaskChooseAnswers; any other task type
				// throws here.
				TaskChooseAnswers taskMedia = (TaskChooseAnswers)CyvibexController._LessonScene.GetCurrentTaskScript().CurrentTask;
				messageSubj = Localization.Translate(taskMedia.view == TaskChooseAnswers.View.AudioStory ? "AudioStoryScene" : (taskMedia.view == TaskChooseAnswers.View.Video ? "VideoScene" : "MusicScene"));
				fileAbsoluteLocalPath = Storage.GetAbsolutePath(shareFilePath);
			}
			else {
				byte[] pngBytes = shareTexture.EncodeToPNG();
				isEmail = (currentSharingType == shareType.Email);
				if (pngBytes == null)
					return;

				Storage.WriteBytes("/PrintScreen.png", pngBytes);
				fileAbsoluteLocalPath = Storage.GetAbsolutePath("/PrintScreen.png");
				print("Saved screen to " + fileAbsoluteLocalPath);

				// The upload has a fresh random uid each time and is skipped when there is no
				// session key.
				if (isEmail || (currentSharingType == shareType.BackendOnly)) {
					Account account = Account.Current;
					if (account.SessionKey != null) {
						var guid = Guid.NewGuid().ToString();

						Backend.SendAttachment("attachment",
							new Dictionary<string, string> {
								{ "uid", guid },
								{ "session_key", account.SessionKey }
							}, pngBytes, "screenshot.png");
					}
				}

				// Only the Email destination gets a recipient; the OS share sheet is opened
				// without one.
				toAddr = isEmail ? "pictures@contest-mail.example" : "";
				messageSubj = CyvibexController._LessonScene.lesson.title;
			}

			if (currentSharingType == shareType.SaveToDisk) {
				SaveToDisk(fileAbsoluteLocalPath, null, isShareFromShop);

				OnShareEnd();
			} else {
				// The body is the optional title in << >>, then an origin line naming the lesson
				// or shop scene. Non-email shares also get an invite line with a flavor-specific
				// app link.
				if (!string.IsNullOrEmpty(titleTextForSend))
					messageBody += "<< " + titleTextForSend + " >>\n\n";
				messageBody += Localization.Translate(isShareFromShop ? "ThisIsFromShop" : "ThisIsFromLesson") + "  << " + messageSubj + " >>\n\n";

				if (!isEmail) {
					messageBody += Localization.Translate("TryThisInApp") + "\n";
					messageBody += Localization.Translate("AppName") + " ";
					if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
						messageBody += AppConfig.getAppUrl;
					}
					else if (AppConfig.flavor == AppConfig.Flavor.CyviBex) {
						messageBody += "http://applink.example/app" + (Settings.Language.Equals("ru") ? ".ru" : ".en");
					}
				}

				string messageSubject = Localization.Translate(isShareFromShop ? "shareMediaSubjText" : (isEmail ? "sendPictureSubjText" : "sharePictureSubjText"));

				// Subscribed before sharing so the end event is caught; BackendOnly calls
				// OnShareEnd directly, which removes the subscription.
				PlatformAPIs.Instance.SubscribeToShareFileEnd(OnShareEnd);
				if (currentSharingType != shareType.BackendOnly) {
					PlatformAPIs.ShareFile(messageBody, messageSubject, fileAbsoluteLocalPath, toAddr, isShareFromShop ? PlatformAPIs.ShareFileType.Video : PlatformAPIs.ShareFileType.Image);
				}
				else {
					OnShareEnd();
				}
			}

			// Reported as willShare right away, before the platform share or the save has
			// finished.
			OnShareSendEvent(currentSharingType, false);

			// Achievements are granted for every destination except a backend-only upload.
			if (currentSharingType != shareType.BackendOnly) {
				if (PlayGamesScript.signedIn) {
					PlayGamesScript.UnlockAchievement("ACHIEVEMENT_ID_PLACEHOLDER");
				}

				CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.Painter, PlayGamesScript.signedIn);
			}
		}
	}
}
