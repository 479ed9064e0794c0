using SimpleJSON;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// Crystal placed on one of the task's skeletons (skeleton_inx, -1 for none).
    /// </summary>
    public class animFrame
    {
        /// <summary>
        /// The crystal slot name on the skeleton; do_pause stops the story when its animation
        /// sequence ends.
        /// </summary>
        public struct cCrystal
        {
            public string name;
            public bool do_pause;
            public float blinking_delay;
            public float blinking_time;
        }

        public int skeleton_inx = -1;
        public cCrystal oCrystal;

        public animFrame(JSONNode obj)
        {
            if (obj["skeleton_inx"] != null)
                skeleton_inx = obj["skeleton_inx"].AsInt;
            JSONNode crystalNode = obj["crystal"];
            oCrystal.name = crystalNode["name"].Value;
            oCrystal.do_pause = crystalNode["do_pause"].AsBool;
            oCrystal.blinking_delay = crystalNode["blinking_delay"].AsFloat;
            oCrystal.blinking_time = crystalNode["blinking_time"].AsFloat;
        }
    }
}
