/*
 * Runs the language picker as a single live instance that hands its drawing and input to one of
 * two ILangSelectionScene views, a wheel for one app flavor and a scroll list otherwise.
 * InitLangCodes fills the view's parallel arrays of codes, translated names and developer-only
 * flags, and marks the current choice. A button click either applies the chosen language or, for
 * an unreleased language, offers a release notification. Leaving always goes through a coroutine
 * that picks the next scene, reports to the subscriber and destroys the object, and OnDestroy then
 * clears the instance.
 */
namespace Cyvibex.Scenes {
using Cyvibex.Handlers;
using Cyvibex.Utils;
using System;
using Cyvibex.L10n;

using System.Collections;
using UnityEngine;

using Cyvibex.Common;
using Cyvibex.Models;
using Cyvibex.TaskScripts.Common;

public class LangSelectionScene:CyvibexController
{

	private static LangSelectionScene instance;
	public static string langFromDeepLink;

	private ILangSelectionScene langSceneInst;
	public GameObject prevSceneObj;

	/// <summary>
	/// The gameObject check also catches an object Unity has destroyed while the reference is still
	/// held.
	/// </summary>
	public static bool IsInstance {
		get {
			return instance != null && instance.gameObject != null;
		}
	}

	public static void DestroyInstance() {
		if(instance != null) {
			DialogM.DestroyObj();
			instance.enabled = false;
			TaskUtils.DestroyTrf(instance.transform);
			instance = null;
		}
	}
	/// <summary>
	/// Returns the existing instance if there is one, so a second call ignores its arguments.
	/// </summary>
	public static LangSelectionScene CreateSceneInstance(GameObject lastSceneGo = null, bool isOldBgrd = false)
	{
		if (instance == null)
		{

			Transform parent = CyvibexController.oObjects.transform;
			Vector3 posInWorld = new Vector3(0, 0, CyvibexController.settingsScenePosZ);

			GameObject obj = new GameObject("LangSelectionScene");
			obj.transform.SetParent(parent);
			obj.transform.localPosition = posInWorld;

			instance = obj.AddComponent<LangSelectionScene> ();
			instance.InitScene(lastSceneGo, isOldBgrd, isWheelMode:AppConfig.flavor == AppConfig.Flavor.BibleTime);
		}
		return instance;
	}

	public static void TryRefreshScene()
	{
		// Rebuilds the view in place: the old scroll content is destroyed, the codes are reloaded
		// and Init(true) redraws it.
		if (instance != null && instance.gameObject != null && instance.langSceneInst.ScrollAreaTrf != null)
		{
			TaskUtils.DestroyTrf(instance.langSceneInst.ScrollAreaTrf);
			instance.InitLangCodes();
			instance.langSceneInst.Init(true);
		}
	}

	public SunSprite PanelSprite { get {
			return langSceneInst.PanelSprite;
		}}

	void InitScene(GameObject lastSceneGo, bool isOldBgrd, bool isWheelMode=false)
	{
		prevSceneObj = lastSceneGo;

		langSceneInst = isWheelMode ? (ILangSelectionScene)LangSelectionSceneWWheel.CreateInstance(instance.transform, isOldBgrd)
			: (ILangSelectionScene)LangSelectionSceneWScroll.CreateInstance(instance.transform, isOldBgrd);

		langSceneInst.SubscrOnButtonClick(OnBtnClick);
		langSceneInst.SubscrOnSetNewLanguage(instance.SetNewLanguage);
		InitLangCodes();
		langSceneInst.Init(false);
	}

	private void InitLangCodes() {
		var tmpLangShortArray = Localization.GetAvailableLangShortCodes();
		var tmpLangTransArray = Localization.GetAvailableTranslatedLangNames();
		langSceneInst.FullNamesEnglish = Localization.GetAvailableEnglishNames();

		int numLangs = tmpLangShortArray.Length;

		langSceneInst.LangShortCode = new string[numLangs];
		langSceneInst.TransLangsNames = new string[numLangs];
		langSceneInst.FlagsDevMode = new bool[numLangs];

		for (int i = 0; i < numLangs; i++)
		{
			langSceneInst.LangShortCode[i] = tmpLangShortArray[i];
			langSceneInst.TransLangsNames[i] = tmpLangTransArray[i];
			// A language counts as under development only when it is on the developer list and
			// developer mode is off.
			langSceneInst.FlagsDevMode[i] = !Common.Settings.DeveloperMode && IsDevFlag(langSceneInst.LangShortCode[i]);
		}
		string curLangShortName = Common.Settings.Language;
		for (int i = 0; i < langSceneInst.LangShortCode.Length; i++)
		{
			if (curLangShortName == langSceneInst.LangShortCode[i])
			{
				langSceneInst.CurrentLanguageIdx = i;
				break;
			}
		}
		// The name as it was on opening; SetNewLanguage compares the final choice against it to
		// tell whether anything changed. If the current code is not in the list, the index is left
		// unchanged.
		langSceneInst.LanguageNameSelectedCurrent = langSceneInst.TransLangsNames[langSceneInst.CurrentLanguageIdx];

		// A deep-link language changes the starting choice only while no language has been
		// confirmed. The field is cleared, so it is applied only once.
		if (PlayerPrefs.GetInt("IsLanguageConfirmed") <= 0 && !String.IsNullOrEmpty(langFromDeepLink))
		{
			curLangShortName = langFromDeepLink;
			langFromDeepLink = string.Empty;
			for (int i = 0; i < langSceneInst.LangShortCode.Length; i++)
			{
				if (curLangShortName == langSceneInst.LangShortCode[i])
				{
					langSceneInst.CurrentLanguageIdx = i;
					break;
				}
			}
		}

		langSceneInst.LanguageNameSelected = langSceneInst.TransLangsNames[langSceneInst.CurrentLanguageIdx];
	}

	private bool IsDevFlag(string langShortName)
	{
		foreach (string s in Localization.availableDevLangShortCodes)
		{
			if (s == langShortName)
			{
				return true;
			}
		}

		return false;
	}

	System.Action<bool> onSwitchLanguage;
	public void SubscrOnSwitchLanguage(Action<bool> action) {
		onSwitchLanguage = action;
	}

	void OnBtnClick(string buttonName)
	{
		bool userConfirm;

		if (buttonName != "CloseButton")
        {
			// Choosing an unreleased language switches nothing; it opens a dialog where index 1 is
			// YES.
			if (langSceneInst.FlagsDevMode[langSceneInst.CurrentLanguageIdx])
			{
				userConfirm = false;


				DialogM.Show(MessType.info, Localization.Translate("LanguageUnderDev")
					,  Localization.Translate("YouCanNotifiAboutLangRelease"),  new string[] { Localization.Translate("NO"), Localization.Translate("YES") });

				DialogM.SubscribeToButtonClick((int idx) =>
				{
					if (idx == 1)
					{
						mainScript.RequestNotificationInitAndPermission((bool s) =>
						{
							if (s)
							{
								// userConfirm is shared with the NO branch: after a grant, a later
								// non-YES click keeps the stored code instead of removing it.
								userConfirm = true;

								string test = PlayerPrefs.GetString("lang_notif", string.Empty);
								//additionally check if curShortName contains in lang_notif string !
								if (test.IndexOf(langSceneInst.LangShortCode[langSceneInst.CurrentLanguageIdx] + ";") == -1)
								{
									PlayerPrefs.SetString("lang_notif", test + langSceneInst.LangShortCode[langSceneInst.CurrentLanguageIdx] + ";");
								}

								DialogM.Show(MessType.info, Localization.Translate("Notifications"),
									  Localization.Translate("DontDeleteApp"), new string[] { Localization.Translate("OK") });

							}
							else
							{
								DialogM.UnSubscribeToButtonClick();
								// Permission was refused, so the selection goes back to the
								// current language.
								langSceneInst.OnClickFlag(Common.Settings.Language);
							}
						});
					}
					else
					{
						if (!userConfirm)
						{
							//delete cur lang code to notif
							string test1 = PlayerPrefs.GetString("lang_notif", string.Empty);

							string str1 = langSceneInst.LangShortCode[langSceneInst.CurrentLanguageIdx] + ";";
							// This skips the removal when the code is empty and only ";" would be
							// left to remove.
							if (str1.Length > 1)
							{
								PlayerPrefs.SetString("lang_notif", test1.Replace(str1, ""));
							}
						}

						DialogM.UnSubscribeToButtonClick();
						langSceneInst.OnClickFlag(Common.Settings.Language);
					}
				});

				return;
			}

			PlatformAPIs.ResetLangNotifIfNeed("");
			SetNewLanguage();

		}
		else
		{
			ReturnToPreviousScene();
		}
	}
	private void SetNewLanguage()
	{
		// The language is switched and the home and shop data refreshed only if the choice differs
		// from the one on opening. The choice is marked confirmed either way.
		if (langSceneInst.LanguageNameSelectedCurrent != langSceneInst.LanguageNameSelected)
		{
			Common.Settings.switchToLanguage(langSceneInst.LangShortCode[langSceneInst.CurrentLanguageIdx]);
            HomeScene.Instance.RefreshScene();
            TaskScripts.ShopScene.ResetMediaLists();
        }
		PlayerPrefs.SetInt("IsLanguageConfirmed", 1);
		ReturnToPreviousScene(_delayAfterLangSel);
	}

	private float _delayAfterLangSel = 0.3f;
	public float DelayAfterLanguageSel {
		set {
			// Values are clamped to the range 0 to 100 seconds.
			_delayAfterLangSel = Mathf.Clamp(value, 0f, 100f);
		}
	}

	void ReturnToPreviousScene(float delay = 0f) {
		StartCoroutine(ReturnToPreviousSceneIe(delay));
	}

	private IEnumerator ReturnToPreviousSceneIe(float delay)
	{
		yield return new WaitForSeconds(delay);

		bool sceneLoaded = false;

		// With no age stored and the avatars scene enabled without the age selector, the avatars
		// scene comes first. Otherwise, a previous language or age scene leads to the age scene,
		// and failing that, home is loaded when avatars are enabled.
		if (string.IsNullOrEmpty(Settings.UserAgeString) && AppConfig.isAvatarsScene && !AppConfig.EnableAgeSelector)
        {
			CyvibexController.LoadAvatarsScene();
			sceneLoaded = true;
		}
        else
        {
			if (prevSceneObj != null)
			{
				if (prevSceneObj.name == "LangSelectionScene" || prevSceneObj.name == "AgeSelectionScene")
				{
					CyvibexController.LoadAgeScene(false);
					sceneLoaded = true;
				}
			}

			if (AppConfig.isAvatarsScene && !sceneLoaded)
			{
				CyvibexController.LoadHome();
				sceneLoaded = true;
			}
		}
		// The subscriber learns whether a scene was loaded, so it can handle the case where none
		// was.
		if (onSwitchLanguage != null)
			onSwitchLanguage(sceneLoaded);

		Destroy(gameObject);
	}

	void OnDestroy() {
		instance = null;
	}
}
}
