/*
 * Builds a text-input task: the area layout and colours, and in chat mode a list of questions.
 * After the base parse, each area in data.areas gets its name and height. Bubble areas set the
 * header colours, and work areas set the input colours and the area's own background colours. When
 * data.chat is true and the controller allows chat, the view becomes chat and the questions are
 * read and sorted by id.
 */
using System;
using UnityEngine;
using SimpleJSON;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks
{
	public class TaskInputText : TaskWithResult
	{
		public override string ThumbnailAlias { get { return !isChat ? "tn_input" : "tn_chat"; } }

		public Color headerBgColor;
		public Color headerTextColor;
		public Color inputBgColor;
		public Color inputTextColor;
        public struct InputTextQuestion
        {
            public int id;
            public string text;
            public string keywords;
        }

        public List<InputTextQuestion> questions = new List<InputTextQuestion>();

        public override void UpdateFromJson(JSONNode obj)
		{
			// Set before the base parse, so any value the base parse assigns to this field takes
			// precedence.
			isShowHandHelper = false;

			base.UpdateFromJson(obj);
			
			JSONNode data = obj["data"];
			JSONNode areasArr = data["areas"];
			
			if(areasArr!=null && areasArr.IsArray)
			{
				areas = new Task.Area[areasArr.AsArray.Count];
				for(int i=0;i<areasArr.AsArray.Count;i++)
				{
					// The variable is reused below for the colour strings. The area-type tests
					// therefore happen before it is reassigned.
					string type = areasArr.AsArray[i]["name"].Value;
					if(!String.IsNullOrEmpty(type))
					{
						areas[i].name = type;
					}
					areas[i].rect.height = areasArr.AsArray[i]["height"].AsFloat;
					
					// Only "bubble" and "work" areas get colours. Bubble colours go only to the
					// header fields, while the work background also goes onto the area itself.
					if(type == "bubble") {
						type = areasArr.AsArray[i]["bg_color"].Value;
						if(!String.IsNullOrEmpty(type))
						{
							headerBgColor = Utils.ColorUtils.GetColorFromRGBAstr(type, taskId.ToString());
						}
						type = areasArr.AsArray[i]["font_color"].Value;
						if(!String.IsNullOrEmpty(type))
						{
							headerTextColor = Utils.ColorUtils.GetColorFromRGBAstr(type, taskId.ToString());
						}
					} else if(type == "work") {
						type = areasArr.AsArray[i]["bg_color"].Value;
						if(!String.IsNullOrEmpty(type))
						{
							inputBgColor = Utils.ColorUtils.GetColorFromRGBAstr(type, taskId.ToString());
							areas[i].bgColor = inputBgColor;
						}
						type = areasArr.AsArray[i]["font_color"].Value;
						if(!String.IsNullOrEmpty(type))
						{
							inputTextColor = Utils.ColorUtils.GetColorFromRGBAstr(type, taskId.ToString());
						}
						type = areasArr.AsArray[i]["items_bg_color"].Value;
						if (!string.IsNullOrEmpty(type))
						{
							areas[i].itemsBgColor = Utils.ColorUtils.GetColorFromRGBAstr(type, taskId.ToString());
						}
					}
				}
			}

			if (data["chat"] != null && data["chat"].AsBool)
			{
				if(CyvibexController.enableChat || CyvibexController.taskResultChatMode)
				{
					viewStr = "chat";
					isAnswersItemAlwaysCorrect = true;
					
					JSONNode questAtrr = data["questions"];
					if (questAtrr != null && questAtrr.IsArray)
					{
						for (int i = 0; i < questAtrr.AsArray.Count; ++i)
						{
							InputTextQuestion q;
							q.text = questAtrr.AsArray[i]["text"].Value;
							q.keywords = questAtrr.AsArray[i]["keywords"].Value;
							// A missing id reads as 0.
							q.id = questAtrr.AsArray[i]["id"].AsInt;
							questions.Add(q);
						}
						// Sorted by ascending id, so questions are shown in id order whatever
						// their JSON order.
						questions.Sort((x, y) => { return x.id.CompareTo(y.id); });
					}
				}
			}
		}
	}
}
