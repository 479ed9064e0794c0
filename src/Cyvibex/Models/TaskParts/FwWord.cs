/*
 * Reads one word to find in a letter grid: its id, the preprocessed word, its starting row and
 * column, and one of eight compass directions. The directions come from the JSON codes "n" through
 * "se".
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class FwWord : TaskPart
    {
        /// <summary>
        /// N is the enum's default value, so a missing direction or a code the switch does not list
        /// leaves N.
        /// </summary>
        public enum Direction { N, S, W, E, NW, NE, SW, SE }

        public int id;
        public string word;
        public int posRow;
        public int posCol;
        public Direction direction;

        public FwWord()
        {
        }

        public FwWord(Task t, JSONNode obj)
        {
            task = t;
            id = obj["id"].AsInt;
            word = TextUtils.PreprocessText(obj["word"].Value);
            JSONNode positionNode = obj["position"];
            // Without a position node the word starts at row 0, column 0.
            if (positionNode != null)
            {
                posRow = positionNode["row"].AsInt;
                posCol = positionNode["col"].AsInt;
            }

            if (obj["direction"] != null)
            {
                string s = obj["direction"].Value;
                // Codes are lowercase and must match exactly, so "N" or " n" match no case and the
                // direction keeps its default.
                switch (s)
                {
                    case "n":
                        direction = Direction.N;
                        break;
                    case "s":
                        direction = Direction.S;
                        break;
                    case "w":
                        direction = Direction.W;
                        break;
                    case "e":
                        direction = Direction.E;
                        break;
                    case "nw":
                        direction = Direction.NW;
                        break;
                    case "ne":
                        direction = Direction.NE;
                        break;
                    case "sw":
                        direction = Direction.SW;
                        break;
                    case "se":
                        direction = Direction.SE;
                        break;
                }
            }
        }
    }
}
