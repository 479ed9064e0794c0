/*
 * Loads a mini-game task: when additional_data is present, it stores the game's name, logs it and
 * disables the Bible panel. The star count is set to one whether or not that section exists.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
	public class TaskMiniGame : TaskDummy
	{
		#region Public Fields
		public string miniGameNameStr = string.Empty;
		#endregion	// Public Fields
		
		#region Property Implementations
		public override string ThumbnailAlias {
			get{
				return "tn_minigame";
			}
		}
		#endregion	// Property Implementations
		
		#region Instance Methods
		public override void UpdateFromJson (JSONNode obj)
		{
			base.UpdateFromJson (obj);
			JSONNode addJson = obj ["additional_data"];
			if (addJson != null) {
				this.miniGameNameStr = addJson["game_name"].Value;
				Utils.Dbg.Log (string.Format("TaskMiniGame game name: {0}", this.miniGameNameStr), Color.magenta);
				this.forceDisableBiblePanel = true;
			}

			this.AnswerStarsCount = 1;
		}
		#endregion
	}
}
