using System;
using UnityEngine;

namespace Cyvibex.Common
{
    /// <summary>An on-screen keyboard of letter buttons, as the word tasks use it.</summary>
    public interface ISimpleKeyboard
    {
        /// <summary>The letter button objects.</summary>
        GameObject[] GetButtonsObjs();

        /// <summary>Callbacks for a press, a release on the backspace button, and a release on a letter (its text and index).</summary>
        void SupscribeOnInputEvents(Action onMouseDown, Action onMouseUpBackSpBtn, Action<string, int> onMouseUpOnColoredBtn);
    }
}
