/*
 * Runs a picture-to-first-letter matching exercise: each row shows one picture square per
 * character, and the player matches shuffled letter cubes to them. Start turns the task's
 * character list into rows and a shuffled letter pool, then a chain of callbacks builds the scene
 * in order: an optional alphabet JSON download, area layout, picture rows, texture loading, letter
 * cubes, restoring the saved result, and SetTask. A cube can be dropped on a square with the same
 * ItemAnim text, or a picture can be dropped on a matching cube; double-clicking a cube moves it
 * beside a free matching square and then sends it back. Each square keeps its placed letter in
 * tag1, with "_" meaning empty, and each cube marks placement with isSelected; CheckAllCorrect,
 * SaveResult and LoadResult all read or write this shared state. While answers are missing, a
 * coroutine bounces the unplaced cubes and a hand helper demonstrates one move.
 */
namespace Cyvibex.TaskScripts
{
    using Cyvibex.Common;
    using Cyvibex.IO;
    using Cyvibex.Models;
    using Cyvibex.Models.Results;
    using Cyvibex.Models.Tasks;
    using Cyvibex.Models.TaskParts;
    using Cyvibex.TaskScripts.Common;
    using Cyvibex.TaskScripts.UnjumbleLetters;
    using Cyvibex.Utils;

    using DG.Tweening;
    using DG.Tweening.Core;

    using System;
    using System.Collections;
    using System.Collections.Generic;

    using UnityEngine;


    public class TaskFirstLetterScript : TaskScript
    {
        public GameObject prefWorkArea;

        public GameObject titleTextMeshObj;
        public GameObject letterObj;

        /// <summary>
        /// Set in Start from InitCurrentTask. Its flChars supply the rows and letters, and its
        /// lesson and taskId are used for the alphabet download, the reward and the saved result.
        /// </summary>
        private TaskFirstLetter task;

        /// <summary>
        /// Chosen by Settings.Language in Start; supplies a random texture path for each letter and
        /// may be refreshed from downloaded JSON before the textures are requested.
        /// </summary>
        private Alphabet alphabet;

        /// <summary>
        /// The cube or picture square held under the pointer, or null when nothing is held. Update
        /// moves it every frame, and the hint animation is allowed only while it is null.
        /// </summary>
        private GameObject  dragObj = null;

        /// <summary>
        /// Passed unchanged to every row's CreatePicLetters call.
        /// </summary>
        private float rowPosZ = -5f;

        /// <summary>
		/// Ссылка на скрипт отображения буквы
		/// </summary>
		private LetterScript m_letterScript = null;

        /// <summary>
        /// One string per row: the letters plus "-" for hyphens, built in Start. Index i matches
        /// wordObjs[i] and the i-th row string of the saved result.
        /// </summary>
        private string[] words;

        /// <summary>
        /// Количество слов в задании (количество строк на экране)
        /// </summary>
        private int countWords;

        /// <summary>
        /// Every Letter character in task order, shuffled at the end of Start; character i becomes
        /// the text of lettersDrag[i]. Hyphens are never added, so they get no cube.
        /// </summary>
        private string sLetters = "";

        /// <summary>
        /// Number of cubes CreateDraggableLetters asks for, taken from the shuffled pool's length.
        /// </summary>
        private int letterCount;

        /// <summary>
        /// Ширина и высота картинок
        /// </summary>
        float letterPicHeight;

        /// <summary>
        /// Scale given to a cube while held or placed, so that its collider height times this scale
        /// is 1.02 times the square height.
        /// </summary>
        float scaleL;

        /// <summary>
        /// Local scale of the first created cube, read once and used only to compute scaleL.
        /// </summary>
        Vector3 picLocalScale;

        /// <summary>
        /// Character count of the longest row, hyphens included; starts at 0. Together with
        /// countWords it decides how far the squares are shrunk to fit.
        /// </summary>
        private int maxWordLength;

        /// <summary>
        /// Смещение по x и y для иконок. Подгоняется до размера области контейнера ответа
        /// </summary>
        Vector2 paddingForIcon;

        /// <summary>
        /// One container object per row, allocated in SetTaskPrimitives; its sprite children are
        /// the picture squares of that row.
        /// </summary>
        GameObject[] wordObjs;

        /// <summary>
        /// The letter cubes. The double-click handler indexes this array by the held cube's
        /// ItemAnim.itemId.
        /// </summary>
        GameObject[] lettersDrag;

        /// <summary>
        /// Depth at which the held object is drawn while dragged: 15 below its z at the moment it
        /// was picked up.
        /// </summary>
        private float dragPosZ;
        /// <summary>
        /// ItemAnim of the held object, cleared at the end of a release unless a double-click
        /// consumed it.
        /// </summary>
        ItemAnim dragItemScpt;
        /// <summary>
        /// Receives the ItemAnim whose tag1 was written during the last successful drop.
        /// </summary>
        ItemAnim picScrt;

        string[] nameTextures;
        string[] lettersForPic;

        /// <summary>
        /// Result of the pointer-down raycast that chooses what to pick up.
        /// </summary>
        RaycastHit hit;

        /// <summary>
        /// Tag a drop target must carry: "ltrspr" when a cube ("item") is held, "item" when a
        /// picture square is held.
        /// </summary>
        string destinationObjTag = "item"; 
        private string dragObjTag;
        /// <summary>
        /// Release count and time of the first release on a cube; two releases within 0.5 s of each
        /// other count as a double-click. Releases on any cube are counted together.
        /// </summary>
        private float clicked = 0;
        private float clicktime = 0;
        /// <summary>
        /// True when the held object is a cube. ReturnDragObjToStartPos also reads it to decide
        /// whether to reset the scale.
        /// </summary>
        private bool dragIsLetter = true;

        /// <summary>
        /// When true, picking up a picture square shows an enlarged copy of it above the pointer.
        /// </summary>
        private bool zoomPictures = true;
        /// <summary>
        /// The current enlarged copy; replaced on the next pick-up of a picture and faded out and
        /// destroyed on release.
        /// </summary>
        private tk2dSlicedSprite zoomSpr;

        /// <summary>
        /// Seconds AnimLetters waits between passes: 5 after a normal pass, 20 after a pass cut
        /// short by an interruption.
        /// </summary>
        private float letterAnimDelay = 5;

        /// <summary>
        /// Set when the player picks something up or the hint starts. AnimLetters then returns the
        /// bouncing cube to its resting height, ends its pass and clears the flag; a release also
        /// clears it.
        /// </summary>
        private bool animInterrupt = false;


        //=========================================================
        // Start is called before the first frame update
        void Start()
        {
			// The base class returns the current task; null means there is nothing to run, so
			// Start stops without quitting.
			task = (TaskFirstLetter)InitCurrentTask();

            if (task == null)
            {
                return;
            }

            if (task.flChars == null)
            {
                Debug.LogWarning("No chars found, quitting.");
                Quit();
                return;
            }
            
            // Without an alphabet no textures can be looked up, so the exercise quits.
            alphabet = Alphabet.GetByLanguage(Settings.Language);



            if (alphabet == null) {
                
                Debug.LogWarning("Alphabet for language “" + Settings.Language + "” not found, quitting.");
                Quit();

                return;
            }


            // Gap between squares as x and y fractions of the screen height: for a height of 1000
            // this is (5, 20). CreatePicWords later scales both by the fit factor.
            paddingForIcon = new Vector2(CyvibexController.ScreenHeight / 100 / 2, CyvibexController.ScreenHeight / 100 * 2f);

            
            if (task.flChars == null || task.flChars.Length < 1)
            {
                Debug.LogError("No words found, quitting.");
                Quit();


                return;
            }


            // Split the characters into rows. A Letter goes into both the pool and the row, a
            // Hyphen only into the row, and a Newline closes the row only if it is non-empty, so
            // repeated newlines never make empty rows. Example: a, b, hyphen, newline, newline, c
            // gives rows "ab-" and "c", pool "abc" and maxWordLength 3.
            List<string> lineList = new List<string>();

            string lineStr = string.Empty;
            
            for (int i = 0; task.flChars != null && i < task.flChars.Length; i++)
            {
                FlChar fchar = task.flChars[i];
                if (fchar.kind == FlChar.Kind.Letter)
                {
                    sLetters += fchar.letter;
                    lineStr += fchar.letter;
                }
                else if (fchar.kind == FlChar.Kind.Hyphen)
                {
                    lineStr += "-";
                }
                else if (fchar.kind == FlChar.Kind.Newline)
                {
                    if (lineStr.Length > 0)
                    {
                        lineList.Add(lineStr);

                        if (lineStr.Length > maxWordLength)
                        {
                            maxWordLength = lineStr.Length;
                        }
                    }
                    lineStr = string.Empty;
                }
            }

            // The last row has no closing Newline, so it is added here.
            if (lineStr.Length > 0)
            {
                lineList.Add(lineStr);

                if (lineStr.Length > maxWordLength)
                {
                    maxWordLength = lineStr.Length;
                }
            }

            countWords = lineList.Count;

            words = lineList.ToArray();

            // Shuffling keeps the cube order from giving away the row order.
            sLetters = TextUtils.Shuffle(sLetters);

            letterCount = sLetters.Length;

            // Both paths end in LoadTaskAreas(SetAreas). The download is made only if the alphabet
            // has not yet been updated from JSON.
            if (alphabet.UpdatedFromJson)
            {
                LoadTaskAreas(this.SetAreas);
            }
            else
            {
                LoadAlphabetJson();
            }
        }



        private void LoadAlphabetJson()
        {
            // Requests the alphabet JSON for the lesson's language, passing Alphabet.remoteTs
            // along with the path; AlphabetJsonDownloaded receives the text.
            Storage.GetStringWithTs(Storage.GetAlphabetJsonPath(task.lesson.language), 
                                    Alphabet.remoteTs,
                                    this.AlphabetJsonDownloaded);
        }



        private void AlphabetJsonDownloaded(string alphabetJson, string err)
        {
            // An empty download shows the network-failure message, but the layout still continues,
            // using the alphabet data already in memory.
            if (string.IsNullOrEmpty(alphabetJson))
            {
                DownloadScript.DownloadFailedCheckNetworkMessage("no alphabets json");
            }
            else
            {
                alphabet.UpdateFromJson(alphabetJson);
            }

            this.LoadTaskAreas(this.SetAreas);
        }



        /// <summary>
        /// Callback from LoadTaskAreas. Only the area named "work2", which later receives the
        /// cubes, is adjusted; then the pictures are built.
        /// </summary>
        private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                Task.Area areaData = areasData[i];
                
                if (areaData.name == "work")
                {
                    
                }
                else if (areaData.name == "work2")
                {
                    // Сдвигаем вниз по z нижнюю область, иначе при перетаскивании ап -> море "уходит" в островок
                    Vector3 workArea2Pos = oWorkArea2.transform.localPosition;
                    // For a padding of 10 this sets z to -13.
                    workArea2Pos.z = -CyvibexController.padding * 1.3f;
                    oWorkArea2.transform.localPosition = workArea2Pos;
                }
            }
            
            this.SetTaskPrimitives();
        }



        /// <summary>
        /// wordObjs must be allocated before CreatePicWords fills it. Picture rows go into
        /// oWorkArea, while the cubes are added later to oWorkArea2.
        /// </summary>
        private void SetTaskPrimitives()
        {
            // Создаем слова
            wordObjs = new GameObject[countWords];
            this.CreatePicWords(oWorkArea);
        }



        /// <summary>
        /// Lays out the picture squares: measures a template square, scales it so that
        /// maxWordLength columns by countWords rows fit the area's collider, and hands each row to
        /// a WordPicRowScript. It ends by requesting the letter textures.
        /// </summary>
        private void CreatePicWords(GameObject areaParent)
        {
            // Собственно область для ответа
            Vector2 areaPic = (Vector2)areaParent.GetComponent<BoxCollider>().size;

            // Создаем квадратики, в которых потом расположим буквы
            GameObject oCollectionRowPic = (GameObject)Instantiate(Resources.Load("Prefabs/Collections/FrameCollection"));
            oCollectionRowPic.GetComponent<tk2dSlicedSprite>().SetSprite("primitiv_9s");
            oCollectionRowPic.GetComponent<tk2dSlicedSprite>().anchor = tk2dBaseSprite.Anchor.MiddleCenter;

            //Добавляем к ним коллайдер
            BoxCollider bcPic = oCollectionRowPic.gameObject.AddComponent<BoxCollider>();
            // The height of the collider added to the template is taken as the unscaled square
            // size, and a square is treated as being as wide as it is tall.
            letterPicHeight = bcPic.size.y;

            // Стараемся сделать, чтобы буквы вмещались по горизонтали.
            float scale = CalcScaleIcon.GetObjsScaleToFitArea(new Vector2(letterPicHeight,
                                                                        letterPicHeight), 
                                                              maxWordLength, 
                                                              countWords,
                                                              paddingForIcon,
                                                              new Rect(0,
                                                                       0,
                                                                        areaPic.x,
                                                                        areaPic.y));

            // The square height and both padding values are scaled by the same factor, keeping
            // their proportions.
            letterPicHeight *= scale;

            // Учитываем новый размер квадратиков
            paddingForIcon.x *= scale;
            paddingForIcon.y *= scale;



            // Находим позицию y первого слова
            float posStartY = (countWords - 1) * (letterPicHeight + paddingForIcon.y) / 2;


            // prevChar is reset for every row, so each row's CreatePicLetters call receives an
            // empty string.
            string prevChar = string.Empty;
            for (int iR = 0; iR < words.Length; iR++) // Собственно строки
            {
                prevChar = string.Empty;

                // Each row container sits at the area's origin; CreatePicLetters gets the row
                // index and posStartY to place the squares.
                wordObjs[iR] = new GameObject("h_word_" + iR);
                wordObjs[iR].transform.parent = areaParent.transform;
                wordObjs[iR].transform.localPosition = Vector3.zero;

                WordPicRowScript wordPicRow = wordObjs[iR].AddComponent<WordPicRowScript>();

                wordPicRow.CreatePicLetters(areaParent, areaPic, oCollectionRowPic, words[iR], prevChar, posStartY, paddingForIcon, letterPicHeight, rowPosZ, iR, scale);
            }

            // The template is only copied by the rows, so it is destroyed once all rows are built.
            Destroy(oCollectionRowPic);

            this.LoadLetterTextures();
        }



        /// <summary>
        /// Builds one texture path for every character of every row, in row-then-character order.
        /// LetterTexturesLoaded uses the same order to give texture i to square i.
        /// </summary>
        private void LoadLetterTextures()
        {
            int lettersCount = 0;
            for (int i = 0; i < words.Length; i++)
            {
                lettersCount += words[i].Length;
            }

            string[] paths = new string[lettersCount];
            int counter = 0;

            for (int iW = 0; iW < words.Length; iW++)
            {
                for (int iL = 0; iL < words[iW].Length; iL++)
                {
                    // Upper-cased character used as the alphabet lookup key.
                    string letterStr = words[iW].Substring(iL, 1).ToUpperInvariant();

                    // Makes up to three random picks and keeps the first one not already stored,
                    // so repeated letters tend to get different pictures. The scan stops at the
                    // first null entry, because paths fills from the front.
                    for (int i = 0; i < 3; i++)
                    {
                        string pluginPath = alphabet.GetRandomTexturePathForLetter(letterStr);

                        bool duplicate = false;

                        for (int iP = 0; iP < paths.Length; iP++)
                        {
                            if (paths[iP] == null)
                            {
                                break;
                            }

                            if (pluginPath == paths[iP])
                            {
                                duplicate = true;
                                break;
                            }
                        }

                        if (!duplicate)
                        {
                            paths[counter] = pluginPath;
                            break;
                        }
                    }

                    // If no unique pick was stored (all three were repeats, or a pick was null), a
                    // hyphen gets the hyphen asset and any other character gets one more random
                    // pick, which may repeat.
                    if (paths[counter] == null)
                    {
                        if (letterStr == "-")
                            paths[counter] = "Textures/hyphen.asset";
                        else
                            paths[counter] = alphabet.GetRandomTexturePathForLetter(letterStr);
                    }

                    ++counter;
                }
            }

            // Loads all paths in one request; LetterTexturesLoaded is the callback.
            Storage.GetTextures(paths, this.LetterTexturesLoaded);
        }



        /// <summary>
        /// Puts a picture on every square from the loaded textures, or a drawn letter where a
        /// texture is a placeholder, then creates the cubes. iCount runs over squares in row order,
        /// matching the order of the paths.
        /// </summary>
        private void LetterTexturesLoaded(Texture2D[] textures)
        {
            int iCount = 0;

            if (textures != null && textures.Length > 0)
            {
                // A texture only 4 pixels high or less is treated as having no real picture for
                // that letter, and the square gets the drawn letter.
                bool[] isWordPicLetter = new bool[textures.Length];

                string[] nameTextures = new string[textures.Length];
                for (int i = 0; i < nameTextures.Length; i++)
                {
                    nameTextures[i] = "letter-" + Convert.ToString(i);

                    isWordPicLetter[i] = textures[i].height > 4;
                }

                // The sprite collection names its sprites "letter-0", "letter-1" and so on, so
                // sprite index i is texture i.
                GameObject oCollectionPref = SpriteCollectionUtils.CreateCollection(textures, nameTextures, true, true);
                SpriteCollectionUtils.SetCreatedCollection(gameObject);

                // If the collection cannot be built, the method returns here: no cubes are created
                // and Quit is not called.
                if (oCollectionPref == null)
                {
                    Debug.LogWarning("Not all textures letter set -> exit");

                    return;
                }

                Vector3 localPosCollectionPref = oCollectionPref.transform.localPosition;
                localPosCollectionPref.z = CyvibexController.padding * 2f;
                oCollectionPref.transform.localPosition = localPosCollectionPref;

                oCollectionPref.name = "IconPrefab";
                for (int iRow = 0; iRow < wordObjs.Length; iRow++)
                {
                    tk2dSlicedSprite[] spritesOfWord = wordObjs[iRow].GetComponentsInChildren<tk2dSlicedSprite>();

                    for (int ix = 0; ix < spritesOfWord.Length; ix++)
                    {
                        // Each square gets its own copy of the collection prefab, placed 1 unit in
                        // front of it and showing sprite iCount at 90% of the square height.
                        GameObject obj = Instantiate(oCollectionPref);
                        obj.name = "IconPicture";
                        obj.transform.parent = spritesOfWord[ix].transform;
                        obj.transform.localPosition = new Vector3(0, 0, -1.0f);

                        tk2dSlicedSprite objSpr = obj.GetComponent<tk2dSlicedSprite>();
                        objSpr.SetSprite(iCount);
                        objSpr.dimensions = Vector2.one * (letterPicHeight * 0.9f);

                        BoxCollider objCollider = obj.AddComponent<BoxCollider>();
                        // The icon's collider is disabled, so the pointer and drop raycasts reach
                        // the square itself, which carries the ItemAnim.
                        objCollider.enabled = false;

                        ItemAnim itemAnimScpt = spritesOfWord[ix].gameObject.GetComponent<ItemAnim>();

                        // The "ltrspr" tag lets Update pick squares up and use them as drop
                        // targets for cubes. tag1 "_" marks the square as having no letter placed.
                        spritesOfWord[ix].gameObject.tag = "ltrspr";
                        itemAnimScpt.tag1 = "_";

                        if (!isWordPicLetter[iCount])
                        {
                            // Placeholder square: draws the row's character, upper-cased, at 85%
                            // of the collider size, over a background texture set 2 units in
                            // front.
                            ISunText txt = UTextCreate.CreateUiTextGO(spritesOfWord[ix].gameObject, "letterDummy", true);

                            txt.color = ColorUtils.HexToColor("#e6e7e7");
                            Vector2 textSize =  (Vector2)obj.transform.parent.GetComponent<BoxCollider>().size;
                            txt.TextContainerSize = textSize * 0.85f;
                            txt.FontSize(50, 10);
                            txt.SetOutline(Color.gray);
                            txt.alignment = TextAnchor.MiddleCenter;
                            txt.canvasOverrideSorting = true;
                            
                            txt.text = words[iRow].Substring(ix, 1).ToUpperInvariant();

                            Vector2 pluginSize = textSize * obj.transform.parent.localScale.x;

                            int backNum = TaskUtils.RandomInt(3)[1];

                            Texture2D backFfon = Resources.Load<Texture2D>("Textures/alphabetDummy_" + backNum);
                            // If no background texture loads under that name, alphabetDummy_0 is
                            // used.
                            if (backFfon == null) backFfon = Resources.Load<Texture2D>("Textures/alphabetDummy_0");
                            
                            Component alphDummy = SunSprite.CreateSpriteFromTexture("alphabetDummy", spritesOfWord[ix].transform, pluginSize * 0.88f, backFfon);
                            
                            alphDummy.transform.localPosition = new Vector3(0.0f, 0.0f, -2.0f);

                            // 3 направления выбираем случайно
                            int rotateZ = TaskUtils.RandomInt(3)[1];
                            // Rotates the background by 90 × rotateZ degrees, for example 180 when
                            // rotateZ is 2.
                            alphDummy.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 90 * rotateZ));
                        }

                        iCount++;
                    }
                }
                Destroy(oCollectionPref);
            }
            else
            {
                Debug.LogWarning("Textures not loaded for some reason.");
            }

            // iCount stays 0 when no textures arrived or no row has squares; the exercise cannot
            // be played then, so it quits.
            if (iCount == 0)
            {
                Debug.LogWarning("No textures to load, quiting");
                Quit();

                return;
            }

            this.CreateDraggableLetters(oWorkArea2);
        }



        /// <summary>
        /// Creates one wooden cube per pool letter in the lower area. Each cube's visible text and
        /// its ItemAnim.text are both set to sLetters[iL]; ItemAnim.text is the value every match
        /// compares.
        /// </summary>
        private void CreateDraggableLetters(GameObject areaParent)
        {
            GameObject oCollectionFr = TaskUtils.CreateCustomLetterPrefab("WoodenCube128", padding: 45, faceIndex: 0).gameObject;
            // The tag is set on the template before copying, so every cube carries "item", the tag
            // Update recognizes as a cube.
            oCollectionFr.tag = "item";

            string[] iconNames = new string[0];
            lettersDrag = TaskUtils.CreatePrefabsInArea(oCollectionFr,
                                                        iconNames,
                                                        areaParent,
                                                        letterCount,
                                                        paddW: new Vector2(10, 10),
                                                        posFromBottom: -5f);

            for (int iL = 0; iL < lettersDrag.Length; iL++)
            {
                ISunText txt = lettersDrag[iL].GetComponentInChildren<ISunText>();
                txt.TextContainerSize = (Vector2)lettersDrag[iL].GetComponent<BoxCollider>().size;
                txt.text = sLetters[iL].ToString();
                lettersDrag[iL].GetComponent<ItemAnim>().text = sLetters[iL].ToString();
                txt.canvasOverrideSorting = true;
            }

            picLocalScale = lettersDrag[0].transform.localScale;

            // Example: square height 60, cube collider height 100 and local scale 0.5 give 60 / 50
            // × 1.02 = 1.224.
            scaleL = ((letterPicHeight / (lettersDrag[0].GetComponent<BoxCollider>().size.y * picLocalScale.y)) * 1.02f);

            Destroy(oCollectionFr);

            // The saved result can be restored only here, once the squares and cubes exist,
            // because restoring moves cubes onto squares; SetTask follows.
            LoadResult();

            SetTask();
        }



        /// <summary>
        /// Releases whatever is held when the helper is interrupted: deselects it, tweens its scale
        /// back to 1 and sets it to animate back to its start.
        /// </summary>
        protected override void OnInterruptHelper()
        {
            if (dragObj != null)
            {
                dragItemScpt = dragObj.GetComponent<ItemAnim>();
                dragItemScpt.isSelected = false;
                dragObj.transform.DOScale(1, PERCENT_WIDTH_TO_MOVE_IN);
                dragItemScpt.animToStart = true;
                dragObj = null;
            }
        }



        // Update is called once per frame
        void Update()
        {
            // The base class decides whether this frame runs task input at all.
            if (!this.InitBaseTaskUpdate())
            {
                return;
            }

            // The hint animation may run only while nothing is held.
            isCanAnimHelper = dragObj == null;

            // If mouse button (left) description and no object is selected at this moment.
            if (InputS.GetMouseButtonDown(0) && dragObj == null)
            {
                // Only cubes ("item") and picture squares ("ltrspr") can be picked up. The tag
                // decides the drag direction and which tag a drop target must have.
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance) && hit.collider != null && (hit.collider.CompareTag("item") || hit.collider.CompareTag("ltrspr")))
                {
                    dragObjTag = hit.collider.tag;
                    dragIsLetter = dragObjTag == "item";
                    destinationObjTag = dragIsLetter ? "ltrspr" : "item";

                    // Stops the cube bounce while the player interacts.
                    animInterrupt = true;

                    dragObj = hit.collider.gameObject;
                    dragItemScpt = dragObj.GetComponent<ItemAnim>();


                    if (zoomPictures && !dragIsLetter)
                    {
                        // Any earlier enlarged copy is stopped and destroyed first, so at most one
                        // exists.
                        if (zoomSpr != null)
                        {
                            if (DOTween.IsTweening(zoomSpr))
                            {
                                DOTween.Kill(zoomSpr);
                            }

                            TaskUtils.DestroyTrf(zoomSpr.transform);
                        }
                        // Clone pic to zoom, so we see, which pic we select
                        GameObject zoomTxtObj = (GameObject)Instantiate(dragObj);
                        zoomSpr = zoomTxtObj.GetComponent<tk2dSlicedSprite>();
                        zoomSpr.name = "zoomedPic";
                        // The copy is untagged, so the pointer raycast never treats it as a
                        // pickable item.
                        zoomSpr.tag = "Untagged";
                        zoomSpr.SetSprite("circleR40");
                        zoomSpr.color = new Color(1, 1, 1, 1);
                        zoomSpr.transform.SetParent(dragObj.transform.parent);
                        zoomTxtObj.transform.localScale = Vector3.one * 1.1f;
                        Vector3 zoomTxtPos = zoomTxtObj.transform.localPosition = dragObj.transform.localPosition;


                        // Find X position —  shift, if necessary
                        float zoomTxtSizeX = zoomSpr.GetBounds().size.x * 1.5f; 
                        // Keeps the copy on screen. Example: ScreenWidth 800, x 380, width 60: 380
                        // + 30 > 400, so x becomes 400 − 24 = 376.
                        if (Mathf.Abs(zoomTxtPos.x) + zoomTxtSizeX / 2 > CyvibexController.ScreenWidth / 2)
                        {
                            zoomTxtPos.x = Mathf.Sign(zoomTxtPos.x) * (CyvibexController.ScreenWidth / 2 - zoomTxtSizeX / 2.5f);
                        }

                        
                        // Find Y position -- shift up above the pic.
                        zoomTxtPos.y += zoomSpr.dimensions.x * dragObj.transform.localScale.x + CyvibexController.padding * 2; 
                        // Moved 100 units lower in z than the picked square.
                        zoomTxtPos.z -= 100;

                        zoomTxtObj.transform.DOLocalMove(
                               zoomTxtPos,
                               0.2f
                            );
                    }
                    else if (dragIsLetter)
                    {
                        // A picked cube loses its running tweens, so nothing fights the per-frame
                        // follow in Update.
                        dragObj.transform.DOKill();
                        dragItemScpt.animToStart = false;
                    }


                    // An item whose ItemAnim is already marked selected is let go at once.
                    // Otherwise it is lifted to 15 lower z and, for a cube, tweened to scaleL so
                    // it matches the squares.
                    if (!dragItemScpt.isSelected)
                    {
                        dragItemScpt.animToStart = false;

                        dragPosZ = dragObj.transform.position.z - 15;
                        dragObj.transform.position = new Vector3(dragObj.transform.position.x, dragObj.transform.position.y, dragPosZ);

                        if (dragIsLetter)
                        {
                            dragObj.transform.DOComplete();
                            dragObj.transform.DOScale(scaleL, PERCENT_WIDTH_TO_MOVE_IN);
                        }

                        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickDown);
                    }
                    else
                    {
                        // Clearing both references here means the release branch returns early for
                        // this press.
                        dragObj = null;
                        dragItemScpt = null;
                    }
                }
            }
            // Determines whether the left mouse button released
            else if (InputS.GetMouseButtonUp(0))
            {
                if (dragObj == null)
                {
                    return;
                }

                // Fades the enlarged copy and its child sprite to transparent; the copy is
                // destroyed when its 0.5 s fade ends.
                if (zoomSpr != null)
                {
                    tk2dSlicedSprite iconSpr = zoomSpr.GetComponentInChildren<tk2dSlicedSprite>();
                    DOTween.To
                        (
                              () => {
                                    return iconSpr.color;
                                }

                            , x => {
                                    iconSpr.color = x;
                                }

                            , new Color(1, 1, 1, 0), 0.45f
                        );

                    DOTween.To                      // Fade out element and delete after animation 
                        (
                              () => {
                                    return zoomSpr.color;
                                }

                            , x => {
                                    zoomSpr.color = x;
                                }

                            , new Color(1, 1, 1, 0), 0.50f
                        ).OnComplete(() => {
                                                Destroy(zoomSpr.gameObject);
                        });
                }


                // Set when a double-click handles the release, so the drop search below is
                // skipped.
                bool kostyl = false;
                if (dragObjTag == "item")
                {
                    // Example: a release at 10.0 s sets clicked to 1 and clicktime to 10.0. A
                    // release at 10.3 s is a double-click; one at 10.7 s instead restarts counting
                    // from 10.7.
                    clicked++; 

                    if (clicked == 1)
                        clicktime = Time.realtimeSinceStartup;

                    if (clicked >= 2)
                    {
                        if (Time.realtimeSinceStartup - clicktime < 0.5f)
                        {
                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);

                            StopHintHelper();

                            // Check wordObjs for double click
                            for (int iW = 0; iW < wordObjs.Length; ++iW) {
                                tk2dSlicedSprite[] sprites = wordObjs[iW].GetComponentsInChildren<tk2dSlicedSprite>();

                                for (int i = 0; i < sprites.Length; ++i)
                                {
                                    ItemAnim script = sprites[i].GetComponent<ItemAnim>();

                                    // The first square, in row order, with the same text that
                                    // still has no letter ("_").
                                    if (script != null && script.text == dragItemScpt.text && script.tag1 == "_")
                                    {
                                        Vector3 pos = script.transform.position;
                                        pos.z += -6f;
                                        // The target is just below that square: 6 units lower in
                                        // z, and lower in y by the square's scaled height plus
                                        // half the padding.
                                        pos.y -= sprites[i].dimensions.y * sprites[i].transform.localScale.y + CyvibexController.padding / 2;

                                        dragObj = null;

                                        
                                        // lia is captured explicitly, so the completion callback
                                        // does not depend on dragItemScpt, which may refer to
                                        // another object by the time the 0.5 s move ends.
                                        ItemAnim lia = lettersDrag[dragItemScpt.itemId].GetComponent<ItemAnim>();
                                        lettersDrag[dragItemScpt.itemId].transform.DOMove(pos, 0.5f).OnComplete(
                                                                                                () =>
                                                                                                {
                                                                                                    this.ReturnDragObjToStartPos(lia);
                                                                                                });

                                        dragObj = null;

                                        kostyl = true;

                                        break;
                                    }
                                }
                                if (kostyl == true) break;
                            }

                            clicked = 0;
                            clicktime = 0;
                        }
                        else
                        {
                            clicked = 1;
                            clicktime = Time.realtimeSinceStartup;
                        }
                    }
                }

                // Drop search: seven rays are cast along +z, starting 2 units past the held
                // object's z. With h the square height they go through the pointer and the offsets
                // (−h/2,0), (+h/2,0), (+h/2,+h/2), (−h/2,+h/2), (−h/2,−h/2) and (+h/2,−h/2).
                if (!kostyl)
                {
                    Vector3 posRay = CyvibexController.mainCamera.ScreenToWorldPoint(posMouse);
                    posRay.z = dragObj.transform.position.z + 2.0f;
                    RaycastHit[] rayHits = new RaycastHit[7];

                    // Starting at the screen height, any hit closer than that to the held object
                    // can win.
                    float minDist = CyvibexController.ScreenHeight;
                    
                    
                    int iMin = -1;
                    for(int iR = 0; iR < rayHits.Length; ++iR)
                    {
                        if (iR == 1)
                        {
                            posRay.x -= letterPicHeight / 2;
                        }
                        else if (iR == 2)
                        {
                            posRay.x += letterPicHeight;
                        }
                        else if (iR == 3)
                        {
                            posRay.y += letterPicHeight / 2;
                        }
                        else if (iR == 4)
                        {
                            posRay.x -= letterPicHeight;
                        }
                        else if (iR == 5)
                        {
                            posRay.y -= letterPicHeight;
                        }
                        else if (iR == 6)
                        {
                            posRay.x += letterPicHeight;
                        }

                        Physics.Raycast(posRay, new Vector3(0, 0, 1), out rayHits[iR], CyvibexController.RayDistance);

                        // A hit counts only if it carries the destination tag and the same
                        // ItemAnim text; the hit nearest the held object is kept.
                        if (rayHits[iR].collider != null && rayHits[iR].collider.tag == destinationObjTag && rayHits[iR].collider.GetComponent<ItemAnim>().text == dragItemScpt.text)
                        {
                            Vector3 posSpritTo = rayHits[iR].collider.transform.position;
                            float distanceCurrent = Vector3.Distance(dragObj.transform.position, posSpritTo);
                            if (distanceCurrent < minDist)
                            {
                                minDist = distanceCurrent;
                                iMin = iR;
                            }
                        }
                    }

                    // Cleared now and set again only by a successful cube drop below.
                    dragItemScpt.isSelected = false;

                    if (iMin > -1)
                    {
                        ItemAnim scpt = rayHits[iMin].collider.GetComponent<ItemAnim>();

                        // A cube may land only on a square still marked "_". A picture may land on
                        // any cube with the same text.
                        if ((scpt.tag1 == "_" || !dragIsLetter) && scpt.text == dragItemScpt.text)
                        {     
                            if (dragIsLetter)
                            {
                                picScrt = scpt;

                                Vector3 posTo = picScrt.transform.position;
                                posTo.z += -6f;
                                // The cube snaps 6 units in front of the square, the square
                                // records the letter in tag1, and the cube is marked placed.
                                dragItemScpt.transform.DOMove(posTo, 0.2f);

                                picScrt.tag1 = dragItemScpt.text;
                                dragItemScpt.isSelected = true;
                            }
                            else
                            {                               
                                // Picture dropped on a cube: an unplaced cube tweens to scaleL and
                                // flies to the square's targetPosition, the square records the
                                // letter, and the picture itself goes back.
                                if (!scpt.isSelected)
                                {
                                    picScrt = dragItemScpt;

                                    Vector3 posTo = picScrt.targetPosition;
                                    posTo.z += -6f;

                                    scpt.transform.DOComplete();
                                    scpt.transform.DOScale(scaleL, 0.2f);
                                    scpt.transform.DOMove(posTo, 0.5f);

                                    picScrt.tag1 = scpt.text;
                                    scpt.isSelected = true;
                                }

                                this.ReturnDragObjToStartPos();

                                dragObj = null;
                            }


                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);
                            dragObj = null;

                            StopHintHelper();

                            // Re-evaluated after every successful placement, and it reports to
                            // NotifyOnNewAnswerGiven.
                            CheckAllCorrect();
                        }
                        else
                        {
                            if (dragIsLetter)
                            {
                                // Only reached when the nearest hit has the same letter as the
                                // tile. The check above failed, so that picture was already taken;
                                // it keeps the letter placed on it.
                                scpt.tag1 = scpt.text;
                            }

                            this.ReturnDragObjToStartPos();
                            
                            dragObj = null;
                        }
                    }
                    else
                    {
                        // Nothing matching was hit, so the held object goes back.
                        this.ReturnDragObjToStartPos();
                        
                        dragObj = null;
                    }

                    dragItemScpt = null;
                }

                // Lets the cube bounce resume once the pointer is released.
                animInterrupt = false;
            }

            if (dragObj != null)
            {
                // While held, the object follows the pointer at its lifted depth.
                dragObj.transform.position = new Vector3(posDrag.x, posDrag.y, dragPosZ);
            }
        }



        /// <summary>
        /// Sends an item back: it defaults to the held item, sets animToStart, finishes its tweens
        /// and plays the drag sound. The scale is reset to 1 only when the last pick-up was a cube.
        /// </summary>
        private void ReturnDragObjToStartPos(ItemAnim itemScpt = null)
        {
            if (itemScpt == null)
            {
                itemScpt = dragItemScpt;
            }

            itemScpt.animToStart = true;

            itemScpt.transform.DOComplete();

            // ========== двигает обратно в начальное положение ===========
            if (dragIsLetter)
            {
                itemScpt.transform.DOScale(1, PERCENT_WIDTH_TO_MOVE_IN);
            }

            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.dragSound);
        }



        /// <summary>
        /// Looks for the first square, in row order, whose tag1 is empty or "_" and that has an
        /// unplaced cube with the same text, then plays the hand moving from that cube to that
        /// square. Returns false when the base check fails or nothing is left to show.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper())
            {
                return false;
            }

            int iLetter = -1;
            // iRow holds the square's index within that row's itemsL. itemsL stays set to the row
            // where the match was found, which is why it is declared outside the loop.
            int iRow = -1;

            // Ищем слово, в котором не все буквы отгаданы
            ItemAnim[] itemsL = null;
            if (wordObjs == null)
            {
                // Отработал рестарт/выход
                return false;
            }

            for (int i = 0; i < wordObjs.Length; i++)
            {
                itemsL = wordObjs[i].GetComponentsInChildren<ItemAnim>();

                for (int ii = 0; ii < itemsL.Length; ii++)
                {
                    if (string.IsNullOrEmpty(itemsL[ii].tag1) || itemsL[ii].tag1 == "_")
                    {
                        for (int iLetterIn = 0; iLetterIn < lettersDrag.Length; iLetterIn++)
                        {
                            if (lettersDrag[iLetterIn].GetComponent<ItemAnim>().text == itemsL[ii].text)
                            {
                                if (!lettersDrag[iLetterIn].GetComponent<ItemAnim>().isSelected)
                                {
                                    iLetter = iLetterIn;
                                    iRow = ii;
                                    break;
                                }
                            }
                        }
                    }

                    if (iLetter != -1)
                    {
                        break;
                    }
                }
                if (iLetter != -1)
                {
                    break;
                }
            }

            // No free square with an available cube: the hand stops.
            if (iLetter == -1 || iRow == -1)
            {
                HandHelper.AnimHelperStop();
                return false;
            }

            // Stops the cube bounce so the demonstrated cube stands still.
            animInterrupt = true;

            Vector3 from = lettersDrag[iLetter].transform.position;
            Vector3 to = itemsL[iRow].transform.position;
            Vector3 fromDown = from;
            // fromDown is half the hand's height below the cube.
            fromDown.y -= HandHelper.size.y / 2;

            // The step string passed to HandHelper sets the order and length of the hand's moves
            // and presses.
            HandHelper.Instance.AnimHelper(from, to, fromDown, "move1(1.0);down(0.5);move2(1.0);upreal(0.5);move1(1.0);upfake(0.5);move3(0.2)");
            return true;
        }



        //__________________________________________________________
        public override void SetPause(bool value)
        {
            // Disabling the component also stops Update, so input is ignored while paused.
            base.SetPause(value);

            this.enabled = !value;
        }



        /// <summary>
        /// Counts the placed cubes into SelectedAnswCount and reports all-correct only if every
        /// cube is placed; with no cubes that is true with a count of 0. isLoad is passed through
        /// to the notification.
        /// </summary>
        private void CheckAllCorrect(bool isLoad = false)
        {
            bool all = true;
            int iSelected = 0;
            for (int i = 0; i < lettersDrag.Length; i++)
            {
                ItemAnim itemCheck = lettersDrag[i].GetComponent<ItemAnim>();
                if (!itemCheck.isSelected)
                {
                    all = false;
                }
                else
                {
                    iSelected++;
                }
            }

            SelectedAnswCount = iSelected;
            this.NotifyOnNewAnswerGiven(all, isLoad);
        }



        public override void OnClickCheckMarkBtn()
        {
            // No bonus on a replay. Otherwise an existing positive bonus is kept, and a bonus of 0
            // becomes diamondsRewardForFirstLetter.
            task.additionalPoints = task.lesson.TaskReplaysGetCount(task.taskId) > 0
                ? 0
                : task.additionalPoints > 0
                  ? task.additionalPoints
                  : CyvibexController.diamondsRewardForFirstLetter;
        }



        /// <summary>
        /// Сохраняем результат
        /// </summary>
        public override void SaveResult()
        {
            // In preview-mode do not save.
            if (PreviewMode || !_loaded)
            {
                return;
            }

            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }

            TaskFirstLetterResult fLetterRes = new TaskFirstLetterResult(task.taskId);

            // Each child of oWorkArea is a row, and each row is saved as its squares' tag1 values
            // joined from left to right. Example: squares holding "c", "_" and "t" save as "c_t".
            Transform t = oWorkArea.transform;
            if (t != null)
            {
                fLetterRes.words = new string[t.childCount];

                if (fLetterRes.words == null)
                {
                    return;
                }

                // Берем каждую строчку
                for (int i = 0; i < fLetterRes.words.Length; i++) 
                {
                    List<GameObject> wordChilds = new List<GameObject>();
                    Transform tchild = t.GetChild(i);
                    for (int j = 0; j < tchild.childCount; j++)
                    {
                        wordChilds.Add(tchild.GetChild(j).gameObject);
                    }

                    string letters = "";

                    // Sorts the squares by local x in ascending order, so the string reads left to
                    // right.
                    wordChilds.Sort(delegate (GameObject obj1, GameObject obj2)
                    {
                        return obj1.transform.localPosition.x >= obj2.transform.localPosition.x
                            ? 1
                            : -1;
                    });
                    
                    // На этом этапе дочерние картинки отсортированы по своим позициям -> по позиции x
                    for (int x = 0; x < wordChilds.Count; x++)
                    {
                        // Any square holding a letter marks the task as viewed.
                        if (wordChilds[x].GetComponent<ItemAnim>().tag1 != "_")
                        {
                            this.SetViewed();
                        }

                        letters += wordChilds[x].GetComponent<ItemAnim>().tag1;
                    }

                    fLetterRes.words[i] = letters;
                }

            }

            this.SaveCurrentResult(fLetterRes);
        }



        /// <summary>
        /// Загружает сохраненный результат
        /// </summary>
        void LoadResult()
        {
            TaskFirstLetterResult fLetterRes = null;

            // A missing result or one of another type leaves fLetterRes null, and nothing is
            // restored.
            try
            {
                fLetterRes = (TaskFirstLetterResult)LessonResult.GetTaskResult(task);
            }
            catch { }

            if (fLetterRes != null)
            {
                if (fLetterRes.words != null && fLetterRes.words.Length > 0)
                {
                    for (int k = 0; k < fLetterRes.words.Length && k < wordObjs.Length; k++)
                    {
                        for (int i = 0; i < wordObjs[k].transform.childCount; i++)
                        {
                            // A row is restored only when its saved string has one character per
                            // square. Each character other than "_" goes back into that square's
                            // tag1, and a matching cube is moved onto the square.
                            if (k < fLetterRes.words.Length
                                && fLetterRes.words[k].Length == wordObjs[k].transform.childCount)
                            {
                                string letter = fLetterRes.words[k].Substring(i, 1);
                                if (letter != "_")
                                {
                                    Transform pictrf = wordObjs[k].transform.GetChild(i);
                                    pictrf.GetComponent<ItemAnim>().tag1 = letter;
                                    this.SetLetterPos(letter, pictrf.position);
                                }
                            }          
                        }

                    }

                    // Restores the saved status and re-evaluates completion with isLoad set.
                    CurrStatus = fLetterRes.status;
                    CheckAllCorrect(true);
                }
            }
        }



        /// <summary>
        /// Places the first unplaced cube whose text equals letter 6 units in front of pic_pos over
        /// 0.1 s, marks it placed and scales it to scaleL. If every such cube is already placed,
        /// nothing moves.
        /// </summary>
        private void SetLetterPos(string letter, Vector3 pic_pos)
        {
            for (int i = 0; i < lettersDrag.Length; i++)
            {
                if (lettersDrag[i].GetComponent<ItemAnim>().text == letter)
                {
                    ItemAnim itemCheck = lettersDrag[i].GetComponent<ItemAnim>();
                    if (!itemCheck.isSelected)
                    {
                        pic_pos.z += -6f;
                        lettersDrag[i].transform.DOMove(pic_pos, 0.1f, false);
                        itemCheck.isSelected = true;

                        itemCheck.ScaleObjDefaultTo(scaleL);

                        break;
                    }
                }
            }
        }



        /// <summary>
        /// Starts the idle bounce of the unplaced cubes alongside the base start animation.
        /// </summary>
        protected override void RunAnimOnStart()
        {
            base.RunAnimOnStart();

            StartCoroutine(AnimLetters());
        }


        /// <summary>
        /// Runs until all answers are correct. Each pass bounces every unplaced cube in turn: up by
        /// half the square height, then by the full height 0.1 s later, then back down over 0.4 s,
        /// with a 1 s pause per cube. Example: 3 unplaced cubes and no interruption make about 3 ×
        /// 1.2 + 5 = 8.6 s per pass.
        /// </summary>
        private IEnumerator AnimLetters()
        {
            while (lettersDrag != null && !isCorrectAllAnswers)
            {
                for (int i = 0; i < lettersDrag.Length; i++)
                {
                    ItemAnim itemCheck = lettersDrag[i].GetComponent<ItemAnim>();
                    Transform lTrf = lettersDrag[i].transform;
                    if (!itemCheck.isSelected)
                    {
                        // Completing the previous tween first means posY is read at the cube's
                        // resting height, not partway through a bounce.
                        lTrf.DOComplete();
                        float posY = lTrf.localPosition.y;

                        if (!animInterrupt)
                        {
                            lTrf.DOLocalMoveY(posY + letterPicHeight / 2,
                                              0.2f);
                            yield return new WaitForSeconds(0.1f);


                            if (!animInterrupt)
                            {
                                lTrf.DOLocalMoveY(posY + letterPicHeight,
                                                  0.2f);
                                yield return new WaitForSeconds(0.1f);


                                if (!animInterrupt)
                                {
                                    lTrf.DOLocalMoveY(posY, 
                                                      0.4f);
                                }
                            }
                        }

                        // On interruption the cube settles back within 0.1 s and the pass ends
                        // early; the next pass waits 20 s instead of 5.
                        if (animInterrupt)
                        {
                            lTrf.DOComplete();
                            lTrf.DOLocalMoveY(posY,
                                              0.1f); 
                            letterAnimDelay = 20;
                            animInterrupt = false;
                            break;
                        }

                        letterAnimDelay = 5;


                        yield return new WaitForSeconds(1);
                    }
                }

                yield return new WaitForSeconds(letterAnimDelay);
            }
        }



        public void OnVoiceoverFinished()
        {
            // Starts the forward button's circle timer with the value 60.
            frwButtonTScript.SetCircleTimer(60); 
        }
    }
}
