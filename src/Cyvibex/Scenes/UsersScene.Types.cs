/*
 * Declares helper types nested in UsersScene: a small item record and enums for the scene's modes
 * and map item kinds.
 */
using DG.Tweening;


using UnityEngine;
using UnityEngine.Rendering;

using SimpleJSON;

using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;


namespace Cyvibex.Scenes
{
    public partial class UsersScene : ScrollArea
    {
        /// <summary>
        /// This private struct groups an id, a name and a flag, and each copy is independent.
        /// </summary>
        private struct ItemProp
        {
            public int id;
            public string name;
            public bool flag;
        }

        public enum SceneMode { None, Password, SchoolsSelect, ClassSelect, UserSelect, Language, Stats, UserEdit }

        public enum ShortMapItemType { Default, Chat, Colorize };
    }
}
