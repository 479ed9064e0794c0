/*
 * A media card in the UI that shows a thumbnail, a play/pause status badge, a play counter, a
 * price label with a lock, a share button and title texts. It also keeps a static, file-backed
 * table of play counts and last-play times that all cards share. CreateIcon builds the child
 * objects first and then InitIcon finds some of them by path, so the two must run in that order.
 * Progress and purchase calls then refresh the counter, the unlistened marker and the badge. The
 * counter text is read from PlayerPrefs or from the static table.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Cyvibex.Controllers;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Handlers;

namespace Cyvibex.Controllers
{
    public class MediaIcon : CyvibexController
    {
        /// <summary>
        /// Play shows the pause glyph; Stop and Pause both show the play glyph.
        /// </summary>
        public enum StatusA
        { Stop, Play, Pause };

        private StatusA status = StatusA.Stop;

        public int iconIdx = -1;
        public int shareIconIdx = -1;

        public global::Handlers.PriceLabel priceLabel;

        SunSprite statusSpr;
        SunSprite statusIconSpr;
        GameObject downloadObj = null;
        Cyvibex.TaskScripts.Common.CircleTimerScript circleTimerScript;
        public Handlers.ButtonS_UI shareBtn;

        ISunText playsCounter;
        SunSprite unlistenedMarker;

        public Vector2 prefSize;

        public bool isDownloded = false;
        public bool isPuchcased = false;
        private string id;
        public string mediaPath;

        private static readonly string dataFileNameOld = "/mediaPlaysCount.byte";
        private static readonly string dataFileNameTemp = "/mediaPlaysCount.bytes";
        private static readonly string dataFileName = "/lessons/mediaPlaysCount.bytes";
        /// <summary>
        /// One table is shared by every icon and is rewritten to disk on each SetPlayCount. Each
        /// key maps to a play count and the time of the last play. UpdatePlaysCounter looks entries
        /// up by the media file name.
        /// </summary>
        private static Dictionary<string, Tuple<uint,DateTime>> playsCountDic = new Dictionary<string, Tuple<uint, DateTime>>();

        /// <summary>
        /// Only the x scale is used, so the height is also scaled by x and any separate y scale is
        /// ignored.
        /// </summary>
        public Vector2 Size { get { return prefSize *  transform.localScale.x; } }
        public string Id { get { return id; } }
        /// <summary>
        /// This is true only when a path is set and the file is present in Storage at the moment of
        /// the call.
        /// </summary>
        public bool IsDownloaded { get { return !String.IsNullOrEmpty(mediaPath) && Storage.FileExists(mediaPath); } }
        public bool isPurchased;

        public string TitleText { get { return title.text; } }
        public string DescriptionText { get { return description.text; } }
        ISunText title;
        ISunText description;
        public float pausedAt = 0;
        /// <summary>
        /// This stops the counter from refreshing more than once per play; UpdatePlayProgress
        /// clears it when progress returns to 0 or below.
        /// </summary>
        private bool counterUpdated = false;

        public  Handlers.ButtonS iconButton;
        SunSprite iconImage;

        /// <summary>
        /// This is the side length of the square card; prefSize becomes 300×300 from it.
        /// </summary>
        const float IconSizeDef = 300;
        public void SetTexts(string titleStr, string descriptionStr)
        {
            title.Pivot = new Vector2(0.5f, 0.0f);
            title.color = ColorUtils.cyvibexColors[CyvibexColors.MediaIconTitle];
            title.fontStyle = FontStyle.Normal;
            title.FontSize(40, 15);

            description.Pivot = new Vector2(0.5f, 0.0f);
            description.color = ColorUtils.cyvibexColors[CyvibexColors.MediaIconDescription];
            description.fontStyle = FontStyle.Normal;
            description.FontSize(40, 15);

            // Both texts are anchored at their bottom centre above the card's top edge. With a
            // description, the title sits 40 units up so the description fits below it at 13.
            // Without one, the title drops to 13.
            title.transf.localPosition = new Vector3(0, prefSize.y / 2 + (String.IsNullOrEmpty(descriptionStr) ?13:40), -1);
            description.transf.localPosition = new Vector3(0, prefSize.y / 2 + 13, -1);

            title.text = titleStr;
            description.text = descriptionStr;
        }

        private RadialProgress radialProgress;

        SimpleTimer simpleTimerObj;

        public static int IconsColumnCount
        {
            get { return 1; }
        }

        /// <summary>
        /// The stored count stays the same and the timestamp becomes now. An unknown key is added
        /// with a count of 0. The table file is rewritten either way.
        /// </summary>
        public static void RefreshLastPlayTime(string key) {
            SetPlayCount(key, GetPlayCount(key));
        }

        public static TimeSpan GetTimeSinceLastPlay(string key) {
            if (!playsCountDic.ContainsKey(key)) {
                // For a key with no entry, the result is a span of about zero.
                return DateTime.Now - DateTime.Now;
            }
            return DateTime.Now - playsCountDic[key].Item2;
        }

        public static int GetPlayCount(string key) {
            if (!playsCountDic.ContainsKey(key)) {
                return 0;
            }
            return (int)playsCountDic[key].Item1;
        }

        /// <summary>
        /// Any existing entry for the key is replaced, its time is set to now, and the whole table
        /// is saved at once.
        /// </summary>
        public static void SetPlayCount(string key, int val) {
            var t = new Tuple<uint, DateTime>((uint)val, DateTime.Now);
            if (playsCountDic.ContainsKey(key)) {
                playsCountDic[key] = t;

            } else {
                playsCountDic.Add(key, t);
            }

            SavePlaysCount();
        }

        /// <summary>
        /// Each record is a ushort key length, the ASCII key bytes, a uint32 play count, and a
        /// uint32 count of whole minutes since DateTime(0). For example, the key "a.mp3" takes 2 +
        /// 5 + 4 + 4 = 15 bytes.
        /// </summary>
        public static void SavePlaysCount() {
            long index = 0;
            long fileSize = 0;
            //calc filesize
            foreach (var item in playsCountDic) {
                // The buffer size is computed in a first pass, so the second pass can copy each
                // field at a running offset.
                fileSize += sizeof(System.UInt16) + item.Key.Length + sizeof(System.UInt32) + sizeof(System.UInt32);
            }
            var buf = new byte[fileSize];
            foreach (var item in playsCountDic) {
                try {
                    if (String.IsNullOrEmpty(item.Key)) {
                        continue;
                    }
                    BitConverter.GetBytes((ushort)item.Key.Length).CopyTo(buf, index);
                    index += sizeof(System.UInt16);
                    Encoding.ASCII.GetBytes(item.Key).CopyTo(buf, index);
                    index += item.Key.Length;
                    BitConverter.GetBytes(item.Value.Item1).CopyTo(buf, index);
                    index += sizeof(System.UInt32);

                    //add last play date in minutes for purging
                    double mins = (item.Value.Item2 - (new DateTime(0))).TotalMinutes;
                    BitConverter.GetBytes((uint)mins).CopyTo(buf, index);
                    index += sizeof(System.UInt32);

                } catch (IndexOutOfRangeException ex) {
                    Debug.Log("SaveLessonSizeDict: " + ex.Message);
                }
            }

            // The file is written at the path under /lessons, which is the only path
            // LoadPlaysCount reads directly.
            Storage.WriteBytes(dataFileName, buf);
        }

        /// <summary>
        /// The older file has no time field, so every entry gets the current time. The file is
        /// deleted right after it is read, and the table is saved again in the current format so
        /// later loads use the new path.
        /// </summary>
        public static bool LoadPlaysCountOld() {
            var buf = Storage.ReadBytes( dataFileNameOld);
            Storage.DeleteFile(dataFileNameOld);
            if (buf != null) {
                var index = 0;
                // Loading replaces the table rather than merging into it.
                playsCountDic.Clear();
                while (index < buf.Length) {
                    try {
                        var length = BitConverter.ToUInt16(buf, index);
                        index += sizeof(UInt16);
                        var key = Encoding.ASCII.GetString(buf, index, length);
                        index += length;

                        var val = BitConverter.ToUInt32(buf, index);
                        index += sizeof(UInt32);

                        playsCountDic.Add(key, new Tuple<uint, DateTime>(val, DateTime.Now));
                    }
                    catch (ArgumentException ex) {
                        Debug.Log("mediaPlaysCount.byte file has wrong size: " + ex.Message);
                        break;
                    }
                }
                SavePlaysCount();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The old file takes priority and leads to a conversion. Otherwise, a file left at the
        /// temp path is moved to the lessons path before reading. The method returns false when
        /// nothing could be read, and in that case the table is left as it was.
        /// </summary>
        public static bool LoadPlaysCount() {
            if(Storage.FileExists(dataFileNameOld)) {
                return LoadPlaysCountOld();
            }

            if (Storage.FileExists(dataFileNameTemp)) {
                Storage.FileCopy(dataFileNameTemp, dataFileName);
                Storage.DeleteFile(dataFileNameTemp);
            }

            var buf = Storage.ReadBytes(dataFileName);
            if (buf != null) {
                var index = 0;
                playsCountDic.Clear();
                while (index < buf.Length) {
                    try {
                        //key
                        var length = BitConverter.ToUInt16(buf, index);
                        index += sizeof(UInt16);
                        var key = Encoding.ASCII.GetString(buf, index, length);
                        index += length;
                        //play count
                        var val = BitConverter.ToUInt32(buf, index);
                        index += sizeof(UInt32);
                        //mins diff
                        var mins = BitConverter.ToUInt32(buf, index);
                        index += sizeof(UInt32);

                        // The stored minute count is turned back into an absolute time by adding
                        // it to DateTime(0), the reverse of SavePlaysCount.
                        playsCountDic.Add(key, new Tuple<uint, DateTime>(val, new DateTime(0).AddMinutes(mins)));
                    }
                    catch (ArgumentException ex) {
                        Debug.Log("lessonSizes.byte file has wrong size: " + ex.Message);
                        break;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// The child names "Frame", "Counter" and "Status" are relied on later: InitIcon finds
        /// "Frame/Counter" by path.
        /// </summary>
        private void CreateIconPrefab() {
            prefSize = Vector2.one * IconSizeDef;

            var collider = gameObject.AddComponent<BoxCollider>();
            // The collider is inset by padding, so taps near the edge of the card don't hit it.
            collider.size = new Vector3(prefSize.x - padding, prefSize.y - padding);

            //Add Button to whole card
            iconButton = gameObject.AddComponent<Handlers.ButtonS>();
            iconButton.ScaleDef = 1;
            iconButton.SetNotScaleOnClick = true;
            iconButton.muteClickSound = true;

            gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(prefSize.x, prefSize.y);
            Canvas cnvs = gameObject.AddComponent<Canvas>();
            cnvs.renderMode = RenderMode.WorldSpace;
            cnvs.pixelPerfect = false;
            cnvs.overrideSorting = true;
            cnvs.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;

            downloadObj = new GameObject("Download");
            downloadObj.transform.SetParent(transform);
            downloadObj.transform.localPosition = new Vector3(0, 0, -0.5f);
            radialProgress = downloadObj.AddComponent<RadialProgress>();

            //Create Frame + Button
            var frameSprite = SunSprite.CreateSpriteFromCollection("Frame", transform, prefSize, "TaskCollection", "thumbBorder", false, false, 0.5f, 1f, TaskScripts.Common.TaskUtils.Anchor.MiddleCenter);
            frameSprite.transform.localPosition = new Vector3(0, 0, -1);

            // This button is created only to borrow its play icon sprite; it is destroyed below.
            var playbtn = ButtonS_UI.CreateButtonS(frameSprite.transform, new Vector3(0, -prefSize.y / 2 + 55, -3), ButtonTypes.Play, ButtonColors.Red, "", 0);

            statusSpr = SunSprite.CreateSpriteFromAtlas("Status", frameSprite.transform, new Vector2(70, 70), "ButtonIconsAtlas", "button2");
            statusIconSpr = playbtn.IconSprite;
            // The icon is moved under the status badge before the button is destroyed, so it
            // survives the Destroy call.
            statusIconSpr.transform.SetParent(statusSpr.transform);
            statusIconSpr.transform.localPosition = new Vector3(0, 0, -0.1f);
            statusIconSpr.Color = ColorUtils.cyvibexColors[CyvibexColors.Black];
            statusSpr.gameObject.AddComponent<CircleTimerScript>();
            statusSpr.transform.localPosition = new Vector3(0, -prefSize.y / 2 + 55, -1.5f);

            Destroy(playbtn.gameObject);

            //Icon
            iconImage = SunSprite.CreateSpriteFromTexture("Icon", this.transform, prefSize * 0.95f, new Texture2D(2, 2), false, false, 0, 0, TaskUtils.Anchor.MiddleCenter, "");
            // A z of 0.1 keeps the thumbnail behind the frame at -1 and the badges further
            // forward.
            iconImage.transform.localPosition = new Vector3(0, 0, 0.1f);

            //Create Counter Prefab
               var counter = SunSprite.CreateSpriteFromCollection("Counter", frameSprite.transform, new Vector2(50, 50),"FrameCollection","circleR40", false, false, 0.5f, 0.625f, TaskUtils.Anchor.MiddleCenter, false);
            counter.transform.localPosition = new Vector3(prefSize.x / 2 - 25, prefSize.y / 2 - 25, -1);

            var lockListenSize = new Vector2(70, 70);
            var lockListenSprite = Utils.SunSprite.CreateSpriteFromCollection("lock",  frameSprite.transform, lockListenSize,  AppConfig.flavor == AppConfig.Flavor.ElriRa ? "LessonsIconsCollection_G4k" : "LessonsIconsCollection", "icon-lock");
            lockListenSprite.transform.localPosition = new Vector3(prefSize.x / 2 - lockListenSize.x * 0.3f, prefSize.y / 2 - lockListenSize.y * 0.3f, -1.5f);

            Vector2 sizePriceLabel = new Vector2(100, 30);
            priceLabel = global::Handlers.PriceLabel.Init(frameSprite.transform, sizePriceLabel, 0, ColorUtils.cyvibexColors[CyvibexColors.White]);
            // The price label is placed left of the lock by 0.8 of its own width. The lock is then
            // parented under it, so hiding the price label in Paid hides the lock as well.
            priceLabel.transform.localPosition = lockListenSprite.transform.localPosition + new Vector3(-0.8f * priceLabel.Size.x, 0, 0.5f);
            lockListenSprite.transform.SetParent(priceLabel.transform);

            //Title
            title = UTextCreate.CreateUiTextGO(this.gameObject, "Title", true);
            description = UTextCreate.CreateUiTextGO(this.gameObject, "Discript", true);
            title.TextContainerSize = new Vector2(prefSize.x + 2 * padding, prefSize.y * 0.3f);
            description.TextContainerSize = new Vector2(prefSize.x + 2 * padding, prefSize.y * 0.2f);

            //Unlistened marker (mini circle in the upper right corner of the icon)
            Vector2 unlistenedMarkerSize = new Vector2(80, 80) * 0.6f;
            unlistenedMarker = SunSprite.CreateSpriteFromAtlas("UnlistenedMarker", this.transform, unlistenedMarkerSize,
                "ButtonIconsAtlas", "circleR40", false, false, 0f, 0.5f);
            unlistenedMarker.transform.localPosition = new Vector3(prefSize.x / 2 - unlistenedMarkerSize.x / 2, prefSize.y / 2 - unlistenedMarkerSize.y / 2, -2);
            var unlistenedMarkerIcon = SunSprite.CreateSpriteFromAtlas("UnlistenedMarkerColor", unlistenedMarker.transform, unlistenedMarkerSize * 0.75f,
               "ButtonIconsAtlas", "circleR40", false, false, 0f, 0.5f);
            unlistenedMarkerIcon.Color = ColorUtils.cyvibexColors[CyvibexColors.Red];
            unlistenedMarkerIcon.transform.localPosition = new Vector3(0, 0, -0.1f);

            var buttonType = (ButtonTypes)(Application.platform == RuntimePlatform.Android ? (int)ButtonTypes.ShareAndroid : (int)ButtonTypes.ShareiOS);
            // The share button is a square four paddings wide, placed in the card's top-left
            // corner and inset by half its size. It stays hidden until CanBeShared is called.
            var offset = Vector2.one * padding * 4;
            var sub = new Vector3(-prefSize.x * 0.5f + offset.x * 0.5f, prefSize.y * 0.5f - offset.y * 0.5f, -padding * 0.1f);
            shareBtn = ButtonS_UI.CreateButtonS(this.transform, sub, buttonType, offset, ButtonColors.Red, "", 0, false, "");
            shareBtn.ButtonSprite.SetSprite("circleR40");
            shareBtn.ButtonColor = ColorUtils.cyvibexColors[CyvibexColors.White];
            shareBtn.IconSprite.Color = ColorUtils.cyvibexColors[CyvibexColors.Black];
            shareBtn.name = "shareBtn";
            shareBtn.isVisible = false;
        }

        /// <summary>
        /// The id is set only after the hierarchy is built and before InitIcon, and InitIcon
        /// depends on the children that CreateIconPrefab creates.
        /// </summary>
        public static MediaIcon CreateIcon(string id, string imagePath)
        {
            GameObject k = new GameObject("MusicIconUI");
            var ic = k.AddComponent<MediaIcon>();
            ic.CreateIconPrefab();

            ic.id = id;
            ic.InitIcon(imagePath);

            return ic;
        }

        public RadialProgress RadialProgress
        {
            get { return radialProgress; }
        }

        private void InitIcon(string imagePath)
        {
            unlistenedMarker.gameObject.SetActive(false);
            // The texture arrives through a callback. If the card was destroyed before it arrived,
            // Unity's overloaded null check on `this` makes the callback return without touching
            // the dead sprite.
            Storage.GetTexture(imagePath, (Texture2D tex) =>
                {
                    if (tex)
                    {
                        if (this == null) { return; }
                        var renderer = iconImage.SprRenderer;
                        if (renderer != null)
                        {
                            renderer.material.mainTexture = tex;
                        }
                    }
                });

			// The counter text is created once per icon; on later calls the existing text is kept.
			if (playsCounter == null) {
				var counter = transform.Find ("Frame/Counter").gameObject;
				playsCounter = UTextCreate.CreateUiTextGO (counter.gameObject, "CounterText", true);
				playsCounter.TextContainerSize = new Vector2 (40, 20);
				playsCounter.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
				playsCounter.FontSize (20, 14);
			}
            playsCounter.transf.parent.gameObject.SetActive(!disableAudioPlaysCounter);

            circleTimerScript = statusSpr.GetComponentInChildren<CircleTimerScript>();
            circleTimerScript.SetShowMode(false, false, 0.95f, 14, ColorUtils.cyvibexColors[CyvibexColors.Yellow], 35);
        }

        public Texture2D GetTextureForShare()
        {
            Texture2D texIcon = null;
            var renderer = iconImage.SprRenderer;
            if (renderer != null)
            {
                texIcon = (Texture2D)renderer.material.mainTexture;
            }
            else
            {
                texIcon = TaskUtils.CreateTexture2x2(Color.gray);
            }
            return texIcon;
        }

        /// <summary>
        /// A negative value shows the timer's -1 state and is treated as 0, which re-arms counting.
        /// Values above 100 are ignored. The first value above ListenedThreshold in a play
        /// refreshes the counter once. For example, 10, 60, 90 and then 0 refreshes only at the
        /// first value past the threshold, and resets at 0.
        /// </summary>
        public void UpdatePlayProgress(int progress) {
            if (progress < 0) {
                circleTimerScript.UpdateProgress(-1, false);
                progress = 0;
            } else if (progress <= 100) {
                circleTimerScript.UpdateProgress(progress, false);

                if (progress > AudioControlBase.ListenedThreshold && !counterUpdated)
                {
                    UpdatePlaysCounter();
                    counterUpdated = true;
                }
            }

            if (progress == 0)
            {
                counterUpdated = false;
            }
        }

        /// <summary>
        /// This method shows the count but does not increase it. mediaPath must be set, because the
        /// file name is cut out of it after the last '/'.
        /// </summary>
        public void UpdatePlaysCounter() {
            string fileName = mediaPath.Substring(mediaPath.LastIndexOf('/') + 1);
            //remove query params
            var endParam = fileName.IndexOf("?");
            // A query string is dropped, so ".../song.mp3?x=1" gives "song.mp3". A '?' at index 0
            // is left in place.
            if (endParam > 0) {
                fileName = fileName.Substring(0, endParam);
            }
            // A positive PlayerPrefs value wins; otherwise the shared table is used, which gives 0
            // for unknown files.
            int localCounter = PlayerPrefs.GetInt(fileName, 0);
            if (localCounter <= 0)
            {
                localCounter = GetPlayCount(fileName);
            }

            if (playsCounter != null)
            {
                playsCounter.text = localCounter.ToString();

                if (!playsCounter.transf.parent.gameObject.activeSelf)
                {
                    // A badge that was hidden is shrunk to almost nothing first, so the DOScale to
                    // one below makes it pop in over 0.3 s.
                    playsCounter.transf.parent.localScale = CyvibexController.nearZeroVector;
                }
                playsCounter.transf.parent.gameObject.SetActive(!disableAudioPlaysCounter && localCounter > 0);
                unlistenedMarker.gameObject.SetActive(localCounter == 0);

                if (playsCounter.transf.parent.gameObject.activeSelf)
                    playsCounter.transf.parent.DOScale(Vector3.one, 0.3f);
            }

            // This overrides the marker set above: the red dot appears only for an unplayed item
            // that has no visible price.
            unlistenedMarker.gameObject.SetActive(localCounter == 0 && !priceLabel.gameObject.activeSelf);
        }

        public void SetScore(int price)
        {
            priceLabel.Price = price;
        }

        public int GetScore()
        {
            return priceLabel.Price;
        }

        public void CanBeShared()
		{
			shareBtn.isVisible = true;
		}

        /// <summary>
        /// Hiding the price label also hides the lock under it, and the counter refresh then lets
        /// the unlistened marker appear.
        /// </summary>
        public void Paid() {
            isPuchcased = true;
            priceLabel.gameObject.SetActive(false);
            UpdatePlaysCounter();
        }

        public void DiscountLable(bool enable = false) {
            priceLabel.ShowDiscount(enable);
        }

        public StatusA Status {
            set {
                status = value;
                SetSpriteForStatus(status);
            }
            get { return status; }
        }

        private void SetSpriteForStatus(StatusA value){
            if (statusIconSpr == null){return;}

            var statusSprName = "playIcon";

            if ( value == StatusA.Play) {
                statusSprName = "pauseIcon";
            }

            statusIconSpr.SetSprite(statusSprName);
        }

        /// <summary>
        /// This polls every 0.1 s until the file exists, for at most 90000 tries, which is about
        /// 9000 seconds.
        /// </summary>
        private IEnumerator TestOnFileExist(string path) {
            if (simpleTimerObj == null) {
                simpleTimerObj = SimpleTimer.CreateInstance(this.transform);
            }

            for (int i = 0; !Storage.FileExists(path) && i < 90000; i++) {
                yield return new WaitForSeconds(0.1f);
            }

            if (simpleTimerObj != null) {
                Destroy(simpleTimerObj);
            }
        }

        private void AnimateDownloadIcon(bool animate) {
            Transform trf;

            // If no child exists at this path, the method does nothing.
            trf = transform.Find("Frame/Status/Download/arrow_down");
            if (trf != null) {
                // Any running scale tween is finished first, so repeated calls don't stack yoyo
                // loops. The loop pulses between 1 and 1.25 every 0.2 s until it is stopped.
                trf.DOComplete();
                if (animate) {
                    trf.DOScale(1.25f, 0.2f).SetLoops(-1, LoopType.Yoyo);
                } else {
                    trf.localScale = new Vector3(1, 1, 1);
                }
            }
        }

        //SubscribeOn... methods
        Action<int> OnReplayClick, OnRewindDownClick, OnRewindUpClick;

		/// <summary>
		/// Each Subscribe method replaces the previous callback instead of adding to it.
		/// </summary>
		public void SubscribeOnReplayClick( Action<int> callback )
		{
			OnReplayClick = callback;
		}


        public void SubscribeOnRewindDownClick(Action<int> callback) {
            OnRewindDownClick = callback;
        }

        public void SubscribeOnRewindUpClick(Action<int> callback) {
            OnRewindUpClick = callback;
        }

        public void UpdateProgress(float progress) {
            if (radialProgress != null) {
                radialProgress.UpdateProgress((int)progress);
            }
        }

        /// <summary>
        /// For example, level 2, number 5 and resolution 256 give
        /// "/lessons/icons/level2/raster/256/5.png".
        /// </summary>
        public static string GetIconPathForLesson(Lesson lesson_, int resolution) {
            return "/lessons/icons/level" + lesson_.level + "/raster/" + resolution + "/" + lesson_.number + ".png";
        }

        
    }

}
