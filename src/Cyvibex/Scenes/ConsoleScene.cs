/*
 * Builds a developer console screen and handles its input. Start runs once and builds two
 * scrollable columns. The "Info" column stacks label and value texts for build, storage, app, A/B
 * test, preference, system and feature data. The "Actions" column holds action buttons, a row of
 * server-switch buttons and checkboxes that toggle settings flags. Update forwards input to both
 * scrollers and applies Inspector edits of the API fields. It also opens a confirmation dialog for
 * each pressed action button, whose callback runs the action and then unsubscribes itself. The
 * static members ClearAllAssets and SwitchServer wipe downloaded data and can be called without a
 * scene instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

using Cyvibex.Handlers;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.Controllers;
using Cyvibex.Common;
using System.Text;
using Cyvibex.Utils;

namespace Cyvibex.Scenes
{
	/// <summary>
	/// Attached to the console scene object; Start must run before Update, because Update reads the
	/// scrollers and button arrays that Start fills in.
	/// </summary>
	public class ConsoleScene : GenericScene
	{
		/// <summary>
		/// Public so it can be edited in the Unity Inspector; Update compares it with apiServer_
		/// and applies any change to Settings.
		/// </summary>
		public Settings.ApiServerEnum apiServer;
		/// <summary>
		/// Last value applied to Settings.ApiServer; once it differs from apiServer, Update runs a
		/// single switch and cleanup.
		/// </summary>
		Settings.ApiServerEnum apiServer_;
		
		/// <summary>
		/// Inspector-editable like apiServer, with apiMode_ as its last applied value.
		/// </summary>
		public Settings.ApiModeEnum apiMode;
		Settings.ApiModeEnum apiMode_;

		ButtonS homeButtonScript;
		ButtonS settingsButtonScript;
		/// <summary>
		/// The four server buttons, in the order Prod, Stage, Test, Local; each button's Id is its
		/// index here, which OnSwitchServer receives.
		/// </summary>
		ButtonS_UI[] swServBtns;
		/// <summary>
		/// Every ButtonS_UI under "Actions", collected after all buttons exist; Update polls these
		/// and dispatches on each button's GameObject name.
		/// </summary>
		ButtonS_UI[] actionButtons;
		/// <summary>
		/// Labels for most confirmation dialogs, so button id 0 is "OK" and id 1 is "Cancel" in
		/// their callbacks.
		/// </summary>
		string[] buttonNames;

		/// <summary>
		/// Usable text width, the screen width minus a 0.75-padding margin on each side;
		/// UpdatePreferencesInfo reuses it when it rewrites a label.
		/// </summary>
		private float maxTextWidth;
		
		/// <summary>
		/// Scrolls the "Info" column; scrollerA scrolls the "Actions" column.
		/// </summary>
		ScrollingHandler scroller;
		ScrollingHandler scrollerA;

		/// <summary>
		/// Font name captured when the console opens; CheckFontChange compares it with the current
		/// font to tell whether the home scene must be rebuilt.
		/// </summary>
		static string fontPrev = "";
		
		/// <summary>
		/// Static, so it survives across console instances; dialogs and ClearAllAssets set it, and
		/// leaving through Home or Settings consumes and resets it.
		/// </summary>
		static bool isHomeSceneNeedRefresh = false;
		
		private Transform delimiterBTrf;

		void Start ()
		{			
			// Parents the scene under the shared objects root and centers it there.
			gameObject.transform.SetParent(CyvibexController.oObjects.transform);
			gameObject.transform.localPosition = Vector3.zero;

			// Seeds both the Inspector fields and their shadow copies from Settings, so the first
			// Update sees no change and does not wipe assets.
			apiServer = apiServer_ = Settings.ApiServer;
			apiMode = apiMode_ = Settings.ApiMode;

			homeButtonScript = transform.Find("Navigation/Home").gameObject.GetComponent<ButtonS>();
			settingsButtonScript = transform.Find("Navigation/Settings").gameObject.GetComponent<ButtonS>();
			Vector3 pos = homeButtonScript.transform.localPosition;
			// Pushes both navigation buttons toward the camera on z so they draw in front of the
			// scrolled content.
			pos.z = -CyvibexController.padding * 20;
			homeButtonScript.transform.localPosition = pos;
			
			pos = settingsButtonScript.transform.localPosition;
			pos.z = -CyvibexController.padding * 20;
			settingsButtonScript.transform.localPosition = pos;

			Transform navTrf = transform.Find("Navigation");
			// Puts the navigation row on the bottom edge: half a screen down, lifted by 1.2
			// padding plus half the Home button's collider height, so the button's lower edge sits
			// 1.2 padding above the screen bottom.
			float bottomY = -CyvibexController.ScreenHeight / 2 + CyvibexController.padding * 1.2f + 
			                    homeButtonScript.GetComponent<BoxCollider>().size.y / 2;
			Vector3 lpos = navTrf.localPosition;
			lpos.y = bottomY;
			navTrf.localPosition = lpos;

			delimiterBTrf = transform.Find("delimiterB");

			buttonNames = new string[] { "OK", "Cancel" };
			
			// Smaller margin used only for the info column's layout.
			float padding = CyvibexController.padding * 0.75f;
			maxTextWidth = CyvibexController.ScreenWidth - padding * 2;
			// Running downward offset of the next text in the info column; each text is placed at
			// -lineY, and lineY then grows by the text's preferred height plus padding.
			float lineY = 0;

			// Clears the log console and tears down the home scene, the task top bar and the dev
			// panel while the console is open; the exit paths in Update restore the home scene and
			// the dev panel.
			LogConsoleLocal.Instance.Clear();
			HomeScene.DestroyInstance();
			Destroy (TaskScripts.Common.ScorePanel.topbarObj);
			DevPanel.DestroyInstance();
			
			Vector3 lpos1;
			GameObject logGo = transform.Find("Info").gameObject;
			lpos1 = logGo.transform.localPosition;
			// Anchors the info column at the top-left corner inside the margin; the texts use a
			// (0,1) pivot, so they hang down from this point.
			lpos1.x = padding - CyvibexController.ScreenWidth / 2;
			lpos1.y = CyvibexController.ScreenHeight / 2 - padding;
			logGo.transform.localPosition = lpos1;

			int labelSize = 25;
			int valueSize = 18;
			Color labelColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
			Color valueColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
			TextAnchor alignment = TextAnchor.UpperCenter;

			GameObject oGit = new GameObject("Git");
			oGit.transform.SetParent(logGo.transform);
			oGit.transform.localPosition = Vector3.zero;
			
			ISunText label = UTextCreate.CreateUiTextGO(oGit,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.text = "Git info:";
			// z = -1 keeps each text in front of the column's own plane.
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;
			// Example: a 30-unit label with padding 7.5 makes lineY 37.5, so the value text below
			// starts at y = -37.5.
			lineY += label.preferredHeight + padding;
			
			label = UTextCreate.CreateUiTextGO(oGit,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperCenter;
			label.SetFont(CyvibexController.systemFontName);

			// A "git-info" text resource takes priority; a GitUtil query is used only when the
			// resource is missing or empty, and a fixed message when either query returns null.
			TextAsset gitInfo = Resources.Load<TextAsset>("git-info");
			if (gitInfo != null && !string.IsNullOrEmpty(gitInfo.text))
			{
				label.text = gitInfo.text;
			}
			else
			{
				string commitHash = GitUtil.GetLatestCommitHash();
				string branchName = GitUtil.GetCurrentBranchName();
				if (commitHash != null && branchName != null)
				{
					label.text = "Git: on “" + branchName +"”, " + commitHash;
				}
				else
				{
					label.text = "Git info unavailable";
				}
			}
			
			// The layout advances by the value's preferred height after the text has been set, so
			// a multi-line value pushes the next section further down.
			lineY += label.preferredHeight + padding;
			
			GameObject oStor = new GameObject("Storage");
			oStor.transform.SetParent(logGo.transform);
			oStor.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oStor,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.text = "Storage";
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;

			lineY += padding + label.preferredHeight;

			label = UTextCreate.CreateUiTextGO(oStor,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			// Left-aligned, unlike the centered values above, because a storage path can wrap
			// across lines.
			label.text = Storage.directory;
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperLeft;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;

			GameObject oApp = new GameObject("AppInfo:");
			oApp.transform.SetParent(logGo.transform);
			oApp.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oApp,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.text = "App Info:";
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;

			lineY += padding + label.preferredHeight;

			label = UTextCreate.CreateUiTextGO(oApp,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			// Combines app version, build number, API version string and the download host with
			// its protocol in a single value text.
			label.text = "App Ver: " + Settings.APP_VERSION + "  (" + Settings.BUILD_VERSION  +")  API:"
			             + Storage.ApiVersionUrlString + "\n\n ApiHost = " 
				+ Storage.ApiProto+"://"+Storage.dnldServer;
			label.transf.localPosition = new Vector3(0, -lineY, -1);
			label.canvasOverrideSorting = true;
			label.alignment = TextAnchor.UpperCenter;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;
			
			GameObject oABtest = new GameObject("ABtestInfo:");
			oABtest.transform.SetParent(logGo.transform);
			oABtest.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oABtest,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.text = "AB test info:";
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;

			lineY += padding + label.preferredHeight;

			label = UTextCreate.CreateUiTextGO(oABtest,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			// Stays empty when there are no experiments or the array is null, so the value text is
			// then blank.
			string abString = "";
			if (ABTesting.expirements != null)
			{
				if (ABTesting.expirements.Length > 0)
				{
					for (int i = 0; i < ABTesting.expirements.Length; ++i)
					{
						string bucketString = "";
						// Joins each group's bucket count with commas; for example, groups with 50
						// and 50 give "50,50".
						foreach (var exp in ABTesting.expirements[i].groups) {
							bucketString += exp.bucketsCount + ",";
						}
						// Removes the trailing comma. An experiment with no groups leaves an empty
						// string, which is kept as it is.
						if (bucketString.Length > 0)
						{
							bucketString = bucketString.Remove(bucketString.Length-1);
						}
						// One line per experiment: its name, bucket counts, the user's bucket
						// number and the exposure.
						abString += "exp: " + ABTesting.expirements[i].name + " (" + bucketString + ")  bucket: " 
					+ ABTesting.expirements[i].userBucketNum + " exposure:" + ABTesting.expirements[i].exposure + "\n";						
					}
				}
			}

			label.text = abString;
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperLeft;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;

			GameObject oPrefs = new GameObject("Preferences");
			oPrefs.transform.SetParent(logGo.transform);
			oPrefs.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oPrefs,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.text = "Preferences:";
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.canvasOverrideSorting = true;
			lineY += padding + label.preferredHeight;

			label = UTextCreate.CreateUiTextGO(oPrefs,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.text = GetPreferencesAsString();
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperLeft;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;

			GameObject oSysInfo = new GameObject("SystemInfo");
			oSysInfo.transform.SetParent(logGo.transform);
			oSysInfo.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oSysInfo,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0, -lineY, -1);
			label.text = "System info:";
			label.canvasOverrideSorting = true;
			lineY += padding + label.preferredHeight;

			label = UTextCreate.CreateUiTextGO(oSysInfo,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.text = GetSystemSettingsString();
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperLeft;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;

			GameObject oFtrs = new GameObject("Features");
			oFtrs.transform.SetParent(logGo.transform);
			oFtrs.transform.localPosition = Vector3.zero;
			
			label = UTextCreate.CreateUiTextGO(oFtrs,"Label", true);
			label.Init(new Vector2(maxTextWidth, 50), labelSize, labelColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.text = "Features:";
			label.canvasOverrideSorting = true;
			lineY += padding + label.preferredHeight;

			String ftrs = "";
			// Dictionary keys come out in no fixed order, so they are copied into a list and
			// sorted; this keeps the feature list stable between runs.
			ICollection fkeys = Features.flags.Keys;
			List<string> sortedKeys = new List<string>();
			foreach (string ee in fkeys)
			{
				sortedKeys.Add(ee);
			}
			sortedKeys.Sort();
			foreach (string ee in sortedKeys)
			{
				ftrs += ee + "; ";
			}
			ftrs += "\n\n";
			
			// The same list is cleared and reused for the numeric features, which are printed as
			// key=value with 0 when GetInt finds no value.
			ICollection fkeys2 = Features.numbers.Keys;
			sortedKeys.Clear();
			foreach (string ee in fkeys2)
			{
				sortedKeys.Add(ee);
			}
			sortedKeys.Sort();
			foreach (string ee in sortedKeys)
			{
				ftrs += ee + "=" + Features.GetInt(ee, 0) + "; ";
			}


			// The header is always added; ID, provider, email and name follow only when a
			// signed-in user object exists.
			ftrs += "\n\nFirebase user:";
			if (FirebaseAuthUtils.user != null)
			{
				ftrs += "\nID: " + FirebaseAuthUtils.user.UserId;
				ftrs += "\nProvider: " + FirebaseAuthUtils.user.ProviderId;
				if (FirebaseAuthUtils.user.IsAnonymous)
				{
					ftrs += " anonymous";
				}
				
				ftrs += "\nEmail: " + FirebaseAuthUtils.user.Email;
				ftrs += "\nName: " + FirebaseAuthUtils.user.DisplayName;
			}

			// The achievements line appears only when the flag is set and the list has loaded.
			if (PlayGamesScript.haveAchievements && PlayGamesScript.achievementsList != null)
			{
				ftrs += "\nHave " + PlayGamesScript.achievementsList.Count + " google achievements recieved";				
			}

			label = UTextCreate.CreateUiTextGO(oFtrs,"Value", true);
			label.Init(new Vector2(maxTextWidth, 50), valueSize, valueColor, "",
			           alignment,new Vector2(0f,1f));
			label.transf.localPosition = new Vector3(0,-lineY, -1);
			label.text = ftrs;
			label.canvasOverrideSorting = true;
			label.lineSpacing *= 1.3f;
			label.alignment = TextAnchor.UpperLeft;
			label.SetFont(CyvibexController.systemFontName);

			lineY += label.preferredHeight + padding;
			
			// The collider covers the full column height lineY; with offset (width/2, -lineY/2) it
			// extends right and down from the column's top-left origin, matching where the texts
			// were placed.
			logGo.AddComponent<BoxCollider2D>().size = new Vector2(CyvibexController.ScreenWidth, lineY);
			logGo.GetComponent<BoxCollider2D>().offset = 
				new Vector2(logGo.GetComponent<BoxCollider2D>().size.x / 2, -lineY / 2);
			
			scroller = logGo.AddComponent<ScrollingHandler>();

			// Scroll bounds: the top limit sits half a padding below the screen top, and the
			// navigation bound is the screen top itself.
			float topY = CyvibexController.ScreenHeight / 2 - CyvibexController.padding*0.5f;
			float naviBottomY = CyvibexController.ScreenHeight / 2 ;
			float viewAreaHeight = lineY;
			// When the content is shorter than topY, the height and the collider are raised to
			// topY + 1, so the height passed to the scroller is always larger than topY.
			if (viewAreaHeight < topY)
			{
				viewAreaHeight = topY + 1;
				logGo.GetComponent<BoxCollider2D>().size = new Vector2(logGo.GetComponent<BoxCollider2D>().size.x,
				                                                         viewAreaHeight);
				logGo.GetComponent<BoxCollider2D>().offset = new Vector2(logGo.GetComponent<BoxCollider2D>().size.x / 2,
				                                                           -viewAreaHeight / 2);
			}
			// InitScroll runs before UpdateScroll so the scroller knows which transform it moves
			// before it gets its bounds.
			scroller.InitScroll (false, logGo.transform);
			scroller.UpdateScroll (viewAreaHeight, 0, naviBottomY, topY, 0, 0, 0, 0);
			
			// One z step behind the info column; this is the position given to "oMaskTk2dBot".
			var anchor1rPos = new Vector3 (0f, 0f, logGo.transform.localPosition.z+1);
			Vector2 size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeightUnSafe / 2 + anchor1rPos.y);
			// Its height is half the unsafe screen height plus anchor y; with anchor y at 0, that
			// is exactly half the screen.
			TaskUtils.CreateTK2DMask("oMaskTk2dBot", transform, size, anchor1rPos, 5.0f,
				tk2dBaseSprite.Anchor.UpperCenter,false,Color.clear,TaskUtils.Anchor.UpperCenter);

			// Actions
			
			GameObject actionsObj = transform.Find("Actions").gameObject;
			// Fixed button size in scene units; the server row below splits this same width into
			// four.
			Vector2 btnSize = new Vector2(400, 40);

			int btnIdx = 0;
			// Button k is placed at y = -(k * btnYstep + btnY0). With padding 10, btnY0 = 40 and
			// the step is 50, so buttons sit at -40, -90, -140 and so on.
			float btnY0 = btnSize.y / 2 + 2 * CyvibexController.padding;
			float btnYstep = btnSize.y + CyvibexController.padding;
			
			ButtonS_UI.CreateButtonS(actionsObj.transform,new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f),
			                         CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Send logs").name = "SendLogs";
			btnIdx++;

			ButtonS_UI.CreateButtonS(actionsObj.transform,new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f),
			                         CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "SendTestReport").name
				= "SendTestReport";
			btnIdx++;

			ButtonS_UI.CreateButtonS(actionsObj.transform,new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f),
			                         CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Clear assets").name = "ClearAssets";
			btnIdx++;
			
			ButtonS_UI.CreateButtonS(actionsObj.transform, new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f), 
				CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Clear preferences").name = "ClearPrefs";
			btnIdx++;

			ButtonS_UI.CreateButtonS(actionsObj.transform, new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f),
			                         CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Reset migrate flag").name
				= "ResetMigrateFlag";
			btnIdx++;
			
			ButtonS_UI.CreateButtonS(actionsObj.transform, new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f), 
				CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, "Reset to preloaded").name = "ResetToPreloaded";
			btnIdx++;

			// Switch servers
			swServBtns = new ButtonS_UI[4];
			// Layout of the server row: each button is 95% of a quarter of the full width, and the
			// leftover space is shared by the three gaps. Example: width 400 gives buttons 95
			// wide, gaps of 20/3 ≈ 6.67, and centers at -152.5, -50.83, 50.83 and 152.5.
			float btnWidthHalf = btnSize.x * 0.5f;
			Vector2 swBtnSize = btnSize;
			swBtnSize.x = btnSize.x / swServBtns.Length * 0.95f;
			float distBetweenBtn = (btnSize.x - swBtnSize.x * swServBtns.Length) / (swServBtns.Length - 1);
			string btnTxt = "Prod";
			float lPosX = 0;
			// Index 0 sets lPosX from the left edge; later indices add one button width plus one
			// gap, so the loop must run in order.
			for(int i = 0; i < swServBtns.Length; ++i)
			{
				if (i == 0)
				{
					btnTxt = "Prod";
					lPosX = -btnWidthHalf + swBtnSize.x * 0.5f;
				}
				else if (i == 1)
				{
					btnTxt = "Stage";
					lPosX += swBtnSize.x + distBetweenBtn;
				}
				else if (i == 2)
				{
					btnTxt = "Test";
					lPosX += swBtnSize.x + distBetweenBtn;
				}
				else if (i == 3)
				{
					btnTxt = "Local";
					lPosX += swBtnSize.x + distBetweenBtn;
				}

				swServBtns[i] = ButtonS_UI.CreateButtonS(actionsObj.transform,
					new Vector3(lPosX, btnIdx * -btnYstep - btnY0, -1f),
					CyvibexController.ButtonTypes.NoIcon, swBtnSize, CyvibexController.ButtonColors.Blue, btnTxt);
				swServBtns[i].name = "Switch" + btnTxt;
				// The Id is handed to OnSwitchServer as btnIdx and must match the index mapping in
				// RefreshSwServBtns and OnSwitchServerDialogShown.
				swServBtns[i].Id = i;
				swServBtns[i].SubscribeOnButtonClick(OnSwitchServer);
			}
			
			// Disables the button for the current server, so only other servers can be chosen.
			RefreshSwServBtns();

			// Only now does the row index move on; all four server buttons share one row.
			btnIdx++;
			
			// The caption shows the opposite of the current mode, and LoadFromDialogShown rewrites
			// it after each toggle.
			ButtonS_UI.CreateButtonS(actionsObj.transform, new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f), 
			                         CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue,
			                         Settings.LoadAllFromWeb ? "Load from storage" : "Load all from web").name = "LoadFrom";
			btnIdx++;

			// Kept in a variable because the checkbox column starts one padding below this last
			// button.
			var button = ButtonS_UI.CreateButtonS(actionsObj.transform, new Vector3 (0f,btnIdx * -btnYstep - btnY0, -1f), CyvibexController.ButtonTypes.NoIcon, 
			                                      btnSize, CyvibexController.ButtonColors.Blue, "Go " + (Settings.IsOffline ? "online" : "offline"));
			button.name = "OnlineOffline";

			btnIdx++;
		
			
			// Runs only after every action button exists; any ButtonS_UI added to "Actions" later
			// would not be polled by Update.
			actionButtons = actionsObj.GetComponentsInChildren<ButtonS_UI>();
			BoxCollider2D bc2d = actionsObj.AddComponent<BoxCollider2D>();
			bc2d.size = new Vector2(CyvibexController.ScreenWidth * 0.9f, 290);

			// Editor flags
			lpos1 = new Vector3(0, button.transform.localPosition.y - CyvibexController.padding, -1f);
			
			// Teacher mode also pushes the new value straight into the controller, so it takes
			// effect without waiting for the exit path to refresh flags.
			AddSomeCheckBox(Settings.TeacherMode, actionsObj, ref lpos1,
				(value)=>
				{
					CyvibexController.IsTeacherMode = value;
				});
			
			AddSomeCheckBox(Settings.AdjmalMode, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DemoMode, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.MovieMode, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DisableBiblePanel, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DisableHandHelper, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.EnableChat, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.CalcBrushSize, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DrawLineUseCircles, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.CameraCountdownFlag, actionsObj, ref lpos1,OnToggleCountDownCheckBox);
			AddSomeCheckBox(Settings.AutoTestFlag, actionsObj, ref lpos1,OnToggleAutoTestCheckBox);
			AddSomeCheckBox(Settings.AccelerateTestFlag, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.AutoTestOnlyOneLessonFlag, actionsObj, ref lpos1);
			// Checking the box clears the Firebase user and auth, and the chat user when chat is
			// on. Unchecking re-initializes the database and auth and fetches the chat user again;
			// that fetch completes later through its callback.
			AddSomeCheckBox(Settings.RestartAutotestFlag, actionsObj, ref lpos1,
				(flag) =>
				{
					if (flag)
					{
						FirebaseAuthUtils.user = null;
						FirebaseAuthUtils.auth = null;
						if (CyvibexController.enableChat)
						{
							DBUtils.currentUser = null;
						}
					}
					else
					{
						DBUtils.InitDB();
						FirebaseAuthUtils.Init();
						if (CyvibexController.enableChat)
						{
							DBUtils.GetFirebaseUser(delegate(DBUser u)
							                        {
								                        DBUtils.currentUser = u;
							                        });
						}
					}
				});
			AddSomeCheckBox(Settings.SendFailedTasksScreensFlag, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.SendAllTaskScreensFlag, actionsObj, ref lpos1);
			
			// Additional checkboxes
			
			Vector2 chkBoxSize = new Vector2(CyvibexController.ScreenWidth * 0.75f, CyvibexController.padding * 4f);
			
			// These checkboxes are created directly, not through AddSomeCheckBox, so they move
			// lpos1 down themselves by 3 padding plus half their height. Because they write the
			// same lpos1, later boxes still stack below them.
			CheckBoxWithLabel chkBox = CheckBoxWithLabel.CreateObj("AutoTestWelcomeCheckBox",
				actionsObj.transform, chkBoxSize, "AutoTestSysScenes");
			lpos1.y -= CyvibexController.padding * 3f + chkBoxSize.y / 2;
			chkBox.Transform.localPosition = lpos1;
			chkBox.SubscribeToToggleCheck(OnToggleAutoTestWelcomeCheckBox);
			
			// The box is checked only when the stored flag is set, so its initial state mirrors
			// Settings.
			if (Settings.AutoTestSysScenes)
			{
				chkBox.Check();
			}
			
			AddSomeCheckBox(Settings.AcceleratedEngagementFlag, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.EngagementDuringAutoTestFlag, actionsObj, ref lpos1);
			
			chkBox = CheckBoxWithLabel.CreateObj("CrashlyticsLogsCheckBox",
				actionsObj.transform, chkBoxSize, "Disable Crashlytics logs");
			lpos1.y -= CyvibexController.padding * 3f + chkBoxSize.y / 2;
			chkBox.Transform.localPosition = lpos1;
			chkBox.SubscribeToToggleCheck(OnToggleCrashlyticsLogsCheckBox);
			
			if (Settings.DisableCrashlyticsLogs)
			{
				chkBox.Check();
			}

			chkBox = CheckBoxWithLabel.CreateObj("CloudFlareCheckBox",
				actionsObj.transform, chkBoxSize, "Disable CloudFlare");
			lpos1.y -= CyvibexController.padding * 3f + chkBoxSize.y / 2;
			chkBox.Transform.localPosition = lpos1;
			chkBox.SubscribeToToggleCheck(OnToggleCloudFlareCheckBox);
			
			if (Settings.DisableCloudFlare)
			{
				chkBox.Check();
			}
			
			chkBox = CheckBoxWithLabel.CreateObj("DisableCacheCheckBox",
				actionsObj.transform, chkBoxSize, "Disable Cache");
			lpos1.y -= CyvibexController.padding * 3f + chkBoxSize.y / 2;
			chkBox.Transform.localPosition = lpos1;
			chkBox.SubscribeToToggleCheck(OnToggleDisableCacheCheckBox);
			
			if (Settings.DisableCache)
			{
				chkBox.Check();
			}
			
			AddSomeCheckBox(Settings.IsBackController, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.IsNewFont, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.ShowSyntheticFlag, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.SimulateSafeArea, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DisableSafeArea, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.KeepHomeScene, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.EnableDebugLogs, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.ShowMemPanel, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.DebugStickers, actionsObj, ref lpos1);
			AddSomeCheckBox(Settings.CollapseIconsByTag, actionsObj, ref lpos1);
			
			// lpos1.y is negative after stacking, so this gives the content height plus a
			// 6-padding margin. Example: padding 10 and lpos1.y = -900 give 960.
			float maxContentY = CyvibexController.padding * 6f - lpos1.y;
			// Top of the actions view area, half a padding below topY measured from the navigation
			// bound.
			float viewAreaTopY = naviBottomY - topY - CyvibexController.padding * 0.5f;
			// Bottom limit: the screen height less the top margin, the navigation bar and two
			// paddings.
			float maxViewAreaBotY = CyvibexController.ScreenHeight - topY - CyvibexController.GetNaviBarHeight()
				- CyvibexController.padding * 2f;
			scrollerA = actionsObj.AddComponent<ScrollingHandler>();
			viewAreaHeight = maxContentY;
			// Like the info column, short content is raised to one unit past the bottom limit
			// before the collider and scroller get the height.
			if (viewAreaHeight < maxViewAreaBotY)
			{
				viewAreaHeight = maxViewAreaBotY + 1;
			}
			bc2d.size = new Vector2(bc2d.size.x, viewAreaHeight);
			// A negative half-height offset makes the collider hang below the "Actions" origin,
			// covering the stacked buttons.
			bc2d.offset = new Vector2(0,-viewAreaHeight / 2);
			scrollerA.InitScroll (false, actionsObj.transform);
			scrollerA.UpdateScroll (viewAreaHeight, 0, viewAreaTopY, maxViewAreaBotY, 0, 0, 0, 0);
			// The delimiter sits at z = -50, far in front, at the boundary between the two view
			// areas.
			delimiterBTrf.localPosition = new Vector3(0, viewAreaTopY - maxViewAreaBotY, -50);
			anchor1rPos = new Vector3 (0f, viewAreaTopY - maxViewAreaBotY, actionsObj.transform.localPosition.z+1);
			Vector2 size2 = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeightUnSafe/2 + 
				actionsObj.transform.localPosition.y + 1.0f);
			TaskUtils.CreateTK2DMask("oMaskTk2dBotA", transform, size2, anchor1rPos, 5.0f,
				tk2dBaseSprite.Anchor.UpperCenter, true, Color.clear, TaskUtils.Anchor.UpperCenter);
			
			// The upper mask is anchored at the top of the unsafe screen, lowered by the objects
			// offset, and reaches down to viewAreaTopY.
			Vector3 anchor2Pos = new Vector3 (0f, CyvibexController.ScreenHeightUnSafe/2 
				- CyvibexController.objectsPosYoffset, actionsObj.transform.localPosition.z+1);
			Vector2 size3 = new Vector2(CyvibexController.ScreenWidth, 
			                            CyvibexController.ScreenHeightUnSafe/2 - viewAreaTopY + 1.0f);
			TaskUtils.CreateTK2DMask("oMaskTk2dUpA", transform, size3, anchor2Pos, 5.0f,
				tk2dBaseSprite.Anchor.UpperCenter,false,Color.clear,TaskUtils.Anchor.UpperCenter);
			
			// Saved last so that CheckFontChange can tell a font change made after the console
			// opened.
			fontPrev = CyvibexController.CurrentFont;
		}
		
		/// <summary>
		/// Maps the current server to its button index, with 0 as the fallback, and enables every
		/// button except that one. It also resets btnIdxLast, which cancels a pending selection the
		/// dialog did not confirm.
		/// </summary>
		private void RefreshSwServBtns()
		{
			Settings.ApiServerEnum srv = Settings.ApiServer;
			switch (srv)
			{
				case Settings.ApiServerEnum.Production: btnIdxLast = 0; break;
				case Settings.ApiServerEnum.Staging: btnIdxLast = 1; break;
				case Settings.ApiServerEnum.Testing: btnIdxLast = 2; break;
				case Settings.ApiServerEnum.Local: btnIdxLast = 3; break;
				default: btnIdxLast = 0; break;
			}

			for (int i = 0; i < swServBtns.Length; ++i)
			{
				swServBtns[i].EnableButtonUI(btnIdxLast != i);
			}
		}

		/// <summary>
		/// Static wrapper so that other scenes can add flag checkboxes with the same call; lpos is
		/// passed by ref, so the caller's position variable is the one that gets updated.
		/// </summary>
		public static CheckBoxWithLabel AddSomeCheckBox(string flag, GameObject actionsObj, ref Vector3 lpos,
			Action<bool> action = null)
		{
			return CheckBoxWithLabel.AddSomeCheckBox(flag, actionsObj, ref lpos, action);
		}

		private void OnToggleCountDownCheckBox(bool isCheck)
		{
			Settings.CameraCountdown = isCheck;
			Dbg.LogDebug("OnToggleCountDownCheckBox = " + isCheck, Color.green);
		}

		/// <summary>
		/// Switches auto test on only when it is not already running, and always switches it off.
		/// Example: AutoTest already on with isCheck true makes no call; isCheck false always calls
		/// SwitchAutoTest(false).
		/// </summary>
		public static void OnToggleAutoTestCheckBox(bool isCheck)
		{
			if ((!Settings.AutoTest && isCheck) || !isCheck)
			{
				AutoTest.SwitchAutoTest(isCheck);			
			}
			Dbg.LogDebug("OnToggleAutoTestCheckBox = " + isCheck, Color.green);
		}
		
		private void OnToggleAutoTestWelcomeCheckBox(bool isCheck)
		{
			Settings.AutoTestSysScenes = isCheck;
			Dbg.LogDebug("OnToggleAutoTestWelcomeCheckBox = " + isCheck, Color.green);
		}

		private void OnToggleCrashlyticsLogsCheckBox(bool isCheck)
		{
			Settings.DisableCrashlyticsLogs = isCheck;
			Dbg.LogDebug("OnToggleCrashlyticsLogsCheckBox = " + isCheck + " </color>");
		}

		private void OnToggleCloudFlareCheckBox(bool isCheck)
		{
			Settings.DisableCloudFlare = isCheck;
			Dbg.LogDebug("OnToggleCloudFlareCheckBox = " + isCheck, Color.green);
		}
		
		private void OnToggleDisableCacheCheckBox(bool isCheck)
		{
			Settings.DisableCache = isCheck;
			Dbg.LogDebug("OnToggleDisableCacheCheckBox = " + isCheck, Color.green);
		}

		/// <summary>
		/// Static so that callers outside the console can use it. The home scene is rebuilt only
		/// when it exists and the font has changed; fontPrev is updated only then. InitFont runs in
		/// every case.
		/// </summary>
		public static void CheckFontChange()
		{
			if (fontPrev != CyvibexController.CurrentFont && HomeScene.isGameObject)
			{
				HomeScene.RecreateInstance();
				fontPrev = CyvibexController.CurrentFont;
			}

			CyvibexController.InitFont();
		}
				
		/// <summary>
		/// Reloads cached flags, the color theme and the controller mode so that checkbox changes
		/// made here take effect, then rebuilds the dev panel removed in Start.
		/// </summary>
		void OnSceneExit()
		{
			Settings.UpdateCachedFlags();
			ColorUtils.UpdateColorTheme();
			CyvibexController.InitMode();
			DevPanel.Instance.CreatePanel();
		}
		
		/// <summary>
		/// Handles Inspector edits of the API fields, moves both scrollers, then processes
		/// navigation and action buttons; the navigation buttons are checked before the action
		/// list.
		/// </summary>
		void Update ()
		{
			// Each field change is applied once: the shadow copy is updated before cleanup, so the
			// next frame sees no difference.
			if (apiServer != apiServer_)
			{
				Settings.ApiServer = apiServer;
				apiServer_ = apiServer;
				ClearAllAssetsAndDoCleanup();
			}
			
			if (apiMode != apiMode_)
			{
				Settings.ApiMode = apiMode;
				apiMode_ = apiMode;
				ClearAllAssetsAndDoCleanup();
			}

			// Both scrollers are polled every frame; Start must have created them, or these calls
			// fail.
			scroller.ScrollController();
			scrollerA.ScrollController();

			// The Home path refreshes state, checks the font, loads home, applies a refresh that a
			// dialog requested, and destroys this scene object.
			if (homeButtonScript.IsUpCheckOnce)
			{
				OnSceneExit();
				CheckFontChange();

				CyvibexController.LoadHome(false, true);
				if (isHomeSceneNeedRefresh)
				{
					HomeScene.Instance.RefreshScene(false, false);
				}

				isHomeSceneNeedRefresh = false;
				CyvibexController.SetFlavorFrame();
				Destroy(gameObject);
			}
			else if (settingsButtonScript.IsUpCheckOnce)
			{
				// The Settings path loads the settings scene and runs OnSceneExit only afterward;
				// this path does not destroy the console object.
				CheckFontChange();
				
				if (isHomeSceneNeedRefresh)
				{
					HomeScene.Instance.RefreshScene(false, false);
				}
				isHomeSceneNeedRefresh = false;
				CyvibexController.LoadSettings(false);

				OnSceneExit();
			}

			// Every pressed button is matched by the GameObject name set in Start, so renaming a
			// button in Start means renaming its case here.
			for (int i = 0; i < actionButtons.Length; i++)
			{
				if (actionButtons[i].IsUpCheckOnce)
				{
					switch (actionButtons[i].gameObject.name)
					{
						case "SendLogs":
							DialogM.Show("alert", "Send Logs",
							             "This will send 3 last log files to CyviBex server",
							             buttonNames, false, false);
							DialogM.SubscribeToButtonClick(SendLogsDialogCallback);
							break;

						case "SendTestReport":
							DialogM.Show("alert", "SendTestReport",
							             "This will send AutoTest report files to CyviBex server",
							             buttonNames, false, false);
							DialogM.SubscribeToButtonClick(SendTestReportDialogCallback);
							break;

						case "ClearAssets":
							DialogM.Show("alert", "Clear assets",
							             "This will clear all downloaded assets",
							             buttonNames, false, false);
							DialogM.SubscribeToButtonClick(ClearAssetsDialogCallback);
							break;

						// This dialog gets its own captions, so in ClearPrefsDialogShown button 1
						// is "Test Crash", not "Cancel".
						case "ClearPrefs":
							DialogM.Show("alert", "Clear preferences",
								"Danger! This will clear all your preferences", new[] { "OK", "Test Crash" }, false, false);
							DialogM.SubscribeToButtonClick(ClearPrefsDialogShown);
							break;
						
						case "ResetToPreloaded":
							DialogM.Show("alert", "Unpack preloaded lessons",
								"This may overwrite some downloaded files", buttonNames, false, false);
							DialogM.SubscribeToButtonClick(ResetToPreloadedDialogShown);
							break;
						
						case "ResetMigrateFlag":
							DialogM.Show("alert", "Reset migrate flag",
								"All lesson scores will be migrated from the results", buttonNames, false, false);
							DialogM.SubscribeToButtonClick(ResetMigrateFlag);
							break;
						
						case "LoadFrom":
							string btnText = Settings.LoadAllFromWeb ? "Load from storage" : "Load from web";
							string infoText = Settings.LoadAllFromWeb ? "All assets will be loaded from local storage"
								: "All assets will be downloaded from web.";
							DialogM.Show("info", btnText, infoText, buttonNames, false, false);
							DialogM.SubscribeToButtonClick(LoadFromDialogShown);
							break;
						case "OnlineOffline":
							string textOnlOff = Settings.IsOffline ? "You will go online" : 
								"You’ll go into offline mode, nothing will be dowloaded.";
							DialogM.Show("alert", "Go " + (Settings.IsOffline ? "online" : "offline"),
							             textOnlOff, buttonNames, false, false);
							DialogM.SubscribeToButtonClick(OnlineOfflineDialogShown);
							break;
					}
				}
			}

		}

		/// <summary>
		/// Only OK (id 0) flips the mode and updates the caption found through its
		/// "Actions/LoadFrom" path; any button unsubscribes the callback.
		/// </summary>
		private void LoadFromDialogShown(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					Settings.LoadAllFromWeb = !Settings.LoadAllFromWeb;
					ISunText txt = transform.Find("Actions/LoadFrom").gameObject.GetComponentInChildren<ISunText>();
					txt.canvasOverrideSorting = true;
					txt.text = Settings.LoadAllFromWeb ? "Load from storage" : "Load all from web";
					isHomeSceneNeedRefresh = true;
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// Only OK flips offline mode, rewrites the caption and marks the home scene for refresh.
		/// </summary>
		private void OnlineOfflineDialogShown(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					Settings.IsOffline = !Settings.IsOffline;
					ISunText txt = transform.Find("Actions/OnlineOffline").GetComponentInChildren<ISunText>();
					txt.canvasOverrideSorting = true;
					txt.text = "Go " + (Settings.IsOffline ? "online" : "offline");
					isHomeSceneNeedRefresh = true;
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}

		/// <summary>
		/// Static, so SwitchServer can call it without a console instance. Downloads are cancelled
		/// and user, class, music and score state reset before the caches, storage, texts and saved
		/// versions are cleared. The preloaded flag is then cleared and the preloaded content
		/// unpacked again into the emptied storage, before task views are cleared and the file is
		/// saved to the sandbox.
		/// </summary>
		public static void ClearAllAssets()
		{
			UsersScene.ClearOnReset();
			User.SetUserNameAndId(string.Empty, -1);
			User.SetClassName(string.Empty, -1);
			DownloadLessonAssetsController.CancelAllDownloads(false);
			CyvibexController.backgrdMusicController.ResetPlayList();
			CyvibexController.backgrdMusicController.ResetBackgroundMusic();

			Scores.InitTotalScores(true, false);
			Scores.InitLessonsScores(true);
            // Caching.ClearCache returns false when Unity cannot clear the cache; this only logs a
            // warning and the reset carries on.
            if (!Caching.ClearCache()) {
                Debug.LogWarning("Was unable to clean cache.");
            }
            Lesson.ClearLessonsSizesInfo();
            Lesson.ClearAllCachedTimestamps();
            Lesson.Clear();
			
			Storage.Clear();
			Localization.ResetTextsFilesLocalTs();
			Alphabet.ResetAllAlphabets();
			
			Settings.ClearSavedLessonVersions();
			Settings.ClearDownloadedAssetsInfo();
			Settings.ClearIconsDownloadedVersion();
			Settings.IconsDownloaded = false;
			Main.InitNotificationsSettings();
			CyvibexController.mainScript.CancelUpdateLessonsJson();
			isHomeSceneNeedRefresh = true;
			HomeScene.ClearPathForTagTs();
			// Guarded because the static path can run when no log console instance exists.
			if (LogConsoleLocal.IsInstance)
			{
				LogConsoleLocal.Instance.Clear();
			}
			Settings.PreloadedAssetsUnpacked = false;
			Storage.UnpackPreloaded();
			Task.ClearTasksViews();
			Storage.SaveMagicFileToSandbox();
		}

		/// <summary>
		/// Instance-only version: besides the static reset, it refreshes the Preferences text, sets
		/// both score panels to 0 and lets the log console show again.
		/// </summary>
		void ClearAllAssetsAndDoCleanup()
		{
			ClearAllAssets();
			UpdatePreferencesInfo();
			
			StarScorePanel.Instance.SetScoreText(0, true);
			DiamondScorePanel.Instance.SetScoreText(0, true);
			if (LogConsoleLocal.IsInstance)
			{
				LogConsoleLocal.Instance.HideOnSession = false;
			}
		}

		/// <summary>
		/// With the OK/Cancel captions, id 0 uploads the logs and id 1 starts the delayed test
		/// exception.
		/// </summary>
		private void SendLogsDialogCallback(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					Logs.UploadLogFiles();
					break;
				
				case 1:
					StartCoroutine(TestActualException());
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// Sends the current auto-test report; the argument tells whether all languages have been
		/// tested.
		/// </summary>
		private void SendTestReportDialogCallback(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					AutoTest.SendCurrentAutoTestReport(AutoTest.isAllLangTested());
					break;
			}
			DialogM.UnSubscribeToButtonClick();			
		}

		/// <summary>
		/// Id 0 runs the full cleanup; id 1 only writes a test error to the log.
		/// </summary>
		private void ClearAssetsDialogCallback(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					ClearAllAssetsAndDoCleanup();
					break;
				
				case 1:
					Debug.LogError("Just a test error!!");
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// OK cancels downloads, deletes every PlayerPrefs key and clears task views. "Test Crash"
		/// throws at once, before this method unsubscribes from the dialog.
		/// </summary>
		private void ClearPrefsDialogShown(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					DownloadLessonAssetsController.CancelAllDownloads(false);
					PlayerPrefs.DeleteAll();
                    Task.ClearTasksViews();
					isHomeSceneNeedRefresh = true;
					// Do NOT call ClearAllAssets() here.
					// It triggers procedures which can leave null references to backup files in dict.
					break;

				case 1:
					throw new Exception("Test Exception From Unity");
			}
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// Unlike the Clear assets action, this one skips the score-panel and log-console steps and
		/// refreshes only the Preferences text.
		/// </summary>
		private void ResetToPreloadedDialogShown(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					ClearAllAssets();
					UpdatePreferencesInfo();
					break;
					
				case 1:
					Debug.LogWarning("Just a test warning!!");
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}

		/// <summary>
		/// OK clears only the migration flag; the actual migration is left to code that reads the
		/// flag.
		/// </summary>
		private void ResetMigrateFlag(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					Settings.IsLvlBugMigrated = false;
					break;
			}
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// Server index picked in the dialog flow: OnSwitchServer sets it,
		/// OnSwitchServerDialogShown reads it, and RefreshSwServBtns resets it from the current
		/// server.
		/// </summary>
		int btnIdxLast = 0;

		void OnSwitchServer(int btnIdx)
		{
			btnIdxLast = btnIdx;
			// The title comes from the button name, "Switch" plus the caption, so "SwitchStage"
			// gives "Stage".
			string title = swServBtns[btnIdx].name.Replace("Switch", string.Empty);
			var strWarn = "Downloaded data will be erased and downloaded again";
			DialogM.Show("warning", "Switch to " + title + " server", strWarn, buttonNames, false, false);
			DialogM.SubscribeToButtonClick(OnSwitchServerDialogShown);
		}
		
		void OnSwitchServerDialogShown(int buttonId)
		{
			switch (buttonId)
			{
				case 0:
					// The initial value from the ProductionServer setting is kept only if
					// btnIdxLast falls outside 0–3; the server buttons never produce such an
					// index.
					var srv = (Settings.ApiServerEnum) (Settings.ProductionServer ? 1 : 0);
					if (btnIdxLast == 0)
					{
						srv = Settings.ApiServerEnum.Production;
					}
					else if (btnIdxLast == 1)
					{
						srv = Settings.ApiServerEnum.Staging;
					}
					else if (btnIdxLast == 2)
					{
						srv = Settings.ApiServerEnum.Testing;
					}
					else if (btnIdxLast == 3)
					{
						srv = Settings.ApiServerEnum.Local;
					}

					// Followed by a refresh of the Preferences text, since the switch clears the
					// saved lesson versions it shows.
					SwitchServer(srv);

					UpdatePreferencesInfo();
					break;
			}
			// Runs for every button, so Cancel also restores which button is disabled and resets
			// btnIdxLast.
			RefreshSwServBtns();
			DialogM.UnSubscribeToButtonClick();
		}
		
		/// <summary>
		/// Does nothing when the server is unchanged, and then never calls the callback. Otherwise
		/// it clears assets while the old server is still set, switches the server and starts a
		/// forced lessons-JSON update. When that update finishes, the languages coroutine starts on
		/// mainScript and the callback receives the update's result without waiting for the
		/// languages.
		/// </summary>
		public static void SwitchServer(
			Settings.ApiServerEnum newSrv,
			Action<bool> callback = null)
		{
			if (newSrv != Settings.ApiServer)
			{
				ClearAllAssets();

				Settings.ApiServer = newSrv;
				CyvibexController.mainScript.TryToUpdateLessonsJson(true, true, 0, delegate(bool ss)
				{
					CyvibexController.mainScript.StartCoroutine(CyvibexController.mainScript.GetLanguagesJsonIe());
					callback?.Invoke(ss);
				});
			}
		}

		/// <summary>
		/// Waits three frames, so the index access runs from a coroutine frame and not inside the
		/// dialog callback.
		/// </summary>
		IEnumerator TestActualException()
		{
			// test actual exception in build
			yield return 0;
			yield return 0;
			yield return 0;
			
			Debug.Log("Buttons = " + actionButtons[123]);
		}

		/// <summary>
		/// Finds the Preferences value text through the path built in Start and resets its
		/// container to the same width used when it was created.
		/// </summary>
		void UpdatePreferencesInfo()
		{
			var txt = transform.Find("Info/Preferences/Value").gameObject.GetComponent<ISunText>();
			txt.text = GetPreferencesAsString();
			txt.TextContainerSize = new Vector2(maxTextWidth, 50);
		}
		
		/// <summary>
		/// PlayerPrefs.GetString returns an empty string for a missing key. Spaces are added after
		/// semicolons so that a long version list can wrap.
		/// </summary>
		string GetPreferencesAsString()
		{
			string s = "";
			
			s +=  "lesson-icons-downloaded: " + Convert.ToString(Settings.IconsDownloaded) +"\n";
			s +=  "saved-lesson-versions: " + PlayerPrefs.GetString("saved-lesson-versions").Replace(";", "; ");
			
			return s;
		}
		
		/// <summary>
		/// Device, memory and RAM-profile lines, ending with the free disk space in a readable
		/// unit.
		/// </summary>
		string GetSystemSettingsString()
		{
			string s = "";

			s +=  "Preferred resolution: " + Settings.BestResolution + 
				", screen: " + Screen.width + "x" + Screen.height + "\n";
			s +=  "SystemInfo.deviceModel: " + SystemInfo.deviceModel +"\n";
			s +=  "SystemInfo.deviceName: " + SystemInfo.deviceName +"\n";
			s +=  "SystemInfo.deviceType: " + SystemInfo.deviceType.ToString() +"\n";
			s +=  "SystemInfo.deviceUniqueIdentifier: " + SystemInfo.deviceUniqueIdentifier +"\n";
			s +=  "SystemInfo.operatingSystem: " + SystemInfo.operatingSystem +"\n";
			s +=  "SystemInfo.graphicsMemorySize: " + SystemInfo.graphicsMemorySize +"\n";
			s +=  "SystemInfo.systemMemorySize: " + SystemInfo.systemMemorySize +"\n";
			s +=  DevProfiling.GetRamMaxMinShortString() +"\n";
			
			long freeSpace = Storage.FreeSpace;
			string freeSpaceStr = "";
			// The sentinel is checked first so it is never shown as a byte count. Each unit is
			// chosen only above ten of that unit, and integer division truncates. Example: 5 GB is
			// 5,368,709,120 bytes, below the 10 GB limit, so it shows as "5120 MB"; 15 GB shows as
			// "15 GB".
			if (freeSpace == Storage.NO_INFORMATION_AVAILABLE)
			{
				freeSpaceStr = "NO INFO AVAILABLE";
			}
			else if (freeSpace > 10L * 1024 * 1024 * 1024)
			{
				freeSpaceStr = Convert.ToString(freeSpace / 1024 / 1024 / 1024) + " GB";
			}
			else if (freeSpace > 10L * 1024 * 1024)
			{
				freeSpaceStr = Convert.ToString(freeSpace / 1024 / 1024) + " MB";
			}
			else if (freeSpace > 10L * 1024)
			{
				freeSpaceStr = Convert.ToString(freeSpace / 1024) + " KB";
			}
			else
			{
				freeSpaceStr = Convert.ToString(freeSpace) + " bytes";
			}
			s +=  "Free disk space: " + freeSpaceStr;
			
			return s;
		}
	}

}
