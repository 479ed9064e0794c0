/*
 * Keeps the pairs matched in a match task. Each pair is a MatchResultPart linking a part-1 id and
 * name to a part-2 id and name. AddMatch removes every existing pair that shares the new pair's
 * part-1 id or part-2 id, then appends the new one. CheckForPart1 and CheckForPart2 look up the
 * partner of one side. UpdateFromJson replaces the list from the "matches" array, and ToJson
 * writes it back in list order.
 */
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using SimpleJSON;
using System.Collections.Generic;

namespace Cyvibex.Models.Results
{
    #region TaskMatch Result
    public class TaskMatchResult : TaskResult
    {
        #region Variables
        public List<MatchResultPart> matches = new List<MatchResultPart>();
        #endregion

        public TaskMatchResult()
        {
        }

        public TaskMatchResult(int taskId_)
        {
            this.taskId = taskId_;
        }
        /// <summary>
        /// Calls the virtual UpdateFromJson, so the base class's reading runs here too.
        /// </summary>
        public TaskMatchResult(string json)
        {
            UpdateFromJson(json);
        }

        public void AddMatch(int part1Id, string part1Name, int part2Id, string part2Name)
        {
            MatchResultPart newMarkedMatch;

            // Walks backwards so that removing an item does not shift the ones still to be
            // checked. With pairs 1→2 and 3→4, AddMatch(1, …, 4, …) removes both and leaves only
            // 1→4.
            for (int i = this.matches.Count - 1; i >= 0; i--)
            {
                MatchResultPart markedMatch = this.matches[i];

                if (part1Id == markedMatch.part1Id || part2Id == markedMatch.part2Id)
                {
                    this.matches.Remove(markedMatch);
                }
            }

            newMarkedMatch = new MatchResultPart(part1Id, part1Name, part2Id, part2Name);
            this.matches.Add(newMarkedMatch);
        }

        public void Clear()
        {
            this.matches.Clear();
        }

        /// <summary>
        /// Scans in list order and returns the first partner found.
        /// </summary>
        public int CheckForPart1(int part1Id_)
        {
            //returns id of part 2 if exists
            for (int i = 0; i < this.matches.Count; i++)
            {
                if (this.matches[i].part1Id == part1Id_)
                    return this.matches[i].part2Id;
            }

            // -1 means no pair, so a real part id of -1 cannot be told apart from a miss.
            return -1;
        }

        public int CheckForPart2(int part2Id_)
        {
            //returns id of part 1 if exists
            for (int i = 0; i < this.matches.Count; i++)
            {
                if (this.matches[i].part2Id == part2Id_)
                    return this.matches[i].part1Id;
            }

            return -1;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);
            JSONNode result = root["result"];

            if (result != null)
            {
                JSONNode matchesArr = result["matches"];
                // Cleared only when "result" exists. Without it, the current matches stay.
                this.matches.Clear();
                if (matchesArr != null && matchesArr.IsArray)
                {
                    for (int i = 0; i < matchesArr.AsArray.Count; i++)
                    {
                        // Ids are read as floats and truncated, and a missing id gives 0.
                        int part1Id = (int)matchesArr.AsArray[i]["part1_id"].AsFloat;
                        string part1Name = matchesArr.AsArray[i]["part1_name"].Value;
                        int part2Id = (int)matchesArr.AsArray[i]["part2_id"].AsFloat;
                        string part2Name = matchesArr.AsArray[i]["part2_name"].Value;
                        MatchResultPart newMarkedMatch = new MatchResultPart(part1Id, part1Name, part2Id, part2Name);
                        this.matches.Add(newMarkedMatch);
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            JSONNode matchesArr = new JSONArray();
            result["matches"] = matchesArr;
            if (matches != null)
            {
                for (int i = 0; i < this.matches.Count; i++)
                {
                    JSONNode matchObj = new JSONObject();
                    matchObj["part1_id"] = this.matches[i].part1Id;
                    matchObj["part1_name"] = this.matches[i].part1Name;
                    matchObj["part2_id"] = this.matches[i].part2Id;
                    matchObj["part2_name"] = this.matches[i].part2Name;
                    matchesArr.Add(matchObj);
                }
            }

            return root.ToString();
        }
        #endregion
    }
    #endregion
}
