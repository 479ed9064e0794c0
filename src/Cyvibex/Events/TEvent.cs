/*
 * Defines per-task event handlers and the objects they act on, and dispatches a named event for a
 * task. InvokeEvent looks the event name up in the task's eventHandlers table and walks that
 * container's handlers in array order. Each handler's tObject decides the action: audio objects
 * load their clip asynchronously through Storage and play it through the sound control, while
 * spine objects only log. UpdateFromJson in each subclass fills the fields from lesson JSON and
 * prefixes file names with the lesson's asset folders, so it must run before an event uses the
 * object.
 */
using UnityEngine;

using SimpleJSON;

using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Tasks;

namespace Cyvibex.Events
{
    public class TEvent
    {
    }

    /// <summary>
    /// Holds every handler registered under one event name; InvokeEvent reads it from the task's
    /// eventHandlers table by that name.
    /// </summary>
    public class TEventHandlerContainer
    {
        public string eventName;
        public TEventHandler[] handlers;
    }

    public class TEventHandler
    {
        public TEventObject tObject;
        public string eventName;
        public string[] actions;
        /// <summary>
        /// For audio objects, only the exact value "looped" makes the clip loop; any other value
        /// plays it once.
        /// </summary>
        public string parameters;
    }

    public class TEventManager
    {
        public static void InvokeEvent(Task task, string eventName)
        {
            if (task.eventHandlers == null)
            {
                Debug.LogWarning("No task handlers found.");
                return;
            }

            // The entry is cast directly, so it must be a TEventHandlerContainer or absent; an
            // absent entry makes the event do nothing.
            TEventHandlerContainer ehc = (TEventHandlerContainer)task.eventHandlers[eventName];
            if (ehc != null)
            {
                for (int i = 0; i < ehc.handlers.Length; i++)
                {
                    TEventHandler handler = ehc.handlers[i];
                    if (handler.tObject != null)
                    {
                        // Dispatch goes by the type string that UpdateFromJson sets, not by the
                        // runtime class; any other type value is skipped without a message.
                        if (handler.tObject.type == "audio")
                        {
                            TEventObjectAudio tea = (TEventObjectAudio)handler.tObject;
                            // Playback starts later, in the callback, so the handlers run in order
                            // but their sounds may start in a different order; a null source is
                            // dropped without a message.
                            Storage.GetAudioSource(tea.audioPath, (audioSource) =>
                            {
                                if (audioSource != null)
                                {
                                    Debug.Log($"Within audio callback, trying to play audio clip at path “{tea.audioPath}”.");
                                    CyvibexController.soundControl.PlayAudio(
                                        audioSource.clip, handler.parameters == "looped", AudioControlBase.AudioKind.Sound, 0.8f
                                    );
                                }
                            });
                        }
                        else if (handler.tObject.type == "spine")
                        {
                            Debug.Log("Spine objects will be supported soon.");
                        }
                    }
                    else
                    {
                        Debug.LogWarning("TObject not found.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Base for objects that a handler acts on; the base UpdateFromJson leaves every field
    /// unchanged, and subclasses set type, task and id.
    /// </summary>
    public class TEventObject
    {
        public Task task;
        public string id;
        public string type;

        public virtual void UpdateFromJson(Task t, JSONNode obj)
        {
        }
    }

    public class TEventObjectAudio : TEventObject
    {
        public string audioPath;
        public string audioName;
        public string title;

        public override void UpdateFromJson(Task t, JSONNode obj)
        {
            type = "audio";
            task = t;

            id = obj["id"].Value;
            title = obj["title"].Value;

            JSONNode audioNode = obj["audio"];
            if (audioNode != null && !audioNode.IsNull)
            {
                // Only the key for the current audio format extension is read; if it is missing,
                // audioName and audioPath stay unset.
                string audioFormat = CommonUtils.GetAudioFormatExtension();
                JSONNode formatNode = audioNode[audioFormat];
                if (formatNode != null && !formatNode.IsNull)
                {
                    audioName = formatNode.Value;
                    // Plain string concatenation, so the lesson's audiosPath must already end
                    // where the file name should begin.
                    audioPath = task.lesson.audiosPath + formatNode.Value;
                }
            }
        }
    }

    public class TEventObjectSpine : TEventObject
    {
        public string[] texturePaths;
        public string dataPath;
        public string jsonPath;
        public int referenceHeight;

        public string[] animationNames;

        public override void UpdateFromJson(Task t, JSONNode obj)
        {
            type = "spine";
            task = t;

            id = obj["id"].Value;

            JSONNode spineNode = obj["spine"];
            if (spineNode != null)
            {
                JSONNode texturesNode = spineNode["textures"];
                // Texture, data and json names are all resolved against the lesson's raster image
                // folder.
                if (texturesNode.IsArray)
                {
                    texturePaths = new string[texturesNode.AsArray.Count];
                    for (int i = 0; i < texturesNode.AsArray.Count; i++)
                    {
                        texturePaths[i] = task.lesson.rasterImagesPath + texturesNode.AsArray[i].Value;
                    }
                }

                JSONNode animationNamesNode = spineNode["animation_names"];
                if (animationNamesNode != null && animationNamesNode.IsArray)
                {
                    animationNames = new string[animationNamesNode.AsArray.Count];
                    for (int i = 0; i < animationNamesNode.AsArray.Count; i++)
                    {
                        animationNames[i] = animationNamesNode.AsArray[i].Value;
                    }
                }

                dataPath = task.lesson.rasterImagesPath + spineNode["data"].Value;
                jsonPath = task.lesson.rasterImagesPath + spineNode["json"].Value;

                // When reference_height is absent, the height falls back to 0.
                if (spineNode["reference_height"] != null)
                {
                    referenceHeight = spineNode["reference_height"].AsInt;
                }
                else
                {
                    referenceHeight = 0;
                }
            }
        }
    }
}
