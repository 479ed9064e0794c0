using SimpleJSON;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// Links two Spine animations: when anim_caller is played, anim_called starts on the other track
    /// after called_delay, and the caller itself waits caller_delay.
    /// </summary>
    public class animBinding
    {
        public string anim_caller;
        public float caller_delay;
        public string anim_called;
        public float called_delay;

        public animBinding(JSONNode obj)
        {
            anim_caller = obj["anim_caller"].Value;
            caller_delay = obj["caller_delay"].AsFloat;
            anim_called = obj["anim_called"].Value;
            called_delay = obj["called_delay"].AsFloat;
        }
    }
}
