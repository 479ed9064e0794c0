/*
 * Loads a matching task from JSON, building two separate sets of MatchItem objects from
 * data.items: one in JSON order and one sorted by each item's part2Position. The view comes from
 * data.view, but additional_data can replace it with "puzzle" or "images". Stars count the items
 * with non-empty part1Text, or every item in the puzzle and images views, and puzzle answers are
 * marked always correct.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks {
	public class TaskMatch : TaskWithResult {

		public string view;
		public TaskParts.MatchItem[] matchItems;
		public TaskParts.MatchItem[] matchItemsOrderedByPart2;

		#region Property Implementations
		public override string ThumbnailAlias {
			get{
				return "tn_match";
			}
		}
		#endregion

		#region Instance Methods
		public override void UpdateFromJson(JSONNode obj) {
			base.UpdateFromJson(obj);
			JSONNode jAll = obj ["data"];
			if (jAll != null) {
				this.view = jAll ["view"].Value;
				JSONNode additData = obj ["additional_data"];
				if (additData != null){
					if (additData ["view"].Value == "puzzle")
						this.view = "puzzle";
					if (additData ["view"].Value == "images")
						this.view = "images";
				}

				this.matchItems = new TaskParts.MatchItem[jAll ["items"].AsArray.Count];
				this.matchItemsOrderedByPart2 = new TaskParts.MatchItem[jAll ["items"].AsArray.Count];
				int[] part2PositionsNums = new int[jAll ["items"].AsArray.Count];
				for (int i = 0; i < this.matchItems.Length; i++) {
					this.matchItems [i] = new TaskParts.MatchItem (this, jAll ["items"].AsArray [i]);
					this.matchItemsOrderedByPart2 [i] = new TaskParts.MatchItem (this, jAll ["items"].AsArray [i]);
					part2PositionsNums [i] = this.matchItems [i].part2Position;
				}
				// Sorts the second array by the positions taken from the first. Because each array
				// holds its own objects, matchItems keeps the JSON order.
				System.Array.Sort (part2PositionsNums, this.matchItemsOrderedByPart2);

				this.viewStr = this.view;
				int okAnswersCount = 0;
				for (int i = 0; i < this.matchItems.Length; i++) {
					if (!string.IsNullOrEmpty (this.matchItems [i].part1Text) || this.view == "puzzle" || this.view == "images")
						okAnswersCount++;
				}
				this.AnswerStarsCount = okAnswersCount;
				this.isAnswersItemAlwaysCorrect = (this.view == "puzzle") ? true : false;
			}
		}
		#endregion
	}
}
