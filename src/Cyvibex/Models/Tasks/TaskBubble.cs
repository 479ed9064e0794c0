using SimpleJSON;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks
{
	/// <summary>
	/// A text bubble over a picture; viewing it is its whole result.
	/// </summary>
	public class TaskBubble : TaskWithResult
	{
		public string text;

		public override string ThumbnailAlias {
			get { return "tn_bubble"; }
		}

		public override void UpdateFromJson(JSONNode obj)
		{
			base.UpdateFromJson(obj);

			JSONNode data = obj["data"];
			if (data == null || data.IsNull)
				return;
			text = TextUtils.PreprocessText(data["text"].Value, "");
			string raster = data["image"]["raster"].Value;
			if (!string.IsNullOrEmpty(raster))
				imagePath = lesson.rasterImagesPath + raster;
			isAnswersItemAlwaysCorrect = true;
		}
	}
}
