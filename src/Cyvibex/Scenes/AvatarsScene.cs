/*
 * Runs a Unity scene where the user picks an avatar on a 3D wheel, can give it a nick, and
 * confirms. The lazily created Instance builds the host object and background. InitScene then
 * builds the work area, answer bubble, title, OK button and click-blocking colliders, and ends
 * with SetAvatarWheelCtrl, which needs avatarList already filled by InitAvartarsList. Wheel
 * selections go to SetSelectionEffect, which updates the bubble and the shared avatarStr. Update
 * commits a typed nick and saves all nicks to PlayerPrefs, and the OK button applies the choice
 * through SetSelectedAvatar before returning home.
 */
namespace Cyvibex.Scenes
{
   using Cyvibex.Common;
   using Cyvibex.Handlers;
   using Cyvibex.Handlers.WheelG;
   using Cyvibex.L10n;
   using Cyvibex.Models.TaskParts;
   using Cyvibex.Models.Tasks;
   using Cyvibex.TaskScripts;
   using Cyvibex.TaskScripts.Common;
   using Cyvibex.Utils;
   using System.Collections.Generic;
   using UnityEngine;
   using static CyvibexController;
   
   public class AvatarsScene : TaskScript
   {
      #region Fields
      public static bool isUserProfile = true; // true - select avatar for user profile, false - select avatar for every new user created (for next he may change it)
      private ButtonS_UI buttonOk;
      private Transform sceneBackgroundTrfm;
      private ISunText titleText;
      private TaskChooseAnswers task;
      private bool showDifficultySelectorIntro;
      private List<Answer> answers = new List<Answer>();
      /// <summary>
      /// Avatar resource names, one per line of the text asset; an entry's index is also its wheel
      /// item id and its key in avatarNicksList.
      /// </summary>
      public static List<string> avatarList = new List<string>();
      /// <summary>
      /// User-given nicks keyed by avatar index; rebuilt from and saved to the "AvatarNicks"
      /// PlayerPrefs string.
      /// </summary>
      public static Dictionary<int, string> avatarNicksList = new Dictionary<int, string>();

      private static AvatarsScene instance;
      private SunInputText sunInputText;
      private SunSprite[] sunItems;
      private WheelAiming avatarsWheel;
      /// <summary>
      /// Index of the last wheel selection; starts at 0 and is the target both of a committed nick
      /// and of the OK button.
      /// </summary>
      private int itemInxLast;
      private Vector2 answerBubbleAreaSize;
      private GameObject answerBubble;

      private Vector2 workAreaSize;   // Work area size

      protected GameObject[] answerObjects;
      protected GameObject TitleObj;
      protected Vector2 bubbleAreaSize;
      protected bool isAnswerGiven;
      protected bool choiceSingle;
      #endregion

      #region Properties
      /// <summary>
      /// The first access creates the scene object under oObjects at local z -1, unloads the home
      /// background and adds a full-screen background sprite; InitScene still has to be called
      /// separately.
      /// </summary>
      public static AvatarsScene Instance
      {
         get
         {
            if(instance == null)
            {
               GameObject go = new GameObject("UserCharacterSelection");
               instance = go.AddComponent<AvatarsScene>();
               instance.transform.SetParent(oObjects.transform);
               Vector3 newPos = instance.transform.localPosition;
               newPos.x = 0f;
               newPos.y = 0f;
               newPos.z = -1f;
               instance.transform.localPosition = newPos;
               UnloadHomeBackground();
               TaskUtils.CreateSpriteInScreen(instance.gameObject, Resources.Load<Texture2D>("Textures/someSceneBgd"), TaskUtils.Anchor.MiddleCenter);
            }

            return instance;
         }
      }

      /// <summary>
      /// Empty when the current avatar is the default one, so the default avatar never becomes a
      /// user name.
      /// </summary>
      public static string AvatarUserName => avatarStr != Settings.AvatarDef ? avatarStr : string.Empty;
      #endregion

      #region Methods
      /// <summary>
      /// Only the "bubble" and "work" areas are handled and other names are ignored; "work" reads
      /// oWorkArea's collider, so oWorkArea must exist before this runs.
      /// </summary>
      private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
      {
         for(int i = 0; i < areasData.Length; i++)
         {
            switch(areasData[i].name)
            {
               case "bubble":
                  TitleObj = areasData[i].oArea;
                  this.bubbleAreaSize = new Vector2(areasData[i].rect.width, areasData[i].rect.height);
                  break;
               case "work":
                  {
                     this.workAreaSize = this.oWorkArea.GetComponent<BoxCollider>().size;
                     this.answerBubbleAreaSize = new Vector2(ScreenWidth * 0.85f, ScreenHeight * 0.1f);
                     answerBubble = TaskUtils.CreateBubble(string.Empty, answerBubbleAreaSize, "AnswerBubbleUI", oWorkArea.transform,
                         -10f, false, 0f, 0f, new Vector4(padding, padding, padding, padding / 3f), "Textures/white_bubble", 
                         areasData[i].itemsBgColor, areasData[i].fontColor, areasData[i].itemsFontEffectColor, false);
                     Vector3 newPos = answerBubble.transform.localPosition;
                     newPos.y = 0f;
                     newPos.z = -padding * 10;
                     answerBubble.transform.localPosition = newPos;
                  }
                  break;
            }
         }
      }

      /// <summary>
      /// The argument is ignored and false is always passed on, so no voiceover plays here.
      /// </summary>
      public override void RunTask(bool isRunPlayVoiceover = true)
      {
         this.forceHintHide = true;
         base.RunTask(false);   // isRunPlayVoiceover
      }
      public void InitScene()
      {
         this.StopLoadingProcess(false);

         //-- Work, redirect click events to not in use works
         this.oWorkArea = new GameObject("Work");
         this.oWorkArea.transform.SetParent(transform);
         var boxCollider = this.oWorkArea.AddComponent<BoxCollider>();
         // The collider covers 80% of the screen height, and workAreaSize later sets the wheel
         // radius, so it must be assigned before SetAvatarWheelCtrl.
         this.workAreaSize = boxCollider.size = new Vector3(ScreenWidth, ScreenHeight * 0.8f, 1);
         this.answerBubbleAreaSize = new Vector2(ScreenWidth * 0.85f, ScreenHeight * 0.1f);
         this.answerBubble = TaskUtils.CreateBubble(string.Empty, this.answerBubbleAreaSize, "AnswerBubble", this.oWorkArea.transform,
             -10f, false, 0f, 0f, new Vector4(padding, padding, padding, padding / 3f), "Textures/white_bubble", Color.white,
             defaultBlackColor, Color.gray, true);
         Vector3 newPos = answerBubble.transform.localPosition;
         // Lifts the bubble 20% of the screen height above the centre so it sits over the wheel.
         newPos.y = ScreenHeight * 0.2f;
         newPos.z = -250;
         answerBubble.transform.localPosition = newPos;

         if(!Settings.AutoTest) HandHelper.AnimHelperStop(false);

         this.sceneBackgroundTrfm = new GameObject("BackGrdObj").transform;
         this.sceneBackgroundTrfm.SetParent(transform);
         this.sceneBackgroundTrfm.localPosition = new Vector3(0f, 0f, -10f);

         titleText = UTextCreate.CreateUiTextGO(gameObject, "Title");
         this.titleText.transf.SetParent(sceneBackgroundTrfm);
         Vector2 textSize;
         textSize.x = (int)(ScreenWidth - padding * 4);
         textSize.y = 100f;
         this.titleText.TextContainerSize = textSize;
         this.titleText.transf.localPosition = new Vector3(0f, ScreenHeight / 2f - textSize.y / 2f - padding * 3f, -10f);
         this.titleText.FontSize(45f, 15f);
         titleText.color = Color.white;

         Settings.UserAgeString = "3";

         // The button is created as a check mark, then switched to a forward arrow.
         this.buttonOk = ButtonS_UI.CreateButtonS(sceneBackgroundTrfm, new Vector3(0f, -ScreenHeight * 0.5f + NaviBarHeight * 0.5f, naviBarPosZ),
            ButtonTypes.CheckMark, ButtonColors.Red);
         this.buttonOk.name = "ButtonOk";
         this.buttonOk.EnableButtonUI(true);
         this.buttonOk.ButtonType = ButtonTypes.Forward;
         this.buttonOk.SubscribeOnButtonClick(this.OnClickOkBtn);

         // Full-screen 3D and 2D colliders catch clicks so objects behind this scene do not
         // receive them.
         GameObject go = new GameObject("ClickProtection3d");
         go.transform.SetParent(this.transform);
         Vector2 protectionSize = new Vector2(ScreenWidth, ScreenHeight);
         var bCol = go.AddComponent<BoxCollider>();
         bCol.size = protectionSize;
         var go2 = new GameObject("ClickProtection2d");
         go2.transform.SetParent(this.transform);
         var bCol2d = go2.AddComponent<BoxCollider2D>();
         var component = go2.AddComponent<ClickProtection2d>();
         component.SetSize(protectionSize);

         this.titleText.text = Localization.Translate("AvatarQuestionText");
         this.SetAvatarWheelCtrl();
      }

      /// <summary>
      /// Places an editable field inside the answer bubble with the bubble's font size, prefilled
      /// with its current title, limited to 12 characters, and opens the keyboard; Update commits
      /// or discards it.
      /// </summary>
      private void ShowSunInputText()
      {
         BubbleUI_Script bubble = this.answerBubble.GetComponentInChildren<BubbleUI_Script>();
         float fontSize = bubble.GetFontSize();
         Vector2 textSize = bubble.TitleTextMesh.TextContainerSize;
         Vector3 pos = new Vector3(0f, textSize.y * 0.5f, -padding * 0.2f);
         sunInputText = SunInputText.CreateNewObj("SunInputText", bubble.transform, textSize, pos, TextAnchor.UpperCenter, 
            false, fontSize);
         sunInputText.SetColorScheme(defaultBlackColor, Color.cyan, Color.gray);
         sunInputText.Text = bubble.GetTitleText;
         sunInputText.DummyText = Localization.Translate("Type nick");
         sunInputText.CharCountMax = 12;
         sunInputText.SetCursorIdlePos(default);
         sunInputText.InitCursor();
         sunInputText.ShowKeybord();
      }

      /// <summary>
      /// Strips carriage returns and splits on newlines keeping empty entries, so a trailing
      /// newline adds an empty name; entries are appended without clearing, so a second call
      /// duplicates the list.
      /// </summary>
      public static void InitAvartarsList()
      {
         TextAsset list = Resources.Load<TextAsset>("Avatars/avatars");
         if(list != null && !string.IsNullOrEmpty(list.text))
         {
            string[] lines = list.text.Replace("\r", string.Empty).Split(new string[] { "\n" }, System.StringSplitOptions.None);
            for(int i = 0; i < lines.Length; i++)
            {
               AvatarsScene.avatarList.Add(lines[i]);
            }
         }
      }

      /// <summary>
      /// Linear search; a name not in the list also gives 0, the same as the first avatar.
      /// </summary>
      public static int GetAvatarIdx()
      {
         for(int i = 0; i < AvatarsScene.avatarList.Count; i++)
         {
            if(AvatarsScene.avatarList[i].Equals(avatarStr))
               return i;
         }

         return 0;
      }

      private void SetAvatarWheelCtrl()
      {
         float wheelRadiusX = 30f;
         // Radius is 30% of the work area height, e.g. a height of 800 gives 240.
         wheelRadiusX = Mathf.Clamp(wheelRadiusX, 0f, 100f) * workAreaSize.y / 100f;
         string ttsTag = "Avatar";

         // Loading answers target parts
         Texture2D[] avatarTextures = null;
         Texture2D[] avatarTexturesHl = null;
         if(AvatarsScene.avatarList.Count > 0)
         {
            avatarTextures = new Texture2D[AvatarsScene.avatarList.Count];
            avatarTexturesHl = new Texture2D[AvatarsScene.avatarList.Count];
            sunItems = new SunSprite[avatarTextures.Length];
            for(int i = 0; i < avatarTextures.Length; i++)
            {
               avatarTextures[i] = Resources.Load<Texture2D>("Avatars/" + AvatarsScene.avatarList[i]);
               avatarTexturesHl[i] = Resources.Load<Texture2D>("Avatars/" + AvatarsScene.avatarList[i] + "Hl");

               Answer answer = new Answer();
               answer.text = AvatarsScene.avatarList[i];
               answer.imageTexts = new string[] { Localization.Translate(AvatarsScene.avatarList[i]) };
               this.answers.Add(answer);

               if(avatarTextures[i] != null)
               {
                  // Keeps the texture's aspect with height equal to the radius: a 200x400 texture
                  // gives ratio 2 and size 120x240 at radius 240. A missing texture leaves its
                  // sunItems entry null.
                  float textureRatio = (float)avatarTextures[i].height / avatarTextures[i].width;
                  Vector2 itemSize = new Vector2(wheelRadiusX / textureRatio, wheelRadiusX);
                  this.sunItems[i] = SunSprite.CreateSpriteFromTexture(
                      "Item_" + i, transform, itemSize, avatarTextures[i], false);
                  this.sunItems[i].ItemId = i;
               }
            }
            if(avatarTexturesHl[0] == null) avatarTexturesHl = null;
            this._loaded = true;
         }
         else
         {
            // With no avatars the task quits and the wheel is never created.
            Quit("Not set Avatars");
            return;
         }

         // Creating points
         Vector3 localScale = new Vector3(ScreenWidth * 0.8f, wheelRadiusX * 0.5f, ScreenWidth * 0.8f);
         this.avatarsWheel = WheelAiming.CreateNewInstance("AvatarsWheel", transform, localScale, new Vector3(0f, 0f, 0f));
         this.avatarsWheel.CreatePointsObjW(avatarTextures.Length, this.sunItems, 1f, true, 
            ttsTag, true, true);
         this.avatarsWheel.transform.localEulerAngles = new Vector3(-14f, 0f, 0f);
         this.avatarsWheel.transform.localPosition = new Vector3(0f, -padding * 20, -ScreenWidth * 0.45f);
         this.avatarsWheel.SubscribeOnSelectItem(this.SetSelectionEffect);

         // Entry positions are avatar indices and empty entries are skipped, so ";Bob;" becomes
         // {1: "Bob"}.
         string[] nicksLoaded = PlayerPrefs.GetString("AvatarNicks", string.Empty).Split(new char[] { ';' });
         avatarNicksList.Clear();
         for(int i = 0; i < nicksLoaded.Length; i++)
         {
            if(!string.IsNullOrEmpty(nicksLoaded[i])) avatarNicksList.Add(i, nicksLoaded[i]);
         }
         // Starts the wheel on the currently stored avatar.
         avatarsWheel.SetToItemIdx(AvatarsScene.avatarList.IndexOf(avatarStr));

         if(HandHelper.isInAutoTest)
         {
            bActivateHelper = true;
            isHelperAnimated = false;
         }
      }

      /// <summary>
      /// Shows the saved nick for the item if it has one, otherwise its translated name, then makes
      /// this item the current avatar.
      /// </summary>
      private void SetSelectionEffect(int itemInx)
      {
         string title = avatarNicksList.ContainsKey(itemInx) && !string.IsNullOrEmpty(avatarNicksList[itemInx]) ? 
            avatarNicksList[itemInx] : Localization.Translate(answers[itemInx].imageTexts[0]);
         answerBubble.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(title, string.Empty, answerBubbleAreaSize, true);

         // Plays the swipe sound only when the selection actually changes.
         if(itemInxLast != itemInx) soundControl.PlayRandomAudio(soundControl.swipes, "swipe_");
         avatarStr = avatarList[itemInx];
         itemInxLast = itemInx;
      }

      private void Update()
      {
         if(!this.InitBaseTaskUpdate()) return;

         if(sunInputText != null) sunInputText.UpdateInputText();

         // Helper animation is allowed when there is no wheel or while it is being dragged.
         isCanAnimHelper = avatarsWheel == null || avatarsWheel.IsWheelDrag;
         if(InputS.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out RaycastHit raycastHit, RayDistance))
         {
            string goName = raycastHit.collider.transform.name;
            // Clicking the bubble or the field keeps editing; any other hit ends it.
            if(sunInputText != null && goName != "AnswerBubble" && goName != "SunInputText")
            {
               if(!string.IsNullOrEmpty(sunInputText.Text))
               {
                  if(!avatarNicksList.ContainsKey(itemInxLast))
                     avatarNicksList.Add(itemInxLast, sunInputText.Text);
                  else
                     avatarNicksList[itemInxLast] = sunInputText.Text;
                  
                  string title = avatarNicksList[itemInxLast];
                  answerBubble.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(title, string.Empty, answerBubbleAreaSize, true);

                  // Writes one entry per avatar, each ended by ';', e.g. three avatars with a nick
                  // only at index 1 give ";Bob;;", which the loader reads back as {1: "Bob"}.
                  string strSave = string.Empty;
                  for(int i = 0; i < avatarList.Count; i++)
                  {
                     strSave += (avatarNicksList.ContainsKey(i) ? avatarNicksList[i] : string.Empty) + ";";
                  }
                  PlayerPrefs.SetString("AvatarNicks", strSave);
               }
               // The field is removed even when its text is empty, leaving any earlier nick
               // unchanged.
               Destroy(sunInputText.gameObject);
               sunInputText = null;
            }
         }
         // Reset each frame, so the flag never stays set past one Update.
         isAnswerGiven = false;
      }

      public override void SetPause(bool value)
      {
         base.SetPause(value);
         // Disabling the component stops Update while paused.
         enabled = !value;
      }

      /// <summary>
      /// The first avatar applied becomes the default if none is set. In profile mode the user name
      /// and id are set from it. A changed avatar reloads prefs and resets the last lesson in
      /// profile mode, and refreshes scores in every mode, before the avatar is stored and a
      /// "WizardAvatar" event is sent.
      /// </summary>
      private void SetSelectedAvatar(int idx)
      {
         if(Settings.AvatarDef == string.Empty) Settings.AvatarDef = avatarStr;
         if(isUserProfile) User.SetUserNameAndId(AvatarUserName, idx);
         if(Settings.Avatar != avatarStr)
         {
            if(isUserProfile)
            {
               UserPrefs.LoadFromDisk();
               HomeScene.lessonNumberLast = 0;
            }
            Scores.RefreshScoreForUsersAndLessonsJson();
         }
         Settings.Avatar = avatarStr;
         Main.UpdateUserProps(true);
         const string ev_name = "WizardAvatar";
         Dictionary<string, object> evProps = new Dictionary<string, object>();
         evProps.Add("avatar", CyvibexController.avatarStr);
         Main.SendEvent(ev_name, evProps);
      }

      /// <summary>
      /// Applies the selection before notifying the main script and loading home, and destroys this
      /// scene last.
      /// </summary>
      private void OnClickOkBtn(int btnIdx)
      {
         SetSelectedAvatar(itemInxLast);
         mainScript.OnAccountSceneDone();
         LoadHome(false, true);
         HomeScene.Instance.RefreshScene(false, false);
         Destroy(gameObject);
      }

      /// <summary>
      /// If no avatar was ever chosen, the first list entry is applied; this needs avatarList to be
      /// non-empty.
      /// </summary>
      protected override void OnDestroyTask()
      {
         if(string.IsNullOrEmpty(avatarStr))
         {
            avatarStr = avatarList[0];
            SetSelectedAvatar(0);
         }

         base.OnDestroyTask();
      }
      #endregion
   }
}
