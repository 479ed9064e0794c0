/*
 * Builds a choose-answers task from its lesson JSON. UpdateFromJson runs the base parse first,
 * then reads additional_data, then the data section. It settles view and viewStr, applies
 * view-specific settings and builds the Answer array. For music and audio-story views it also
 * fills musicAddonDataset, adds song paths to the static ShopScene lists and registers an album in
 * BackgrdMusicController.audioAlbums. It ends by clamping the correct-answer bounds and calling
 * SetAnswType, which picks the answer type and star count. The other members are queries over the
 * parsed answers, the thumbnail name for the view, and a setter that appends music entries as
 * answers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using Cyvibex.Common;
using Cyvibex.Models.TaskParts;
using Cyvibex.Controllers;
using Cyvibex.Utils;
using Cyvibex.TaskScripts;

namespace Cyvibex.Models.Tasks
{
    /// <summary>
    /// Members used here but not declared here, such as viewStr, tailTop, imagePath,
    /// isAnswersItemAlwaysCorrect, minAnswerCount, AnswerStarsCount, Mode, pauseOnHintsPanel,
    /// title, lesson, areas, taskId and shop_tag, are inherited from TaskWithResult.
    /// </summary>
    public class TaskChooseAnswers : TaskWithResult
    {
        public bool onlyTextInAnswers = false;
        public string text = null;
        public string bubbleText = null;
        /// <summary>
        /// In the images and bubble views this holds the bubble's overlaps_by value. In the drop
        /// view it holds data.overlap_scale instead.
        /// </summary>
        public float itemOverlaps = 0;
        public string bubblePosition = null;
        public string textBefore = null;
        public string textAfter = null;
        public Answer[] answers;

        /** Determines if answers are going to be presented in a randomized order. */
        public bool shuffleAnswers = false;

        /** How many answers is required. */
        public Choice choice = Choice.Single;

        /** How many correct answers should match up task. */
        public int minCorrectAnswers;
        /// <summary>
        /// Both bounds are clamped to the range 0 to answers.Length near the end of UpdateFromJson.
        /// SetAnswType relies on that clamp when it compares them with the answer count.
        /// </summary>
        public int maxCorrectAnswers;

        /** How answers are going to be displayed. */
        public View view = View.Default;

        /** Is image will show, text or both. */
        public int imageMode;

        /** In which shape answer will be fininshed. */
        public ItemType itemType = ItemType.Circle;

        /** Is image is filling place, or it has some original size. */
        public bool isFillShape = false;

        /** Is carousel with 3d paramerters. */
        public bool isCarousel3d = false;

        public bool isAnswersInTitle = false;
        public bool keepAnswersOnDone = false;
        /// <summary>
        /// The carousel 3D values come from additional_data.carousel3d first. The data.carousel3d_*
        /// keys replace them when data.carousel3d_height is positive.
        /// </summary>
        public float c3dHeight;
        public int c3dRadiuseV;
        public int c3dRadiuseH;
        public int c3dposYPc;
        public int c3dImageHeight;

        public String[] tracksPath;

        /** Indicates that all answers are correct. */
        public bool allAnswersCorrect;

        /** Additional additionalView types. */
        public bool isAdditionalView = false;

        public bool checkMarkDisable;
        public bool isSpineMode = false;
        public bool isCustomized = false;
        /// <summary>
        /// A value of 0 means no scale was given, because it is only assigned when
        /// data.answer_img_scale is a JSON number.
        /// </summary>
        public float answersScale = 0;

        /** How many answers move to hint controll at begin. */
        public int answersToShow = 2;

        /** For notification panel. */
        public int easyModeLevelUpTo = -1;

        /** Target number of answer for hand animation. */
        public int handAnswerTarget = -1;

        /// <summary>
        /// The texts and colors in this struct are filled only for the toggle view, one entry per
        /// semicolon-separated item.
        /// </summary>
        public ToggleControlData toggleControlData;
        public bool allowSharingAndSaving;
        public bool sharedAnswersBackground = true;
        /// <summary>
        /// The snake grid size can come from additional_data.geometry, truncated from floats, or
        /// from data.geometry_width/height clamped to 6..15. The data keys are read last whenever
        /// the final view string is "snake".
        /// </summary>
        public int colNum;
        public int rowNum;
        public string alphabet = null;

        /// <summary>
        /// The alias is chosen from viewStr. Values that are empty, unlisted, or in the story,
        /// music, video, shop and user_info group keep "tn_chooseanswers". For example,
        /// "carousel_3d" gives "tn_carousel" and "default" gives "tn_chooseanswers_basic".
        /// </summary>
        public override string ThumbnailAlias
        {
            get
            {
                string thumbnailAlias = "tn_chooseanswers";
                if (!string.IsNullOrEmpty(viewStr))
                {
                    switch (viewStr)
                    {
                        case "story_scene":
                        case "audio_story":
                            break;
                        case "music_scene":
                        case "music_default":
                        case "video_scene":
                        case "shop_scene":
                        case "shop_scene_new":
                        case "user_info":
                            break;
                        case "carousel":
                        case "carousel_3d":
                            thumbnailAlias = "tn_carousel";
                            break;
                        case "default":
                            thumbnailAlias = "tn_chooseanswers_basic";
                            break;
                        case "opposites":
                            thumbnailAlias = "tn_opposites";
                            break;
                        case "positioned_buttons":
                            thumbnailAlias = "tn_positioned";
                            break;
                        case "sort":
                            thumbnailAlias = "tn_sort";
                            break;
                        case "image_pairs":
                            thumbnailAlias = "tn_chooseanswers_pairs";
                            break;
                        case "snake":
                            thumbnailAlias = "tn_snake";
                            break;
                        case "toggle":
                            thumbnailAlias = "tn_chooseanswers";
                            break;
                    }
                }
                return thumbnailAlias;
            }
        }

        /// <summary>
        /// This method makes two passes: one to size the result and one to fill it with Answer.id
        /// values in array order. It returns null rather than an empty array when no answer is
        /// correct. For example, isCorrect {false,true,true} with ids {5,7,9} gives {7,9}. It
        /// requires answers to be set.
        /// </summary>
        public int[] GetCorrectAnswerIds()
        {
            int counter = 0;
            for (int i = 0; i < answers.Length; i++)
            {
                if (answers[i].isCorrect)
                    counter++;
            }

            if (counter > 0)
            {
                int[] result = new int[counter];
                counter = 0;
                for (int i = 0; i < answers.Length; i++)
                {
                    if (answers[i].isCorrect)
                    {
                        result[counter] = answers[i].id;
                        counter++;
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Gets the index of the preferred answer.
        /// </summary>
        /// <returns>The preferred answer index, or -1.</returns>
        public int GetPreferredAnswerId()
        {
            for (int i = 0; i < answers.Length; i++)
            {
                if (answers[i].isPreferred)
                {
                    return i;
                }
            }
            return -1;
        }

        ///<summary>
        ///  Auxiliary struct for the Music scene.
        ///</summary>
        public struct MusicAddonData
        {
            public int id;
            public string author;
            public string title;
            public string imagePath;
            public string audioPath;
            public string videoPath;
        }


        /// <summary>
        /// The colors array is built from the same semicolon-split layout as texts. Empty color
        /// entries become a zeroed Color.
        /// </summary>
        public struct ToggleControlData
        {
            public string[] texts;
            public Color[] colors; 
        }

        /// <summary>
        /// Gets or sets the music scene dataset.
        /// </summary>
        /// <value>The music scene dataset.</value>
        public MusicAddonData[] MusicSceneDataset
        {
            // The setter appends one new Answer per entry after any existing answers. For example,
            // 3 answers plus 2 entries gives 5, with entries at indexes 3 and 4. The entry's
            // author becomes text, title becomes imageTexts[0], and a missing audio path sets
            // isDefaultAudio. It never stores value, so the getter keeps returning the dataset
            // built by UpdateFromJson. Null or empty input changes nothing.
            set
            {
                if (value != null && value.Length > 0)
                {
                    int length = this.answers != null ? this.answers.Length : 0;
                    Answer[] newAnsws = new Answer[length + value.Length];
                    int j = 0;
                    for (int i = 0; i < newAnsws.Length; i++)
                    {
                        if (i < length)
                        {
                            newAnsws[i] = this.answers[i];
                        }
                        else
                        {
                            newAnsws[i] = new Answer();
                            newAnsws[i].imageSoundPath = value[j].audioPath;
                            newAnsws[i].isDefaultAudio = string.IsNullOrEmpty(value[j].audioPath);
                            newAnsws[i].imageVideoUrl = value[j].videoPath;
                            newAnsws[i].imagePaths = new string[] { value[j].imagePath };
                            newAnsws[i].text = value[j].author;
                            newAnsws[i].imageTexts = new string[] { value[j].title };
                            j++;
                        }
                    }
                    this.answers = newAnsws;
                }
            }
            get 
            {
                return musicAddonDataset;
            }
        }

        /// <summary>
        /// This is allocated only for the AudioStory and Music views, with one entry per answer. It
        /// stays null otherwise, which skips the album registration in UpdateFromJson.
        /// </summary>
        private MusicAddonData[] musicAddonDataset;

        /// <summary>
        /// The language "gb" is matched as "en". With no lgTags the answer is relevant unless
        /// shop_tag is "allButThisLg", in which case it is not. With lgTags, the result is tag
        /// membership, inverted under "allButThisLg". For example, tags {"en","de"} with language
        /// "gb" gives true normally and false under "allButThisLg".
        /// </summary>
        public bool IsAnswRelevantByLang(int answIdx)
        {
            var blockByLang = shop_tag == "allButThisLg";
            string lang = (Settings.Language == "gb") ? "en" : Settings.Language;
            if (answers[answIdx].lgTags != null || blockByLang)
            {
                if (answers[answIdx].lgTags != null)
                {
                    if (!blockByLang)
                        return answers[answIdx].lgTags.Contains(lang);
                    else
                        return !answers[answIdx].lgTags.Contains(lang);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates from json.
        /// </summary>
        /// <param name="obj">Object.</param>
        public override void UpdateFromJson(JSONNode obj)
        {
            // Base parsing runs first so the inherited members read later in this method are
            // already set.
            base.UpdateFromJson(obj);
            // additional data
            itemType = ItemType.Circle; // default
            JSONNode additionalDataNode = obj["additional_data"];
            if (null != additionalDataNode)
            {
                imageMode = additionalDataNode["image_mode"].AsInt;

                isSpineMode = additionalDataNode["is_spine_mode"].AsBool;
                checkMarkDisable = additionalDataNode["check_mark_disable"].AsBool;
                isCustomized = additionalDataNode["is_customized"].AsBool;

                var carousel3dDataNode = additionalDataNode["carousel3d"];
                // The mere presence of a non-null carousel3d object turns on 3D carousel mode,
                // even before the data section is read.
                if (null != carousel3dDataNode && !carousel3dDataNode.IsNull)
                {
                    isCarousel3d = true;

                    c3dHeight = carousel3dDataNode["height"].AsFloat;
                    c3dposYPc = carousel3dDataNode["position_y"].AsInt;
                    c3dRadiuseH = carousel3dDataNode["radius_h"].AsInt;
                    c3dRadiuseV = carousel3dDataNode["radius_v"].AsInt;
                }

                var typeDataNode = additionalDataNode["type"];
                if (null != typeDataNode && !typeDataNode.IsNull && typeDataNode.IsString)
                {
                    // additionalView
                    viewStr = typeDataNode.Value;
                    // Story, music and video are matched as substrings, so any type containing
                    // "story_scene" selects AudioStory. The remaining types must match exactly. An
                    // unknown type clears isAdditionalView and leaves view unchanged, but viewStr
                    // still takes the type string.
                    if (viewStr.IndexOf("story_scene") > -1)
                    {
                        view = View.AudioStory;
                        isAdditionalView = true;
                    }
                    else if (viewStr.IndexOf("music_scene") > -1 || viewStr.IndexOf("music_default") > -1)
                    {
                        view = View.Music;
                        isAdditionalView = true;
                    }
                    else if (viewStr.IndexOf("video_scene") > -1)
                    {
                        view = View.Video;
                        isAdditionalView = true;
                    }
                    else
                    {
                        isAdditionalView = true;
                        switch (viewStr)
                        {
                            case "shop_scene":
                                view = View.Shop;
                                break;
                            case "shop_scene_new":
                                view = View.Shop;
                                break;
                            case "user_info":
                                view = View.UserInfo;
                                break;
                            case "stickers_scene":
                                view = View.Stickers;
                                break;
                            default:
                                isAdditionalView = false;
                                break;
                        }
                    }
                }
				// The additional view key is read after type, so when both are strings this one's
				// value replaces viewStr.
				var viewDataNode = additionalDataNode["view"];
				if (null != viewDataNode && !viewDataNode.IsNull && viewDataNode.IsString)
				{
					// additionalView
					viewStr = viewDataNode.Value;
					switch (viewStr)
					{
						case "snake":
							view = View.Snake;
							isAdditionalView = true;

							var snakeGeometryDataNode = additionalDataNode["geometry"];
							if (snakeGeometryDataNode != null) 
							{
								// These geometry values are truncated from floats and not clamped
								// here.
								rowNum = (int)snakeGeometryDataNode["height"].AsFloat;
								colNum = (int)snakeGeometryDataNode["width"].AsFloat;
							}

							var snakeAlphabetDataNode = additionalDataNode["alphabet"];
							if (null != snakeAlphabetDataNode && !snakeAlphabetDataNode.IsNull && snakeAlphabetDataNode.IsString)
							{
								alphabet = snakeAlphabetDataNode.Value;
							}
							break;
						case "quiz":
							// The quiz view is added to Mode as a flag with OR, so flags already
							// set on Mode are kept.
							this.Mode |= ModeFlag.Quiz;
							isAdditionalView = true;
							break;
					}
				}
            }

            // task data
            JSONNode dataNode = obj["data"];
            // Both early returns in this method leave answers and the answer type as they were
            // before this call.
            if (dataNode == null || dataNode.IsNull)
            {
                Debug.LogWarning("No \"data\" section in JSON, quitting.");
                return;
            }

			if (dataNode["answer_img_scale"] != null && dataNode["answer_img_scale"].IsNumber)
			{				
				answersScale = dataNode["answer_img_scale"].AsFloat;
			}

            String strShape = dataNode["answer_shape"].Value;
            if (!String.IsNullOrEmpty(strShape) && strShape.Equals("circle"))
            {
                itemType = ItemType.Circle;
            }
            else if (!String.IsNullOrEmpty(strShape) && strShape.Equals("rectangle"))
            {
                itemType = ItemType.Rect;
            }
            else if (!String.IsNullOrEmpty(strShape) && strShape.Equals("square"))
            {
                itemType = ItemType.Square;
            }

            isFillShape = dataNode["fill_shape"].AsBool;
            answersToShow = dataNode["answers_to_show"].AsInt;

            if (dataNode["easy_mode_up_to_level"] != null)
            {
                easyModeLevelUpTo = dataNode["easy_mode_up_to_level"].AsInt;
            }
            if (dataNode["answers_have_check_mark"] != null)
            {
                // The JSON key has the opposite sense of the field. When present, it replaces the
                // check_mark_disable value read from additional_data.
                checkMarkDisable = !dataNode["answers_have_check_mark"].AsBool;
            }

            if (dataNode["answers_in_title"] != null)
            {
                isAnswersInTitle = dataNode["answers_in_title"].AsBool;
            }

            if (dataNode["shared_answers_background"] != null)
            {
                sharedAnswersBackground = dataNode["shared_answers_background"].AsBool;
            }

            if (dataNode["shuffle_answers"] != null)
            {
                shuffleAnswers = dataNode["shuffle_answers"].AsBool;
            }

            var answersJson = dataNode["answers"];
            if (null == answersJson || answersJson.IsNull)
            {
                Debug.LogWarning("No answers found, quitting.");
                return;
            }

            // choice
            choice = "single" == dataNode["choice"].Value ? Choice.Single : Choice.Multiple;
            minCorrectAnswers = dataNode["choice_options"]["min_correct_answers"].AsInt;
            maxCorrectAnswers = dataNode["choice_options"]["max_correct_answers"].AsInt;
            // This raster key is only used by the drop view, to set imagePath.
            var secondImageKey = dataNode["image"]["raster"].Value;

            // A recognised additional view keeps its own name. Otherwise data.view is used, and
            // "default" is the fallback when both are empty. For example, type "music_scene" keeps
            // viewStr "music_scene", the switch reaches its default branch, and view stays Music.
            viewStr = (isAdditionalView && !string.IsNullOrEmpty(viewStr)) ? viewStr : dataNode["view"].Value;
            viewStr = !string.IsNullOrEmpty(viewStr) ? viewStr : "default";

            // Cases that assign view without checking isAdditionalView replace a view chosen from
            // additional_data. The images, bubble and default cases keep it.
            switch (viewStr)
            {
                case "images":
                case "bubble":
                    // This branch reads bubble and its text without checking for null, unlike the
                    // carousel and opposites branches. The tail fields are only set when a tail
                    // object exists.
                    JSONNode bubbleNode1 = dataNode["bubble"];
                    bubbleText = bubbleNode1["text"].Value;
                    itemOverlaps = bubbleNode1["overlaps_by"].AsFloat;
                    bubblePosition = bubbleNode1["position"].Value;

                    var tailNode1 = bubbleNode1["tail"];
                    if (null != tailNode1 && !tailNode1.IsNull)
                    {
                        tailTop = tailNode1["top"].AsFloat;
                        tailLeft = tailNode1["left"].AsFloat;
                        if (tailNode1["orientation"].IsString)
                        {
                            tailOrient = tailNode1["orientation"].Value;
                        }
                    }

                    if (!isAdditionalView)
                        view = View.Images;
                    break;
                case "sort":
                    view = View.Sort;
                    // Sorting treats every answer item as correct.
                    isAnswersItemAlwaysCorrect = true;
                    break;
                case "positioned_buttons":
                case "advanced":
                    view = View.PositionedButtons;
                    break;

                case "carousel":
                case "clouds":
                    var bubbleNode4 = dataNode["bubble"];
                    if (null != bubbleNode4 && !bubbleNode4.IsNull)
                    {
                        var bubbleTextNode4 = bubbleNode4["text"];
                        if (null != bubbleTextNode4 && !bubbleTextNode4.IsNull)
                        {
                            bubbleText = bubbleTextNode4.Value;
                        }
                        var tailNode4 = bubbleNode4["tail"];
                        if (null != tailNode4 && !tailNode4.IsNull)
                        {
                            tailTop = tailNode4["top"].AsFloat;
                        }
                    }
                    view = View.Carousel;
                    break;
                // The "carousel_3d" name alone enables 3D mode, without an
                // additional_data.carousel3d object.
                case "carousel_3d":
                    isCarousel3d = true;
                    view = View.Carousel;
                    break;
                case "opposites":
                    var bubbleNode2 = dataNode["bubble"];
                    if (null != bubbleNode2 && !bubbleNode2.IsNull)
                    {
                        var bubbleTextNode2 = bubbleNode2["text"];
                        if (null != bubbleTextNode2 && !bubbleTextNode2.IsNull)
                        {
                            bubbleText = bubbleTextNode2.Value;
                        }
                    }
                    view = View.Opposites;
                    break;
                case "drop":
                    view = View.Drop;
                    isAnswersItemAlwaysCorrect = true;
                    if (!String.IsNullOrEmpty(secondImageKey))
                    {
                        imagePath = lesson.rasterImagesPath + secondImageKey;
                    }
                    itemOverlaps = dataNode["overlap_scale"].AsFloat;
                    if (dataNode["keep_answers_on_done"] != null)
                    {
                        keepAnswersOnDone = dataNode["keep_answers_on_done"].AsBool;
                    }
                    break;
                case "image_pairs":
                    view = View.ImagePairs;
                    itemType = ItemType.Square;
                    isFillShape = true;
                    // Setting both bounds to 100 is reduced to answers.Length by the later clamp.
                    // For example, with 6 answers both become 6, so SetAnswType picks
                    // MultiOnlyCorrect with 6 stars.
                    minCorrectAnswers = maxCorrectAnswers = 100;
                    isAnswersItemAlwaysCorrect = true;
                    pauseOnHintsPanel = true;
                    break;

                case "toggle":
                    {
                        view = View.Toggle;

                        // string toggle_texts
                        JSONNode toggleTextsNode = dataNode["toggle_texts"];
                        if (toggleTextsNode != null && !toggleTextsNode.IsNull && toggleTextsNode.IsString)
                        {
                            string toggleTextsStr = toggleTextsNode.Value;
                            // Split keeps empty items, so "a;;b" yields three texts, the middle
                            // one empty.
                            toggleControlData.texts = toggleTextsStr.Split(';');
                        }

                        // string toggle_colors
                        JSONNode toggleColorsNode = dataNode["toggle_colors"];
                        if (toggleColorsNode != null && !toggleColorsNode.IsNull && toggleColorsNode.IsString)
                        {
                            string toggleColorsStr = toggleColorsNode.Value;
                            string[] colorsStr = toggleColorsStr.Split(';');
                            this.toggleControlData.colors = new Color[colorsStr.Length];
                            for (int i = 0; i < colorsStr.Length; i++)
                            {
                                // Empty color items become a zeroed Color so positions stay
                                // aligned with texts. Other items go through
                                // ColorUtils.HexToColor.
                                this.toggleControlData.colors[i] = !string.IsNullOrEmpty(colorsStr[i]) ? ColorUtils.HexToColor(colorsStr[i]) : new Color();
                            }
                        }
                    }
                    break;

                case "snake":
                    {
                        view = View.Snake;

                        // The grid is clamped to 6..15 on each axis. For example, a width of 20
                        // becomes 15, and a missing key, read as 0, becomes 6.
                        rowNum = Mathf.Clamp(dataNode["geometry_height"].AsInt, 6, 15);
                        colNum = Mathf.Clamp(dataNode["geometry_width"].AsInt, 6, 15);

                        var alphabetDataNode = dataNode["alphabet"];
                        if (null != alphabetDataNode && !alphabetDataNode.IsNull && alphabetDataNode.IsString)
                        {
                            alphabet = alphabetDataNode.Value;
                        }

                        // In the snake view the bounds set here still pass through the clamp and
                        // SetAnswType afterwards.
                        minAnswerCount = 100;
                        maxCorrectAnswers = 0;
                        isAnswersItemAlwaysCorrect = true;
                        pauseOnHintsPanel = true;
                    }
                    break;

                case "quiz":
                    Mode |= ModeFlag.Quiz;
                    break;

                case "default":
                default:
                    if (!isAdditionalView)
                        view = View.Default;
                    break;
            }

            // The chat view replaces any earlier view, but only when data.chat is true and one of
            // the two CyvibexController chat flags is set.
            if (dataNode["chat"] != null && dataNode["chat"].AsBool)
            {
                if (CyvibexController.enableChat || CyvibexController.taskResultChatMode)
                {
                    viewStr = "chat";
                    view = View.Chat;
                }
            }

            if (isCarousel3d)
            {
                float newHeight = dataNode["carousel3d_height"].AsFloat;
                // Only a positive height applies the override. The position and radius values are
                // then taken from their data keys together with the height.
                if (newHeight > 0f)
                {
                    c3dHeight = newHeight;
                    c3dposYPc = dataNode["carousel3d_pos_y"].AsInt;
                    c3dRadiuseH = dataNode["carousel3d_radius_x"].AsInt;
                    c3dRadiuseV = dataNode["carousel3d_radius_y"].AsInt;
                }
            }

            // This starts as true and is cleared by the first answer whose isCorrect is false.
            allAnswersCorrect = true;
            answers = new Answer[answersJson.AsArray.Count];
            AnswerStarsCount = answers.Length;


            if (view == View.Sort)
            {
                AnswerStarsCount = 1;
            }

            // The toggle view requires every answer, so both bounds equal the answer count.
            if (view == View.Toggle)
            {
                // treate as single answer
                minCorrectAnswers = maxCorrectAnswers = answers.Length;
            }

            // Music addon initialization
            if (view == View.AudioStory || view == View.Music)
            {
                musicAddonDataset = new MusicAddonData[answers.Length];
            }


            for (int i = 0; i < answersJson.AsArray.Count; i++)
            {
                // Each Answer is built from its JSON element and receives this task.
                answers[i] = new Answer(this, answersJson.AsArray[i]);
                if (!answers[i].isCorrect)
                {
                    allAnswersCorrect = false;
                }


                // Music addon initialization
                if (view == View.AudioStory || view == View.Music)
                {
                    this.musicAddonDataset[i].id = this.answers[i].id;
                    // When the title contains "[", the text after it with "]" removed becomes the
                    // author of every entry. For example, "Album [Artist]" gives "Artist". Without
                    // a "[", each answer's own text is the author.
                    var beggining = this.title.Split("[");
                    if (beggining.Length > 1)
                    {
                        this.musicAddonDataset[i].author = beggining[1].Replace("]", "").Trim();
                    }
                    else
                        this.musicAddonDataset[i].author = this.answers[i].text;
                    this.musicAddonDataset[i].audioPath = this.answers[i].imageSoundPath;
                    if (this.answers[i].imagePaths != null && this.answers[i].imagePaths.Length > 0)
                    {
                        this.musicAddonDataset[i].imagePath = this.answers[i].imagePaths[0];
                    }
                    if (this.answers[i].imageTexts != null && this.answers[i].imageTexts.Length > 0 
                        && !string.IsNullOrEmpty(this.answers[i].imageTexts[0]))
                    {
                        this.musicAddonDataset[i].title = this.answers[i].imageTexts[0].Trim();
                    }

                    // update media lists
                    var songPath = this.answers[i].imageSoundPath;
                    if (!string.IsNullOrEmpty(songPath))
                    {
                        // The query part is cut off so the same file is listed once. For example,
                        // "song.mp3?v=2" becomes "song.mp3". A "?" at index 0 is left in place.
                        var separatorIndex = songPath.IndexOf("?");
                        if (separatorIndex > 0)
                            songPath = songPath.Substring(0, separatorIndex);

                        // These ShopScene lists are static, so songs from every parsed task
                        // accumulate, and existing paths are skipped.
                        if (this.view == View.Music && !ShopScene.MusicListNew.Contains(songPath))
                                ShopScene.MusicListNew.Add(songPath);
                        else if (this.view == View.AudioStory && !ShopScene.StoryListNew.Contains(songPath))
                                ShopScene.StoryListNew.Add(songPath);
                    }

                    // adjust areas for story view (enoucraging scratch)
                    if (this.areas != null && this.areas.Length > 0)
                        this.areas[0].areaWidth = 85f;
                }
            }

            // Core Music addon initialization
            if (view == View.AudioStory || view == View.Music)
            {
                // The current list is only logged when UpdateMediaLists(false) reports true.
                if (ShopScene.UpdateMediaLists(false))
                {
                    var mediaViews = view == View.AudioStory ? "storyList" : "musicList";
                    var mediaCollection = string.Empty;
                    var mediaList = view == View.AudioStory ? ShopScene.StoryListCurrent : ShopScene.MusicListCurrent;
                    foreach (var song in mediaList)
                        mediaCollection += song + "\n";
                    Dbg.LogDebug("Update " + mediaViews + " form " + this.title + " - number of resources: " + mediaList.Count + "\n" + mediaCollection);
                }
            }

            // Memorize media lists for all chooseanswers data
            if (musicAddonDataset != null)
            {
                // Entries without audio fall back to DEFAULT_MUSIC_PATH. The album name is the
                // title text before the first "[", trimmed, so "Album [Artist]" gives "Album".
                // Only entries with a non-empty source path are kept.
                var lst = new List<BackgrdMusicController.AudioItem>();
                foreach (var item in musicAddonDataset)
                {
                    var cfg = new BackgrdMusicController.AudioItem();
                    if (!string.IsNullOrEmpty(item.audioPath))
                        cfg.audioSourcePath = lesson.audiosPath + item.audioPath;
                    else
                        cfg.audioSourcePath = BackgrdMusicController.DEFAULT_MUSIC_PATH;
                    cfg.imagePath = item.imagePath;
                    cfg.author = item.author;
                    cfg.title = item.title;
                    var beggining = this.title.Split("[");
                    cfg.album = beggining[0].Trim();
                    cfg.id = item.id;
                    if (!string.IsNullOrEmpty(cfg.audioSourcePath))
                        lst.Add(cfg);
                }
                // The album is registered once per taskId. A later parse of the same task does not
                // replace the stored list.
                if (!BackgrdMusicController.audioAlbums.ContainsKey(this.taskId))
                {
                    BackgrdMusicController.audioAlbums.Add(this.taskId, lst);
                }
            }

            if (dataNode["text_before"] != null && !dataNode["text_before"].IsNull)
            {
                textBefore = dataNode["text_before"].Value;
            }

            if (dataNode["text_after"] != null && !dataNode["text_after"].IsNull)
            {
                textAfter = dataNode["text_after"].Value;
            }

            if (dataNode["text"] != null && !dataNode["text"].IsNull)
            {
                text = dataNode["text"].Value;
            }

            // This clamp runs after every view branch. For example, with 4 answers, 100 becomes 4
            // and -1 becomes 0. SetAnswType depends on the clamped bounds.
            minCorrectAnswers = Mathf.Clamp(minCorrectAnswers, 0, answers.Length);
            maxCorrectAnswers = Mathf.Clamp(maxCorrectAnswers, 0, answers.Length);

            // Output Event
            allowSharingAndSaving = dataNode["allow_sharing_and_saving"].AsBool;

            // Type of answers
            SetAnswType();
        }

        public enum Choice
        {
            Single,
            Multiple
        }

        public enum ItemType
        {
            Circle,
            Rect,
            Square
        }

        public enum View
        {
            Default,
            AudioStory,
            Bubble,
            Chat,
            Carousel,
            Drop,
            Images,
            ImagePairs,
            Music,
            Opposites,
            PositionedButtons,
            Shop,
            Snake,
            Sort,
            Toggle,
            UserInfo,
            Video,
            Stickers
        }

        /// <summary>
        /// For Multiple, the clamp guarantees answers.Length &gt;= maxCorrectAnswers, so one of the
        /// three branches always applies. With 4 answers: min 0 and max 4 gives MultiAnyCorrect
        /// with 4 stars; min 2 and max 2 gives MultiOnlyCorrect with 2 stars; min 0 and max 3 gives
        /// MultyLimitCorrect, raises min to 1, and gives 3 stars. Single always gives 1 star.
        /// </summary>
        void SetAnswType()
        {
            var min = 0;
            if (choice == Choice.Multiple)
            {
                if (answers.Length == maxCorrectAnswers && minCorrectAnswers <= 1)
                {
                    min = answers.Length;
                    answType = AnswType.MultiAnyCorrect;
                    isAnswersItemAlwaysCorrect = true;
                    minAnswerCount = minCorrectAnswers;
                }
                else if (answers.Length >= maxCorrectAnswers && maxCorrectAnswers == minCorrectAnswers)
                {
                    min = maxCorrectAnswers;
                    answType = AnswType.MultiOnlyCorrect;
                    minAnswerCount = minCorrectAnswers;
                }
                else if (answers.Length >= maxCorrectAnswers && maxCorrectAnswers != minCorrectAnswers)
                {
                    min = maxCorrectAnswers;
                    answType = AnswType.MultyLimitCorrect;
                    if (minCorrectAnswers <= 0)
                    {
                        minCorrectAnswers = 1;
                    }
                    minAnswerCount = minCorrectAnswers;
                }
            }
            else if (choice == Choice.Single)
            {
                answType = AnswType.Single;
                min = 1;
            }
            AnswerStarsCount = min;
        }
    }
}
