/*
 * Builds an image task: after the base parse it prefixes an optional raster path with the lesson's
 * raster folder and creates one prSpine per entry of data.spines.
 */
using UnityEngine;
using System;
using SimpleJSON;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.Models.Tasks
{
	public class TaskImage : TaskWithResult
	{
		public prSpine[] Spines;
		public override void UpdateFromJson(JSONNode obj)
		{
			base.UpdateFromJson(obj);
			
			JSONNode data = obj["data"];
			if(data!=null && !data.IsNull)
			{
				string tryImgPath = data["image"]["raster"].Value;
				if(!String.IsNullOrEmpty(tryImgPath))
				{
					imagePath = lesson.rasterImagesPath+tryImgPath;
				}
				
				JSONNode spinesArr = data["spines"];
				// Without a spines node the method logs a warning and returns, leaving Spines null
				// while the image path may already be set.
				if(spinesArr == null || spinesArr.IsNull)
				{
					Debug.LogWarning("No Spines found for task #"+Convert.ToString(taskId)+", quitting.");
					return;
				} else
				{
					Spines = new prSpine[spinesArr.AsArray.Count];
					for(int i=0;i<spinesArr.AsArray.Count;i++) {
						//parse pr_spine
						Spines[i] = new prSpine(this,spinesArr.AsArray[i]["spine"],null);
					}
				}
			}
		}
	}
}
