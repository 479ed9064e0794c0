/*
 * A single draggable developer panel slides in from the left edge of the screen and is opened with
 * a gear icon. It holds debug tools: auto-test checkboxes, a lesson predownload button, a deeplink
 * field with GoTo, a bug report dialog, a broken Bible reference search, an encouragement playback
 * test, a diamond grant and three aspect-ratio buttons that restart the standalone app.
 * CreatePanel builds the controls once through CreateObj and subscribes to orientation changes and
 * to the base class's drag and show-state events. OnStatePanel reacts to show and hide by fading
 * the icon, setting the pause state and stopping the encouragement test. Update passes the pointer
 * to the drag logic and forwards typing to the selected field unless the panel is paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Cyvibex;
using Cyvibex.Common;
using Cyvibex.Core;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Utils {
	
	public class DevPanel : DraggablePanel {
		
		/// <summary>
		/// Static, so the last deeplink that GoTo accepted outlives the instance that ResizeScr
		/// destroys.
		/// </summary>
		private static string deeplinkTextPrev = "";
		
		/// <summary>
		/// Index of the last chosen aspect button, kept static so the panel rebuilt after ResizeScr
		/// still knows it; RefreshSwServBtns disables that button, and the default 0 starts with
		/// the 3/4 button disabled.
		/// </summary>
		private static int btnIdxLast = 0;
		private tk2dSlicedSprite btnSlSpr;
		private SunSprite panelSpr;
		private SunSprite btnIconSpr;
		private ButtonS bibleIconBtn;
		private ButtonS addDiamondsBtn;
		private Coroutine dofadeCo;
		private CheckBoxWithLabel checkBoxAutoTest;
		private SunInputText[] sunInputTexts;
		private int inTextsCount;
		private static DevPanel instance;
		private bool isPause;
		/// <summary>
		/// Icon alpha at creation, and the value passed to the fade that runs when the panel
		/// becomes hidden.
		/// </summary>
		private float bibleIconAlfaDef = 0.7f;
		
		private float panelPosY;
		/// <summary>
		/// Indexed by the size buttons' Id, in the same order as their captions "3/4", "9/16" and
		/// "9/19.5" (about 1.33, 1.78 and 2.17).
		/// </summary>
		private static float[] scrSizes = new [] { 4.0f / 3.0f, 16.0f / 9.0f, 19.5f / 9.0f };
		private ButtonS_UI[] sizeBtns;
		private ISunText labelTextE;
		
		private ButtonS_UI btnEncour;
		private Coroutine TestEncouragementsCo;

		/// <summary>
		/// If a second DevPanel component wakes up, it destroys its own GameObject and the first
		/// one stays the instance.
		/// </summary>
		private void Awake() {
			if (instance) {
				Destroy(gameObject);
				return;
			}
			instance = this;
		}

		/// <summary>
		/// Clearing the static reference means the next Instance access builds a fresh GameObject.
		/// </summary>
		public static void DestroyInstance() {
			if (instance != null) {
				Destroy(instance.gameObject);
				instance = null;
			}
		}

		public static bool IsInstance => instance != null;

		public static DevPanel Instance {
			get {
				if (instance == null) {
					GameObject goNew = new GameObject("DevPanel");
					instance = goNew.AddComponent<DevPanel>();
				}
				return instance;
			}
		}

		/// <summary>
		/// Undoes the orientation subscription that CreateObj makes.
		/// </summary>
		private void OnDisable() {
			CyvibexController._OrientationHandler.UnSubscribeOnChangeOrient(OnChangeOrient);
		}

		/// <summary>
		/// Returns false when no panel exists, without creating one the way Instance would.
		/// </summary>
		public static bool IsShown {
			get {
				if (instance != null) {
					return Instance.IsPanelShown;
				}
				return false;
			}
		}

		/// <summary>
		/// When the controller disables the dev panel, the instance is torn down instead of built;
		/// otherwise a height of 0 asks CreateObj for the default height.
		/// </summary>
		public void CreatePanel() {
			if (CyvibexController.IsDisableDevPanel) {
				DestroyInstance();
			}
			else {
				CreateObj(transform, 0.0f, new Color(0.5f, 0.5f, 0.5f, 1.0f), TextAnchor.MiddleLeft);
			}
		}

		/// <summary>
		/// Shown and hidden positions depend on screen width, so they are recomputed first; an open
		/// panel animates closed, and a closed one snaps to the new hidden position.
		/// </summary>
		private void OnChangeOrient() {
			InitDragProper();
			if (IsPanelShown) {
				HidePanel(0.5f);
			}
			else {
				transform.localPosition = hiddenPos;
			}
		}

		private void CreateObj(Transform parentTrf, float panelHeight, Color backgrdColor, TextAnchor textAlignment = TextAnchor.MiddleCenter) {
			// A panel sprite that already exists means the panel is built, so repeated calls do
			// nothing.
			if (panelSpr != null) {
				return;
			}
			if (panelHeight == 0.0f) {
				panelHeight = CyvibexController.ScreenHeight * 0.8f;
			}
			// Places the panel's top edge three paddings below the screen top: with ScreenHeight
			// 1000, padding 10 and height 800, the centre y is 500 - 30 - 400 = 70.
			panelPosY = CyvibexController.ScreenHeight / 2.0f - CyvibexController.padding * 3.0f - panelHeight / 2.0f;
			_size = new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding * 2.0f, panelHeight);
			transform.SetParent(parentTrf);
			CyvibexController._OrientationHandler.SubscribeOnChangeOrient(OnChangeOrient);
			Vector2 iconSize = new Vector2(CyvibexController.padding * 6.0f, CyvibexController.padding * 6.0f);
			BoxCollider bc = gameObject.AddComponent<BoxCollider>();
			bc.size = _size;
			bc.center = new Vector3(0.0f, 0.0f, +1.0f);
			// Must run after _size and panelPosY are set, because the drag positions are computed
			// from them.
			InitDragProper();
			SetAnimProp(0.5f);
			panelSpr = SunSprite.CreateSpriteFromCollection(
				"developPanelSpr",
				transform,
				_size,
				"FrameCollection",
				"white_bubble", false, true
			);
			panelSpr.Color = backgrdColor;
			panelSpr.transform.localPosition = new Vector3(0.0f, 0.0f, -1.0f);
			transform.localPosition = hiddenPos;
			btnIconSpr = SunSprite.CreateSpriteFromCollection(
				"btnSpr",
				transform,
				iconSize,
				"FrameCollection",
				"gearIcon"
			);
			btnSlSpr = btnIconSpr.GetComponent<tk2dSlicedSprite>();
			// The icon is centred on the panel's right edge, and the hidden position puts that
			// edge at the screen's left edge, so half the icon stays on screen to open the panel.
			btnIconSpr.transform.localPosition = new Vector3(_size.x / 2.0f, _size.y / 2.0f - iconSize.y / 2.0f - CyvibexController.padding * 2.0f, -1.5f);
			btnIconSpr.Color = new Color(1.0f, 1.0f, 1.0f, bibleIconAlfaDef);
			btnIconSpr.gameObject.AddComponent<BoxCollider2D>();
			// The click is handled by a separate child holding a 3D BoxCollider and the ButtonS;
			// pressing it calls OnClickBibleIcon.
			GameObject goProt = new GameObject("devPanelIconProt");
			goProt.transform.SetParent(btnIconSpr.transform);
			goProt.transform.localPosition = new Vector3(0.0f, 0.0f, 1.0f);
			BoxCollider protColliderIcon = goProt.AddComponent<BoxCollider>();
			protColliderIcon.size = new Vector3(iconSize.x, iconSize.y, 0.5f);
			bibleIconBtn = goProt.AddComponent<ButtonS>();
			bibleIconBtn.SetNotScaleOnClick = true;
			bibleIconBtn.SubscribeOnButtonClick(OnClickBibleIcon);
			GameObject parentGo = gameObject;
			// labelCoord is a layout cursor. It starts one padding below the panel top, moves down
			// as controls are added, and is passed by ref to the checkbox and input helpers.
			Vector3 labelCoord = new Vector3(0, _size.y / 2.0f - CyvibexController.padding, -3f);
			checkBoxAutoTest = ConsoleScene.AddSomeCheckBox(Settings.AutoTestFlag, parentGo, ref labelCoord, ConsoleScene.OnToggleAutoTestCheckBox);
			ConsoleScene.AddSomeCheckBox(Settings.AccelerateTestFlag, parentGo, ref labelCoord);
			ConsoleScene.AddSomeCheckBox(Settings.AutoTestOnlyOneLessonFlag, parentGo, ref labelCoord);
			Vector2 btnSize = new Vector2(_size.x * 0.8f, CyvibexController.padding * 5f);
			// Each control moves the cursor by a gap plus half its height to reach its centre,
			// then by the other half after it is placed.
			labelCoord.y += -CyvibexController.padding * 4f - btnSize.y * 0.5f;
			ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Download All Lessons").SubscribeOnButtonClick(idx => {
				StartCoroutine(Lesson.PredownloadAllAvailableLessonsIe());
			});
			labelCoord.y -= btnSize.y * 0.5f;
			inTextsCount = 1;
			sunInputTexts = new SunInputText[inTextsCount];
			Vector2 inputSize = new Vector2(_size.x * 0.65f, CyvibexController.padding * 3f);
			labelCoord.x = -_size.x * 0.45f;
			labelCoord.y += -CyvibexController.padding * 2.0f - inputSize.y * 0.5f;
			sunInputTexts[0] = AddInputText("", inputSize, ref labelCoord, 20, "Deeplink", 0);
			btnSize = new Vector2(CyvibexController.padding * 8f, CyvibexController.padding * 4f);
			labelCoord.y += -inputSize.y * 0.5f;
			labelCoord.x = _size.x * 0.35f;
			labelCoord.z = -4f;
			ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "GoTo").SubscribeOnButtonClick(idx => {
				string deeplink = sunInputTexts[0].Text;
				// A failed parse leaves pageNum at 0, so only a positive integer is rewritten, for
				// example "12" becomes "#///12"; any other text is used as typed. It is navigated
				// to only if it contains "#/", "#stage" or "#prod", and otherwise the click does
				// nothing.
				int.TryParse(deeplink, out int pageNum);
				if (pageNum > 0) {
					deeplink = "#///" + pageNum;
				}
				if (deeplink.IndexOf("#/") > -1 || deeplink.IndexOf("#stage") > -1 || deeplink.IndexOf("#prod") > -1) {
					CyvibexController.deepLinkCtrl.Goto(deeplink);
					deeplinkTextPrev = deeplink;
					HidePanel(0.5f);
				}
			});
			labelCoord.y -= btnSize.y * 0.5f;
			btnSize = new Vector2(_size.x * 0.8f, CyvibexController.padding * 4.5f);
			float btnSh = -CyvibexController.padding - btnSize.y * 0.5f;
			labelCoord.y += btnSh;
			labelCoord.x = 0f;
			ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Report a bug").SubscribeOnButtonClick(idx => {
				// The report dialog opens only when no CustomDialog exists, so dialogs do not
				// stack.
				if (!CustomDialog.isInstance) {
					HidePanel(0.5f);
					ReportDialog.Instance.CreateObj(null, new Vector2(CyvibexController.ScreenWidth * 0.9f, CyvibexController.ScreenHeight * 0.7f),
						new Vector3(0.0f, 0.0f, CyvibexController.inputDialogPosZ),
						Localization.Translate("ReportBug"), Localization.Translate("Send"),
						Localization.Translate("Cancel"), "BugReport"
					);
				}
			});
			labelCoord.y -= btnSize.y * 0.5f;
			labelCoord.y += btnSh;
			ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Find broken bible ref").SubscribeOnButtonClick(idx => {
				StartCoroutine(Lesson.FindBrokenBiblRefIe());
			});
			labelCoord.y -= btnSize.y * 0.5f;
			labelCoord.y += btnSh;
			btnEncour = ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Test Encouragements");
			btnEncour.SubscribeOnButtonClick(idx => {
				// The same button starts and stops the test, and its caption shows which action
				// comes next.
				if (TestEncouragementsCo != null) {
					StopTestEncour();
				}
				else {
					TestEncouragementsCo = StartCoroutine(TestEncouragements());
					btnEncour.ButtonCaptionText = "Stop Test Encour";
				}
			});
			labelCoord.y -= btnSize.y * 0.5f;
			labelCoord.y += btnSh;
			Texture2D diamondTexture = Resources.Load ("Textures/diamond_100") as Texture2D;
			ButtonS_UI.CreateButtonS(parentGo.transform, labelCoord, diamondTexture, false, btnSize, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow],
				"AddDiamonds"
			).SubscribeOnButtonClick(idx => {
				// Adds 100 to the current language's additional score, then refreshes the diamond
				// display.
				Scores.currLangScores.CurrentLangTotalAdditionalScore += 100;
				DiamondScorePanel.Instance.UpdateScore();
			});
			labelCoord.y -= btnSize.y * 0.5f;
			labelCoord.y += -CyvibexController.padding * 2.0f;
			string labelText = "";
			labelTextE = UTextCreate.CreateUiTextGO(gameObject, "Label");
			labelTextE.Init(new Vector2(btnSize.x, CyvibexController.padding * 2f), 10f, 35f, Color.white, labelText,
				TextAnchor.MiddleCenter, new Vector2(0.5f, 0f)
			);
			labelTextE.transf.localPosition = new Vector3(0.0f, labelCoord.y, -1.0f);
			labelCoord.y += -CyvibexController.padding * 2.0f;
			sizeBtns = new ButtonS_UI[3];
			Vector2 btnSizeTmp = btnSize;
			// Three buttons share the row width: each takes 95% of a third, and the remaining 5%
			// is split between two gaps. For a width of 300, buttons are 95 wide with gaps of 7.5,
			// centred at x -102.5, 0 and 102.5.
			float left = btnSizeTmp.x / 2.0f;
			btnSizeTmp.x = btnSize.x / sizeBtns.Length * 0.95f;
			float gapBtnX = (btnSize.x - btnSizeTmp.x * sizeBtns.Length) / (sizeBtns.Length - 1);
			string btnText = string.Empty;
			float btnPosX = 0.0f;
			for (int i = 0; i < sizeBtns.Length; i++) {
				if (i == 0) {
					btnText = "3/4";
					btnPosX = -left + btnSizeTmp.x * 0.5f;
				}
				else if (i == 1) {
					btnText = "9/16";
					btnPosX += btnSizeTmp.x + gapBtnX;
				}
				else if (i == 2) {
					btnText = "9/19.5";
					btnPosX += btnSizeTmp.x + gapBtnX;
				}
				sizeBtns[i] = ButtonS_UI.CreateButtonS(parentGo.transform, new Vector3(btnPosX, labelCoord.y, labelCoord.z), CyvibexController.ButtonTypes.NoIcon,
					btnSizeTmp, CyvibexController.ButtonColors.Blue, btnText
				);
				// The Id reaches ResizeScr as scrIdx, an index into scrSizes.
				sizeBtns[i].Id = i;
				sizeBtns[i].SubscribeOnButtonClick(ResizeScr);
			}
			RefreshSwServBtns();
			labelCoord.y -= btnSize.y * 0.5f;
			SetDragTransfNames(panelSpr.name + ";" + btnIconSpr.name);
			SubscribeOnChangeStatePanelEvent(OnStatePanel);
			SubscribeOnDragBeganEvent(OnDragBegan);
		}

		/// <summary>
		/// Enables every size button except the one for the current aspect.
		/// </summary>
		private void RefreshSwServBtns() {
			for (int i = 0; i < sizeBtns.Length; i++) {
				sizeBtns[i].EnableButtonUI(btnIdxLast != i);
			}
		}

		public void ResizeScr(int scrIdx) {
			// Builds a deeplink to the current place: "#stage" on the staging server, otherwise
			// "#", then "/<language>/level5". The lesson number and current task id are added when
			// they exist, for example "#stage/<language>/level5/3/7".
			string deeplink = Settings.ApiServer == Settings.ApiServerEnum.Staging ? "#stage" : "#";
			deeplink += "/" + Settings.LanguageFullCode;
			deeplink += "/level5";
			if (CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null) {
				deeplink += "/" + CyvibexController._LessonScene.lesson.number;
				TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
				if (taskScript != null && taskScript.CurrentTask != null) {
					deeplink += "/" + taskScript.CurrentTask.taskId;
				}
			}
			
			// Clears the scene and every child of oObjects before restarting with the new aspect.
			// The panel then destroys itself, and a rebuilt panel reads btnIdxLast.
			CyvibexController.mainScript.CleanScene();
			foreach (Transform child in CyvibexController.oObjects.transform) {
				GameObject.Destroy(child.gameObject);
			}
			btnIdxLast = scrIdx;
			CyvibexController.deepLinkCtrl.ResizeAndRestartStandalone(scrSizes[scrIdx], deeplink);
			DestroyInstance();
		}

		/// <summary>
		/// Does nothing when no test is running; otherwise it stops the coroutine and restores the
		/// label and caption.
		/// </summary>
		private void StopTestEncour() {
			if (TestEncouragementsCo != null) {
				StopCoroutine(TestEncouragementsCo);
				TestEncouragementsCo = null;
				labelTextE.text = "";
				btnEncour.ButtonCaptionText = "Test Encouragements";
			}
		}

		/// <summary>
		/// In new mode, each dummyTexts key is logged and its audio is played only when dummyAudios
		/// has the same key, then there is a one-second pause. In old mode, each key is played
		/// plainly and again with a "[g]" prefix, with a one-second pause after each.
		/// encourageTexts is read at the key's index, so it must be at least as long as
		/// encourageTextsKeys, and a null key array skips the loop.
		/// </summary>
		public IEnumerator TestEncouragements() {
			labelTextE.text = "Running...";
			if (AppConfig.EncourageNewMode) {
				List<string> keyList = EncourageData.taskD.dummyTexts.Keys.ToList();
				for (int i = 0; i < keyList.Count; i++) {
					string encourKey = keyList[i];
					if (string.IsNullOrEmpty(encourKey)) {
						continue;
					}
					string encourText = (string) EncourageData.taskD.dummyTexts[encourKey];
					string encourAudio = encourKey;
					Dbg.LogShowOnScreen($"===> Text: {encourText}  {encourKey}", Color.green);
					if (EncourageData.taskD.dummyAudios.Keys.Contains(encourAudio)) {
						yield return StartCoroutine(EncourageData.PlayNextEncourageIe(encourAudio));
					}
					yield return new WaitForSeconds(1);
				}
			}
			else {
				for (int i = 0; EncourageData.encourageTextsKeys != null && i < EncourageData.encourageTextsKeys.Length; i++) {
					string encourKey = EncourageData.encourageTextsKeys[i];
					string encourText = EncourageData.encourageTexts[i];
					if (string.IsNullOrEmpty(encourKey)) {
						continue;
					}
					List<string> keTmp = new List<string>{encourKey};
					Dbg.LogShowOnScreen($"===> Text: {encourText}  ", Color.green);
					yield return StartCoroutine(EncourageData.PlayNextEncouragementIe(keTmp));
					yield return new WaitForSeconds(1);
					keTmp = new List<string>{"[g]" +encourKey}; 
					yield return StartCoroutine(EncourageData.PlayNextEncouragementIe(keTmp));
					yield return new WaitForSeconds(1);
				}
			}	
			labelTextE.text = "Finished!";
			yield return new WaitForSeconds(2f);
			labelTextE.text = "";
			// Clearing the handle lets the next click start a new run.
			TestEncouragementsCo = null;
			btnEncour.ButtonCaptionText = "Test Encouragements";
		}

		private void InitDragProper() {
			// The hidden position puts the panel fully past the left edge, and the shown position
			// puts its left edge at the screen edge. For example, with width 1000 and panel width
			// 980, hidden x is -990 and shown x is -10. The last vector's third part is 1 -
			// safeAspect clamped to 0.3 to 0.5, times the screen width, so safeAspect 0.8 gives
			// 0.3W.
			float posZ = CyvibexController.biblePanelPosZ - CyvibexController.padding * 0.5f;
			hiddenPos = new Vector3(-CyvibexController.ScreenWidth / 2.0f - _size.x / 2, panelPosY, posZ);
			shownPos = new Vector3(-CyvibexController.ScreenWidth / 2.0f + _size.x / 2, panelPosY, posZ);
			SetDragProperties(shownPos,
				hiddenPos,
				CyvibexController.DirectionMode.Horizontal,
				CyvibexController.padding * 8.0f,
				CyvibexController.padding / 2.0f,
				new Vector4(CyvibexController.padding * 12, 0.0f, Mathf.Clamp(1 - CyvibexController.safeAspect, 0.3f, 0.5f) * CyvibexController.ScreenWidth, 0)
			);
		}

		/// <summary>
		/// lpos.x moves a 3% gap plus half the field width to the field's centre, then another half
		/// width, so afterwards it sits at the field's right edge.
		/// </summary>
		private SunInputText AddInputText(string text, Vector2 inputSize, ref Vector3 lpos, int charsMax, string labelText, int idx) {
			float fieldGap = _size.x * 0.03f;
			lpos.x += fieldGap + inputSize.x * 0.5f;
			SunInputText sunInput = SunInputText.CreateNewObj("SunInputText", transform, inputSize, lpos);
			sunInput.SetCursorIdlePos(Vector3.zero);
			sunInput.CharCountMax = charsMax;
			sunInput.Text = text;
			sunInput.Id = idx;
			sunInput.selectEffect = true;
			lpos.x += inputSize.x * 0.5f;
			sunInput.DummyText = Localization.Translate("InputDummyText", "en");
			sunInput.SubscribeOnSelect(OnSelectInputText);
			ISunText label = UTextCreate.CreateUiTextGO(sunInput.gameObject, "Lable");
			label.Init(new Vector2(inputSize.x, CyvibexController.padding * 1.7f), 10f, 25f, Color.white, labelText,
				TextAnchor.MiddleCenter, new Vector2(0.5f, 0f)
			);
			label.transf.localPosition = new Vector3(0.0f, CyvibexController.padding * 0.05f, 0.0f);
			return sunInput;
		}

		/// <summary>
		/// Keeps at most one input field selected by unselecting all the others.
		/// </summary>
		private void OnSelectInputText(int idx) {
			for (int i = 0; i < inTextsCount; i++) {
				if (i != idx) {
					sunInputTexts[i].UnSelect();
				}
			}
		}

		/// <summary>
		/// The icon button pauses while the panel opens so it cannot fire again; it is unpaused
		/// when the panel reaches Hidden.
		/// </summary>
		private void OnClickBibleIcon(string name) {
			AnimToShowPanel(0.5f, false);
			bibleIconBtn.IsPaused = true;
		}

		/// <summary>
		/// SetPause(true) deactivates the background while hidden, so a drag reactivates it to keep
		/// the panel visible as it is pulled out.
		/// </summary>
		private void OnDragBegan() {
			if (!panelSpr.gameObject.activeSelf) {
				panelSpr.gameObject.SetActive(true);
			}
		}

		private void Update() {
			// Dragging and checkbox syncing run before the pause check, so a hidden, paused panel
			// can still be dragged open and still matches Settings.AutoTest.
			Vector3 scrPos = CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition);
			DragController(scrPos);
			if (Settings.AutoTest && !checkBoxAutoTest.IsChecked) {
				checkBoxAutoTest.Check();
			}
			if (!Settings.AutoTest && checkBoxAutoTest.IsChecked) {
				checkBoxAutoTest.Uncheck();
			}
			if (isPause) {
				return;
			}
			for (int i = 0; i < inTextsCount; i++) {
				if (sunInputTexts[i] != null) {
					if (sunInputTexts[i].IsSelected) {
						sunInputTexts[i].UpdateInputText();
					}
				}
			}
		}

		public override Vector2 Size {
			get => base.Size;
			set => base.Size = value;
		}

		private void UpdateMask(Vector2 viewSize) {
			Vector3 position = transform.localPosition;
		}

		/// <summary>
		/// Reads 0 when there is no icon; the setter clamps alpha to 0..1 and resets the colour to
		/// white.
		/// </summary>
		public float BibleIconAlfa {
			get => (btnIconSpr != null) ? btnIconSpr.Color.a : 0f;
			set {
				if (btnIconSpr != null) {
					btnIconSpr.Color = new Color(1f, 1f, 1f, Mathf.Clamp01(value));
				}
			}
		}

		public Vector3 IconPos => (btnIconSpr != null) ? btnIconSpr.transform.position : Vector3.zero;

		private void OnStatePanel(DraggingHandler.StateOfShow state) {
			// Any running icon fade is stopped first so two fades never run on the sprite at once.
			if (dofadeCo != null) {
				StopCoroutine(dofadeCo);
				dofadeCo = null;
			}
			// Shown and Showing both unpause the panel and close an open report dialog; Hidden
			// pauses it, re-enables the icon button and stops the encouragement test.
			if (state == DraggingHandler.StateOfShow.Shown) {
				dofadeCo = StartCoroutine(TaskUtils.DoFadeIe(btnSlSpr, 0.2f, 0.8f, 1.0f));
				SetPause(false);
				if (CustomDialog.isInstance) {
					ReportDialog.Instance.HideAndDestroy(0.2f);
				}
			}
			else if (state == DraggingHandler.StateOfShow.Hidden) {
				dofadeCo = StartCoroutine(TaskUtils.DoFadeIe(btnSlSpr, bibleIconAlfaDef, 0.4f, 0.0f));
				bibleIconBtn.IsPaused = false;
				SetPause(true);
				StopTestEncour();
			}
			else if (state == DraggingHandler.StateOfShow.Showing) {
				SetPause(false);
				if (CustomDialog.isInstance) {
					ReportDialog.Instance.HideAndDestroy(0.2f);
				}
			}
		}

		private void SetPause(bool value) {
			isPause = value;
			// Keeps the background sprite active exactly when the panel is not paused, and calls
			// SetActive only when the state actually changes.
			if ((panelSpr.gameObject.activeSelf && value) || (!panelSpr.gameObject.activeSelf && !value)) {
				panelSpr.gameObject.SetActive(!value);
			}
		}
	}
}
