/*
 * Unjumble task result that stores the player's answer in one of two shapes, chosen by the view.
 * The Traffic view packs word groups into one string, where groups are separated by '|' and the
 * words inside a group by spaces. Every other view stores a plain words array. The verse text and
 * the view index are kept alongside, and UpdateFromJson reads back both shapes whenever they are
 * present.
 */
using SimpleJSON;
using System;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using UnityEngine;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class TaskUnjumbleResult : TaskResult
    {
        public string verse;
        public string[] words;
        public TaskUnjumble.View taskView;
        public wordGroup[] wordGroups;

        public TaskUnjumbleResult()
        {
        }

        public TaskUnjumbleResult(int taskId_, TaskUnjumble.View view)
        {
            taskId = taskId_;
            taskView = view;
        }

        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            var rootResult = JSON.Parse(json);
            var resultObject = rootResult["result"].AsObject;
            if (!rootResult["result"].IsNull)
            {
                if (resultObject["task_view"] != null)
                {
                    // The view is restored from its int index.
                    taskView = (TaskUnjumble.View)resultObject["task_view"].AsInt;
                }
                // Reading words does not depend on the view; words and word_groups are each read
                // when present.
                if (!resultObject["words"].IsNull && (resultObject["words"].IsArray))
                {
                    words = new string[resultObject["words"].AsArray.Count];
                    for (int i = 0; i < words.Length; i++)
                    {
                        words[i] = resultObject["words"].AsArray[i].Value;
                    }
                }
                if (!resultObject["str_verse"].IsNull && (resultObject["str_verse"].IsString))
                {
                    verse = resultObject["str_verse"].Value;
                }
                if (!resultObject["word_groups"].IsNull)
                {
                    // Empty segments are dropped, so the trailing '|' and any empty groups produce
                    // no entry. For example, "a b |c |" gives [a,b] and [c].
                    string[] wordGroupStrings = resultObject["word_groups"].Value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    wordGroups = new wordGroup[wordGroupStrings.Length];

                    for (int i = 0; i < wordGroupStrings.Length; i++)
                    {
                        wordGroups[i] = new wordGroup();
                        string[] words = wordGroupStrings[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        wordGroups[i].wordsResult = words;
                    }
                }
            }
        }

        public override string ToJson()
        {
            var root = JSON.Parse(base.ToJson());
            var resultObject = root["result"].AsObject;
            if (!string.IsNullOrEmpty(verse))
            {
                resultObject["str_verse"] = verse;
            }
            // The view index is written every time so that UpdateFromJson can tell which shape to
            // expect.
            resultObject["task_view"] = (int)taskView;

            // The Traffic view writes only word_groups; other views write only words.
            if (taskView != TaskUnjumble.View.Traffic)
            {
                if (words != null && words.Length > 0)
                {
                    resultObject["words"] = new JSONArray();
                    foreach (var item in words)
                    {
                        // Null entries become empty strings so that the positions of the other
                        // words are kept.
                        if (string.IsNullOrEmpty(item))
                        {
                            resultObject["words"].AsArray.Add("");
                        }
                        else
                        {
                            resultObject["words"].AsArray.Add(item);
                        }
                    }
                }
            }
            else
            {
                var wordGroupsStr = string.Empty;
                if (wordGroups != null)
                {
                    foreach (var wordGroup in wordGroups)
                    {
                        if (wordGroup != null)
                        {
                            // Each word is followed by a space and each group by '|', so groups
                            // [a,b] and [c] give "a b |c |"; a null group adds just '|'.
                            for (int i = 0; i < wordGroup.wordsResult.Length; i++)
                            {
                                wordGroupsStr += wordGroup.wordsResult[i] + " ";
                            }
                        }
                        wordGroupsStr += "|";
                    }
                }
                // With no groups the string stays empty, and no word_groups key is written.
                if (!string.IsNullOrEmpty(wordGroupsStr))
                {
                    resultObject["word_groups"] = wordGroupsStr;
                }
			}
			if (root != null)
			{
				return root.ToString();
			}
			else
			{
				return "";
			}
        }
    }
}
