/*
 * Runs the age-selection step: the user turns a 3D wheel of ages, can mark a young child as unable
 * to read, and confirms to go home. A static singleton is built once by CreateInstance and only
 * reactivated on later calls. InitScene lays out the title, language button, OK button and the
 * click colliders. It then picks the age wheel, an activation-code check, or the language scene.
 * LateUpdate tracks the wheel choice and updates the difficulty level and the OK button. SaveData
 * stores the age and flags, sends them to the account and analytics, loads home and destroys the
 * scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.Handlers.WheelG;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Scenes
{

public class AgeSelectionScene : CyvibexController
{
	#region singleton

	private static AgeSelectionScene instance;
	public static AgeSelectionScene Instance {
		get { return instance; }
	}

	/// <summary>
	/// The first call builds the object under oObjects, unloads the home background, adds an
	/// optional custom background and runs InitScene. Later calls only reactivate the object and
	/// run InitObjects, so the layout is never built twice.
	/// </summary>
	public static AgeSelectionScene CreateInstance()
	{
		if (instance == null) {
			var go = new GameObject("AgeSelectionScene");
			instance = go.AddComponent<AgeSelectionScene>();
			instance.transform.SetParent(oObjects.transform);
			var pos = instance.transform.localPosition;
			pos.x = 0;
			pos.y = 0;
			pos.z = -1;
			instance.transform.localPosition = pos;

			UnloadHomeBackground();

			// create fon background
			if (AppConfig.isCustomBackGrdForSomeScene) {
				var texFon = (Resources.Load("Textures/someSceneBgd")) as Texture2D;
				TaskUtils.CreateSpriteInScreen(instance.gameObject, texFon);
			}

			instance.InitScene();
		} else {
			instance.gameObject.SetActive(true);
			instance.InitObjects();
		}

		return instance;
	}

	/// <summary>
	/// Closes any open dialog and disables the component so Update and LateUpdate stop before the
	/// transform is destroyed. Clearing the static field makes the next CreateInstance build a
	/// fresh scene.
	/// </summary>
	public static void DestroyInstance()
	{
		if (IsInstance != null) {
			DialogM.DestroyObj();
			instance.enabled = false;
			TaskUtils.DestroyTrf(instance.transform);

			instance = null;
		}
	}

	/// <summary>
	/// Returns null when there is no instance, so callers can use it as an existence check.
	/// </summary>
	public static GameObject IsInstance {
		get {
			if (instance == null) {
				return null;
			} else return instance.gameObject;
		}
	}

	#endregion

	/// <summary>
	/// Ages from 1 up to this value make the can't-read panel slide out. It comes from the
	/// "cantReadMaxAge" feature, with 5 as the default.
	/// </summary>
	private int cantReadTresholdAge = Features.GetInt("cantReadMaxAge", 5);
	private ButtonS_UI buttonOk = null, languageBtn = null;
	private UnityEngine.Transform cantReadPanel = null, cantReadIcon = null;
	private Vector3 cantReadPanelHiddenPos = Vector3.zero,
		cantReadPanelShownPos = Vector3.zero;
	private bool cantRead = false;
	private WheelAiming wheel3d;
	/// <summary>
	/// sAge follows the wheel's current text. sAgeLast is the value LateUpdate last processed, so
	/// difficulty is only recomputed when the choice changes.
	/// </summary>
	private string sAge = "", sAgeLast = "";
	/// <summary>
	/// Current is the level on entry and Selected follows the wheel. SaveData compares the two to
	/// decide whether home icons need refreshing.
	/// </summary>
	private int levelOfDifficultyCurrent = 0, levelOfDifficultySelected = 0;
	private PointButton[] pointsButtonS;
	private ISunText titleText;

	private string languageNameSelected = "";
	private string languageNameSelectedCurrent = "";
	private bool _loaded = false;
	private bool showDifficultySelectorIntro = false;

	private UnityEngine.Transform sceneBackgroundTrfm;
	private ButtonS_UI lngSelectionCancel;
	private Coroutine ShowHandHelperCo;
	private int handShowCount;
	private bool cantReadPanelIsShown;
	private string[] ageList;
	private Coroutine AnimHelperCo;
	/// <summary>
	/// Used for the wheel's width and depth, and to place the hidden can't-read panel at the
	/// wheel's top edge.
	/// </summary>
	private float ageWheelHeight = 390f;

	private void InitScene()
	{
		StopLoadingProcess();

		if (!Settings.AutoTest) {
			HandHelper.AnimHelperStop();
		}

		// A stored age of 0 means no age was ever chosen. Only then does SaveData show the
		// difficulty info bubble.
		showDifficultySelectorIntro = Settings.UserAge == 0;

		sceneBackgroundTrfm = new GameObject("AgeSelectionScene").transform;
		sceneBackgroundTrfm.SetParent(transform);
		sceneBackgroundTrfm.localPosition = new Vector3(0, 0, -10);

		// add title text
		titleText = UTextCreate.CreateUiTextGO(gameObject, "Title");
		titleText.transf.SetParent(sceneBackgroundTrfm);
		Vector2 sizeTitle = new Vector2((int)(ScreenWidth - padding * 4), 100);
		titleText.TextContainerSize = sizeTitle;
		// The title sits at the top of the screen, lowered by 14 paddings instead of 10 when the
		// background has top and bottom logos.
		float topYposTitle = ScreenHeight / 2 - sizeTitle.y / 2 - padding * (AppConfig.isLogoTopAndBottomOnBackGrd ? 14 : 10);
		titleText.transf.localPosition = new Vector3(0, topYposTitle, -10);
		titleText.FontSize(45, 15);
		titleText.color = Color.white;

		float bottomMenuHeight = padding * 10;
		float buttonSizeX = bottomMenuHeight;
		float buttonSizeY = buttonSizeX * 0.68f;

		Vector2 lngBtnSize = new Vector2(buttonSizeX, buttonSizeY);
		// On aspects below 0.56 the language button is pinned to the left edge plus one padding;
		// otherwise it sits at x = -180.
		float posX = safeAspect < 0.56f ? -ScreenWidth / 2 + lngBtnSize.x / 2 + padding : -180;
		Vector3 lngBtnPos = new Vector3(posX, -ScreenHeight / 2 + padding * 5,
			-padding);
		Texture2D flagTex = TaskUtils.GetLangFlagTexture(Settings.Language);
		languageBtn = ButtonS_UI.CreateButtonS(sceneBackgroundTrfm, lngBtnPos, flagTex, true, lngBtnSize);
		// Opens the language scene when enabled. In preloaded mode it instead shows an info dialog
		// whose only button closes it.
		languageBtn.SubscribeOnButtonClick(
			(id) => {
				languageBtn.ScaleReset();
				if (AppConfig.isLangScene) {
					
					SetLanguagesControl();
					
				} else if (AppConfig.AppPreloadedMode) {
						var msg = Localization.Translate("PlayOnOtherLanguages") +
						          " https://store.example/app/kids-app";

						msg = TextUtils.TryFormatHttpLink(msg);

						var bttnsArr = new[] {
							Localization.Translate("Cancel")
						};
						DialogM.Show("info", Localization.Translate("Language"), msg, bttnsArr);
						DialogM.SubscribeToButtonClick((ind) => {
							DialogM.DestroyObj();
						});
				}
			});

		// add ok btn
		buttonOk = ButtonS_UI.CreateButtonS(sceneBackgroundTrfm,
			new Vector3(-languageBtn.transform.localPosition.x, languageBtn.transform.localPosition.y, -padding),
			ButtonTypes.CheckMark, ButtonColors.Red);
		// The OK button mirrors the language button's x, so the two sit symmetrically on the
		// bottom row.
		buttonOk.gameObject.name = "ButtonOk";
		buttonOk.SubscribeOnButtonClick(
			(ind) => {
				SaveData();
        	});

		// create click protection for 3d objects
		var cpObj = new GameObject("ClickProtection3d");
		// Both colliders span the full screen size. The 2D one gets its size through
		// ClickProtection2d.SetSize, not directly.
		cpObj.transform.SetParent(transform);
		Vector2 size = new Vector2(ScreenWidth, ScreenHeight);
		var box = cpObj.AddComponent<BoxCollider>();
		box.size = size;

		// create click protection for 2d objects
		var cp2Obj = new GameObject("ClickProtection2d");
		cp2Obj.transform.SetParent(transform);
		cp2Obj.AddComponent<BoxCollider2D>();
		var cpScript = cp2Obj.AddComponent<ClickProtection2d>();
		cpScript.SetSize(size);

		// "-" is the placeholder for "no age", matching the wheel's "-" entries. SetAgeControl
		// then shows the hand hint and disables OK.
		sAge = string.IsNullOrEmpty(Settings.UserAgeString) ? "-" : Settings.UserAgeString;
		levelOfDifficultyCurrent = Settings.LevelOfDifficulty;
		levelOfDifficultySelected = levelOfDifficultyCurrent;

		// The age wheel is shown only after the language was confirmed earlier. A first run that
		// qualifies for an activation code shows that screen and marks the language confirmed, so
		// the next init goes to the wheel. All other cases open the language scene.
		if (AppConfig.EnableAgeSelector
			&& PlayerPrefs.GetInt("IsLanguageConfirmed") > 0) {
			SetAgeControl();
		} else if (languagePBSmode && AppConfig.isActivationCode
			&& string.IsNullOrEmpty(Settings.ActivationCode)
			&& Settings.ActivationTryCount < 1 && !Settings.ActivationWasShown
		) {
			StartCoroutine(ShowActivationCodeScreen());

			PlayerPrefs.SetInt("IsLanguageConfirmed", 1);
		} else {
			SetLanguagesControl();
		}

		// Gates Update, LateUpdate and InitObjects until the layout above exists.
		_loaded = true;
	}

	/// <summary>
	/// Runs on reactivation. It refreshes the flag icon and title text, rechecks the
	/// activation-code conditions, and rebuilds the wheel only if none exists yet.
	/// </summary>
	public void InitObjects()
	{
		if (_loaded) {
			SetButtonLgImage();
			if (titleText != null) titleText.text = Localization.Translate("AgeQuestionText");

			if (AppConfig.isActivationCode
				&& !IsDemoMode 
				&& string.IsNullOrEmpty(Settings.ActivationCode)
				&& Settings.ActivationTryCount < 1
				&& !Settings.ActivationWasShown) {
				StartCoroutine(ShowActivationCodeScreen());
				return;
			}

			// With the age selector off, a fixed age string "3" is stored and home is loaded right
			// away.
			if (AppConfig.EnableAgeSelector) {
				if (wheel3d == null) SetAgeControl();
			} else {
				mainScript.OnAccountSceneDone();
				Settings.UserAgeString = "3";
				LoadHome(false, true);
				Destroy(gameObject);
			}
		}
	}

	/// <summary>
	/// Loads the language scene as a child and hides this scene. On a language switch, the
	/// can't-read note is retranslated from the saved "cant_read" flag.
	/// </summary>
	public void SetLanguagesControl()
	{
		var angScene = LoadLanguageScene(gameObject, true);
		angScene.SubscrOnSwitchLanguage((r) => {
			if(cantReadPanel != null){
				ISunText txt = cantReadPanel.GetComponentInChildren<ISunText>();
				if(txt != null){
					txt.text = Localization.Translate(Settings.HasFlag("cant_read") ? "CantReadNote" : "CanReadNote");
				}
			}
		});

		gameObject.SetActive(false);

		return;
	}

	/// <summary>
	/// Re-enables the language button and its collider and shows the flag for the current language.
	/// </summary>
	public void SetButtonLgImage()
	{
		if(languageBtn == null){
			return;
		}

		languageBtn.enabled = true;

		Texture2D dLanImg = TaskUtils.GetLangFlagTexture(Settings.Language);
		languageBtn.SetCustomIcon = dLanImg;

		languageBtn.GetComponent<BoxCollider>().enabled = true;
	}

	/// <summary>
	/// Turns the OK button into a forward button, builds the age wheel, and creates the can't-read
	/// panel once. It then wires the wheel's selection handler.
	/// </summary>
	private void SetAgeControl()
	{
		buttonOk.EnableButtonUI();
		buttonOk.ButtonType = ButtonTypes.Forward;
		buttonOk.transform.DOMoveX(-languageBtn.transform.localPosition.x, 0.3f);

		titleText.text = Localization.Translate("AgeQuestionText");
		sAgeLast = sAge;
		// Passed to SetWheel as the wheel's point count, while ageList holds 50 labels.
		int maxAge = 18;
		int agesListCount = 50;
		
		ageList = new string[agesListCount];
		// Indices 0-9 hold "3".."12" and index 10 is "-". Indices 11-47 hold "13".."49", index 48
		// is "50+" and index 49 is "-" again.
		for (int i = 0; i < 10; i++) ageList[i] = (i + 3).ToString();
		{
			ageList[10] = "-"; // 13
			for (int i = 11; i < agesListCount; i++) ageList[i] = (i + 2).ToString();
			ageList[48] = "50+";
			ageList[49] = "-"; // 50
		}

		SetWheel(new Vector3(ageWheelHeight, 80, ageWheelHeight), maxAge, 30, ageList);
		wheel3d.SetPoint(sAge);
		wheel3d.transform.localPosition = new Vector3(0, -20, -10);
		if(HandHelper.isInAutoTest) AnimHelper(0.5f);

		// показываем руку для того чтобы ребенок выбрал возраст
		if (sAge == "-" && handShowCount == 0) {
			ShowHandHelperCo = StartCoroutine(wheel3d.ShowHandHelper());
			buttonOk.EnableButtonUI(false);
		}

		SetButtonLgImage();

		// The panel starts hidden: it is centred so its top edge meets the wheel's top edge, one
		// layer in front.
		if (cantReadPanel == null) {
			var cantReadSize = new Vector2(164, 200);
			var cantReadCheckSize = new Vector2(65, 36);
			cantReadPanelHiddenPos = wheel3d.transform.localPosition +
			                         new Vector3(0, ageWheelHeight / 2 - cantReadSize.y / 2, -9);
			cantReadPanel = TaskUtils.CreatePanel(transform, cantReadPanelHiddenPos,
				cantReadSize, 0.45f, CyvibexController.CyvibexColors.ShadeWhite, 0,
				CyvibexController.CyvibexColors.Red).transform;

			var iconTex = (Resources.Load("Textures/rookie")) as Texture2D;
			if (iconTex != null) {
				var iconSize = new Vector2(80, 80);
				cantReadIcon = TaskUtils.CreateSpriteQuad(iconTex, iconSize).transform;
				cantReadIcon.transform.SetParent(cantReadPanel);
				cantReadIcon.localPosition = new Vector3(0, cantReadSize.y / 2 - padding, -1);
				cantReadIcon.localScale = nearZeroVector;
			}

			var noteTxt = UTextCreate.CreateUiTextGO(cantReadPanel.gameObject, "Note");
			noteTxt.TextContainerSize = new Vector2(cantReadSize.x - padding, 40);
			var noteColor = Utils.ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
			noteColor.a = 0.4f;
			bool cantReadSelected = Settings.HasFlag("cant_read");
			cantRead = cantReadSelected;
			noteTxt.color = Utils.ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
			noteTxt.FontSize(22, 16);

			noteTxt.text = Localization.Translate(cantReadSelected ? "CantReadNote" : "CanReadNote");
			noteTxt.transf.localPosition = new Vector3(0, cantReadSize.y / 2 - (noteTxt.preferredHeight + padding) / 2, -0.1f);
			if (cantReadIcon != null) noteTxt.transf.localPosition += new Vector3(0, -40, 0);

			var cantReadToggle = ToggleS.Create(cantReadPanel,
				new Vector3(0, noteTxt.transf.localPosition.y - noteTxt.preferredHeight / 2 - cantReadCheckSize.y / 2 - padding, -0.1f),
				cantReadCheckSize, cantReadSelected ? ToggleS.States.Off : ToggleS.States.On
			);
			cantReadToggle.DefineColors(
				Utils.ColorUtils.cyvibexColors[CyvibexColors.ColdBrown],
				Utils.ColorUtils.cyvibexColors[CyvibexColors.Blue],
				default(Color),
				default(Color)
			);

			// The shown position is raised by the toggle height, the note height, three paddings,
			// and 40 more when the icon exists. For example, with a 30-unit note, 10 padding and
			// the icon, that is 36 + 30 + 30 + 40 = 136.
			cantReadPanelShownPos = cantReadPanelHiddenPos;
			cantReadPanelShownPos.y += (cantReadCheckSize.y + noteTxt.preferredHeight + 3 * padding
			                            + (cantReadIcon != null ? 40 : 0));
			cantReadToggle.SubscribeOnToggling(() => {
				// The toggle is inverted: Off means the child can't read, matching the initial
				// state chosen from the saved flag above.
				cantRead = cantReadToggle.State == ToggleS.States.Off;
				noteTxt.text = Localization.Translate(cantRead ? "CantReadNote" : "CanReadNote");
			});

			if (Settings.UserAge <= cantReadTresholdAge
				&& Settings.UserAge > 0   // user age've chosen
				&& !cantReadPanelIsShown) {
				cantReadPanel.transform.DOLocalMove(cantReadPanelShownPos, 0.3f).SetEase(Ease.OutSine);
				if (cantReadIcon != null) cantReadIcon.DOScale(Vector3.one, 0.3f);
			}

			// The title is moved just above where the shown panel would be, so both stay visible.
			float titleY = cantReadPanelShownPos.y + cantReadSize.y / 2 + titleText.TextContainerSize.y * 0.5f + padding * (AppConfig.isLogoTopAndBottomOnBackGrd ? -2 : 2);
			titleText.transf.localPosition = new Vector3(0, titleY, -10);
		}

		wheelHelpWasShown = false;
		// Fires on each wheel choice. Only labels that parse to 1..threshold show the panel; with
		// the default 5, picking "4" shows it, while "7", "50+" and "-" hide it. A real age
		// schedules the OK hint after 5 s; otherwise the wheel-spin hint plays once.
		wheel3d.SubscribeOnSelectItem((itemIdx) => {
			int age;
			if (int.TryParse(ageList[wheel3d.SelectedItemIndex], out age) && age > 0 && age <= cantReadTresholdAge) {
				if (!cantReadPanelIsShown) {
					cantReadPanel.transform.DOLocalMove(cantReadPanelShownPos, 0.3f).SetEase(Ease.OutSine);
					if (cantReadIcon != null) cantReadIcon.DOScale(Vector3.one, 0.3f);
					cantReadPanelIsShown = true;
				}
			} else {
				cantReadPanel.transform.DOLocalMove(cantReadPanelHiddenPos, 0.3f).SetEase(Ease.InSine);
				if (cantReadIcon != null) cantReadIcon.DOScale(nearZeroVector, 0.2f);
				cantReadPanelIsShown = false;
			}

			if (int.TryParse(ageList[wheel3d.SelectedItemIndex], out age) && age > 0) {
				AnimHelper(5);
			} else if (!wheelHelpWasShown) {
				AnimHelper(3, true);
				wheelHelpWasShown = true;
			}
		});
	}

	/// <summary>
	/// On reactivation the hint restarts: a wheel hint while "-" is selected, otherwise the
	/// OK-button hint.
	/// </summary>
	void OnEnable()
	{
		if (wheel3d != null) {
			if (ageList[wheel3d.SelectedItemIndex] == "-") {
				AnimHelper(5, true);
				wheelHelpWasShown = true;
			} else {
				AnimHelper(5);
			}
		}
	}

	/// <summary>
	/// Creates the wheel under the scene background with the line-meter material and a
	/// single-selection point set. It keeps its point buttons so LateUpdate can detect taps.
	/// </summary>
	private void SetWheel(Vector3 wheelSize, int wheelPointsCount, int fontSize,
						  string[] pointsText, string[] imagesNames = null)
	{
		var matMeter = Resources.Load("Materials/LineMeter3") as Material;
		wheel3d = WheelAiming.CreateNewInstance("WheelMesh", sceneBackgroundTrfm, wheelSize,
			new Vector3(0, 0, 90), isRingScale: true, isWheelMesh: true,
			matMeter: matMeter, clickProt: false,
			wheelFrame: AppConfig.isLogoTopAndBottomOnBackGrd ? "wheel_frame_g" : "wheel_frame");
		wheel3d.transform.localPosition = new Vector3(0, -21, -10);

		wheel3d.CreatePointsW(wheelPointsCount, pointsText, new Color(0f, 0f, 0f, 0.7f),
			fontSize, false, imagesNames, 1.6f,
			singleSelection: true);

		// Enlarges the frame by 4% after the points are created.
		wheel3d.WheelFrameSize *= 1.04f;

		pointsButtonS = wheel3d.PointButtons;
	}

	bool wheelHelpWasShown = false;
	/// <summary>
	/// The hand hint stops once the user releases on a real age or drags the wheel. Raising
	/// handShowCount keeps SetAgeControl from starting it again.
	/// </summary>
	void Update()
	{
		if (!_loaded) return;

		UpdateHelper();

		if (ShowHandHelperCo != null) {
			if ((Input.GetMouseButtonUp(0) && wheel3d.strSelected != "-")
			    || (Input.GetMouseButton(0) && wheel3d.IsWheelDrag)) {
				StopCoroutine(ShowHandHelperCo);
				ShowHandHelperCo = null;
				handShowCount++;

				HandHelper.AnimHelperStop();
			}
		}
	}

	private void UpdateHelper()
	{
	}

	/// <summary>
	/// Tapping a point button while a real age is selected saves at once. After that, wheel changes
	/// update difficulty only when not animating, so intermediate values during spin are skipped.
	/// </summary>
	void LateUpdate()
	{
		if (!_loaded) return;

		if (wheel3d != null && !wheel3d.IsWheelDrag
			&& pointsButtonS != null) {
			for (int i = 0; i < pointsButtonS.Length; i++) {
				if (pointsButtonS[i] != null
					&& pointsButtonS[i].IsUpCheckOnce
					&& pointsButtonS[i].name.IndexOf("point_") > -1
					&& wheel3d.strSelected != "-") {
					SaveData();
				}
			}
		}

		if (wheel3d != null) {
			sAge = wheel3d.strSelected;

			if (!wheel3d.isAnimating && sAge != sAgeLast && sAge != null) {
				int newAge = 0;
				// "50+" becomes 50. "-" fails to parse and leaves 0, which is what
				// GetLevelOfDifficultyFromAge receives.
				int.TryParse(sAge.Replace("+", string.Empty), out newAge);

				levelOfDifficultySelected = Settings.GetLevelOfDifficultyFromAge(newAge);

				Settings.LevelOfDifficulty = levelOfDifficultySelected;

				sAgeLast = sAge;

				if (buttonOk != null) {
					// OK is enabled only for a real age, not for "" or "-".
					if (sAge != "" && sAge != "-") buttonOk.EnableButtonUI();
					else buttonOk.EnableButtonUI(false);
				}
			}
		}
	}

	/// <summary>
	/// Stores the age string, pushes a numeric age to the account in the background, and sets the
	/// reading flags. It refreshes home icons or the difficulty bubble when needed, sends the
	/// "WizardAge" event, then leaves for home.
	/// </summary>
	private void SaveData()
	{
		sAge = wheel3d.strSelected;
		Settings.UserAgeString = sAge;

		Debug.Log("Age = " + sAge);
		int age = 0;
		int.TryParse(sAge.Replace("+", string.Empty), out age);
		if (age > 0) {
			var curAccount = Account.Current;
			curAccount.age = age;

			curAccount.Synchronize(() => {
				Debug.Log("age = " + sAge + " successful save on backend!");
			}, (errorCode, errorMessage) => {
				Debug.Log("Age don't save on beckend : errorCode = " + errorCode
				+ "  errorMessage: " + errorMessage);
			});
		}

		// The can't-read choice is kept only for ages at or below the threshold. For example,
		// ticking it and then picking 8 stores false for both flags.
		bool cantRead0 = cantRead && age <= cantReadTresholdAge;
		Settings.SetFlag("cant_read", cantRead0);
		Settings.SetFlag("hideHeaderText", cantRead0);

		if (levelOfDifficultyCurrent != levelOfDifficultySelected) {
			HomeScene.Instance.RefreshIconsOnLevelOfDiffChanged();
		}

		if(showDifficultySelectorIntro && DifficultySelector.IsInstance){
			DifficultySelector.Instance.ShowInfoBubble(levelOfDifficultySelected);
		}

		Main.UpdateUserProps(true);
		// The "cantRead" key is added only when true, so readers send just the age.
		var p = new System.Collections.Generic.Dictionary<string, object>
				{ {"age", sAge} };
		if (cantRead0) {
			p.Add("cantRead", cantRead0);
		}
		Main.SendEvent("WizardAge", p);

		// Marks the account step done before loading home, then destroys this scene.
		mainScript.OnAccountSceneDone();
		LoadHome(false, true);
		Destroy(gameObject);
	}

	/// <summary>
	/// Hides the age UI and waits, showing a loader, until the "L1CacheTsMin" value for the
	/// language exists or 5 s pass. It then picks the partner code, the activation screen, or the
	/// age or language step.
	/// </summary>
	private IEnumerator ShowActivationCodeScreen()
	{
		// hide age selection elements
		buttonOk.isVisible = false;
		titleText.Visible = false;

		if(lngSelectionCancel != null) lngSelectionCancel.isVisible = false;

		float elapsedTime = 0;
		bool isShowActCode = false;

		ShowLoadingIndicatorSimple();
		// Runs for at least one frame, adding frame time until the key is 0 or more or elapsedTime
		// reaches 5.
		do {
			elapsedTime += Time.deltaTime;
			yield return null;
		} while (Settings.IntValueForKey("L1CacheTsMin", Settings.Language, -1) <= -1 && elapsedTime < 5);

		// The activation screen qualifies only when the feature's enable time is set and already
		// passed, and activation codes are not disabled.
		if (Features.timeToEnableActivationCode > 0
			&& TimeUtils.EpochSeconds > Features.timeToEnableActivationCode && !disableActivationCode) {
			isShowActCode = true;
		}
		HideLoadingIndicatorSimple();

		titleText.Visible = true;
		buttonOk.isVisible = true;

		if (lngSelectionCancel != null) lngSelectionCancel.isVisible = true;

		// try to add ubm code
		string ubmid = ActivationCodeScene.UbmPartnerId;

		// A partner id without an install reward is applied as a code and the wheel is shown.
		// Otherwise, a qualifying activation screen replaces this scene entirely.
		if (!giveRewardForInstall && !string.IsNullOrEmpty(ubmid)) {
			ActivationCodeScene.TryAddUBMcode(ubmid, true);

			SetAgeControl();
		} else if (isShowActCode && AppConfig.EnableGiftCodes) {
			// show Activation code screen
			DestroyInstance();
			// Destroys this scene first. Its argument is 0 with an install reward and 1 without.
			LoadActivationCodeScene(true, giveRewardForInstall ? 0 : 1);

		} else {
			if (!AppConfig.EnableAgeSelector) SetLanguagesControl();
			else SetAgeControl();
		}
	}

	#region animHelper //////////////////////////////////////////////////////////////////

	/// <summary>
	/// Keeps at most one hint coroutine by stopping the previous one before starting a new one.
	/// </summary>
	protected void AnimHelper(float delay = 0.5f, bool moveWheel = false)
	{
		if (AnimHelperCo != null) {
			StopCoroutine(AnimHelperCo); AnimHelperCo = null;
		}
		AnimHelperCo = StartCoroutine(AnimHelperIe(delay, moveWheel));
	}

	/// <summary>
	/// After the delay, shows the hand in one of three modes. The auto-test script depends on
	/// whether the language changed, the wheel mode is a press-and-drag starting at the wheel and
	/// 80 units lower, and the default is a looping move toward the OK button.
	/// </summary>
	private IEnumerator AnimHelperIe(float delay, bool moveWheel)
	{
		yield return new WaitForSeconds(delay);

		HandHelper.Instance.Show(new Vector3(0, -ScreenHeight * 0.4f, handPosZ));

		var dPos0 = buttonOk.transform.position;
		var lPos0 = languageBtn.transform.position;
		var hPos0 = new Vector3(lPos0.x, lPos0.y, 0);

		string animhlp = string.Empty;
		if (HandHelper.isInAutoTest) {
			animhlp = "move1(1.5);clreal(0.5);";
			if (languageNameSelectedCurrent != languageNameSelected) {
				animhlp = "move2(1.5);clreal(0.5);";
			}
			HandHelper.Instance.AnimHelper(hPos0, dPos0, Vector3.zero, animhlp, false);
		} else if (moveWheel && wheel3d != null) {
			hPos0 = wheel3d.transform.position;
			var bPos0 = hPos0;
			bPos0.y -= 80;
			HandHelper.Instance.AnimHelper(
				animPos: hPos0,
				hotPos: bPos0,
				langPos: hPos0,
				animhlp: "move1(1);down(0.5);move2(0.5);move3(0.5);up(0.5)",
				loop: false
			);
		} else {
			animhlp = "move2(1.5);clreal(0.5);";

			HandHelper.Instance.AnimHelper(hPos0, dPos0, Vector3.zero, animhlp, true);
		}

		// Clears the handle so AnimHelper sees no running hint.
		AnimHelperCo = null;
	}

    #endregion
}
}
