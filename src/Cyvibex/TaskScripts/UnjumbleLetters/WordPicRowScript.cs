/*
 * Builds one row of letter tiles for a word in the unjumble picture layout. CreatePicLetters
 * instantiates one tile per character and gives hyphens, and the tile after each hyphen, a
 * narrower step. It centres the row horizontally, stacks rows downward by inxWord, and records
 * each tile's start and target positions on an added ItemAnim.
 */
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts.UnjumbleLetters {
	public class WordPicRowScript : MonoBehaviour {
		string m_wordText = string.Empty;

		GameObject[] letterObjects = null;
		float m_rowPosZ = 0;
		float wordPosY;
		float firstLetterPosX = 0;

		public bool isCorrect = false;

		public void CreatePicLetters(GameObject areaParent, Vector2 AreaSize, GameObject letterObj, string word, string wordRes, float firstWordPosY,
			Vector2 paddingForIcon, float letterHeight, float rowPosZ, int inxWord, float m_scale) {

			m_wordText = word;

			m_rowPosZ = rowPosZ;

			float posX = 0;

			int iWordCount = m_wordText.Length;

			char[] inpLetters = new char[new int[iWordCount].Length];

			if (wordRes == null) {
				inpLetters = TextUtils.Shuffle(word).ToCharArray();
			} else {
				if (wordRes.Length != iWordCount) {
					inpLetters = TextUtils.Shuffle(word).ToCharArray();
				} else {
					inpLetters = wordRes.ToCharArray();
				}
			}

			letterObjects = new GameObject[inpLetters.Length];

			// Each row sits one letter height plus the vertical padding below the row before it:
			// with height 100 and padding 10, row 2 is 220 below the first.
			wordPosY = firstWordPosY - (letterHeight + paddingForIcon.y) * inxWord;

			firstLetterPosX = 0 - (iWordCount - 1) * (letterHeight + paddingForIcon.x) / 2;

			int iCount = 0;
			foreach (char c in word) {
				if (c == '-') {
					iCount++;
				}
			}
			// Hyphen cells and the cell after each one use a 0.75-height step, losing 0.25 height
			// twice per hyphen, so the start shifts right by 0.25 height per hyphen to stay
			// centred: "a-b" with height 100 and padding 10 starts at -110+25 = -85, then steps 85
			// to 0 and 85 to 85.
			posX = firstLetterPosX + (letterHeight * 0.25f) * iCount;
			bool StartWithDot = false;
			for (int i = 0; i < iWordCount; i++) {
				letterObjects[i] = Instantiate(letterObj, new Vector3(0, 0, m_rowPosZ), Quaternion.identity);
				letterObjects[i].transform.localScale = new Vector3(m_scale, m_scale, m_scale);
				letterObjects[i].transform.parent = this.transform;
				var itemAnim = letterObjects[i].AddComponent<ItemAnim>();
				itemAnim.text = m_wordText.Substring(i, 1);

				float letterWidth = 0;
				tk2dSlicedSprite tempSprite = letterObjects[i].GetComponent<tk2dSlicedSprite>();
				tempSprite.SetSprite("folder_128");

				// Hyphen tiles are invisible and cannot be clicked, but they still take a slot.
				if (itemAnim.text == "-") {
					tempSprite.color = Color.clear;
					letterObjects[i].GetComponent<BoxCollider>().enabled = false;
					letterWidth = letterHeight * 0.75f + paddingForIcon.x;
					StartWithDot = true;
				} else {
					letterWidth = StartWithDot ? letterHeight * 0.75f + paddingForIcon.x : letterHeight + paddingForIcon.x;
					StartWithDot = false;
				}

                if (i > 0) { 
                    posX += letterWidth; //previous width
                }
                

                letterObjects[i].transform.localPosition = new Vector3(posX, wordPosY, m_rowPosZ);

                itemAnim.startPosition = letterObjects[i].transform.localPosition;
                itemAnim.targetPosition = letterObjects[i].transform.position;

                letterObjects[i].name = "pic_" + inxWord.ToString();
			}
		}
	}
}
