/*
 * Builds an on-screen letter keyboard under a parent transform and turns pointer input into
 * letter-swap animations and callbacks. The static factories create a GameObject, attach the
 * component and call one of two builders. Each builder sizes the area from a new or parent
 * collider, creates key objects from a prefab, lays them out through TaskUtils and adds a
 * backspace sprite. The builders also fill coloredLettersObjs, scaleColoredButton,
 * letterColumCount, backspaceLetterCount and strABC, which SetBackSpcBtn, the swap code and
 * UpdateThis read later, so a builder must run first. Each frame the caller passes the pointer
 * position to UpdateThis, which picks a key on press and swaps its letter on release over the same
 * key.
 */
namespace Cyvibex.Common
{
    using System;
    using DG.Tweening;
    using Cyvibex.Utils;
    using Cyvibex.Handlers;
    using UnityEngine;
    using System.Collections.Generic;
    using Cyvibex.TaskScripts.Common;

    public class CustomKeyboard : CyvibexController, ISimpleKeyboard
    {
        /// <summary>
        /// Chooses the key prefab: WoodenSquare uses a wooden cube letter prefab and any other
        /// value uses a collection sprite; only ColoredCircle turns on per-key color indexing.
        /// </summary>
        public enum KeybType
        {
            None,
            ColoredCircle,
            WoodenSquare,

        }

        /// <summary>
        /// Default puts backspace on the slot at index letterColumCount - backspaceLetterCount,
        /// which the random layout leaves blank at the end of the first row; InEnd hides the last
        /// key and takes its place (only when letters are not random); Separate puts it one row
        /// below the last key.
        /// </summary>
        public enum BackSpcPos
        {
            Default,
            InEnd,
            Separate
        }

        /// <summary>
        /// True only for ColoredCircle; when set, every swapped key also gets a new color through
        /// SetColorScore_8.
        /// </summary>
        private bool isKeyColorIndexing;
        /// <summary>
        /// -1 makes each swap pick a random color from 0 to 7; any other value is used for every
        /// key.
        /// </summary>
        private int colorIdx = -1;
        /// <summary>
        /// A raycast hit counts as a key only when its collider name contains this text; the layout
        /// helpers receive it as the key name.
        /// </summary>
        private string keyNameForCollider = "KeyBtn";
        private bool isNewLetterRandom = true;
        private BoxCollider bc;
        private bool updateRowColumn;
        /// <summary>
        /// Read only by SetBackSpcBtn, after the builder has stored the requested placement.
        /// </summary>
        private BackSpcPos backSpcPos = BackSpcPos.Default;
        /// <summary>
        /// Area size before the 90% width reduction, exposed through Size.
        /// </summary>
        Vector2 _size;
        private float lettersRealHeight;
        /// <summary>
        /// Keys per row, written by the format methods before CreateLettersToArea and later used to
        /// find the backspace slot and the second-row key in SetBackSpcBtn.
        /// </summary>
        int letterColumCount;
        /// <summary>
        /// Number of key slots the backspace covers, 1 or 2; it stays 0 on the QWERTY path.
        /// </summary>
        int backspaceLetterCount;
        /// <summary>
        /// Alphabet that random replacement letters are drawn from.
        /// </summary>
        private string strABC = "";
        private SunSprite oButtonBackSp;
        private GameObject[] coloredLettersObjs;
        /// <summary>
        /// Rest scale of the keys, read from the first key after layout; every press and swap tween
        /// returns to it.
        /// </summary>
        private float scaleColoredButton;
        private GameObject selColorObj;
        int clickIdxLast = -1;
        /// <summary>
        /// While true, new selections and releases are ignored; the swap tween clears it on
        /// completion, and InterruptHelper clears it early.
        /// </summary>
        bool isHitW;
        /// <summary>
        /// Total swap tween time; the shrink and grow halves each take half of it.
        /// </summary>
        private float animDuration = 0.6f;
        private float scaleOnPress = 1.35f;
        private RaycastHit hit;

        private Action OnMouseDown;
        private Action OnMouseUpBackSpBtn;
        private Action<string, int> OnMouseUpOnColoredBtn;


        /// <summary>
        /// A null parent falls back to oObjects.transform; builds a grid with CreateButtonsObjs,
        /// random or verse-ordered letters depending on isNewLetterRandom.
        /// </summary>
        public static CustomKeyboard CreateInstance(Transform parentTrf, KeybType keybType, string verseString, bool isNewLetterRandom, Vector2 boxColliderSize = default, BackSpcPos backSpcPos = BackSpcPos.Default,bool isFitExactly =false, Vector2 btnsPadding = default, int colorSprIdx=-1, bool topAlignment = false)
        {
            GameObject tempGObj = new GameObject("CustomKeyboard");
            CustomKeyboard ck = tempGObj.AddComponent<CustomKeyboard>();
            ck.transform.SetParent(parentTrf == null ? oObjects.transform : parentTrf);
            ck.transform.localPosition = Vector3.zero;
            ck.CreateButtonsObjs(verseString, isNewLetterRandom, keybType, boxColliderSize, backSpcPos, isFitExactly, btnsPadding, colorSprIdx, topAlignment);
            return ck;
        }


        /// <summary>
        /// Same as CreateInstance but builds rows through CreateQwertyButtonsObjs, with letters
        /// never random.
        /// </summary>
        public static CustomKeyboard CreateInstanceWithNewLine(Transform parentTrf, KeybType keybType, string verseString, Vector2 boxColliderSize = default, BackSpcPos backSpcPos = BackSpcPos.Default, bool isFitExactly = false, Vector2 btnsSpacing = default, Vector2 btnsPadding = default, int colorSprIdx = -1)
        {
            GameObject tempGObj = new GameObject("CustomKeyboard");
            CustomKeyboard ck = tempGObj.AddComponent<CustomKeyboard>();
            ck.transform.SetParent(parentTrf == null ? oObjects.transform : parentTrf);
            ck.transform.localPosition = Vector3.zero;
            ck.CreateQwertyButtonsObjs(verseString, keybType, boxColliderSize, backSpcPos, isFitExactly, btnsSpacing, btnsPadding, colorSprIdx);

            return ck;
        }


        /// <summary>
        /// Returns the live key array, not a copy; it is null until a builder has run.
        /// </summary>
        public GameObject[] GetButtonsObjs()
        {
            return coloredLettersObjs;
        }

        public bool UpdateRowColumn
        { set
            {
                updateRowColumn = value;
            } }
        public Vector2 Size { get { return _size; } }

       

        /// <summary>
        /// Builds row-based keys from TextUtils.GetKeboardLetters, or from keysString when no
        /// layout exists. Newlines in the layout end rows, a '\b' marks the backspace slot, and
        /// layout letters absent from keysString become narrow inert keys.
        /// </summary>
        public void CreateQwertyButtonsObjs(string keysString, KeybType keybType, Vector2 boxColliderSize, BackSpcPos backSpcPos, bool isFitExactly, Vector2 btnsSpacing, Vector2 btnPaddings, int colorIdx)
        {
            this.isNewLetterRandom = false;
            this.backSpcPos = backSpcPos;
            this.colorIdx = colorIdx;
            // Returns before adding any component, since LetterZoom and the collider fallback both
            // need the parent.
            if (transform.parent == null)
            {
                Dbg.LogWarning("SetColoredButtonArea   parentArea = null!!");
                return;
            }
            if (gameObject == null)
            {
                Dbg.LogWarning("SetColoredButtonArea   gameObject = null!!");
                return;
            }
            LetterZoom.CreateGObj(transform.parent);

            // A zero size means no own collider, so the area size is taken from the parent's
            // collider.
            if (boxColliderSize != Vector2.zero)
            {
                bc = gameObject.AddComponent<BoxCollider>();
                bc.size = boxColliderSize;
            }

            // overrideSorting lets this canvas use its own sorting order instead of inheriting the
            // parent's.
            Canvas myContainerCanv = gameObject.AddComponent<Canvas>();
            myContainerCanv.overrideSorting = true;
            Vector2 scrSize = new Vector2();
            if (bc == null)
            {
                BoxCollider2D bcParent;
                BoxCollider bcParentNormal;
                bcParentNormal = transform.parent.GetComponent<BoxCollider>();
                bcParent = transform.parent.GetComponent<BoxCollider2D>();
                // A 3D BoxCollider on the parent wins; the BoxCollider2D is used only when the 3D
                // one is absent.
                scrSize = bcParentNormal == null && bcParent != null ? bcParent.size : bcParentNormal.size;
            }
            else
            {
                scrSize = bc.size;
            }
            this._size = scrSize;
            // Narrows the width to 90% unless an exact fit is requested; for example, 1000 x 600
            // becomes 900 x 600.
            if (safeAspect > 0.55 && !isFitExactly)
            {
                scrSize = new Vector2(0.9f * scrSize.x, scrSize.y);
            }
            Rect area = new Rect(0, 0, scrSize.x, scrSize.y);
            // Default padding is 3% and default spacing 1% of the screen size; with a 1080 wide
            // screen that is 32.4 and 10.8 units across.
            btnPaddings = btnPaddings == default(Vector2) ? new Vector2(ScreenWidth * 0.03f, ScreenHeight * 0.03f) : btnPaddings;
            btnsSpacing = btnsSpacing == default(Vector2) ? new Vector2(ScreenWidth * 0.01f, ScreenHeight * 0.01f) : btnsSpacing;


            GameObject prefLetter = null;
            if (keybType == KeybType.WoodenSquare)
            {
                prefLetter = TaskUtils.CreateCustomLetterPrefab("WoodenCube128", 45, 0, default(Color), default(Color)).gameObject;
            }
            else
                prefLetter = SunSprite.CreateSpriteFromCollection("prefLetter3", transform, new Vector2(100, 100), "OptionCollection", "8primitiv_0", true).gameObject;

            // Parks the prefab outside the area; in this method the prefab itself becomes the
            // first key, and layout repositions it.
            prefLetter.transform.localPosition = new Vector3(-ScreenHeight, 0, ScreenHeight * 2);
            Vector2 lettersRealSize = prefLetter.GetComponent<tk2dSlicedSprite>().dimensions;
            this.isKeyColorIndexing = keybType == KeybType.ColoredCircle;
            string keys = TextUtils.GetKeboardLetters();
            // With no stored layout, keysString is split into three rows. For "ABCDEFGHI", half is
            // 3 and the result is "ABC\b\nDEFG\nHI", giving the rows ABC plus backspace, DEFG and
            // HI. The third index adds 3 because two characters were inserted before it.
            if (string.IsNullOrEmpty(keys))
            {
                keys = keysString;
                int half = (int)(keys.Length / 3f);
                keys = keys.Insert(half, '\b'.ToString());
                keys = keys.Insert(half + 1, '\n'.ToString());
                keys = keys.Insert(half * 2 + 3, '\n'.ToString());
            }
            else
            {
                // Appends any task letter missing from the stored layout, so every letter of
                // keysString gets a key; the appended keys follow the last row.
                for (int i = 0; i < keysString.Length; i++)
                {
                    string letter = keysString[i].ToString();
                    if (!keys.Contains(letter))
                    {
                        keys += letter;
                    }
                }
            }

            int letterCount = keys.Length;
            int backspIndex = -1;
            if (letterCount == 0)
            {
                Dbg.LogWarning("CustomKeyboard: qwertyKey = null ,  need set letters in TextUtils.GetKeboardLetters! for lg = " + Settings.Language);
                return;
            }
            List<GameObject> listLetters = new List<GameObject>();
            List<int> endColumIdx = new List<int>();
            int indexPerRow = 0;
            // Each non-newline character gets a key, and the first reuses the prefab. indexPerRow
            // is never reset, so endColumIdx holds global indices of each row's last key, for
            // example [3, 7] for the layout above.
            for (int i = 0; i < letterCount; i++)
            {
                if (keys[i] != '\n')
                {
                    listLetters.Add(i == 0 ? prefLetter : Instantiate(prefLetter));
                    indexPerRow++;
                }
                else
                {
                    endColumIdx.Add(indexPerRow - 1);
                }
            }
            // Newlines are stripped so that keys[i] lines up with listLetters[i] in the next loop.
            keys = keys.Replace("\n", string.Empty);
            letterCount = listLetters.Count;
            Vector2[] sizeOfLetters = new Vector2[letterCount];
            bool[] bEnbl = new bool[letterCount];
            for (int i = 0; i < letterCount; i++)
            {
                string letter = keys[i].ToString();
                // Flags each row-ending key; the flags go to SetObjsInArea as bEnbl.
                bEnbl[i] = endColumIdx.Contains(i);
                // Only keys without an existing ISunText get a label, so prefabs that already
                // carry one keep their text and zero size entry.
                if (listLetters[i].GetComponentInChildren<ISunText>() == null)
                {
                    var letterMesh = UTextCreate.CreateUiTextGO(listLetters[i], "letterMesh");
                    letterMesh.color = ColorUtils.HexToColor("#853900FF", "");
                    letterMesh.SetShadow(new Color(0, 0, 0, 0.5f), new Vector2());
                    // Task letters get the full key size and larger font values. Other layout
                    // letters become inert: their text box is 20% wide and 40% high, and their
                    // collider and sprite are narrowed to 20% width. The '\b' slot keeps full size
                    // and is only remembered.
                    bool bKeys = keysString.Contains(letter);
                    if (bKeys)
                    {
                        sizeOfLetters[i] = lettersRealSize;
                    }
                    else
                    {
                        if (letter != '\b'.ToString())
                        {
                            sizeOfLetters[i] = new Vector2(lettersRealSize.x * 0.2f, lettersRealSize.y * 0.4f);
                            BoxCollider tbc = listLetters[i].GetComponentInChildren<BoxCollider>();
                            tbc.size = (Vector2)tbc.size * new Vector2(0.2f, 1);
                            listLetters[i].GetComponent<tk2dSlicedSprite>().dimensions *= new Vector2(0.2f, 1);
                        }
                        else
                        {
                            sizeOfLetters[i] = lettersRealSize;
                            backspIndex = i;
                        }
                        // Non-task keys, the backspace slot included, get no collider, so the
                        // raycast in UpdateThis never selects them.
                        listLetters[i].GetComponentInChildren<BoxCollider>().enabled = false;
                    }
                    letterMesh.TextContainerSize = sizeOfLetters[i];
                    letterMesh.transf.localPosition = new Vector3(0, 0, -padding * 0.5f);
                    letterMesh.FontSize(bKeys ? 70 : 40, bKeys ? 30 : 10);
                    letterMesh.text = letter;
                    // ItemAnim.text holds the key's logical letter, which the swap and shuffle
                    // code read and compare.
                    listLetters[i].AddComponent<ItemAnim>().text = letter;
                }
            }
            coloredLettersObjs = listLetters.ToArray();
            TaskUtils.SetObjsInArea(coloredLettersObjs, keyNameForCollider, sizeOfLetters, gameObject, btnsSpacing, btnPaddings, TaskUtils.Anchor.MiddleCenter, bEnbl, colorIdx);
            // Rest scale must be read after SetObjsInArea, which sets the layout scale.
            scaleColoredButton = coloredLettersObjs[0].transform.localScale.x;

            // Lowering z by 2 makes the position non-default even when no '\b' exists (it becomes
            // (0, 0, -2)), so SetBackSpcBtn always takes its custom-position branch on this path.
            Vector3 backspTransfPos = backspIndex > -1 ? coloredLettersObjs[backspIndex].transform.localPosition : new Vector3();
            backspTransfPos.z -= 2f;
            SetBackSpcBtn(gameObject, lettersRealSize, btnsSpacing, backspTransfPos);
        }

        /// <summary>
        /// Builds a grid for a verse: the format method decides columns, backspace slots and the
        /// character order, and CreateLettersToArea then places one key per character.
        /// </summary>
        public void CreateButtonsObjs(string verseString, bool isNewLetterRandom, KeybType keybType, Vector2 boxColliderSize, BackSpcPos backSpcPos, bool isFitExactly, Vector2 iconPaddings, int colorIdx, bool topAlignment =false)
        {
            this.isNewLetterRandom = isNewLetterRandom;
            this.backSpcPos = backSpcPos;
            this.colorIdx = colorIdx;
            if (transform.parent == null)
            {
                Dbg.LogWarning("SetColoredButtonArea   parentArea = null!!");
                return;
            }
            if (gameObject == null)
            {
                Dbg.LogWarning("SetColoredButtonArea   gameObject = null!!");
                return;
            }
            LetterZoom.CreateGObj(transform.parent);

            if (boxColliderSize != Vector2.zero)
            {
                bc = gameObject.AddComponent<BoxCollider>();
                bc.size = boxColliderSize;
            }

            Canvas myContainerCanv = gameObject.AddComponent<Canvas>();
            myContainerCanv.overrideSorting = true;
            Vector2 scrSize = new Vector2();
            if (bc == null)
            {
                BoxCollider2D bcParent;
                BoxCollider bcParentNormal;
                bcParentNormal = transform.parent.GetComponent<BoxCollider>();
                bcParent = transform.parent.GetComponent<BoxCollider2D>();
                scrSize = bcParentNormal == null && bcParent != null ? bcParent.size : bcParentNormal.size;
            }
            else
            {
                scrSize = bc.size;
            }
            this._size = scrSize;

            if (safeAspect > 0.55 && !isFitExactly)
            {
                scrSize = new Vector2(0.9f * scrSize.x, scrSize.y);
            }
            Rect area = new Rect(0, 0, scrSize.x, scrSize.y);
            iconPaddings = iconPaddings == default(Vector2) ? new Vector2(ScreenWidth * 0.03f, ScreenHeight * 0.03f) : iconPaddings;

            GameObject prefLetter = null;
            if (keybType == KeybType.WoodenSquare)
            {
                prefLetter = TaskUtils.CreateCustomLetterPrefab("WoodenCube128", 45, 0, default(Color), default(Color)).gameObject;
            }
            else
                prefLetter = SunSprite.CreateSpriteFromCollection("prefLetter3", transform, new Vector2(100, 100), "OptionCollection", "8primitiv_0", true).gameObject;

            prefLetter.transform.localPosition = new Vector3(- ScreenHeight, 0, ScreenHeight * 2);
            Vector2 sizeOfLetter = prefLetter.GetComponent<tk2dSlicedSprite>().dimensions;
            // Runs before CreateLettersToArea because both format methods set letterColumCount,
            // backspaceLetterCount and strABC, which that call and SetBackSpcBtn read.
            char[] formattedString  = isNewLetterRandom ? FormatStringforColoredLetters(verseString, scrSize, iconPaddings, sizeOfLetter, isFitExactly).ToCharArray() : FormatStringSimple(verseString, scrSize, iconPaddings, sizeOfLetter).ToCharArray();
            this.isKeyColorIndexing = keybType == KeybType.ColoredCircle;
            coloredLettersObjs = TaskUtils.CreateLettersToArea(prefLetter, keyNameForCollider, gameObject, area, formattedString, isNewLetterRandom, letterColumCount, iconPaddings,
                -4, isKeyColorIndexing, false, 1, false, colorIdx, ItemAnim.ScoreObjType.Bubble, true, topAlignment);
            scaleColoredButton = coloredLettersObjs[0].transform.localScale.x;
            float realIconHeight = coloredLettersObjs[0].GetComponent<tk2dSlicedSprite>().dimensions.y * coloredLettersObjs[0].transform.localScale.y;
            // Height from the top of the first key to the bottom of the last key, plus padding on
            // both sides. For example, first y 200, last y -100, sprite height 100 at scale 0.8
            // and padding 30 give 300 + 80 + 48 = 428.
            lettersRealHeight = coloredLettersObjs[0].transform.localPosition.y - coloredLettersObjs[coloredLettersObjs.Length - 1].transform.localPosition.y + realIconHeight + iconPaddings.y * scaleColoredButton * 2;
            Destroy(prefLetter);
          SetBackSpcBtn(gameObject, sizeOfLetter, iconPaddings);
        }

        public float RealHeight { get { return this.lettersRealHeight; } }


        /// <summary>
        /// Creates the backspace sprite with a ButtonS under objectsTrf, then positions and sizes
        /// it by backSpcPos, or at customLocPos when that is given.
        /// </summary>
        private void SetBackSpcBtn(GameObject parentArea, Vector2 coloredLetterSize, Vector2 iconPaddings, Vector3 customLocPos = default(Vector3))
        {
            oButtonBackSp = SunSprite.CreateSpriteFromCollection("Backspace", objectsTrf, Vector2.one*70, "OptionCollection", "backspace_round", true);
            oButtonBackSp.gameObject.AddComponent<ButtonS>();
            // Defaults to the first reserved slot; on the QWERTY path both counts are 0 in a fresh
            // instance, so key 0 is read.
            Vector3 lastLetterPos = coloredLettersObjs[letterColumCount - backspaceLetterCount].transform.position;
            string backspSpriteName = "backspace_round";
            float backspDiff = 0;
            // A two-slot backspace is centred between both slots and widened by the gap between
            // them. With slots at x 100 and 220 and a key width of 100 at scale 1, x becomes 160,
            // backspDiff becomes 20 and the width becomes 220.
            if (backspaceLetterCount == 2)
            {
                backspDiff = Mathf.Abs(coloredLettersObjs[letterColumCount - backspaceLetterCount].transform.position.x - coloredLettersObjs[letterColumCount - (backspaceLetterCount - 1)].transform.position.x);
                lastLetterPos.x += backspDiff / 2;
                backspDiff -= coloredLetterSize.x * coloredLettersObjs[0].transform.localScale.x;
                backspSpriteName = "backspace_button";
            }
            Vector2 size = coloredLetterSize;

            oButtonBackSp.SetSprite(backspSpriteName);
            // The QWERTY path lands here and covers the '\b' slot with a one-key-sized button,
            // skipping the slot rules below.
            if (customLocPos != default(Vector3))
            {
                oButtonBackSp.transform.SetParent(parentArea.transform);
                oButtonBackSp.transform.localPosition = customLocPos;
                oButtonBackSp.Size = size * coloredLettersObjs[0].transform.localScale.y;
                return;
            }
            if (backSpcPos == BackSpcPos.InEnd && !isNewLetterRandom)
            {
                coloredLettersObjs[coloredLettersObjs.Length - 1].SetActive(false);
                lastLetterPos = coloredLettersObjs[coloredLettersObjs.Length - 1].transform.position;
            }
            else if (backSpcPos == BackSpcPos.Separate)
            {
                lastLetterPos = coloredLettersObjs[coloredLettersObjs.Length - 1].transform.position;
                // Row distance is measured between key 0 and the first key past the first row's
                // last key; when the grid has no such key, the scaled key height plus padding is
                // used instead.
                float distBetweenRows = (letterColumCount + 1 < coloredLettersObjs.Length) ? Mathf.Abs(coloredLettersObjs[0].transform.position.y - coloredLettersObjs[letterColumCount + 1].transform.position.y) : size.y * coloredLettersObjs[0].transform.localScale.y + padding;
                lastLetterPos.y -= distBetweenRows;
            }

            // Lowers the button by 0.5% of the scaled key height, for example 0.5 units for a
            // 100-unit key at scale 1.
            lastLetterPos.y -= size.y * coloredLettersObjs[0].transform.localScale.y * 0.005f;
            oButtonBackSp.transform.position = lastLetterPos;

            // The position is set in world space before parenting, and SetParent keeps world
            // position, so the button stays where it was placed.
            oButtonBackSp.transform.SetParent(parentArea.transform);
            oButtonBackSp.Size = new Vector2(size.x * coloredLettersObjs[0].transform.localScale.x * backspaceLetterCount + backspDiff, size.y * coloredLettersObjs[0].transform.localScale.y);
        }

        /// <summary>
        /// Makes a grid string from the verse's distinct letters, repeated to fill the grid and
        /// (unless fitting exactly) shuffled, with blanks at the end of row one for the backspace.
        /// </summary>
        private string FormatStringforColoredLetters(string taskVerse, Vector2 areaSize, Vector2 iconPaddings, Vector2 coloredLetterSize, bool isFitExactly = false)
        {
            string letters = TextUtils.GetNotDuplicateLetters(taskVerse);
            if (string.IsNullOrEmpty(letters))
            {
                return string.Empty;
            }
            letters = isFitExactly ? TextUtils.Alphabetize(letters) : letters;
            strABC = letters;
            // Up to 12 distinct letters give a one-slot backspace; 13 or more give a two-slot one.
            backspaceLetterCount = strABC.Length <= 12 ? 1 : 2;
            // Short alphabets without exact fit are padded to a 15-slot grid; otherwise the grid
            // has one slot per letter plus the backspace slots.
            int letterCountForFullVerseText = strABC.Length < 13 && !isFitExactly ? 15 : strABC.Length + backspaceLetterCount;
            Vector2 colRow = isFitExactly ? TaskUtils.GetOptimalColRowCount(areaSize, new Vector2(padding, padding), letterCountForFullVerseText) : TaskUtils.GetSimpleOptColRowCount(areaSize, letterCountForFullVerseText);
            letterColumCount = (int)colRow.x;
            int colNum = (int)colRow.y;
            // The helper's column and row counts may not multiply to the requested count, so the
            // total is recomputed from them.
            letterCountForFullVerseText = letterColumCount * colNum;
            colNum = letterCountForFullVerseText / letterColumCount;
            string gridString = strABC;
            int toNeedletterCount = letterCountForFullVerseText - backspaceLetterCount;
            // The division is integer, so this is a floor. For "CAT" in a 5 x 3 grid,
            // toNeedletterCount is 14 and repeatCount is 4, giving 15 characters that are cut to
            // 14.
            int repeatCount = Mathf.CeilToInt(toNeedletterCount / strABC.Length);
            for (int i = 0; i < repeatCount; i++)
            {
                gridString += strABC;
            }
            if (gridString.Length < toNeedletterCount)
            {
                gridString += strABC;
            }
            string rndGridString = "";
            try
            {
                gridString = gridString.Substring(0, toNeedletterCount);
                rndGridString = isFitExactly ? gridString : TaskUtils.RandomString(gridString);
                int insertIndex = letterColumCount - backspaceLetterCount;
                // Blanks go at the end of row one; in the "CAT" example, one space is inserted at
                // index 4, restoring a length of 15.
                gridString = rndGridString.Substring(0, insertIndex) + new string(' ', backspaceLetterCount) + rndGridString.Substring(insertIndex);
            }
            catch (Exception e)
            {
                Dbg.LogWarning("CustomKeyboard.FormatStringforColoredLetters exception:" + e.Message + "\n rndGridString = " + rndGridString + " gridString = " + gridString + " strABC = " + strABC + " backspaceLetterCount = "
                  + backspaceLetterCount.ToString() + " letterCountInGrid = " + letterCountForFullVerseText.ToString() + " letterColumCount = " + letterColumCount.ToString());
                gridString = new string('A', letterCountForFullVerseText);
            }

            return gridString;
        }
        /// <summary>
        /// Uses the verse in its own order with one backspace slot and inserts no blanks, so the
        /// Default backspace covers the key at letterColumCount - 1.
        /// </summary>
        private string FormatStringSimple(string taskVerse, Vector2 areaSize, Vector2 iconPaddings, Vector2 coloredLetterSize)
        {
            strABC = taskVerse;
            int letterCountForFullVerseText = strABC.Length;
            Vector2 colRow = TaskUtils.GetOptimalColRowCount(areaSize, new Vector2(padding, padding), letterCountForFullVerseText);
            letterColumCount = (int)colRow.x;
            int colNum = (int)colRow.y;
            letterCountForFullVerseText = letterColumCount * colNum;
            colNum = letterCountForFullVerseText / letterColumCount;
            backspaceLetterCount = 1;
            return taskVerse;
        }
        /// <summary>
        /// Clears the swap lock so input is accepted again before the running tween completes.
        /// </summary>
        public void InterruptHelper()
        {
            this.isHitW = false;
        }
        /// <summary>
        /// Swaps only the first key whose label starts with cLetter; later matches are left alone.
        /// </summary>
        public void BurstLetterColor(char cLetter)
        {
            for (int i = 0; i < coloredLettersObjs.Length; i++)
            {
                if (coloredLettersObjs[i].GetComponentInChildren<ISunText>().text[0] == cLetter)
                {
                    var colorObj = coloredLettersObjs[i];
                    SetNewColorLetter(colorObj, i);
                    break;
                }
            }
        }
        /// <summary>
        /// Permutes letters among the pressed key and every visible key sharing its exact local x
        /// or y, meaning its row or column. idx is the pressed key's ItemAnim itemId, used as an
        /// array index. The objects are shuffled while the letters keep their collection order, so
        /// each collected letter moves to another key.
        /// </summary>
        private void ShuffleLetterRowColumn(int idx)
        {
            Vector3 activeLetterLocPos = coloredLettersObjs[idx].transform.localPosition;
            List<GameObject> listLetterObjs = new List<GameObject>();
            List<string> listLetters = new List<string>();
            GameObject lobj = coloredLettersObjs[idx];
            listLetterObjs.Add(lobj);
            listLetters.Add(lobj.GetComponent<ItemAnim>().text);

            for (int i = idx - 1; i >= 0; i--)
            {
                lobj = coloredLettersObjs[i];
                // Exact float equality relies on layout giving keys in one row or column identical
                // coordinates.
                if (lobj.transform.localPosition.y == activeLetterLocPos.y || lobj.transform.localPosition.x == activeLetterLocPos.x)
                {
                    if (lobj.GetComponent<MeshRenderer>().enabled)
                    {
                        listLetterObjs.Add(lobj);
                        listLetters.Add(lobj.GetComponent<ItemAnim>().text);
                    }
                }
            }
            for (int i = idx + 1; i < coloredLettersObjs.Length; i++)
            {
                lobj = coloredLettersObjs[i];
                if (lobj.transform.localPosition.y == activeLetterLocPos.y || lobj.transform.localPosition.x == activeLetterLocPos.x)
                {
                    if (lobj.GetComponent<MeshRenderer>().enabled)
                    {
                        listLetterObjs.Add(lobj);
                        listLetters.Add(lobj.GetComponent<ItemAnim>().text);
                    }
                }
            }
            GameObject[] tmpClrLetters = listLetterObjs.ToArray();
            string[] tmpClrLetter = listLetters.ToArray();
            TaskUtils.ShuffleArray<GameObject>(tmpClrLetters);

            for (int i = 0; i < tmpClrLetters.Length; i++)
            {
                SetNewColorLetter(tmpClrLetters[i], tmpClrLetters[i].GetComponent<ItemAnim>().itemId, tmpClrLetter[i]);
            }
        }

        private void ColorLetterPressEffect(ISunText colorMesh)
        {
            LetterZoom.Activate();
            // Shows the zoomed letter 90 units above the key and 50 units nearer the camera.
            LetterZoom.Position = new Vector3(colorMesh.transf.position.x, colorMesh.transf.position.y + 90, colorMesh.transf.position.z - 50);
            LetterZoom.text = colorMesh.text;
        }

        /// <summary>
        /// Chooses the key's next letter and plays a shrink-grow tween that shows it. An explicit
        /// newLetter is always applied. Without one, a new random letter is chosen only in random
        /// mode and only when another key shows the same letter.
        /// </summary>
        private void SetNewColorLetter(GameObject colorObj, int idx, string newLetter = "")
        {
            if (idx == clickIdxLast)
            {
                isHitW = true;
            }
            ISunText colorObjText = colorObj.GetComponentInChildren<ISunText>();
            ItemAnim item = colorObj.GetComponent<ItemAnim>();
            if (string.IsNullOrEmpty(newLetter))
            {
                string txt = colorObjText.text;
                // cnt starts at -1 so the key's own match is not counted; a letter held by a
                // single key never changes, which keeps every letter available. The random pick
                // may return the same letter.
                int cnt = -1;
                foreach (GameObject itemLetterObj in coloredLettersObjs)
                {
                    ItemAnim itemLetter = itemLetterObj.GetComponent<ItemAnim>();
                    if (itemLetter.text == txt)
                    {
                        cnt++;
                    }
                }
                if (cnt > 0 && this.isNewLetterRandom)
                {
                    char newLetterChar = strABC[UnityEngine.Random.Range(0, strABC.Length)];
                    item.text = newLetterChar.ToString();
                }
            }
            else
                item.text = newLetter;

            // Kills running scale tweens, such as the press scale-up, so the sequence starts from
            // a known state.
            colorObj.transform.DOKill();
            DG.Tweening.Sequence seq = DOTween.Sequence();
            // The label and color change at the 1% scale point, so ItemAnim.text is already new
            // while the label still shows the old letter for half the duration.
            seq.Append(colorObj.transform.DOScale(scaleColoredButton * 0.01f, animDuration / 2).OnComplete(() =>
            {
                colorObjText.text = item.text;
                if (isKeyColorIndexing)
                    item.SetColorScore_8(colorIdx > - 1 ? colorIdx : UnityEngine.Random.Range(0, 8), ItemAnim.ScoreObjType.Bubble);
            })).Append(colorObj.transform.DOScale(scaleColoredButton, animDuration / 2)).SetEase(animDuration > 0.15f ? Ease.OutBounce : Ease.Linear).OnComplete(() =>
              {
                  isHitW = false;
              });
        }

        public float AnimDuration
        {
            // Negative values are made positive.
            set { animDuration = Mathf.Abs(value); }
        }
        public float OnClickScaleValue
        {
            // Clamped to 0.7–1.4, for example 2 becomes 1.4.
            set { scaleOnPress = Mathf.Clamp(value, 0.7f, 1.4f); }
        }
        bool _enabled = true;
        public bool Enable
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
            }
        }
        /// <summary>
        /// Call once per frame with the screen pointer position. It returns the selected key while
        /// pressed, and null after release or when disabled.
        /// </summary>
        public GameObject UpdateThis(Vector2 posMouse)
        {          
            if (!_enabled) return null;
            if (InputS.GetMouseButtonDown(0))
            {
                if(OnMouseDown != null)
                {
                    OnMouseDown();
                }
                // Only one key is selected at a time; further presses are ignored until release.
                if (selColorObj == null)
                {
                    Ray ray = mainCamera.ScreenPointToRay(posMouse);
                    Physics.Raycast(ray, out hit, RayDistance);
                    if (hit.collider != null && hit.collider.name.IndexOf(keyNameForCollider) > -1 && !isHitW)
                    {
                        selColorObj = hit.collider.gameObject;
                        selColorObj.transform.DOScale(scaleColoredButton * scaleOnPress, 0.2f);
                        ISunText colorMesh = selColorObj.GetComponentInChildren<ISunText>();
                        ColorLetterPressEffect(colorMesh);
                    }
                }
            }

            if (InputS.GetMouseButtonUp(0))
            {
                Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance);
                // The release must land on the same collider that was pressed; the key returns to
                // rest scale through the swap tween.
                if (hit.collider != null && hit.collider.gameObject == selColorObj && !isHitW)
                {
                    ISunText colorMesh = selColorObj.GetComponentInChildren<ISunText>();
                    int itemId = selColorObj.GetComponent<ItemAnim>().itemId;
                    if (updateRowColumn)
                    {
                        ShuffleLetterRowColumn(itemId);
                    }
                    else
                    {
                        SetNewColorLetter(selColorObj, itemId);
                    }
                    if (OnMouseUpOnColoredBtn != null)
                    {
                        // colorMesh.text still holds the old label here, because the tween updates
                        // it later, so the callback receives the letter that was pressed.
                        OnMouseUpOnColoredBtn(colorMesh.text, itemId);
                    }
                }
                else if (selColorObj != null)
                {
                    // Releasing over another collider eases back over 0.2 s; releasing over
                    // nothing snaps back in 0.01 s.
                    if (hit.collider != null && hit.collider.gameObject != selColorObj)
                        selColorObj.transform.DOScale(scaleColoredButton, 0.2f);
                    else
                        selColorObj.transform.DOScale(scaleColoredButton, 0.01f);
                }
                LetterZoom.Deactivate();
                selColorObj = null;
            }
            // The backspace callback is checked every enabled frame, independently of key
            // selection.
            if(oButtonBackSp != null && oButtonBackSp.GetComponent<ButtonS>().IsUpCheckOnce)
            {
                if(OnMouseUpBackSpBtn != null)
                {
                    OnMouseUpBackSpBtn();
                }
            }
            return selColorObj;
        }

        /// <summary>
        /// Replaces all three callbacks together; any of them may be null, since each call site
        /// checks for null.
        /// </summary>
        public void SupscribeOnInputEvents(Action onMouseDown, Action onMouseUpBackSpBtn, Action<string, int> onMouseUpOnColoredBtn)
        {
            OnMouseDown = onMouseDown;
            OnMouseUpBackSpBtn = onMouseUpBackSpBtn;
            OnMouseUpOnColoredBtn = onMouseUpOnColoredBtn;
        }
    }
}
