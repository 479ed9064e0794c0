/*
 * Builds and checks one row of draggable letter tiles in the unjumble task, then plays a solved
 * animation. CreateLetters lays the tiles out at equal steps from FirsLetterLocalPos and either
 * marks them done or names them "ltr" plus the word index. CheckCorrect maps each tile's current x
 * back to a slot and reads the word in slot order. On a match it starts StartRotateRow, which
 * creates a star particle effect and renames the tiles to "lt_". Update then tips the tiles about
 * X and sweeps the stars across the row.
 */
using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts.UnjumbleLetters {
    public class WordRowScript2 : CyvibexController {
        string m_wordText = string.Empty;

        GameObject[] letterObjects = null;
        LetterScript m_LetterScript;
        float m_letterHeight;
        bool bStartRotate = false;
        float startStarX = -500;
        float iStarX;
        float m_rowPosZ = 0;
        float wordPosY;
        bool bStartEffect = false;
        float fTimeRot = 0;
        float minAngle = 0;
        float maxAngle = -90.0f;
        GameObject oStarsEnd = null;
        Vector2 _lettersPadding;

        public bool isCorrect = false;
		Vector3 FirsLetterLocalPos;

		CustomParticles customParticles;

		public void CreateLetters(Rect rectAreaForIcons, GameObject letterObj, string word, string wordU, string wordColor, float firstWordPosY,
            Vector2 lettersPadding, float letterHeight,float rowPosZ,int inxWord,int inxWordGroup, float m_scale, bool alignRight=false) {
            // With no scrambled wordU, the row is shown already solved.
            isCorrect = string.IsNullOrEmpty(wordU);

            m_wordText = word;
            _lettersPadding = lettersPadding;

            m_letterHeight = letterHeight;

            m_rowPosZ = -2f;

            float posX = 0;

            int iWordCount = word.Length;
            char[] inpLetters = new char[iWordCount];

            int lettersToCreate = iWordCount;
            // On a length mismatch only the smaller number of tiles is made, so indexing into
            // inpLetters stays within both strings.
            if (!string.IsNullOrEmpty(wordU)) {
                inpLetters = wordU.ToCharArray();
                if (word.Length != wordU.Length) {
                    Debug.LogWarning("TaskUnjumble: The length of the question word is not equal to the length of the answer word !!!");
                    if (Settings.DeveloperMode && !Settings.AutoTest) {
                        Consolation.Console.ShowConsole();
                    }

                    lettersToCreate = Mathf.Min(lettersToCreate, wordU.Length);
                }
            } else {
                inpLetters = word.ToCharArray();
            }

            letterObjects = new GameObject[lettersToCreate];

            wordPosY = firstWordPosY;
            // Centres n equal steps of letterHeight plus padding in the rect: with x -400, width
            // 800, 4 letters, height 100 and padding 20, the first x is 0-180 = -180, then -60, 60
            // and 180.
            float startPiningPoint = rectAreaForIcons.x + rectAreaForIcons.width / 2f - (iWordCount - 1) * (letterHeight + lettersPadding.x) / 2f;
            if (alignRight) {
                startPiningPoint = rectAreaForIcons.x + (letterHeight + lettersPadding.x) / 2f;
            }

            // CheckCorrect measures slots from this point, so it must match the first tile's x.
            FirsLetterLocalPos = new Vector3(startPiningPoint, wordPosY, 0);

            for (int i = 0; i < lettersToCreate; i++) {
                letterObjects[i] = Instantiate(letterObj, Vector3.zero, Quaternion.identity);
                letterObjects[i].transform.localScale = new Vector3(m_scale, m_scale, m_scale);
                letterObjects[i].transform.SetParent(this.gameObject.transform);

                letterObjects[i].AddComponent<ItemAnim>();
                letterObjects[i].GetComponentInChildren<scheck>().gameObject.name = "check" + inxWord.ToString();

                var faceTr = letterObjects[i].transform.Find("faceSpr");
                var letterInFace = faceTr.Find("letterMesh").GetComponent<ISunText>();
                letterInFace.text = inpLetters[i].ToString();
                letterInFace.canvasOverrideSorting = true;

                var topSprite = faceTr.transform.Find("topSpr");
                var letterInTop = topSprite.GetComponentInChildren<ISunText>();
                letterInTop.text = inpLetters[i].ToString();
                letterInTop.canvasOverrideSorting = true;

                if (!string.IsNullOrEmpty(wordColor)) {
                    topSprite.GetComponent<SunSprite>().Color = ColorUtils.HexToColor(wordColor);
                }
                
                // m_LetterScript is reused for each tile and ends up referring to the last one.
                m_LetterScript = letterObjects[i].GetComponent<LetterScript>();



                // Solved rows hide the top sprite for spaces and mark each tile done; unsolved
                // tiles are named "ltr" plus the word index, which CheckCorrect later compares
                // against "lt_".
                if (isCorrect) {
                    if (letterInTop.text == " ") {
                        topSprite.GetComponent<Renderer>().enabled = false;
                    }

                    m_LetterScript.MarkDone();

                } else {
                    letterObjects[i].name = "ltr" + inxWord.ToString();
                }

                float letterWidth = letterHeight + lettersPadding.x;
                m_LetterScript.stepLetter = letterWidth;
                posX = startPiningPoint + i * letterWidth;

                letterObjects[i].transform.localPosition = new Vector3(posX, wordPosY, m_rowPosZ);

                m_LetterScript.inxLetter = i;
                m_LetterScript.inxWord = inxWord;
                m_LetterScript.inxWordGroup = inxWordGroup;

                m_LetterScript.StartXpos= letterObjects[i].transform.localPosition.x;
                m_LetterScript.StartYpos = letterObjects[i].transform.localPosition.y;
                m_LetterScript.StartZpos = letterObjects[i].transform.localPosition.z;

            }
        }

        void StopRowSelect() {
            for (int i = 0; i < letterObjects.Length; i++) {
                letterObjects[i].name = "lt_";
            }
        }

		public bool CheckCorrect(bool effectShow = true) {
			int iPosIndex = 1;

			string result = "";
			if (letterObjects == null) {
				return false;
			}
			string[] sLetters = new string[letterObjects.Length];

			for (int i = 0; i < letterObjects.Length; i++) {
				// The slot index is the offset from the first tile divided by the step, with 0.1
				// added before truncation to absorb float error: x 60, first -180 and step 120
				// give 2.0+0.1, truncated to 2.
				iPosIndex = (int)((letterObjects[i].transform.localPosition.x - FirsLetterLocalPos.x) / (m_letterHeight + _lettersPadding.x) + 0.1f);
				iPosIndex = Mathf.Abs(iPosIndex);
				sLetters[iPosIndex] = letterObjects[i].GetComponentInChildren<ISunText>().text;
			}
			bool bSelectLetters = true;
			// Letters are joined in slot order; any tile not yet renamed "lt_" means the solved
			// animation has not played.
			for (int i = 0; i < letterObjects.Length; i++) {
				result = result + sLetters[i];
				if (letterObjects[i].name != "lt_") {
					bSelectLetters = false;
				}
			}

			bool bCorrect = false;
			if (result == m_wordText) {
				bCorrect = true;
			} else {
				bCorrect = false;
			}

			if (bCorrect) {
				isCorrect = true;
				// StopRowSelect renames every tile to "lt_" after the first success, so later
				// correct checks return true without replaying the effect.
				if (!bSelectLetters) {
					StartCoroutine(StartRotateRow(0.1f, effectShow));
				}
			}

			return bCorrect;
		}

		System.Collections.IEnumerator StartRotateRow(float waitTime,bool effectShow) {
			 // oStarsEnd is never cleared, so the effect object is created only on the first call.
			 if(oStarsEnd != null){
				yield break; 
			}

			const float effectZPos = -450;

			customParticles = CustomParticles.CreateInstance(this.transform, "Textures/star");
			oStarsEnd = customParticles.gameObject;
			customParticles.PresetHorizontalFlyingStars();

			// The particles are reparented to the row's grandparent and placed at the world origin
			// with z -450.
			oStarsEnd.transform.parent = this.gameObject.transform.parent.parent;
			oStarsEnd.transform.position = new Vector3(0, 0, effectZPos);

			yield return new WaitForSeconds(waitTime);

          

			iStarX = startStarX;
            if (effectShow) {
                bStartEffect = true;
            }
            
			bStartRotate = true;			
			StopRowSelect();
		}

        /// <summary>
        /// Replays only the star sweep from x -500, and relies on StartRotateRow having already
        /// created customParticles and oStarsEnd, which Update then uses.
        /// </summary>
        public void EffectShow() {
            iStarX = startStarX;
            bStartEffect = true;
        }

        void Update() {
            if (bStartRotate) {
                // LerpAngle clamps its factor to 1, so with the factor growing 2 per second the
                // tiles reach -90 degrees about X after 0.5 s and stay there.
                fTimeRot += Time.deltaTime * 2;

                for (int i = 0; i < letterObjects.Length; i++) {
                    letterObjects[i].transform.eulerAngles = new Vector3(Mathf.LerpAngle(minAngle, maxAngle, (fTimeRot)), 0, 0);
                }
            }

            if (bStartEffect) {
				customParticles.Play();

				// The sweep follows the row's current world y.
				Vector3 newStarPos = gameObject.transform.TransformPoint(new Vector3(0, wordPosY, 0));

                // Stars move right at 400 units per second from -500 until x reaches 500, about
                // 2.5 s when local and world x agree; then the particles stop and both the sweep
                // and rotation flags are reset.
                if (oStarsEnd.transform.localPosition.x < 500) {
                    iStarX += Time.deltaTime * 400;
                    
					oStarsEnd.transform.position = new Vector3(iStarX, newStarPos.y, oStarsEnd.transform.position.z);
                } else {
					customParticles.Stop();

					iStarX = startStarX;
                    oStarsEnd.transform.position = new Vector3(iStarX, newStarPos.y, oStarsEnd.transform.position.z);
                    bStartEffect = false;
                    fTimeRot = 0;
                    bStartRotate = false;
                }
            }
        }
    }
}
