/*
 * Reads the visibility schedule of one scene object, keyed by a string id. The schedule is a start
 * action and an end action, each a timestamp plus a list of effects. Every effect has a type,
 * delay, speed, animation track and optional animation names. Both actions are structs held in
 * fields, so the constructor fills them in place, and the effect arrays are struct arrays written
 * element by element. The start block is optional, while the end block is read without any
 * presence check.
 */
using UnityEngine;
using SimpleJSON;
using Cyvibex.Models.Tasks;

namespace Cyvibex.Models.TaskParts
{
    public class objVisibility : TaskPart
    {
        public string id;
        public stAction sActionOnStart;
        public stAction sActionOnEnd;
        /// <summary>
        /// Taken from is_correct only when the key is present; otherwise false.
        /// </summary>
        public bool isCorrect;

        public objVisibility()
        {
        }

        public objVisibility(JSONNode visiObj)
        {
            id = visiObj["id"].Value;
            if (visiObj["is_correct"] != null)
            isCorrect = visiObj["is_correct"].AsBool;
            // A start block that is a JSON null leaves sActionOnStart at its defaults: ts 0 and
            // null effects.
            JSONNode startActNode = visiObj["start"];
            if (!startActNode.IsNull)
            {
                // Timestamps are read as float and stored in
                // the float field.
                sActionOnStart.ts = startActNode["ts"].AsFloat;
                JSONNode startEffectsObjs = startActNode["effects"];
                if (startEffectsObjs != null && startEffectsObjs.IsArray)
                {
                    // Writing through effects[i] changes the element inside the array itself,
                    // which is how struct arrays are filled without copying.
                    sActionOnStart.effects = new stEffect[startEffectsObjs.AsArray.Count];
                    for (int i = 0; i < sActionOnStart.effects.Length; i++)
                    {
                        sActionOnStart.effects[i].type = startEffectsObjs.AsArray[i]["type"].Value;
                        sActionOnStart.effects[i].delay = startEffectsObjs.AsArray[i]["delay"].AsFloat;
                        sActionOnStart.effects[i].speed = startEffectsObjs.AsArray[i]["speed"].AsFloat;

                        var animNamesObj = startEffectsObjs.AsArray[i]["anim_names"];
                        // animNames stays null for an empty or missing list, so readers see null
                        // rather than an empty array.
                        if (animNamesObj != null && animNamesObj.IsArray && animNamesObj.AsArray.Count > 0)
                        {
                            sActionOnStart.effects[i].animNames = new string[animNamesObj.AsArray.Count];
                            for (int j = 0; j < animNamesObj.AsArray.Count; j++)
                            {
                                sActionOnStart.effects[i].animNames[j] = animNamesObj.AsArray[j].Value;
                            }
                        }

                        // Picks the animation track this effect plays on, read as an int.
                        sActionOnStart.effects[i].trackIdx = startEffectsObjs.AsArray[i]["track_idx"].AsInt;
                    }
                }
            }

            // Unlike the start block, the end block has no IsNull guard before its fields are
            // read.
            sActionOnEnd.ts = visiObj["end"]["ts"].AsFloat;
            JSONNode endEffectsObjs = visiObj["end"]["effects"];
            if (endEffectsObjs != null && endEffectsObjs.IsArray)
            {
                // The end-block effects are written into sActionOnEnd, leaving any start
                // effects in place.
                sActionOnEnd.effects = new stEffect[endEffectsObjs.AsArray.Count];
                for (int i = 0; i < sActionOnEnd.effects.Length; i++)
                {
                    sActionOnEnd.effects[i].type = endEffectsObjs.AsArray[i]["type"].Value;
                    sActionOnEnd.effects[i].delay = endEffectsObjs.AsArray[i]["delay"].AsFloat;
                    sActionOnEnd.effects[i].speed = endEffectsObjs.AsArray[i]["speed"].AsFloat;

                    var animNamesObj = endEffectsObjs.AsArray[i]["anim_names"];
                    if (animNamesObj != null && animNamesObj.IsArray && animNamesObj.AsArray.Count > 0)
                    {
                        sActionOnEnd.effects[i].animNames = new string[animNamesObj.AsArray.Count];
                        for (int j = 0; j < animNamesObj.AsArray.Count; j++)
                        {
                            sActionOnEnd.effects[i].animNames[j] = animNamesObj.AsArray[j].Value;
                        }
                    }
                    sActionOnEnd.effects[i].trackIdx = endEffectsObjs.AsArray[i]["track_idx"].AsInt;
                }
            }
        }

        /// <summary>
        /// Pairs the moment an action happens with the effects it triggers.
        /// </summary>
        public struct stAction
        {
            public float ts;
            public stEffect[] effects;
        }

        /// <summary>
        /// One effect. animNames is set only for effects that list at least one animation.
        /// </summary>
        public struct stEffect
        {
            public string type;
            public float speed;
            public float delay;
            public int trackIdx;
            public string[] animNames;
        }
    }
}
