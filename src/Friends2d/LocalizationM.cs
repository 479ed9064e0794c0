using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using Cyvibex.Common;

namespace Friends2d
{
    /// <summary>
    /// The mini-game's own texts: the level's text asset is a JSON object of languages, each an
    /// object of key: text. Keys missing in the app's language are shown as they are.
    /// </summary>
    public static class LocalizationM
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        public static void Init(string gameName, TextAsset textsAsset)
        {
            texts = new Dictionary<string, string>();
            if (textsAsset == null)
            {
                return;
            }
            var langNode = JSON.Parse(textsAsset.text)[Settings.Language];
            if (langNode == null || !langNode.IsObject)
            {
                Debug.LogWarning("No texts of " + gameName + " in language " + Settings.Language);
                return;
            }
            foreach (KeyValuePair<string, JSONNode> pair in langNode.AsObject)
            {
                texts[pair.Key] = pair.Value.Value;
            }
        }

        public static string Translate(string key)
        {
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
