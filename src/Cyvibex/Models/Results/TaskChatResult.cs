/*
 * Converts the "messages" array of a chat task's result JSON into DBMessage objects and back,
 * along with an optional input caption. UpdateFromJson lets the base class read first, stops while
 * taskId is still 0, and gives every message this task's id. ToJson writes each message that has a
 * non-empty id. The sender is not stored as an id: on read, an "in" flag means
 * DBUtils.TaskWizardId, and on write, any sender other than the current user (or "localuser" when
 * there is none) gets the flag. Timestamps travel as hexadecimal strings.
 */
using System;
using System.Collections.Generic;
using Cyvibex.Models.Results;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskChat Result
    public class TaskChatResult : TaskResult
    {
        #region Variables

        public DBMessage[] msgs;
        public string inputCaption = String.Empty;
        #endregion

        public TaskChatResult()
        {

        }

        public TaskChatResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);
            
            // This check runs after the base call. A zero id leaves msgs and inputCaption as they
            // were.
            if (taskId == 0)
                return;

            JSONNode result = root["result"];
            if (result != null)
            {
                JSONNode messagesArr = result["messages"];
                // A missing or empty array leaves msgs unchanged instead of clearing it.
                if (messagesArr != null && messagesArr.IsArray && messagesArr.AsArray.Count > 0)
                {
                    int messagesCount = messagesArr.AsArray.Count;
                    List<DBMessage> newMsgs = new List<DBMessage>();
                    for (int i = 0; i < messagesCount; i++)
                    {
                        DBMessage newMsg = new DBMessage(messagesArr.AsArray[i]["id"].Value);
                        newMsg.task_id = this.taskId;
                        newMsg.text = messagesArr.AsArray[i]["text"].Value;
                        // The date is parsed as hex, so "1F4" becomes 500. created_at and
                        // updated_at both get that value; without a date, both keep what the
                        // DBMessage constructor gave them.
                        if (!String.IsNullOrEmpty(messagesArr.AsArray[i]["date"].Value))
                            newMsg.created_at = newMsg.updated_at = Convert.ToInt64(messagesArr.AsArray[i]["date"].Value, 16);
                        // Only the presence of "in" is checked, not its value.
                        if (messagesArr.AsArray[i]["in"] != null)
                            newMsg.from = DBUtils.TaskWizardId;
                        else
                            newMsg.from = DBUtils.currentUser != null ? DBUtils.currentUser.Id : "localuser";
                        // Each optional key is applied only when present, so an absent key keeps
                        // the constructor's value.
                        if (messagesArr.AsArray[i]["mod"] != null)
                            newMsg.edited = messagesArr.AsArray[i]["mod"].AsInt;
                        if (messagesArr.AsArray[i]["type"] != null)
                            newMsg.type = (DBMessage.MessageType)messagesArr.AsArray[i]["type"].AsInt;
                        if (messagesArr.AsArray[i]["media_path"] != null)
                            newMsg.path_to_media = (string)messagesArr.AsArray[i]["media_path"];

                        newMsgs.Add(newMsg);
                    }
                    msgs = newMsgs.ToArray();
                }

                //input caption
                JSONNode inputCaptionJSON = result["input_caption"];
                if (inputCaptionJSON != null)
                {
                    this.inputCaption = inputCaptionJSON.Value;
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            JSONNode messagesArr = new JSONArray();
            result["messages"] = messagesArr;

            if (msgs != null)
            {
                for (int i = 0; i < msgs.Length; i++)
                {
                    // Messages with an empty id are left out of the output.
                    if (!String.IsNullOrEmpty(msgs[i].Id))
                    {
                        JSONNode messageObj = new JSONObject();
                        messageObj["id"] = msgs[i].Id;
                        messageObj["text"] = msgs[i].text;

                        // A zero timestamp writes no "date". Reading back then leaves
                        // the timestamps unset.
                        if (msgs[i].updated_at != 0)
                            messageObj["date"] = String.Format("{0:X}", msgs[i].updated_at);

                        // For example, a message from some third id is written with "in" and reads
                        // back as sent by DBUtils.TaskWizardId.
                        bool isInMsg = msgs[i].from != (DBUtils.currentUser != null ? DBUtils.currentUser.Id : "localuser");
                        if (isInMsg)
                        {
                            messageObj["in"] = true;
                        }

                        // Edit counts and types are written only when above zero. Zero is omitted,
                        // so a read leaves the DBMessage default in place.
                        if(msgs[i].edited > 0)
                        {
                            messageObj["mod"] = msgs[i].edited;
                        }

                        if(msgs[i].type > 0)
                        {
                            messageObj["type"] = (int)msgs[i].type;
                        }

                        if(!String.IsNullOrEmpty(msgs[i].path_to_media))
                        {
                            messageObj["media_path"] = msgs[i].path_to_media;
                        }

                        messagesArr.Add(messageObj);
                    }
                }
            }

            // An empty caption omits the key. On read, a missing key leaves inputCaption
            // unchanged.
            if (!String.IsNullOrEmpty(inputCaption))
            {
                result["input_caption"] = this.inputCaption;
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
