/*
 * Reads the final screen's text from data.text after the base parse, preprocessed; text stays null
 * when that key is missing.
 */
using UnityEngine;
using SimpleJSON;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks
{
	public class TaskFinalScreen : Task
	{
		public string text;
		
		public override void UpdateFromJson(JSONNode obj)
		{
			base.UpdateFromJson(obj);
			
			JSONNode data = obj["data"];
			if(data!=null)
			{
				if(data["text"]!=null)
					text = TextUtils.PreprocessText(data["text"].Value,"");
			}
		}
	}
}
