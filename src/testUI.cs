/*
 * On a button click, puts a two-line string into a UI Text and logs its preferred width and
 * height.
 */
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.Utils;

public class testUI : MonoBehaviour {
    public Button testButton;
    public Text testText;
    void Start() {
        testButton.onClick.AddListener(onButtonClick);
        Debug.Log("size.y = " + testText.preferredWidth);
    }

    void Update() {
    }

    public void createButton() {
    }

    public void onButtonClick() {
        // The \r\n line break makes the text two lines tall.
        string text = "ddjhg\r\nerwerw";
        testText.text = text;
        Debug.Log("text width = " + testText.preferredWidth + "   text height = " + testText.preferredHeight);
    }
}
