/*
 * Carries only a public row number, iRow; CreateLetters renames the object holding it.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.UnjumbleLetters {
    public class scheck : MonoBehaviour {
        public int iRow;
    }
}
