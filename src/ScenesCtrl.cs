/*
 * Tracks which app screens are open as a stack of scene values and handles going back through it.
 * Opening a scene pushes it and sends a "loadScene" analytics event. Going back first closes any
 * open dialog or achievements table, then pops the stack. A plain back call re-pushes the previous
 * scene. The hardware back path hands the previous scene and the one being left to LoadPrevious,
 * which decides how to reload, exit the app or restore the stack.
 */
using UnityEngine;
using System.Collections.Generic;
using Cyvibex.Utils;
using Cyvibex.Scenes;
using Cyvibex.Common;
using Friends2d;

public class ScenesCtrl
{
	/// <summary>
	/// The name of each value, via ToString, is sent as the "scene" analytics parameter, so
	/// renaming a value changes what analytics records.
	/// </summary>
	public enum SceneEnum
	{
		None					// 0
		, HomeScene			//	1
		, LessonScene		//	2
		, DeveloperSettingsScene	//	3
		, SettingsScene		//	4
		, InfoScene				//	5
		, StoreScene			//	6
		, HowToPlay				//	7
		, AboutScene			//	8
		, LangScene				//	9
		, AvatarsScene			//	10
		, ChatList				//	11
		, ActivationCodeScene	//	12
		, ShareScene	//	13
		, RateScene	//	14
		, WelcomeScene	//	15
		, NotifyScene	//	16
		, PaperScene	//	17
		, LabScene	//	18
		, UsersScene	//	19
		, LessonsListScene	//	20
		, MusicScene	//	21
		, StoryScene	//	22
		, AgeSelectionScene	//	23
		, Dummy	//	24
		, Shop //	25
	}   

	/// <summary>
	/// Top of the stack is the scene on screen. Overlay scenes sit above the root scene.
	/// </summary>
	public static Stack<ScenesCtrl.SceneEnum> scenesStack;

	/// <summary>
	/// Returns None with a warning rather than letting Peek throw on an empty stack.
	/// </summary>
	public static ScenesCtrl.SceneEnum LastActiveScene
	{
		get
		{
			if(scenesStack.Count < 1)
			{
				Debug.LogWarning("!!! sceneStack is empty!!!");
				return ScenesCtrl.SceneEnum.None;
			}
			else
				return scenesStack.Peek();
		}
	}

	/// <summary>
	/// With isClickBackHardBtn, each overlay that gets closed uses up the whole back press. Without
	/// it, overlays are closed and navigation continues in the same call.
	/// </summary>
	public static void UnsetSceneAndReturnToPrevious(bool isClickBackHardBtn = false)
	{
		// Prevent when click back/hardware back button during loading scene, and LOADING process is active.
		if (isClickBackHardBtn && CyvibexController.mainScript.IsLoadingProcessActive())
			return;

        if (DialogM.isShown())
        {
            DialogM.DestroyObj();
            if (isClickBackHardBtn)
                return;
        }

        if (CustomDialog.isInstance)
        {
            CustomDialog.Instance.HideAndDestroy();
            if (isClickBackHardBtn)
                return;
        }

        if (MCtrl.miniGameObj != null && isClickBackHardBtn)
            return;

        if (CyvibexController.achievementHandler != null && CyvibexController.achievementHandler.IsShown)
        {
            CyvibexController.achievementHandler.HideAndDestroyAchievementsTable();
            if (isClickBackHardBtn)
                return;
        }
			    
		// A single entry means the root scene. The hardware back button then exits the app, and a
		// plain call does nothing.
		if(scenesStack.Count <= 1)
		{
            if (isClickBackHardBtn)
                PlatformAPIs.ExitFromApp();

			return;
		}
		else
		{
			// Both pops are needed: toScene and currScene hold the same previous scene, and it
			// must come off too, because the re-push below or LoadPrevious puts back what should
			// be on the stack. Example: [Home, Settings, Info] becomes [Home], and a plain call
			// pushes Settings to give [Home, Settings].
			ScenesCtrl.SceneEnum currentScene = scenesStack.Pop();
			ScenesCtrl.SceneEnum toScene = LastActiveScene;
			ScenesCtrl.SceneEnum currScene = scenesStack.Pop();

            if (isClickBackHardBtn)
            {
                // The popped top scene is passed as LoadPrevious's currScene, meaning the scene
                // being left, not the one returned to.
                LoadPrevious(toScene, currentScene);
                return;
            }

            			
			SetUpSceneAndSendEvent(currScene);																												//----------- Аналитика
		}
	}

	/// <summary>
	/// Only SystemLesson values that ConvertScenes maps are pushed. Unmapped ones push nothing and
	/// only log a warning.
	/// </summary>
	public static void SetUpSceneAndSendEvent(CyvibexController.SystemLesson sceneName, bool isOverlay = false)
	{
		ScenesCtrl.SceneEnum curScene = ConvertScenes(sceneName);

		if(curScene != ScenesCtrl.SceneEnum.None)
			SetUpSceneAndSendEvent(curScene);
		else
			Dbg.LogWarning("LoadSystemScene:  SceneEnum = none !!!");
	}
	
	/// <summary>
	/// When isOverlay is false the stack is cleared first, so the scene becomes the only entry, and
	/// a later back press from it exits the app.
	/// </summary>
	public static void SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum scene, bool isOverlay = true)
	{
		if (!isOverlay)
			scenesStack.Clear();

		scenesStack.Push(scene);

		string eventName = "loadScene";
		Dictionary<string, object> eventParams = new Dictionary<string, object>();
		eventParams.Add("scene", scene.ToString());
		eventParams.Add("startLessonID", Main.lastActiveLesson);
		eventParams.Add("taskID", Main.lastActiveTask);
		eventParams.Add("taskType", Main.lastActiveTaskType);
		eventParams.Add("endLessonID", Main.lastFinishedLesson);	//----------- Аналитика

		Main.SendEvent(eventName, eventParams);
	}

	/// <summary>
	/// The stack has already had the top two scenes popped, so each branch must either load a scene
	/// or re-push one, or the stack loses them.
	/// </summary>
	static void LoadPrevious(SceneEnum toScene, SceneEnum currScene)
	{
		Lesson lesson = CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : null;

		switch (toScene)
		{
            case SceneEnum.HomeScene:
                {
                    // Leaving a music, story or activation-code screen during a lesson is handled
                    // by the current task's exit logic instead of loading home.
                    if (lesson != null)
                    {
                        if (currScene == SceneEnum.MusicScene ||
                            currScene == SceneEnum.StoryScene ||
                            currScene == SceneEnum.ActivationCodeScene)
                        {
                            lesson.CurrentTaskScript.OnExitTask();
                            return;
                        }
                    }

                    if (currScene == SceneEnum.UsersScene)
                    {
                        // A cancel is sent only outside ClassSelect mode. The users scene then
                        // becomes the new root.
                        if (UsersScene.IsInstance && UsersScene.GetSceneMode != UsersScene.SceneMode.ClassSelect)
                            UsersScene.Instance.OnClickCancelBtn();

                        SetUpSceneAndSendEvent(SceneEnum.UsersScene, false);
                    }
                    else if (currScene == SceneEnum.LangScene || currScene == SceneEnum.AgeSelectionScene)
                    {
                        // With no stored user age, going back from language or age selection exits
                        // the app. The scene being left is pushed again so the stack still shows
                        // it.
                        if (string.IsNullOrEmpty(Settings.UserAgeString))
                        {
                            PlatformAPIs.ExitFromApp();

                            if (currScene == SceneEnum.LangScene) SetUpSceneAndSendEvent(SceneEnum.LangScene);
                            if (currScene == SceneEnum.AgeSelectionScene) SetUpSceneAndSendEvent(SceneEnum.AgeSelectionScene);
                        }
                        else
                        {
                            // Back from language selection goes to age selection, and back from
                            // age selection goes home.
                            if (currScene == SceneEnum.LangScene)
                            {
                                CyvibexController.LoadAgeScene(true);
                                return;
                            }
                            else
                                CyvibexController.LoadHome();
                        }
                    }
                    else
                        CyvibexController.LoadHome();
                }
                break;


			case SceneEnum.UsersScene:
				{
					if(currScene == SceneEnum.LangScene)
					{
						PlatformAPIs.ExitFromApp();
						SetUpSceneAndSendEvent(SceneEnum.LangScene);
					}
					else
						CyvibexController.LoadHome();
				}
				break;

			case SceneEnum.Dummy:
				CyvibexController.LoadHome();
				break;

			case SceneEnum.ActivationCodeScene:
				{
					// The inner IsInstance test repeats the outer one. If the scene being left is
					// neither ActivationCode nor UsersScene, nothing is loaded or pushed.
					if(currScene == SceneEnum.ActivationCodeScene && UsersScene.IsInstance)
					{
						if(UsersScene.IsInstance)
							UsersScene.DestroyInstance();
						
						SetUpSceneAndSendEvent(SceneEnum.ActivationCodeScene);
					}
					else if(currScene == SceneEnum.UsersScene)
					{
						SetUpSceneAndSendEvent(SceneEnum.UsersScene, false);
					}
				}
                break;


			case SceneEnum.AgeSelectionScene:
				{
					if(currScene == SceneEnum.LangScene || currScene == SceneEnum.ActivationCodeScene)
					{
						// GetInt returns 0 when the key is missing, so an unsaved confirmation
						// counts as not confirmed. LangScene is re-pushed as root, and
						// ActivationCodeScene as an overlay.
						if(PlayerPrefs.GetInt("IsLanguageConfirmed") <= 0 || currScene == SceneEnum.ActivationCodeScene)
						{
							PlatformAPIs.ExitFromApp();

							if(currScene == SceneEnum.LangScene)
								SetUpSceneAndSendEvent(SceneEnum.LangScene, false);
							else if(currScene == SceneEnum.ActivationCodeScene)
								SetUpSceneAndSendEvent(SceneEnum.ActivationCodeScene);
						}
						else	// from LangScene
						{
							if(LangSelectionScene.IsInstance)
								LangSelectionScene.DestroyInstance();

							CyvibexController.LoadAgeScene();
						}
					}
				}
				break;


			case SceneEnum.LangScene:
				{
					if(currScene == SceneEnum.ActivationCodeScene)
					{
						if(ActivationCodeScene.IsInstance)
							ActivationCodeScene.DestroyInstance();
						
						CyvibexController.LoadAgeScene(true);
					}
					else if(currScene == SceneEnum.AgeSelectionScene)
					{
						// Returning to language selection from the age screen only refreshes the
						// language controls on the existing age scene. Nothing is pushed.
						if(AgeSelectionScene.IsInstance)
							AgeSelectionScene.Instance.SetLanguagesControl();								
					}
					else if(currScene == SceneEnum.AvatarsScene)
					{
						CyvibexController.LoadAgeScene(true);
					}
					else
					{
						// Any other scene being left is pushed back on top, which cancels the back
						// step.
						SetUpSceneAndSendEvent(currScene); //----------- Аналитика
					}
				}
                break;

			case SceneEnum.InfoScene:
				{
					// The existing text scene object is destroyed before LoadInfoScene, so only
					// the newly loaded one remains.
					if(CyvibexController.textSceneObj != null)
						GameObject.Destroy(CyvibexController.textSceneObj);

					CyvibexController.LoadInfoScene();
				}
                break;

			case SceneEnum.SettingsScene:
				{
					if(UsersScene.IsInstance)
						UsersScene.DestroyInstance();
						
					CyvibexController.LoadSettings(false);
				}
                break;
				
			// Scenes without a case of their own return to home.
			default:
            CyvibexController.LoadHome();
            break;
		}
	}
	
	/// <summary>
	/// Maps the SystemLesson values that have a scene of the same name. All others give None, which
	/// the caller logs and skips.
	/// </summary>
	static ScenesCtrl.SceneEnum ConvertScenes(CyvibexController.SystemLesson sceneName)
	{
		switch(sceneName)
		{
			case CyvibexController.SystemLesson.WelcomeScene:
				return ScenesCtrl.SceneEnum.WelcomeScene;
			case CyvibexController.SystemLesson.LabScene:
				return ScenesCtrl.SceneEnum.LabScene;
			case CyvibexController.SystemLesson.RateScene:
				return ScenesCtrl.SceneEnum.RateScene;
			case CyvibexController.SystemLesson.NotifyScene:
				return ScenesCtrl.SceneEnum.NotifyScene;
			case CyvibexController.SystemLesson.PaperScene:
				return ScenesCtrl.SceneEnum.PaperScene;
			case CyvibexController.SystemLesson.ShareScene:
				return ScenesCtrl.SceneEnum.ShareScene;
			case CyvibexController.SystemLesson.Shop:
				return ScenesCtrl.SceneEnum.Shop;
			default:
				return ScenesCtrl.SceneEnum.None;
		}		
	}	
}
