/*
 * Parses an animated-story task from JSON in three parts. The additional_data block sets the scene
 * view and the display flags, and the optional spine block builds the skeleton frame records. The
 * data block sets the background geometry, the bubble tail, the images and the frames. While
 * images are built, each image with a spine and a new, non-empty id gets the next skeleton index
 * in animationsIdMap, and answer-like subtask entries are counted as map stars. GetSubTaskData
 * splits one image's data string into its type, value and story id parts.
 */
using System;
using System.Collections.Generic;
using Cyvibex.Models.TaskParts;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.Tasks
{
    /// <summary>
    /// A story played by moving a camera over a background with pictures and Spine characters,
    /// frame by frame along the voice-over. System scenes (share, rate, notify, paper, lab) and the
    /// map task are built from the same data and differ by view.
    /// </summary>
    public class TaskAnimatedStory : TaskWithResult
    {
        /// <summary>
        /// The view is picked in UpdateFromJson. The five scene values come from the type in
        /// additional_data, and TaskMap comes from a data view of "map", which overrides any scene
        /// type. Small stays when neither matches.
        /// </summary>
        public enum View
        {
            Small,
            ShareScene,
            RateScene,
            NotifyScene,
            PaperScene,
            LabScene,
            TaskMap
        }

        public View view = View.Small;
        /// <summary>
        /// Starts empty so that loops over the images still work when the JSON has no images array.
        /// </summary>
        public storyImage[] storyImages = new storyImage[0];
        /// <summary>
        /// Stays null when the data has no frames array; the playing script quits in that case.
        /// </summary>
        public storyFrame[] FramesData;
        /// <summary>
        /// Filled only when additional_data.spine.skeletons is an array; otherwise it stays null.
        /// </summary>
        public animFrame[] animFrames;
        // story image id -> index of its skeleton among the story images that have a spine
        public Dictionary<string, int> animationsIdMap = new Dictionary<string, int>();

        public Vector2 bg_size;
        /// <summary>
        /// z is 0 here; the playing script sets it to 30 before placing the background object.
        /// </summary>
        public Vector3 bg_position;
        public bool pauseAtFrameEnds;
        public float crystal_blinking_delay;
        public bool crystal_show_onend;
        public float silenceDuration;
        /// <summary>
        /// header_area and progress_area are read only when present in additional_data, so these
        /// two default to true.
        /// </summary>
        public bool isHeaderArea = true;
        public bool isProgressArea = true;
        public bool isShowNaviPanelAlways;
        public bool isSetDoneOnEndCamera;
        public bool isSpecialTransitionOnly;
        public bool isWizard;
        public bool isSingleAnswer;
        public float fontSizeMaxPc;

        // statistics of one play, reset by the script
        public float clickAnimTime;
        public int clickablePoints;
        public int clickedPointsCount;
        public int clicksTotalCount;
        public int ccBtnPushCount;

        /// <summary>
        /// Splits the first subtask entry of an image's data, "type_value_storyId" (e.g.
        /// "insert_ltrs1_2" or "answ_c"); missing parts are empty.
        /// </summary>
        public void GetSubTaskData(string data, out string strType, out string strVal, out string storyId)
        {
            // All outputs are cleared first, so the early return on null or empty data leaves all
            // three empty.
            strType = strVal = storyId = string.Empty;
            if (string.IsNullOrEmpty(data))
                return;
            // Only the part before the first ';' is parsed. A split count of 3 keeps any further
            // '_' inside the story id: "insert_ltrs1_2" gives "insert", "ltrs1", "2"; "answ_c"
            // gives "answ", "c" and an empty id; "a_b_c_d" gives the story id "c_d".
            string entry = data.Split(';')[0].Trim();
            string[] parts = entry.Split(new[] { '_' }, 3);
            strType = parts[0];
            if (parts.Length > 1) strVal = parts[1];
            if (parts.Length > 2) storyId = parts[2];
        }

        public override void UpdateFromJson(JSONNode obj)
        {
            base.UpdateFromJson(obj);

            JSONNode addData = obj["additional_data"];
            // wizard_scene only sets isWizard and leaves the view at Small; any other type also
            // keeps Small.
            switch (addData["type"].Value)
            {
                case "share_scene": view = View.ShareScene; break;
                case "rate_scene": view = View.RateScene; break;
                case "notify_scene": view = View.NotifyScene; break;
                case "paper_scene": view = View.PaperScene; break;
                case "lab_scene": view = View.LabScene; break;
                case "wizard_scene": isWizard = true; break;
            }
            if (addData["header_area"] != null) isHeaderArea = addData["header_area"].AsBool;
            if (addData["progress_area"] != null) isProgressArea = addData["progress_area"].AsBool;
            isShowNaviPanelAlways = addData["show_navi_panel_always"].AsBool;
            isSetDoneOnEndCamera = addData["set_done_on_end_camera"].AsBool;
            isSpecialTransitionOnly = addData["special_transition_only"].AsBool;
            silenceDuration = addData["silence_duration"].AsFloat;
            isSingleAnswer = addData["single_answer"].AsBool;
            fontSizeMaxPc = addData["font_size_max_pc"].AsFloat;

            JSONNode spineDataNode = addData["spine"];
            if (spineDataNode != null && !spineDataNode.IsNull)
            {
                crystal_blinking_delay = spineDataNode["crystal_blinking_delay"].AsFloat;
                crystal_show_onend = spineDataNode["crystal_show_onend"].AsBool;
                JSONNode animFramesNode = spineDataNode["skeletons"];
                if (animFramesNode != null && animFramesNode.IsArray)
                {
                    animFrames = new animFrame[animFramesNode.AsArray.Count];
                    for (int i = 0; i < animFrames.Length; i++)
                        animFrames[i] = new animFrame(animFramesNode.AsArray[i]);
                }
            }

            JSONNode dataNode = obj["data"];
            // Returning here keeps the flags and spine data already read. Images, frames and
            // background stay at their defaults, and isAnswersItemAlwaysCorrect is not set.
            if (dataNode == null || dataNode.IsNull)
            {
                Debug.LogWarning("Animated story data is NULL, returning.");
                return;
            }
            viewStr = dataNode["view"].Value;
            if (viewStr == "map")
                view = View.TaskMap;
            pauseAtFrameEnds = dataNode["pause_at_frame_ends"].AsBool;

            JSONNode bgNode = dataNode["background"];
            bg_size = new Vector2(bgNode["size"]["width"].AsFloat, bgNode["size"]["height"].AsFloat);
            bg_position = new Vector3(bgNode["position"]["x"].AsFloat, bgNode["position"]["y"].AsFloat, 0f);

            JSONNode tailNode = dataNode["bubble"]["tail"];
            if (tailNode != null && !tailNode.IsNull)
            {
                tailTop = tailNode["top"].AsFloat;
                tailLeft = tailNode["left"].AsFloat;
            }

            JSONNode imagesNode = dataNode["images"];
            if (imagesNode != null && imagesNode.IsArray)
            {
                storyImages = new storyImage[imagesNode.AsArray.Count];
                // spineIdx advances only for images that get a map entry. With images x (spine),
                // plain, y (spine) and a second x (spine), x maps to 0, y maps to 1, and the
                // second x is skipped.
                int spineIdx = 0;
                int answersCount = 0;
                for (int i = 0; i < storyImages.Length; i++)
                {
                    storyImages[i] = new storyImage(this, imagesNode.AsArray[i]);
                    // Skeletons are loaded in the order of the images that have one.
                    if (storyImages[i].storySpine != null && !string.IsNullOrEmpty(storyImages[i].id) && !animationsIdMap.ContainsKey(storyImages[i].id))
                        animationsIdMap.Add(storyImages[i].id, spineIdx++);
                    // Each data entry of an image that starts with "answ" or "insert" adds one, so
                    // an image with both an answ and an insert entry counts twice.
                    if (storyImages[i].dataArr != null)
                        foreach (string entry in storyImages[i].dataArr)
                            if (entry.StartsWith("answ") || entry.StartsWith("insert"))
                                answersCount++;
                }
                // On the map each answer picture and each bubble to fill in is one star.
                if (view == View.TaskMap)
                    AnswerStarsCount = answersCount;
            }

            JSONNode framesNode = dataNode["frames"];
            if (framesNode != null && framesNode.IsArray)
            {
                FramesData = new storyFrame[framesNode.AsArray.Count];
                for (int i = 0; i < FramesData.Length; i++)
                {
                    FramesData[i] = new storyFrame(framesNode.AsArray[i]);
                    FramesData[i].task = this;
                }
            }
            isAnswersItemAlwaysCorrect = true;
        }
    }
}
