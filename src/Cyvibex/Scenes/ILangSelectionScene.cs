/*
 * Declares what a language picker gives its scene: per-language arrays of short codes, translated
 * names, English names and dev-mode flags; the selected index and names; the panel sprite and
 * scroll area; and setup, flag-click, button and new-language callbacks.
 */
using System;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Scenes
{
    /// <summary>
    /// What LangSelectionScene needs of its picker: the scroll (LangSelectionSceneWScroll) or the wheel (LangSelectionSceneWWheel).
    /// </summary>
    public interface ILangSelectionScene
    {
        Transform ScrollAreaTrf { get; }
        bool[] FlagsDevMode { get; set; }
        string[] LangShortCode { get; set; }
        string[] TransLangsNames { get; set; }
        string[] FullNamesEnglish { get; set; }
        int CurrentLanguageIdx { get; set; }
        string LanguageNameSelected { get; set; }
        string LanguageNameSelectedCurrent { get; set; }
        SunSprite PanelSprite { get; }
        void Init(bool isRefresh);
        void OnClickFlag(string name);
        void SubscrOnButtonClick(Action<string> callback);
        void SubscrOnSetNewLanguage(Action callback);
    }
}
