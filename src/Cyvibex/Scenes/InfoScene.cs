/*
 * Builds the information panel: a bordered sprite with a column of labelled buttons for the about
 * page, the rules, sharing, rating, teacher statistics and donations, plus a row of social icons.
 * CreateSceneInstance sizes and places the panel, attaches this component and calls InitScene,
 * which lays the buttons out through one shared position. AppConfig and the Features flags decide
 * which buttons appear. Share, rate and donate buttons stay disabled until their system scene is
 * downloaded. Social icons open their link only after the user passes a captcha.
 */
namespace Cyvibex.Scenes {
using Cyvibex.Utils;
using System;
using UnityEngine;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models;
using Cyvibex.L10n;

public class InfoScene : ScrollArea {

	public static  GameObject CreateSceneInstance(string sTitle){

		// The panel fills the screen minus one padding on each side.
		Vector2 sizeOfSettingsScene = new Vector2(CyvibexController.ScreenWidth-CyvibexController.padding*2.0f, CyvibexController.ScreenHeight-CyvibexController.padding*2.0f);
		Transform parent = CyvibexController.oObjects.transform;

		Vector3 posInWorld = new Vector3(0f, 0f, -200f);

		SunSprite panelBook = SunSprite.CreateSpriteFromAtlas("InfoPanel", parent, sizeOfSettingsScene, "ButtonIconsAtlas", "panelBorder", false, false);
		panelBook.transform.localPosition = posInWorld;

		InfoScene script = panelBook.gameObject.AddComponent<InfoScene>();

		// Navigation buttons sit two paddings above the panel's bottom edge. Example: height 1000,
		// padding 10 and button height 80 give -500 + 20 + 40 = -440.
		script.naviBtnPosY = -sizeOfSettingsScene.y * 0.5f + CyvibexController.padding * 2.0f + script.buttonSize.y * 0.5f;

		script.CreateBaseObj("InfoScene", parent, posInWorld, sizeOfSettingsScene, sTitle, "");
		script.InitScene();

		return script.gameObject;
	}

	protected void InitScene() {

		// The role is stored as a string, so it is compared with the enum member's name.
		var isTeacher = Common.Settings.PlayerRole == Account.Role.teacher.ToString();

		buttonShiftYpos = CyvibexController.padding * 2f;

		scrollAreaTrf = new GameObject("Buttons").transform;
		scrollAreaTrf.SetParent(transform);
		scrollAreaTrf.localPosition = new Vector3(0, titleBottomYPos, -2);

		// This position is passed by ref to every CreateButtonWithLabel call below, so each new
		// button is placed relative to wherever the previous call left it.
		Vector3 squareCenterInWorld = new Vector3(0, btnWithLabelSize.y * 0.5f - CyvibexController.padding, -1f);

		CreateButtonWithLabel(CyvibexController.ButtonTypes.About, "About", ref squareCenterInWorld,
		(string id) => {
			CyvibexController.LoadAbout();
		}, CyvibexController.ButtonColors.Blue);

		CreateButtonWithLabel(CyvibexController.ButtonTypes.Rules, "HowToPlay", ref squareCenterInWorld,
		(string id)=> {
			CyvibexController.LoadHowToPlay();
		}, CyvibexController.ButtonColors.Blue);

		CyvibexController.ButtonTypes curShareButType = PlatformAPIs.ShareButtonType;
		butShare = null;
		butRate = null;
		supportUsBtn = null;

		// This offset is added to bottomAreaTopYPos both where the social row is placed and where
		// the teacher scroll view's height is worked out, so the two stay in line.
		const float yPosShift = 155.0f;

		if (AppConfig.EnableShareButtons)
        {
			//2-nd button row
			butShare = CreateButtonWithLabel(curShareButType, "ShareWithFriends", ref squareCenterInWorld, 
			(string id)=> {
				CyvibexController.LoadShareScene();
				// The panel destroys itself once the share scene is requested; the rate button
				// below does the same.
				Destroy(gameObject);
			}, CyvibexController.ButtonColors.Blue);

			if (!Common.Features.HasFlag("hideRateButton"))
			{
				butRate = CreateButtonWithLabel(CyvibexController.ButtonTypes.Rate, "RateApp", ref squareCenterInWorld
				, (string id) =>
				{
					CyvibexController.LoadRateScene();
					Destroy(gameObject);
				}
				, CyvibexController.ButtonColors.Blue);
			}

			if (isTeacher)
			{
				//3-rd button row
				CreateButtonWithLabel(CyvibexController.ButtonTypes.Stat, "TeacherStats", ref squareCenterInWorld
				, (string id) =>
				{
					Application.OpenURL(Common.Features.GetString("urlTeachersStat", "https://cyvibex.org"));
				}
				, CyvibexController.ButtonColors.Blue);
			}

			//4-th button row
			if (!Common.Features.HasFlag("hideSupportUsBtn"))
			{
				supportUsBtn = CreateButtonWithLabel(CyvibexController.ButtonTypes.Donate, "SupportUs", ref squareCenterInWorld
				, (string id) =>
				{
					OnClickDonateBtn();
				}
				, CyvibexController.ButtonColors.Yellow);
			}

			//social buttons area
			CreateSocialButtons(bottomAreaTopYPos + yPosShift);
		}


		// Every button label gets the same minimum font size, so the labels match no matter how
		// long each translation is.
		foreach(ISunText txt in buttonTexts) {
			txt.FontSize(minFontSize);
		}

		// Only teachers get the extra statistics row, so only their layout is made scrollable. The
		// content height is the distance reached by the last button plus one button height, and
		// the view spans from the title's bottom down to the social row.
		if (isTeacher)
		{
			float scrollHeight = Mathf.Abs(squareCenterInWorld.y) + btnWithLabelSize.y;
			float scrollViewHeight = titleBottomYPos - (bottomAreaTopYPos + yPosShift);
			AddScroller(scrollAreaTrf.gameObject, new Vector2(CyvibexController.ScreenWidth, scrollViewHeight), true, true, 0f);

			scrollingHelper.UpdateContentSize(new Vector2(scrollViewSize.x, scrollHeight), true, 0f, 0);
		}

		EnableSysSceneButtons();

		Resources.UnloadUnusedAssets();
	}

	GameObject buttonExSettings;
	ButtonS_UI butShare, butRate;

	/// <summary>
	/// Public so the buttons can be re-checked later. Any button that was never created stays null
	/// and is skipped.
	/// </summary>
	public void EnableSysSceneButtons()
	{
		if (butShare != null)
		{
			butShare.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.ShareScene));
		}

		if (butRate != null)
		{
			butRate.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.RateScene));
		}

		if (supportUsBtn != null)
		{
			// The donate button depends on the lab scene because OnClickDonateBtn opens that scene
			// in donation mode.
			supportUsBtn.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.LabScene));
		}
	}

	ButtonS_UI supportUsBtn;
	string[] socialNames;
	/// <summary>
	/// Called only from the share-enabled branch of InitScene, after butShare is created, because
	/// the row width is taken from that button. Any exception is logged as a warning, so the rest
	/// of the scene still builds.
	/// </summary>
	void CreateSocialButtons(float posY) {

		try {
			var languagePostfix = "";
			// For Russian the key read becomes "socialPagesList.ru" instead of "socialPagesList".
			if (Common.Settings.Language == "ru")
			{
				languagePostfix = ".ru";
            }

			// A missing or empty list splits into zero entries, and then the four default names
			// are used.
			socialNames = Common.Features.GetString("socialPagesList" + languagePostfix, string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (socialNames == null || socialNames.Length == 0)
				socialNames = new[] {"facebook", "instagram", "youtube", "vk" };
		
			GameObject objSoc = new GameObject("socialArea", typeof(BoxCollider));
			objSoc.transform.SetParent(transform);

			// Width is the share button's width, cut to 75% when there are fewer than four links
			// and scaled by clamp01(0.5 / safeAspect). Example: width 400, three links, aspect 0.6
			// give 400 × 0.75 × 0.833 = 250.
			Vector2 sizeSoc = new Vector2(butShare.Size.x * (socialNames.Length < 4 ? 0.75f : 1)
				* Mathf.Clamp01(0.5f / CyvibexController.safeAspect), CyvibexController.padding * 5f);

			objSoc.GetComponent<BoxCollider>().size = sizeSoc;
			objSoc.transform.localPosition = new Vector3(0, posY - sizeSoc.y * 0.5f - CyvibexController.padding * 4.5f, -CyvibexController.padding);

			var line = TaskUtils.CreatePanel(objSoc.transform, new Vector3(0, sizeSoc.y * 0.5f + CyvibexController.padding * 4.5f, -5f)
				, new Vector2(AreaSize.x - 6 * CyvibexController.padding, CyvibexController.padding * 0.1f), 0, CyvibexController.CyvibexColors.BrownTransp
				, 0, CyvibexController.CyvibexColors.Red).gameObject;
			line.name = "line";
			// A copy of the separator is placed below the row, so the icons sit between two lines.
			Instantiate(line, objSoc.transform).transform.localPosition = new Vector3(0, -sizeSoc.y * 0.5f - CyvibexController.padding * 2f, -5f);
			
			ISunText socLabel = UTextCreate.CreateUiTextGO(objSoc, "Socials", isScrollingText: true);
			socLabel.TextContainerSize = new Vector2(0.9f * AreaSize.x, 45f);
			socLabel.canvasOverrideSorting = true;
			socLabel.FontSize(30);
			socLabel.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
			socLabel.transf.localPosition = new Vector3(0, sizeSoc.y * 0.5f + CyvibexController.padding * 2.5f, -1);
			socLabel.alignment = TextAnchor.LowerCenter;
			socLabel.text = Localization.Translate("follow_us");

			int curNumLinks = socialNames.Length;

			// The prefab is loaded once and cloned for every link name.
			GameObject socPref = Resources.Load("Prefabs/Collections/FrameCollection") as GameObject;
			tk2dSlicedSprite[] socImages = new tk2dSlicedSprite[curNumLinks];

			if (socPref != null)
			{
				for (int i = 0; i < curNumLinks; ++i)
				{
					
					GameObject curImg = Instantiate(socPref, objSoc.transform) as GameObject;
					if (curImg != null)
					{
						curImg.AddComponent<BoxCollider>();
						socImages[i] = curImg.GetComponent<tk2dSlicedSprite>();
						socImages[i].anchor = tk2dBaseSprite.Anchor.MiddleCenter;
						socImages[i].borderBottom = socImages[i].borderLeft = socImages[i].borderRight = socImages[i].borderTop = 0;
						// The object is named after the link because OnClickSocialBtns receives
						// that name.
						curImg.name = socialNames[i];
						// The sprite is set only when the atlas contains that name; otherwise the
						// prefab's default image is kept.
						if (socImages[i].GetSpriteIdByName(socialNames[i]) > -1)
						{
							socImages[i].SetSprite(socialNames[i]);
						}
						Vector2 curSize = new Vector2(sizeSoc.y, sizeSoc.y);
						socImages[i].dimensions = curSize;
						socImages[i].color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
						socImages[i].scale = Vector3.one * 0.8f;
						
						// Free width is shared between the gaps. Example: width 400, four icons of
						// 50 give (400 - 200) / 3, about 66.7 per gap. With a single link there is
						// no gap.
						float middleSpace = curNumLinks > 1 ? (sizeSoc.x - curNumLinks * curSize.x)/(curNumLinks - 1) : 0f;
						// Icon i's center is the left edge plus half an icon plus i steps of (gap
						// + icon). Example: width 400, icon 50, gap 66.7 put icon 0 at -175 and
						// icon 3 at 175, whose right edge is at 200.
						socImages[i].transform.localPosition = new Vector3(-sizeSoc.x * 0.5f + curSize.x * 0.5f + (middleSpace + curSize.x) * i, -4f, -1);

						var socBtn = socImages[i].gameObject.AddComponent<ButtonS>();
						socBtn.SubscribeOnButtonClick(OnClickSocialBtns);
					}
					else
					{
						Dbg.LogWarning("Create social buttons --- imageObj = null !");
					}

				}
			}
			else {
				Dbg.LogWarning("Create social buttons --- imagePref = null !");
			}
		}
		catch (Exception e) {
			Dbg.LogWarning("Create social buttons --- error: " + e.Message);
		}
	}

	private void OnClickDonateBtn()
	{
		LabScene.DonationMode = true;
		CyvibexController.LoadLabScene();
	}

	/// <summary>
	/// The link is built only after the captcha is passed and only for a name that is in
	/// socialNames. It is made from a fixed prefix plus that name.
	/// </summary>
	private void OnClickSocialBtns(string name) {

		string ttl = Localization.Translate("captcha_social_title");
		string msg = Localization.Translate("captcha_social_note");

		var cpt = Captcha.CreateCaptcha("Captcha", CyvibexController.oObjects.transform,
		new Vector3(0, 0, CyvibexController.naviBarPosZ - CyvibexController.padding),
		startPos: new Vector3(0, -1.1f * CyvibexController.ScreenHeight, CyvibexController.naviBarPosZ - CyvibexController.padding), header: ttl, note: msg,
		btnLabels: "123456789.0<");

		cpt.SubscribeToOkButtonClick((bool passed) => {
			if (passed) {
				string socialLink = string.Empty;
				for (int i = 0; i < socialNames.Length; i++) {
					if (name == socialNames[i]) {
						socialLink = "https://cyvibex.org/to/" + name;
						break;
					}
				}
				if (!string.IsNullOrEmpty(socialLink)) {
					Application.OpenURL(socialLink);
				}
			}
		});
	}

	/// <summary>
	/// Home is loaded before this panel is destroyed.
	/// </summary>
	protected override void OnClickHomeBtn(string id){

		CyvibexController.LoadHome();
		Destroy(gameObject);
	}
}
}
