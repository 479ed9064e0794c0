/*
 * Toggles a global pause when P is pressed while right Shift is held, flipping Time.timeScale
 * between 0 and 1.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PauseControlGlobal : MonoBehaviour {
    private void Start() {
        StartCoroutine(PauseCoroutine());
    }
    /// <summary>
    /// Yielding null resumes every frame even at timeScale 0, so the key can still unpause; any
    /// nonzero scale, such as 0.5, toggles to 0.
    /// </summary>
    private IEnumerator PauseCoroutine() {
        while (true) {
            if (Input.GetKeyDown(KeyCode.P) && Input.GetKey(KeyCode.RightShift)) {
                if (Time.timeScale == 0) {
                    Time.timeScale = 1;
                }
                else {
                    Time.timeScale = 0;
                }
            }
            yield return null;
        }
    }
}
