/*
 * Reads one event rule of a story: an id, whether the rule is active at start, the event name and
 * source id it listens for, and a handler made of a type and a target object id.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class storyEvent : TaskPart
    {
        public struct stHandler
        {
            public string type;
            public string objId;
        }

        public int id;
        public bool activeOnStart;
        /// <summary>
        /// The "" default of onId is overwritten by the constructor.
        /// </summary>
        public string onEvent, onId = "";
        public stHandler sHendler;

        public storyEvent() { }

        public storyEvent(Task t, JSONNode obj)
        {
            task = t;

            // Read as a float and truncated, so 5.0 gives 5.
            id = (int)obj["id"].AsFloat;
            if (obj["active_on_start"] != null)
                activeOnStart = obj["active_on_start"].AsBool;
            onEvent = obj["on_event"].Value;
            onId = obj["on_id"].Value;
            sHendler.type = obj["handler"]["type"].Value;
            sHendler.objId = obj["handler"]["obj_id"].Value;
        }
    }
}
