/*
 * Builds a classify task from its lesson JSON. UpdateFromJson runs the base parse, then reads
 * additional_data: spine animation arrays, question and answer offsets, question alignment and
 * group-name styling. From the data section it reads the layout code into a row/column grid, the
 * view (smileys or default), scroll flags and ordering mode. It then builds the item groups, sets
 * the star count to the total number of items across all groups, and marks answer items as always
 * correct.
 */
using System;
using Cyvibex.Models.TaskParts;
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
    public class TaskClassify : TaskWithResult
    {
        public string layout;
        public itemGroup[] itemGroups;
        public animGroup[] animGroups;
        public animBinding[] animBindings;
        public animFrame[] animFrames;
        public float crystal_blinking_delay;
        public bool crystal_show_onend;
        public int rows;
        public int cols;
        public View view = View.Default;
        /// <summary>
        /// Only the vertical part of question_alignment matters. Any top value gives UpperCenter
        /// and any bottom value gives LowerCenter, so "left,top" and "right,top" behave the same,
        /// and other values keep MiddleCenter.
        /// </summary>
        public TaskUtils.Anchor questionAlignment = TaskUtils.Anchor.MiddleCenter;
        public Vector2 questionOffset = Vector2.zero;
        public Vector2 answerOffset = Vector2.zero;
        public bool isHScroll;
        public bool isVScroll;
        public bool inOrderMode; // The option is currently for itemGroup with the smileys view (smiley icons with the range 0 to 5).

        // group name:
        public TaskUtils.Anchor groupNameAlignment = TaskUtils.Anchor.MiddleCenter;
        public int groupNameFontSize = 36;
        /// <summary>
        /// The default group-name colour is a mostly opaque grey. It is replaced only by a
        /// non-empty font_color string.
        /// </summary>
        public Color groupNameFontColor = new Color(0.4f, 0.4f, 0.4f, 0.85f);
        public float groupNameOffset;
        public bool cropCellBgImage;

        public bool IsScrollMode { get { return (isHScroll || isVScroll); } }

        public override string ThumbnailAlias
        {
            get
            {
                return "tn_classify";
            }
        }

        public override void UpdateFromJson(JSONNode obj)
        {
            base.UpdateFromJson(obj);

            // additional data
            if (obj["additional_data"] != null)
            {
                // When these arrays are not JSON arrays they are not created and stay null. Each
                // element is built by its own constructor from its JSON item.
                var spineDataNode = obj["additional_data"]["spine"];
                if(spineDataNode != null)
                {
                    crystal_blinking_delay = spineDataNode["crystal_blinking_delay"].AsFloat;
                    if (spineDataNode["crystal_show_onend"] != null)
                    {
                        crystal_show_onend = spineDataNode["crystal_show_onend"].AsBool;
                    }

                    var animGroupsNode = spineDataNode["animation_onclick"];
                    if (animGroupsNode != null && animGroupsNode.IsArray)
                    {
                        animGroups = new animGroup[animGroupsNode.AsArray.Count];
                        for (int i = 0; i < animGroups.Length; i++)
                        {
                            animGroups[i] = new animGroup(animGroupsNode.AsArray[i]);

                        }
                    }

                    var animBindingsNode = spineDataNode["animation_binding"];
                    if (animBindingsNode != null && animBindingsNode.IsArray)
                    {
                        animBindings = new animBinding[animBindingsNode.AsArray.Count];
                        for (int i = 0; i < animBindings.Length; i++)
                        {
                            animBindings[i] = new animBinding(animBindingsNode.AsArray[i]);

                        }
                    }

                    var animFramesNode = spineDataNode["skeletons"];
                    if (animFramesNode != null && animFramesNode.IsArray)
                    {
                        animFrames = new animFrame[animFramesNode.AsArray.Count];
                        for (int i = 0; i < animFrames.Length; i++)
                        {
                            animFrames[i] = new animFrame(animFramesNode.AsArray[i]);

                        }
                    }
                }

                string alignmentValue = obj["additional_data"]["question_alignment"].Value;
                if (!String.IsNullOrEmpty(alignmentValue))
                {
                    switch (alignmentValue)
                    {
                        case "left,top":
                        case "center,top":
                        case "right,top":
                            questionAlignment = TaskUtils.Anchor.UpperCenter;
                            break;
                        case "left,bottom":
                        case "center,bottom":
                        case "right,bottom":
                            questionAlignment = TaskUtils.Anchor.LowerCenter;
                            break;
                    }
                }
                // Only the vertical components of the two offsets are read. The x components stay
                // at zero.
                questionOffset.y = obj["additional_data"]["question_v_offset"].AsFloat;
                answerOffset.y = obj["additional_data"]["answer_v_offset"].AsFloat;

                this.cropCellBgImage = obj["additional_data"]["crop_group_background_image"].AsBool;

                var groupNamePropsNode = obj["additional_data"]["group_name_properties"];
                if (groupNamePropsNode != null)
                {
                    this.groupNameOffset = groupNamePropsNode["v_offset"].AsFloat;

                    var fSizeValue = groupNamePropsNode["font_size"].AsInt;
                    // A font size of zero or below, including a missing key, keeps the current
                    // size of 36.
                    this.groupNameFontSize = (fSizeValue > 0) ? fSizeValue : this.groupNameFontSize;

                    var fColValue = groupNamePropsNode["font_color"].Value;
                    if (!string.IsNullOrEmpty(fColValue))
                    {
                        this.groupNameFontColor = ColorUtils.GetColorFromRGBAstr(fColValue, this.taskId.ToString());
                    }

                    var alignValue = groupNamePropsNode["alignment"].Value;
                    if (!string.IsNullOrEmpty(alignValue))
                    {
                        this.groupNameAlignment = GetAlignmentFromStr(alignValue);
                    }
                }
            }

            // task data
            JSONNode dataNode = obj["data"];
            if (dataNode != null)
            {
                layout = dataNode["layout"].Value;
                // Layout codes map to grids: "4" is 2x2, "3" is 3 rows by 1 column, "2ns" is 2
                // rows by 1 column, "2we" is 1 row by 2 columns, and "1" is 1x1. Unknown codes
                // leave rows and cols unchanged.
                switch (layout)
                {
                    case "4":
                        rows = 2;
                        cols = 2;
                        break;
                    case "3":
                        rows = 3;
                        cols = 1;
                        break;
                    case "2ns":
                        rows = 2;
                        cols = 1;
                        break;
                    case "2we":
                        rows = 1;
                        cols = 2;
                        break;
                    case "1":
                        rows = 1;
                        cols = 1;
                        break;
                };

                var viewDataNode = dataNode["view"];
                // Only the exact string "smileys" selects the smileys view. Any other value, or
                // none, resets to the default view and viewStr.
                if (viewDataNode != null && viewDataNode.IsString && viewDataNode.Value == "smileys")
                {
                    view = View.Smileys;
                    viewStr = viewDataNode.Value;
                }
                else
                {
                    view = View.Default;
                    viewStr = "default";
                }

                isHScroll = dataNode["h_scroll"].AsBool;
                isVScroll = dataNode["v_scroll"].AsBool;
                inOrderMode = dataNode["show_in_order"].AsBool;
            }

            // The counter adds one per item in every group, whatever the item holds. For example,
            // groups with 3 and 4 items give 7 stars.
            int correctAnswCounter = 0;
            var groupsNode = dataNode["groups"];
            if (groupsNode != null && groupsNode.IsArray)
            {
                itemGroups = new itemGroup[groupsNode.AsArray.Count];
                for (int i = 0; i < itemGroups.Length; i++)
                {
                    itemGroups[i] = new itemGroup(this, groupsNode.AsArray[i]);
                    if (itemGroups[i].items != null)
                    {
                        Cyvibex.Models.TaskParts.itemGroup.Items[] items1 = itemGroups[i].items;
                        for (int j = 0; j < items1.Length; j++)
                        {
                            correctAnswCounter++;
                        }
                    }
                }
                // The star count is only assigned when groups is a JSON array. Otherwise it keeps
                // whatever value it had before.
                AnswerStarsCount = correctAnswCounter;
            }
            // Classify items are always treated as correct, whether or not groups were parsed.
            isAnswersItemAlwaysCorrect = true;
        }

        public enum View
        {
            Default,
            Smileys
        }
    }
}
