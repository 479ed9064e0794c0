/*
 * Runs a fill-in-the-blanks exercise: each bracketed segment of the task text becomes a hide box
 * in the second work area, and the player drags picture or word tiles, built from the task's
 * images, onto those boxes. Start reads the task and settings, then area loading calls SetAreas,
 * which builds the text mesh and requests textures. The texture callback builds tiles, silhouettes
 * and hide boxes, parses the text, restores any saved fills and places the boxes. Update handles
 * press, drag and release every frame, and a drop runs through CheckIfCurrentIsCorrect and
 * OnDropAnswer, which rebuild the text and report progress through CheckAllCorrect. Tile i,
 * silhouette i and counter i describe the same word, and hide box k belongs to the k-th bracket
 * pair of the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DG.Tweening;
using Handlers;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.TaskScripts.FillBlanksWithImages;
using Cyvibex.Utils;
using UnityEngine;  

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Builds on TaskScript and uses inherited members such as oWorkArea, oWorkArea2, posMouse,
    /// posDrag, PERCENT_WIDTH_TO_MOVE_IN and the helper-animation hooks, so it only runs inside
    /// that base class's lifecycle.
    /// </summary>
    public class TaskFillBlanksScript : TaskScript 
    {
        /// <summary>
        /// AllowWrongAnswers is the first member, so it is the default; Start switches to
        /// OnlyRightAnswers only for low difficulty levels or the universal level.
        /// </summary>
        private enum TaskMode
        {
            /// <summary>
            /// A wrong word stays in its box and the box score drops to zero. The player can press
            /// the box to pull the tile back out.
            /// </summary>
            AllowWrongAnswers,
            /// <summary>
            /// A wrong drop is rejected and the tile flies back. The box score drops by one each
            /// time, and dots mark the hidden letters.
            /// </summary>
            OnlyRightAnswers
        }
        private Color iconSilhouettesColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        private string taskText = "";
        private Color taskTextColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
        
        private Color blankTextureColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        /// <summary>
        /// Multiplying a Color by a float scales all four channels, alpha included. SetAreas
        /// replaces this value when the "work2" area supplies its own item font colour.
        /// </summary>
        private Color blankTextColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black] * 3;

        /// <summary>
        /// Until SetAreas rebuilds it from blankTextColor, this tag matches clearColorTag.
        /// ParseTaskText wraps the parenthesised part of a blank in this tag, so that part is drawn
        /// in the blank colour as a visible hint.
        /// </summary>
        private string blankTextColorTag =  UTextCreate.ColorOpenTag + "#00000000>" ; 
        
        /// <summary>
        /// Every placeholder starts with this tag. SaveResult and SetPosHideBoxes test for it to
        /// tell a box still showing its placeholder from one holding a word, and its length serves
        /// as a character offset when placing boxes.
        /// </summary>
        private readonly string clearColorTag =  UTextCreate.ColorOpenTag + "#00000000>" ; 
    
        /// <summary>
        /// Colour for the labels of text-only tiles. SetAnswerIconVisibility and UpdateSilhouette
        /// fade labels back to this colour.
        /// </summary>
        private readonly Color itemTextColor = ColorUtils.HexToColor("#AD3C1E");
        private TaskMode taskMode;

        /// <summary>
        /// Start overwrites this value from the "fillblanksScore" feature, which defaults to 3.
        /// Every hide box starts with this score, and later checks compare a box's score with it to
        /// choose sounds and the score-fly colour.
        /// </summary>
        private int scoreForRightAnswer = 1;
        private Vector2 itemsSpacing = Vector2.zero;
        private Vector2 itemsPadding = Vector2.zero;
        
        private string bibleLinkColorStr = string.Empty;

        private Models.Tasks.TaskFillBlanks task;

        /// <summary>
        /// The tile currently under the pointer. It is null whenever nothing is being dragged, and
        /// several Update branches rely on that.
        /// </summary>
        private GameObject dragObj;
        /// <summary>
        /// The hide box most recently pressed, or the box chosen as the drop target on release.
        /// </summary>
        private HideTextScript hbObj;
        private float dragPosZ;
        private CustomParticles pEmitter;
        private ISunText taskTextMesh;
        private HideTextScript[] hideBoxes;
        private ItemAnim itemScrt;
        /// <summary>
        /// Index of the tile that sat in a box before a new tile replaced it, or -1. OnDropAnswer
        /// uses it in AllowWrongAnswers mode to show that tile again and restore its counter.
        /// </summary>
        private int prevIcon = -1;
        /// <summary>
        /// After ParseTaskText, textParts[k] holds the text in front of blank k, and the last
        /// element holds the text after the final blank.
        /// </summary>
        private string[] textParts;
        private GameObject[] oIcons;
        /// <summary>
        /// One silhouette per tile, in the same shuffled order as oIcons. Each silhouette carries
        /// the tile's word, its word forms and its original image index.
        /// </summary>
        private AnswerItem[] iconSilhouettes;

        private Vector2 workArea2Size;
        private bool bFlagStart;
        private bool bFlagHide;
        public TaskUtils.Anchor itemsAlignment;
        private ScrollingHandler scroller;
        private bool isTextScrollable;
        private bool areaScrollable;
        /// <summary>
        /// A random permutation of tile indexes. Slot i shows usedImages[randomIndexes[i]], so the
        /// on-screen order differs from the task order.
        /// </summary>
        private int[] randomIndexes;
        /// <summary>
        /// Ends up holding the scale of the last tile InitTaskText visits. CreateCounters applies
        /// it to every tile.
        /// </summary>
        private Vector3 iconsScale;
        /// <summary>
        /// One counter per tile, showing how many more correct boxes that tile can still fill.
        /// </summary>
        private CircleCounter[] counters; 
        private int counterThreshold;
        
        private BubbleUI_Script helpBubble;
        
        /// <summary>
        /// Stays true for one extra frame after scrolling stops (via prevScrolling), so a finger
        /// lifted from a scroll does not start a drag.
        /// </summary>
        private bool scrolling;
        private bool prevScrolling;

        void Start()
        {
            // InitCurrentTask may return null; in that case nothing else is set up and Update's
            // base check is left to stop the task.
            task = (TaskFillBlanks)InitCurrentTask();
            if (task == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(task.text))
            {
                // A missing text only logs a warning. The empty taskText then yields zero bracket
                // pairs, and the hide-box setup reports this later.
                taskText = task.text;
            }
            else
            {
                Debug.LogWarning("No task text!");
            }

            // Every tile comes from fbImages, so a null or empty array ends the task before any
            // loading starts.
            if (task.fbImages == null)
            {
                Debug.LogWarning("task.fbImages == null");
                Quit();
                return;
            }
            if (task.fbImages.Length == 0)
            {
                Debug.LogWarning("No images!  task.fbImages.Length = 0");
                Quit();
                return;
            }

            pEmitter = CustomParticles.CreateInstance(transform, "Textures/Particle_smoke");
            pEmitter.PresetSmoke();
            
            // Players at or below the configured level, or at the universal level, get the
            // stricter mode with dots and score penalties.
            if (Settings.LevelOfDifficulty <= task.onlyRightAnswersLevelUpTo || Settings.IsUniversalLevel)
            {
                taskMode = TaskMode.OnlyRightAnswers;
            }
            
            // Used as the counter threshold when CreateCounters builds each CircleCounter.
            counterThreshold = Features.GetInt("fillblanksCounterTreshold", 1);
            scoreForRightAnswer = Features.GetInt("fillblanksScore", 3);
            // Loading is asynchronous: SetAreas runs when area data arrives, then TexturesLoaded
            // runs when images arrive. The tiles and hide boxes exist only after both have
            // happened.
            LoadTaskAreas(SetAreas);
        }
        
        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            // Only areas named "work" (tiles) and "work2" (text with blanks) are used. The texture
            // request runs after the loop, even when neither area is found.
            foreach (var area in areasData)
            {
                if (area.name == "work")
                {
                    iconSilhouettesColor = area.itemsBgColor != Color.clear ? area.itemsBgColor : iconSilhouettesColor;
                    // Area values are percentages of the screen. With a screen 1000 wide and
                    // itemsSpacing.x of 2, the spacing is 1000 / 100 × 2 = 20. Both padding
                    // components are measured against screen width.
                    itemsSpacing = new Vector2(CyvibexController.ScreenWidth / 100f * area.itemsSpacing.x, CyvibexController.ScreenHeight / 100f * area.itemsSpacing.y);
                    itemsPadding = new Vector2(CyvibexController.ScreenWidth / 100f * area.itemsPadding.x, CyvibexController.ScreenWidth / 100f * area.itemsPadding.y);
                    itemsAlignment = area.itemsAlignment;

                    // A zero spacing or padding, whether unset or 0%, falls back to the controller
                    // padding. Padding falls back to half of it.
                    if (itemsSpacing == Vector2.zero)
                    {
                        itemsSpacing = CyvibexController.padding * Vector2.one;
                    }
                    
                    if (itemsPadding == Vector2.zero)
                    {
                        itemsPadding = CyvibexController.padding * Vector2.one / 2;
                    }
                }
                else if (area.name == "work2")
                {
                    taskTextColor = area.fontColor != Color.clear ? area.fontColor : taskTextColor;
                    blankTextureColor = area.itemsBgColor != Color.clear ? area.itemsBgColor : blankTextureColor;
                    blankTextColor = area.itemsFontColor != Color.clear ? area.itemsFontColor : blankTextColor;
                    // The hide colour tag is rebuilt here so the parenthesised hint letters are
                    // drawn in the blank font colour instead of staying transparent.
                    blankTextColorTag = UTextCreate.ColorOpenTag + ColorUtils.ColorToHex(blankTextColor, true) + ">";
                    // An empty string means no link colour override is applied when UpdateText
                    // assigns TextLinkObjs colours.
                    bibleLinkColorStr = area.itemsFontEffectColor != Color.clear ? ColorUtils.ColorToHex(area.itemsFontEffectColor, true) : string.Empty;
                    areaScrollable = area.isScrollable;

                    // Called only for the "work2" area, so taskTextMesh stays null when the task
                    // has no such area.
                    CreateTextWithBlank(oWorkArea2, TaskUtils.AnchorToTextAlignment(area.itemsAlignment));
                }
            }
            
            // Load task icons
            string[] imagesPath = new string[task.fbImages.Length];
            for (int i = 0; i < task.fbImages.Length; i++)
            {
                imagesPath[i] = task.fbImages[i].imagePath;
            }
            // The texture callback is expected to return textures in the order of these paths.
            // SetTaskIconsInArea pairs textures[i] with fbImages[i] by index.
            Storage.GetTextures(imagesPath, TexturesLoaded);
        }

        /// <summary>
        /// Reads the area's BoxCollider size, then removes the collider and builds the text object
        /// inside the area. Without a collider the task quits.
        /// </summary>
        private void CreateTextWithBlank(GameObject parentObj, TextAnchor textAnchor)
        {
            BoxCollider bc = parentObj.GetComponent<BoxCollider>();
            if (bc == null)
            {
                Debug.LogWarning("Parent must have BoxCollider!, quitting.");
                Quit();
                return;
            }

            workArea2Size = bc.size;
            // DestroyImmediate removes the collider at once rather than at the end of the frame.
            // The size has already been saved in workArea2Size for all later layout and scroll
            // checks.
            DestroyImmediate(parentObj.GetComponent<BoxCollider>());
            taskTextMesh = UTextCreate.CreateUiTextGO(oWorkArea2, "textWithBlanks");
            taskTextMesh.color = taskTextColor;
            // The two arguments are passed to the project's FontSize helper; UpdateText may later
            // shrink the font one step at a time.
            taskTextMesh.FontSize(40, 30);
            taskTextMesh.lineSpacing = CyvibexController.defaultFontLineSpacing;
            taskTextMesh.Pivot = new Vector2(0.5f, 0.5f);
            taskTextMesh.alignment = textAnchor;
            taskTextMesh.transf.SetParent(oWorkArea2.transform);
            taskTextMesh.transf.localPosition = new Vector3(0, 0, -2);
            
            if (UTextCreate.isSTM)
            {
                // With the STM text backend the container is 95% of the inner width, with padding
                // removed on both sides. The other backend uses the full inner width.
                taskTextMesh.TextContainerSize = new Vector2((int)(workArea2Size.x - CyvibexController.padding * 2) * 0.95f, (int)(workArea2Size.y - CyvibexController.padding * 2));
            }
            else
            {
                taskTextMesh.TextContainerSize = new Vector2((int)(workArea2Size.x - CyvibexController.padding * 2), (int)(workArea2Size.y - CyvibexController.padding * 2));
            }
        }

        private void TexturesLoaded(Texture2D[] textures)
        {
            // Set icons into area for work
            SetTaskIconsInArea(oWorkArea, textures);
        }

        /// <summary>
        /// Merges images that share a word and shuffles them into tiles. It then creates the tile,
        /// silhouette and hide-box objects and starts text parsing. Tiles without a usable texture
        /// become wooden text tiles.
        /// </summary>
        private void SetTaskIconsInArea(GameObject parentArea, Texture2D[] textures)
        {
            BoxCollider bc = parentArea.GetComponent<BoxCollider>();
            if (bc == null)
            {
                Debug.LogWarning("Parent must have BoxCollider!, quitting.");
                Quit();
                return;
            }
            Vector2 areaSize = bc.size;
            
            List<FbImage> usedImages = new List<FbImage>();
            List<Texture2D> usedTextures = new List<Texture2D>();
            
            int i = 0;
            while (i < task.fbImages.Length)
            {
                // Two images match when their words are equal after CompareWords, or when either
                // word appears in the other's word forms. For example, "Run" and "run" merge, and
                // so does "ran" if the first image lists it as a form.
                var index = usedImages.FindIndex(im => { return CompareWords(im.word, task.fbImages[i].word) || CheckForms(im.wordForms, task.fbImages[i].word) || CheckForms(task.fbImages[i].wordForms, im.word); } );
                // An image with an empty word is never added; if no match exists either (index <
                // 0), its word forms are dropped.
                if (index < 0 && !string.IsNullOrEmpty(task.fbImages[i].word))
                {
                    usedImages.Add(task.fbImages[i]);
                    usedTextures.Add(textures[i]);
                }
                // If same-word image found add wordFoms
                else if (index >= 0 && task.fbImages[i].wordForms != null)
                {
                    var tmpFbImage = usedImages[index];
                    if (tmpFbImage.wordForms == null) tmpFbImage.wordForms = Array.Empty<string>();
                    // The merged image keeps its first word and texture, and gains the union of
                    // both form lists. Later images with the same word add forms but no new tile.
                    usedImages[index].wordForms = usedImages[index].wordForms.Union(task.fbImages[i].wordForms).ToArray();
                }
                i++;
            }

            int answItemCount = usedImages.Count;

            oIcons = new GameObject[answItemCount];
            string[] oIconsNames = new string[answItemCount];
            Vector2[] iconsSize = new Vector2[answItemCount];

            Texture2D[] originalTextures = new Texture2D[answItemCount];
            
            randomIndexes = TaskUtils.RandomInt(answItemCount);
            
            string[] words = new string[answItemCount];

            iconSilhouettes = new AnswerItem[answItemCount];

            for (i = 0; i < answItemCount; i++)
            {
                words[i] = usedImages[randomIndexes[i]].word ;
                // Regular spaces become non-breaking spaces in the names, so multi-word labels
                // stay on one line. The same conversion is applied to the hidden text in
                // ParseTaskText.
                oIconsNames[i] = words[i].Replace(TextUtils.spaceChar, TextUtils.noBreakSpace);
                originalTextures[i] = usedTextures[randomIndexes[i]];
            }

            List<Texture2D> spriteTextures = new List<Texture2D>();
            List<string> spriteNames = new List<string>();
            for (int j = 0; j < answItemCount; j++)
            {
                oIconsNames[j] = oIconsNames[j].Replace(TextUtils.hyphenSoft.ToString(), "");

                // Each tile adds two entries to the sprite collection: the silhouette, named with
                // a "_sil" suffix, then the original. UpdateSilhouette switches between these
                // names. A missing texture adds a null silhouette.
                spriteTextures.Add(originalTextures[j] == null ? null : TaskUtils.GenerateSilhouette(originalTextures[j]));
                spriteNames.Add(oIconsNames[j] + "_sil");

                spriteTextures.Add(originalTextures[j]);
                spriteNames.Add(oIconsNames[j]);
            }

            GameObject spriteCollection = SpriteCollectionUtils.CreateCollection(spriteTextures.ToArray(), spriteNames.ToArray());
            SpriteCollectionUtils.SetCreatedCollection(parentArea);
            // A wooden-cube frame sprite that serves as the template for text tiles. It gets a
            // kinematic, gravity-free Rigidbody, so dragging moves it without physics pulling on
            // it.
            SunSprite itemSprite = SunSprite.CreateSpriteFromCollection("Item", transform, new Vector2(200, 100), "FrameCollection",
                "WoodenCube128");
            
            Rigidbody rb = itemSprite.gameObject.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.isKinematic = true;
            
            // The last tile of each kind reuses its template object instead of a clone. These
            // flags keep that template from being destroyed after the loop.
            bool needReuseSpriteObj = false;
            bool needReuseSpriteCollection = false;
            float maxIconH = 0;
            for (i = 0; i < answItemCount; i++)
            {
                // A null texture gets a zero size here and falls into the text-tile branch
                // below.
                iconsSize[i] = originalTextures[i] == null ? Vector2.zero : new Vector2(originalTextures[i].width, originalTextures[i].height);
                // Textures of width 4 or less count as empty and get a text tile showing the word.
                if (originalTextures[i] == null || originalTextures[i].width <= 4) // It is empty
                {
                    if (i == answItemCount - 1)
                    {
                        needReuseSpriteObj = true;
                        oIcons[i] = itemSprite.gameObject;
                    }
                    else
                    {
                        oIcons[i] = Instantiate(itemSprite.gameObject);
                    }

                    ISunText text = UTextCreate.CreateUiTextGO(oIcons[i], "letterT");
                    text.color = itemTextColor;
                    // The label is first laid out in a box of about half the area's width to
                    // measure it. The container is then shrunk to the measured preferred size.
                    text.TextContainerSize = new Vector2(areaSize.x / 1.9f - CyvibexController.padding, areaSize.y / 2.4f);
                    text.FontSize(40, 10);
                    text.text = words[i];
                    text.TextContainerSize = new Vector2(text.preferredWidth, text.preferredHeight);
                    text.transf.localPosition = new Vector3(0, 0, -0.1f);
                    
                    // Height is at least 74, otherwise the text height plus padding. A label
                    // narrower than it is tall gives a square tile. For example, with padding 10
                    // and a 120×40 label, the height is max(74, 50) = 74 and the width is 120 + 10
                    // + 20 = 150.
                    iconsSize[i].y = Mathf.Max(74, text.preferredHeight + CyvibexController.padding);
                    iconsSize[i].x = text.preferredWidth < text.preferredHeight ? iconsSize[i].y : text.preferredWidth + CyvibexController.padding;
                    iconsSize[i].x += 2 * CyvibexController.padding;
                    // This blank texture is never drawn. It only carries the tile size, and its
                    // "_text" name marks the tile as text for the later silhouette and ItemAnim
                    // setup.
                    originalTextures[i] = new Texture2D((int)iconsSize[i].x, (int)iconsSize[i].y);
                    
                    oIcons[i].GetComponent<SunSprite>().Size = new Vector2(iconsSize[i].x - CyvibexController.padding, iconsSize[i].y);
                    oIcons[i].GetComponent<BoxCollider>().size = new Vector3(iconsSize[i].x, iconsSize[i].y, 1);
                    originalTextures[i].name = "_text";
                }
                else
                {
                    if (i == oIcons.Length - 1)
                    {
                        needReuseSpriteCollection = true;
                        oIcons[i] = spriteCollection;
                    }
                    else
                    {
                        oIcons[i] = Instantiate(spriteCollection);
                    }
                    oIcons[i].transform.SetParent(transform);
                    oIcons[i].transform.localPosition = Vector3.zero;
                    oIcons[i].GetComponent<tk2dBaseSprite>().SetSprite(oIconsNames[i]);
                    Vector3 iconSize = oIcons[i].GetComponent<tk2dBaseSprite>().GetBounds().size;
                    Vector3 boxColliderSize = new Vector3(iconsSize[i].x, iconsSize[i].y, 1);
                    // The scale factor makes the sprite's rendered width equal the texture's pixel
                    // width. The same factor is used for y, so the image keeps its aspect ratio.
                    float scale = iconsSize[i].x / iconSize.x;
                    oIcons[i].GetComponent<tk2dBaseSprite>().scale = new Vector3(scale, scale, 1);
                    oIcons[i].GetComponent<BoxCollider>().size = boxColliderSize;
                }

                // Sizes are read back from the textures. For text tiles these are the blank
                // textures created above, so both kinds report their final size.
                iconsSize[i] = new Vector2(originalTextures[i].width, originalTextures[i].height);
                if (iconsSize[i].y > maxIconH)
                {
                    maxIconH = iconsSize[i].y;
                }

                // A trigger child named "check", as large as the tile and 3 × padding deep. Its
                // centre is shifted by half its depth, so it reaches from the tile plane along +z.
                // Later code finds it by that name.
                BoxCollider ch = new GameObject("check").AddComponent<BoxCollider>();
                ch.transform.SetParent(oIcons[i].transform);
                ch.size = new Vector3(iconsSize[i].x, iconsSize[i].y, CyvibexController.padding * 3);
                ch.center = new Vector3(0, 0, ch.size.z / 2);
                ch.isTrigger = true;
                ch.transform.localPosition = Vector3.zero;
                
                
                ItemAnim ia = oIcons[i].AddComponent<ItemAnim>();
                // isMarked is true for image tiles. UpdateSilhouette and the help bubble check it
                // to choose sprites and bubble text.
                ia.isMarked = originalTextures[i].name != "_text";
                ia.text = oIconsNames[i].Replace(TextUtils.hyphenSoft.ToString(), "");
            }

            if (!needReuseSpriteObj)
            {
                Destroy(itemSprite.gameObject);
            }
            if (!needReuseSpriteCollection)
            {
                Destroy(spriteCollection);
            }

            // Set objects size to max: if object is icon we will set real icon size later, but font anyway here
            for (i = 0; i < answItemCount; i++)
            {
                // Every tile height is set to the tallest one before layout, so SetObjsInArea gets
                // equal row heights.
                iconsSize[i].y = maxIconH;
            }
            
            TaskUtils.SetObjsInArea(oIcons, "Item", iconsSize, parentArea, itemsSpacing, itemsPadding, itemsAlignment);
            
            for (i = 0; i < oIcons.Length; i++)
            {
                // Dividing the trigger depth by the tile's z scale keeps the depth set above even
                // after the layout has scaled the tile.
                var ch = oIcons[i].transform.Find("check").GetComponent<BoxCollider>();

                var colliderSize = ch.size;

                colliderSize.z /= oIcons[i].transform.localScale.z;

                ch.size = colliderSize;
                ch.center = new Vector3(0f, 0f, ch.size.z / 2);
            }

            // Create and set silhouettes
            for (i = 0; i < answItemCount; i++)
            {
                if (originalTextures[i].name != "_text")
                {
                    // Each silhouette is a clone of its tile with an AnswerItem added. Image
                    // silhouettes show the "_sil" sprite tinted in the silhouette colour. Text
                    // silhouettes show the frame and label at quarter alpha.
                    iconSilhouettes[i] = Instantiate(oIcons[i]).AddComponent<AnswerItem>();

                    iconSilhouettes[i].transform.SetParent(oIcons[i].transform.parent);
                    iconSilhouettes[i].transform.localPosition = new Vector3(0f, 0f, -0.1f);
                    iconSilhouettes[i].transform.localScale = oIcons[i].transform.localScale;
                    
                    tk2dBaseSprite silhouetteTk2dSprite = iconSilhouettes[i].GetComponent<tk2dBaseSprite>();
                    silhouetteTk2dSprite.SetSprite(oIconsNames[i] + "_sil");
                    silhouetteTk2dSprite.scale = oIcons[i].GetComponent<tk2dBaseSprite>().scale;
                    silhouetteTk2dSprite.color = iconSilhouettesColor;
                }
                else
                {
                    iconSilhouettes[i] = Instantiate(oIcons[i]).AddComponent<AnswerItem>();
                    iconSilhouettes[i].transform.SetParent(oIcons[i].transform.parent);
                    
                    iconSilhouettes[i].GetComponent<tk2dBaseSprite>().color = new Color(0.5f, 0.5f, 0.5f, 0.25f);
                    iconSilhouettes[i].GetComponentInChildren<ISunText>().color = new Color(1f, 1f, 1f, 0.25f);
                    // Both the silhouette's and the tile's label get canvasOverrideSorting, so
                    // each label draws by its own sorting settings rather than its parent
                    // canvas's.
                    iconSilhouettes[i].GetComponentInChildren<ISunText>().canvasOverrideSorting = true;
                    oIcons[i].GetComponentInChildren<ISunText>().canvasOverrideSorting = true;
                }
                
                iconSilhouettes[i].name = "silhouette_" + i;
                iconSilhouettes[i].targetTrfm = oIcons[i].transform;
                iconSilhouettes[i].word = usedImages[randomIndexes[i]].word;
                iconSilhouettes[i].wordForms = usedImages[randomIndexes[i]].wordForms;
                iconSilhouettes[i].idx = randomIndexes[i];
                
                // Removing the silhouette's BoxCollider means raycasts in Update hit only the real
                // tile.
                Destroy(iconSilhouettes[i].GetComponent<BoxCollider>());

                var silhouetteLocalPosition = oIcons[i].transform.localPosition;
                // The silhouette sits 2 units further along z than its tile, so it stays in place
                // while the tile is dragged away.
                silhouetteLocalPosition.z += 2;
                iconSilhouettes[i].transform.localPosition = silhouetteLocalPosition;
            }

            //  Count of hide boxes
            Regex _regInBrackets = new Regex(@"\[[^\]]+\]");
            int tHideBoxesCount = _regInBrackets.Matches(taskText).Count;
            CurrentTask.AnswerStarsCount = tHideBoxesCount;

            Vector2 tHideSize = new Vector2(100, 50);
            
            hideBoxes = new HideTextScript[tHideBoxesCount];
            
            // Set hide boxes for current task
            SunSprite hideBoxSprite = SunSprite.CreateSpriteFromCollection("HideboxSprite", transform, tHideSize, "FrameCollection",
                "circleR40", true, false, 0.5f, tHideSize.y / 240f);
            hideBoxSprite.transform.localPosition = Vector3.zero;
            hideBoxSprite.Color = blankTextureColor;

            // hideBoxes is never null here. It is empty when the text has no bracket pairs, in
            // which case the text is not parsed and only a warning is logged before SetTask.
            if (hideBoxes != null && hideBoxes.Length > 0)
            {
                for (int boxIndex = 0; boxIndex < tHideBoxesCount; boxIndex++)
                {
                    hideBoxes[boxIndex] = boxIndex == tHideBoxesCount - 1
                        ? hideBoxSprite.gameObject.AddComponent<HideTextScript>()
                        : Instantiate(hideBoxSprite.gameObject, new Vector3(1, 0, 0), Quaternion.identity)
                            .AddComponent<HideTextScript>();
                    hideBoxes[boxIndex].transform.SetParent(oWorkArea2.transform);
                    hideBoxes[boxIndex].name = "HideBox";
                }
                InitTaskText();
            }
            else
            {
                Dbg.LogDevWarning(@"Bracket pairs count  is null, the Task not init!", "No paired brackets", CurrentTask.taskId.ToString(), true);
            }

            SetTask();
        }

        void InitTaskText()
        {
            // Collect start objects info
            foreach (GameObject icon in oIcons)
            {
                // Puts each tile back at its start position and shows it. LoadResult may hide some
                // tiles again when saved answers have used up their slots.
                itemScrt = icon.GetComponent<ItemAnim>();
                icon.transform.localPosition = itemScrt.startPosition;
                icon.GetComponent<Renderer>().enabled = true;
                iconsScale = icon.transform.localScale;
                
                // Turn on text if child of icon exist
                Transform textObject = icon.transform.GetChild(0);
                if (textObject != null && textObject.GetComponent<ISunText>() != null)
                {
                    textObject.GetComponent<ISunText>().Visible = true;
                }
            }
            ParseTaskText();
        }
        
        /// <summary>
        /// Turns every "[...]" into a hide box. Each box gets a placeholder string that hides the
        /// answer in transparent colour, the correct text, an optional mask, and the text on either
        /// side. It then restores saved answers, draws the text, creates counters and scrolls to
        /// the first open box.
        /// </summary>
        void ParseTaskText() 
        {
            // Get itemsLines
            textParts = taskText.Split('[');
            int bracketPairsCount = 0;

            // Collect correctAnswers
            for (int partIndex = 0; partIndex < textParts.Length; partIndex++)
            {
                int a = textParts[partIndex].IndexOf("]");
                if (a > -1)  //there is a pair
                {
                    var tempHideBox = hideBoxes[bracketPairsCount];
                    string replacementText = textParts[partIndex].Substring(0, a).Replace(TextUtils.spaceChar, TextUtils.noBreakSpace);
                    char hyphenSoft = TextUtils.hyphenSoft;
                    string replacementTextClear = replacementText.Replace(hyphenSoft.ToString(), "");
                    string rightText = textParts[partIndex].Substring(a + 1, textParts[partIndex].Length - a - 1);
                    string wrongText = textParts[partIndex].Substring(0, a);
                    // Removes the answer and its ']' from the piece, leaving only the text after
                    // the blank. This is why textParts[k] later holds the text in front of blank
                    // k+1.
                    textParts[partIndex] = textParts[partIndex].Replace(wrongText + "]", "");

                    int countOfOB = 0;
                    int countOfCB = 0;
                    foreach (char symbol in replacementTextClear)
                    {
                        if (symbol == '(')
                        {
                            countOfOB++;
                        }
                        if (symbol == ')')
                        {
                            countOfCB++;
                        }
                    }

                    // Parentheses inside an answer mark hint letters and must pair up. "(ab" has
                    // one open and no close bracket, so all brackets are dropped and the whole
                    // answer is hidden.
                    if (countOfOB != countOfCB)
                    {
                        Dbg.LogWarning("Unpaired brackets into '" + replacementTextClear +  "' - remove all brackets here");
                        replacementTextClear = replacementTextClear.Replace("(", "").Replace(")", "");
                    }

                    int replacementOpenBracket = replacementTextClear.IndexOf("(");
                    int replacementCloseBracket = replacementTextClear.IndexOf(")");

                    // With a mask such as "h(ous)e", the correct text is "house". The mask keeps
                    // the parentheses so SetPosHideBoxes can count tag offsets, and the
                    // parenthesised letters are drawn in the blank colour as hints.
                    if (replacementOpenBracket >= 0 && replacementCloseBracket > replacementOpenBracket)
                    {
                        tempHideBox.maskText = wrongText.Replace(TextUtils.spaceChar, TextUtils.noBreakSpace).Replace(TextUtils.hyphenSoft.ToString(), "");
                        tempHideBox.correctText = tempHideBox.maskText.Replace("(", "").Replace(")", "");
                    }
                    else
                    {
                        tempHideBox.maskText = string.Empty;
                        tempHideBox.correctText = wrongText.Replace(TextUtils.spaceChar, TextUtils.noBreakSpace).Replace(TextUtils.hyphenSoft.ToString(), "");
                    }
                    
                    // The placeholder still contains the answer letters, wrapped in colour tags.
                    // Text layout therefore reserves exactly the answer's width while the letters
                    // stay invisible.
                    var replacement = clearColorTag + replacementTextClear.Replace("(", blankTextColorTag).Replace(")", UTextCreate.ColorCloseTag) + UTextCreate.ColorCloseTag;
                    tempHideBox.replacementText = replacement;
                    tempHideBox.currentText = replacement;
                    tempHideBox.selfIdx = bracketPairsCount;
                    // Relies on every piece before this one already being cut down to its plain
                    // text. Only the first piece has no ']'.
                    tempHideBox.textFromLeft = textParts[bracketPairsCount];
                    tempHideBox.textFromRight = rightText;
                    tempHideBox.score = scoreForRightAnswer;
                    bracketPairsCount++;
                }
            }
            
            // LoadResult must run after the boxes are filled and before counters are built.
            // Counters derive their values from the restored currentText of each box.
            LoadResult();
            UpdateText();
            CreateCounters();
            
            foreach (var tHB in hideBoxes)
            {
                if (!tHB.isDone)
                {
                    ScrollToHideBox(tHB.selfIdx);
                    break;
                }
            }
        }

        private void CreateCounters()
        {
            // Has no entries when there are no tiles. In that case IncrementCounter ignores
            // counters completely.
            counters = new CircleCounter[oIcons.Length];
            if (counters == null || counters.Length == 0)
            {
                return;
            }
            
            for (int i = 0; i < oIcons.Length; i++)
            {
                // The counter shows total - used, the number of correct boxes this tile can still
                // fill. For example, a tile that is correct for two boxes, one already filled,
                // starts at 1.
                HowManyAnswersLeft(iconSilhouettes[i], out var used, out var total);
                
                int used0 = total - used;
                // A tile that fits no box (used and total both 0) starts at 1, so the player can
                // still pick it up once. A negative value is clamped to 0.
                if (used == 0 && used0 == 0)
                {
                    used0 = 1;
                }
                if (used0 < 0)
                {
                    used0 = 0;
                }
                Vector3 colliderSize = oIcons[i].GetComponent<BoxCollider>().size;
                counters[i] = CircleCounter.Create(used0, counterThreshold, 1,
                    CircleCounter.Flag.HideOnMinValue | CircleCounter.Flag.Border | CircleCounter.Flag.WithAnimation);
                counters[i].transform.SetParent(oWorkArea.transform);
                var localPosition = oIcons[i].transform.localPosition;
                localPosition.z -= 3;
                // Moves the counter from the tile's centre towards its lower-right corner by half
                // the difference between the scaled collider size and the counter size, and 3
                // units towards -z.
                localPosition.x += (iconsScale.x * colliderSize.x - counters[i].Size.x) / 2;
                localPosition.y -= (iconsScale.y * colliderSize.y - counters[i].Size.y) / 2;
                counters[i].transform.localPosition = localPosition;
                counters[i].name = "Counter_" + i;
            }
        }

        private int IncrementCounter(int index, int increment)
        {
            if (counters == null || counters.Length == 0)
            {
                // Returning 1 when there are no counters makes UpdateSilhouette treat the tile as
                // still available.
                return 1; // ignore counters if there aren't  
            }
            counters[index].Count += increment;
            return counters[index].Count;
        }
        
        /// <summary>
        /// Rebuilds the full text from the pieces and box texts, then sizes the text mesh and
        /// either shrinks the font or turns on scrolling. Finally it repositions the boxes. Every
        /// state change calls it again.
        /// </summary>
        void UpdateText()
        {
            string taskTextFull = "";

            for (int partIndex = 0; partIndex < textParts.Length; partIndex++)
            {
                if (partIndex < textParts.Length - 1)
                {
                    taskTextFull = taskTextFull + textParts[partIndex];
                    // firstCharPosIdx is the box's start position in the visible text, counted
                    // with colour tags and curly braces removed.
                    string t = taskTextFull.Replace(blankTextColorTag, string.Empty).Replace(clearColorTag, string.Empty).Replace(UTextCreate.ColorCloseTag, string.Empty);
                    t = t.Replace("{", string.Empty).Replace("}", string.Empty);
                    hideBoxes[partIndex].firstCharPosIdx = t.Length;
                    // A finished box shows its correct text. Any other box shows its currentText,
                    // which is the placeholder or a dropped word.
                    taskTextFull += hideBoxes[partIndex].isDone ? hideBoxes[partIndex].correctText : hideBoxes[partIndex].currentText;
                }
                else if(textParts[partIndex] != " ")
                {
                    taskTextFull = taskTextFull + textParts[partIndex];
                }
            }

            taskTextMesh.TextLinkColor = bibleLinkColorStr;
            taskTextMesh.NotBoxColliderForAllTextOnTextLink = true;
            taskTextMesh.text = taskTextFull;
            taskTextMesh.ForceMeshUpdate();

            float margin = 6 * CyvibexController.padding;
            // Space left below the text. For example, with an area 600 high and padding 10, a
            // 650-high text gives 580 - 650 = -70. That is below the margin of -60, so the text
            // scrolls. A 620-high text gives -40 and scrolls only when the area is marked
            // scrollable.
            float preferredSizeY = workArea2Size.y - (CyvibexController.padding * 2) - taskTextMesh.preferredHeight;
            isTextScrollable = preferredSizeY < -margin || (areaScrollable && preferredSizeY < 0);
            int workArea2inlineWidth = (int)(workArea2Size.x - (CyvibexController.padding * 2));
            if (UTextCreate.isSTM)
            {
                taskTextMesh.TextContainerSize = new Vector2((int)(workArea2Size.x - (CyvibexController.padding * 2)) * 0.95f, isTextScrollable ? taskTextMesh.preferredHeight : workArea2Size.y - CyvibexController.padding);
            }
            else
            {
                taskTextMesh.TextContainerSize = new Vector2((int)(workArea2Size.x - (CyvibexController.padding * 2)), isTextScrollable ? taskTextMesh.preferredHeight : workArea2Size.y - CyvibexController.padding);
            }

            taskTextMesh.Pivot = new Vector2(0.5f, 1f);
            taskTextMesh.transf.localPosition = new Vector3(0, (workArea2Size.y / 2), -2);

            if (!isTextScrollable && preferredSizeY < 0)
            {
                // Shrinks the font one step per pass while the preferred height is larger than the
                // area's inner width, stopping once the loop counter reaches 15.
                for (float fs = taskTextMesh.fontSize; taskTextMesh.preferredHeight > workArea2inlineWidth && fs > 15; fs--)
                {
                    taskTextMesh.FontSize((int) taskTextMesh.fontSize - 1); 
                    taskTextMesh.ForceMeshUpdate();
                }
            }
            else if (isTextScrollable && scroller == null)
            {
                Vector3 bgPos = oWorkArea2.transform.position;
                bgPos.z = -5;
                oWorkArea2.transform.position = bgPos;
                // The modulo keeps the horizontal part of the anchor and moves it to the top row.
                // For example, MiddleCenter (4) becomes UpperCenter (1), so scrolled text starts
                // at the top.
                taskTextMesh.alignment = (TextAnchor)((int)taskTextMesh.alignment % 3);
                oWorkArea2.AddComponent<BoxCollider2D>().size = workArea2Size;

                var helper = oWorkArea2.AddComponent<ScrollingHelper>();
                scroller = helper.SetScrollController(CyvibexController.DirectionMode.Vertical, workArea2Size, true, false, CyvibexController.padding, 0f, null, false, false, default(Color));

                helper.ShowLines(true, false, taskTextColor * new Vector4(1, 1, 1, 0.6f));
            }
            
            SetPosHideBoxes();
        }

        /// <summary>
        /// Places each open hide box over its characters in the rendered text. It does this by
        /// walking a character index through the tagged text: text before the box, then the box's
        /// own placeholder. Finished boxes are deactivated.
        /// </summary>
        void SetPosHideBoxes()
        {
            string t;
            if (UTextCreate.isSTM)
            {
                t = taskTextMesh.GetHyphenedText();
            }
            else
            {
                t = taskTextMesh.GetParsedText();
            }
            taskTextMesh.SetCharsInfo();
            
            // Set position and place for dots into HB
            int prev_firstCharPos = 0;
            int clearColorTagLength = clearColorTag.Length;
            int closeTagLength = UTextCreate.ColorCloseTag.Length;
            foreach (HideTextScript hideTS in hideBoxes)
            {
                string bareText = hideTS.currentText.Replace(blankTextColorTag, "").Replace(clearColorTag, "").Replace(UTextCreate.ColorCloseTag, "");
                // idx hide boxes ignoring the  text links
                bool isClearText = hideTS.currentText.IndexOf(clearColorTag) >= 0 && !UTextCreate.isSTM;
                
                if (UTextCreate.isSTM)
                {
                    // The STM backend searches for the box's plain letters in the hyphenated text,
                    // starting after the previous box. The other backend adds up string lengths
                    // instead.
                    prev_firstCharPos = t.IndexOf(bareText, prev_firstCharPos, StringComparison.Ordinal);
                }
                else if (hideTS.textFromLeft.IndexOf('{')>-1) 
                {
                    // A text in front of the box that holds '{' is counted as two characters
                    // shorter plus linkTagLength, matching the tag length that replaces the
                    // braces.
                    prev_firstCharPos +=  hideTS.textFromLeft.Length - 2 + Controllers.TextLinkObjsController.linkTagLength;
                }
                else 
                {
                    prev_firstCharPos +=  hideTS.textFromLeft.Length;
                }

                if (!hideTS.isDone)
                {
                    float extraWidth = 0;
                    
                    int firstDotPos = prev_firstCharPos;
                    if (isClearText) firstDotPos += clearColorTagLength;
                    int lastDotPos = firstDotPos;

                    //  set the size for active box depend of current state
                    if (string.IsNullOrEmpty(hideTS.maskText))
                    {
                        // Without a mask the box covers every letter of the answer.
                        lastDotPos  = firstDotPos + bareText.Length;
                    }
                    else
                    {
                        // With a mask, each '(' adds the colour-tag length and each ')' adds the
                        // close-tag length, so the range ends after the tags the mask produced. A
                        // mask that starts with '(' also moves the range start past one tag.
                        if (hideTS.maskText.IndexOf('(') == 0) 
                        {
                            firstDotPos += clearColorTagLength;
                        }
                        foreach (char symbol in hideTS.maskText)
                        {
                            switch (symbol)
                            {
                                case '(':
                                    lastDotPos += clearColorTagLength;
                                    break;
                                case ')':
                                    lastDotPos += closeTagLength;
                                    break;
                                default:
                                    lastDotPos += 1;
                                    break;
                            }
                        }
                    }
                    Bounds curBounds = taskTextMesh.GetPhraseBounds(firstDotPos, lastDotPos);

                    // The box is the phrase bounds widened by padding × PERCENT_WIDTH_TO_MOVE_IN
                    // and made 15% taller. It is centred on the phrase and sits 0.01 along z from
                    // the text.
                    hideTS.Size = new Vector2(extraWidth + curBounds.size.x + CyvibexController.padding * PERCENT_WIDTH_TO_MOVE_IN, curBounds.size.y * 1.15f);
                    hideTS.Color = blankTextureColor;
                    hideTS.transform.localPosition = new Vector3(
                        curBounds.center.x, curBounds.center.y, taskTextMesh.transf.localPosition.z + 0.01f);

                    // create dots for HT
                    if (!hideTS.isDotsReady && taskMode == TaskMode.OnlyRightAnswers)
                    {
                        int pos = clearColorTagLength;
                        int idx = hideTS.currentText.IndexOf(blankTextColorTag, pos);
                        Vector2 dotSize = new Vector2(1, 1) * (hideTS.Size.y * 0.25f);
                        int posEnd;
                        int epos;
                        do
                        {
                            posEnd = pos;
                            // Handles one run of hidden letters at a time, from the current
                            // position to the next hint tag, or to the final close tag when no
                            // hint follows.
                            epos = idx == -1 ? hideTS.currentText.Length - closeTagLength : idx;
                            Bounds bounds = taskTextMesh.GetPhraseBounds(prev_firstCharPos + posEnd, prev_firstCharPos + epos);
                            float xAdd = (bounds.center.x - curBounds.center.x);
                            int dotsInThis = epos - posEnd;
                            // The run's width is split evenly among its letters. For example, a
                            // 90-wide run of 3 letters gets a dot every 30 units, starting 15 from
                            // its left edge.
                            float interval = bounds.size.x / dotsInThis;
                            
                            SunSprite[] dots = new SunSprite[dotsInThis];
                            
                            for (int dotIndex = 0; dotIndex < dotsInThis; dotIndex++)
                            {
                                // Spaces in the answer get no dot, so multi-word answers show a
                                // gap.
                                if (!TextUtils.IsSpaceMark(hideTS.correctText[dotIndex]))
                                {
                                    dots[dotIndex] = SunSprite.CreateSpriteFromCollection("Dot", transform, dotSize, "FrameCollection", "circleR40", false, false, 0f, dotSize.x / 80f);
                                    dots[dotIndex].Color = blankTextColor;
                                    dots[dotIndex].transform.SetParent(hideTS.transform);
                                    dots[dotIndex].transform.localPosition = new Vector3(-bounds.size.x / 2 + xAdd + interval / 2 + (dotIndex) * interval, -dotSize.y / 4, -0.05f);
                                }
                            }
                            
                            // Skips past the hint part to the next hidden run. The loop ends once
                            // a run reaches the end of the placeholder.
                            pos = hideTS.currentText.IndexOf(UTextCreate.ColorCloseTag, idx + clearColorTagLength) + closeTagLength;
                            idx = hideTS.currentText.IndexOf(blankTextColorTag, pos);
                        } while (epos < hideTS.currentText.Length - closeTagLength);
                    }
                    FBScoreDiamond scoreDiamond = hideTS.GetComponent<FBScoreDiamond>();
                    // The score diamond is created once per box, sized from the box height, then
                    // moved to the top edge of the box on every layout pass.
                    if (scoreDiamond == null)
                    {
                        scoreDiamond = hideTS.gameObject.AddComponent<FBScoreDiamond>();
                        scoreDiamond.Init(new Vector2(hideTS.Size.y * 2.4f, hideTS.Size.y * 0.8f), hideTS.score);
                    }
                    scoreDiamond.bg.transform.localPosition = new Vector3(0, hideTS.Size.y / 2, -5);
                    
                    hideTS.isDotsReady = true;
                }
                else
                {
                    hideTS.gameObject.SetActive(false);
                }

                // Advances the index past this box's placeholder or dropped word, so the next box
                // starts from the right place.
                prev_firstCharPos += hideTS.currentText.Length;
            }
        }

        /// <summary>
        /// Applies the effects of a drop on box hbIdx and returns true only for a correct answer. A
        /// correct drop plays sounds, smoke and voiceover, then checks for completion. A wrong drop
        /// either bounces the tile back or leaves the word in the box, depending on the mode.
        /// </summary>
        bool OnDropAnswer(int hbIdx, bool isCorrect)
        {
            // The tile that was pushed out of the box fades back in over 0.5 s and gets its
            // counter slot back.
            if (taskMode == TaskMode.AllowWrongAnswers && prevIcon > -1)
            {
                SetAnswerIconVisibility(oIcons[prevIcon], true, 0.5f);
                IncrementCounter(prevIcon, 1);
                prevIcon = -1;
            }

            if (isCorrect)
            {
                // A box still holding its full score plays the bonus sound. A box whose score was
                // lowered by earlier misses plays a random bell.
                if (hideBoxes[hbIdx].score == scoreForRightAnswer)
                {
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.bonusEarned);
                }
                else
                {
                    CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.bells, "bell_");
                }
                StopHintHelper();
                UpdateText();
                StartCoroutine(SmokeStart());
                
                // itemId is a display slot; the voiceover comes from the first image with the
                // tile's word, which is the one kept when images were merged.
                string voiceoverPath = Array.Find(task.fbImages, im => im.word == iconSilhouettes[dragObj.GetComponent<ItemAnim>().itemId].word).voiceOverPath;
                if (!string.IsNullOrEmpty(voiceoverPath))
                {
                    playVoiceover4Answer(voiceoverPath);
                }

                CheckAllCorrect();
                return true;
            }
            else
            {
                if (taskMode == TaskMode.OnlyRightAnswers)
                {
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.failureClip);
                    itemScrt = dragObj.GetComponent<ItemAnim>();
                    ReturnItemToStartPos(itemScrt);
                    // Resetting the box to its placeholder undoes the wrong word that Update wrote
                    // before the check.
                    hideBoxes[hbIdx].currentText = hideBoxes[hbIdx].replacementText;
                }
                else
                {
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.smallHit);
                    UpdateText();
                    // In AllowWrongAnswers mode a wrong drop can still complete the task when this
                    // flag is set, because every box may now hold some word.
                    if (AppConfig.forceFinalizingTask)
                    {
                        CheckAllCorrect();
                    }
                }
            }

            return false;    
        }

        /// <summary>
        /// Tweens the tile back to its start position with an OutSine ease, using
        /// PERCENT_WIDTH_TO_MOVE_IN as the duration. The tile's counter goes up only when the tween
        /// ends.
        /// </summary>
        private void ReturnItemToStartPos(ItemAnim item)
        {
            item.transform.DOLocalMove(item.startPosition, PERCENT_WIDTH_TO_MOVE_IN).SetEase(Ease.OutSine)
                .OnComplete(() =>
                {
                    item.transform.localPosition = item.startPosition;
                    IncrementCounter(item.itemId, 1);
                });
            item.ScaleObjToDefault(0);
        }

        /// <summary>
        /// Removes soft hyphens and hair spaces, so hyphenation hints in the text do not affect
        /// word comparison.
        /// </summary>
        private string CleanWord(string w)
        {
            return w.Replace(TextUtils.hyphenSoft.ToString(), "").Replace(TextUtils.spaceHair.ToString(), "");
        }
        
        private bool CompareWords(string w1, string w2)
        {
            // Ordinal, case-insensitive comparison of cleaned words, so "Run" and "run" count as
            // equal.
            return string.Equals(CleanWord(w1), CleanWord(w2), StringComparison.OrdinalIgnoreCase);
        }

        private bool CheckForms(string[] wForms, string word)
        {
            // False when the form list is null. Otherwise true if any form matches the word under
            // CompareWords.
            return wForms != null && (Array.FindIndex(wForms, 0, wf => { return CompareWords(wf, word); }) >= 0);
        }

        /// <summary>
        /// used counts boxes whose current text matches the tile's word or forms, and total counts
        /// boxes whose correct text matches. Placeholders contain colour tags, so they never count
        /// as used.
        /// </summary>
        void HowManyAnswersLeft
            (AnswerItem answerItem, out int used, out int total)
        {
            used = 0;
            total = 0;
            
            foreach (var t in hideBoxes)
            {
                if (CheckForms(answerItem.wordForms, t.currentText) || CompareWords(answerItem.word, t.currentText))
                {
                    used++;
                }

                if (CheckForms(answerItem.wordForms, t.correctText) || CompareWords(answerItem.word, t.correctText))
                {
                    total++;
                }
            }
        }

        /// <summary>
        /// Always puts the tile back at its start position and default scale. When showing it, the
        /// sprite and label start fully transparent and fade to white and the label colour over the
        /// given duration. With duration 0 they switch at once.
        /// </summary>
        void SetAnswerIconVisibility(GameObject answerIcon, bool visible = false, float duration = 0)
        {
            Color tmp = new Color(1f, 1f, 1f, 0f);
            if (visible)
            {
                tk2dBaseSprite sprite = answerIcon.GetComponent<tk2dBaseSprite>();
                sprite.color = tmp;
                DOTween.To(() => sprite.color, x => sprite.color = x, Color.white, duration);
            }
            answerIcon.GetComponent<Renderer>().enabled = visible;
            answerIcon.transform.localPosition = answerIcon.GetComponent<ItemAnim>().startPosition;
            answerIcon.GetComponent<ItemAnim>().ScaleObjToDefault(0);
            ISunText textObj = answerIcon.GetComponentInChildren<ISunText>();
            if (textObj != null)
            {
                textObj.color = tmp;
                textObj.Visible = visible;
                if (visible)
                {
                    DOTween.To(() => textObj.color,x => textObj.color = x, itemTextColor, duration);
                }
            }
        }

        /// <summary>
        /// A 0.1-second smoke burst at wherever OnDropAnswer's caller last moved the emitter.
        /// </summary>
        IEnumerator SmokeStart()
        {
            pEmitter.Play();
            yield return new WaitForSeconds(0.1f);
            pEmitter.Stop();
        }

        /// <summary>
        /// Puts the placeholder back into the box that holds the given tile. The box index must
        /// match as well, so another box holding the same tile keeps its word.
        /// </summary>
        bool SwitchCurrentTextToReplacement(int answerId, int hideBoxIdx)
        {
            foreach (var hideTS in hideBoxes)
            {
                int hbIconIdx = hideTS.iconIdx;
                if(answerId == hbIconIdx && hideBoxIdx == hideTS.selfIdx)
                {
                    hideTS.currentText = hideTS.replacementText;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A count above zero means the tile can still be placed, so its silhouette looks like the
        /// real tile. At zero, image silhouettes switch to the "_sil" sprite in the silhouette
        /// colour, and text silhouettes drop to quarter alpha.
        /// </summary>
        void UpdateSilhouette(ItemAnim item, int currentCount)
        {
            AnswerItem targetAnswerItem = iconSilhouettes[item.itemId];

            if (item.isMarked)
            {
                string spriteName = item.text;
                tk2dBaseSprite tk2dSprite = iconSilhouettes[item.itemId].GetComponent<tk2dBaseSprite>();
                if (currentCount > 0)
                {
                    tk2dSprite.SetSprite(spriteName);
                    targetAnswerItem.BaseColor = Color.white;
                }
                else
                {
                    tk2dSprite.SetSprite(spriteName + "_sil");
                    targetAnswerItem.BaseColor = iconSilhouettesColor;
                }
            }
            else
            {
                if (currentCount > 0)
                {
                    targetAnswerItem.BaseColor = Color.white;
                    targetAnswerItem.TextBaseColor = itemTextColor;
                }
                else
                {
                    targetAnswerItem.BaseColor = new Color(0.5f, 0.5f, 0.5f, 0.25f);
                    targetAnswerItem.TextBaseColor = new Color(1f, 1f, 1f, 0.25f);
                }
            }
        }

        /// <summary>
        /// When the helper animation interrupts, a tile still under the pointer stays selected.
        /// Otherwise the tile is released with animToStart set and drops back to default scale.
        /// </summary>
        protected override void OnInterruptHelper()
        {
            if(dragObj != null)
            {
                RaycastHit hit;
                Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance);
                if (hit.collider != null && dragObj == hit.collider.gameObject)
                {
                    itemScrt.animToStart = false;
                    itemScrt.isSelected = false;
                    return;
                }
                else
                {
                    itemScrt = dragObj.GetComponent<ItemAnim>();
                    itemScrt.isSelected = false;
                    itemScrt.ScaleObjToDefault(3);
                    itemScrt.animToStart = true;
                }
                dragObj = null;
            }
        }
        // Update is called once per frame
        void Update ()
        {
            // Stops here every frame until the base class reports the task ready.
            if (!InitBaseTaskUpdate(false)) return;

            // Scrolling runs only while nothing is dragged, so a drag never moves the text.
            if (scroller != null && isTextScrollable && dragObj == null)
            {
                scroller.ScrollController();
                var scrollDrag = scroller.didScrolling || scroller.isAnimating;
                scrolling = scrollDrag || prevScrolling;
                prevScrolling = scrollDrag;

                foreach (var tHB in hideBoxes)
                {
                    BoxCollider hbCollider = tHB.GetComponent<BoxCollider>();
                    // A box whose top edge is scrolled above the area's top edge loses its
                    // collider, so it cannot be pressed or hit while hidden.
                    if (tHB.transform.position.y + tHB.Size.y / 2 >
                        oWorkArea2.transform.position.y + workArea2Size.y / 2)
                    {
                        hbCollider.enabled = false;
                    }
                    else
                    {
                        hbCollider.enabled = true;
                    }
                }
            }

            // The hand helper may only animate while no tile is held.
            isCanAnimHelper = dragObj == null;

            bFlagStart = false;
            bFlagHide = false;
            if (InputS.GetMouseButtonDown(0) && dragObj == null && !scrolling)
            {
                RaycastHit hit;
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance))
                {
                    // A press on a tile starts a drag only when the tile rests at its start
                    // position and is rendered, so a tile in flight cannot be grabbed. Picking it
                    // up takes one slot from its counter.
                    if (hit.collider.name.IndexOf("Item") > -1)
                    {
                        dragObj = hit.collider.gameObject;
                        itemScrt = dragObj.GetComponent<ItemAnim>();
                        iconSilhouettes[itemScrt.itemId].Enable = true;
                        if (dragObj.transform.localPosition == itemScrt.startPosition && dragObj.GetComponent<Renderer>().enabled)
                        {
                            bFlagStart = true;
                            UpdateSilhouette(itemScrt, IncrementCounter(itemScrt.itemId, -1));
                        }
                    }
                    else if (taskMode==TaskMode.AllowWrongAnswers && hit.collider.name == "HideBox" && !hit.collider.GetComponent<HideTextScript>().isDone)
                    {
                        hbObj = hit.collider.gameObject.GetComponent<HideTextScript>();
                        if (hbObj.iconIdx > -1)
                        {
                            dragObj = oIcons[hbObj.iconIdx];
                            itemScrt = dragObj.GetComponent<ItemAnim>();
                            iconSilhouettes[itemScrt.itemId].Enable = true;
                            UpdateSilhouette(itemScrt, counters[itemScrt.itemId].Count);
                            SwitchCurrentTextToReplacement(hbObj.iconIdx, hbObj.selfIdx);
                            bFlagHide = true;
                            hbObj.iconIdx = -1;
                            hbObj.isStay = false;
                            UpdateText();
                        }
                    }
                    else if (hit.collider.name == "HideBox" && !hit.collider.GetComponent<HideTextScript>().isDone)
                    {
                        // In any other case, pressing an open box just shows its current score.
                        HideTextScript t = hit.collider.gameObject.GetComponent<HideTextScript>();
                        t.GetComponent<FBScoreDiamond>().Show(1.5f, t.score);
                    }
                    else
                    {
                        dragObj = null;
                    }
                        
                }

                if (bFlagStart || bFlagHide)
                {
                    if (dragObj != null)
                    {
                        SetAnswerIconVisibility(dragObj, true);
                        dragPosZ = dragObj.transform.position.z - 5;
                        Vector2 dragSize = dragObj.GetComponent<BoxCollider>().size * dragObj.transform.localScale.x;
                        // Tiles at least ScreenWidth / 3.5 wide shrink to 0.8 while dragged, and
                        // smaller tiles grow to 1.3.
                        if (dragSize.x >= CyvibexController.ScreenWidth / 3.5f)
                        {
                            itemScrt.ScaleObjDefaultTo(0.8f, 3);
                        }
                        else
                        {
                            itemScrt.ScaleObjDefaultTo(1.3f, 3);
                        }
                        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickDown);
                        
                        AnswerItem targetItem = iconSilhouettes[itemScrt.itemId];
                        string text = string.Empty;
                        int linesCount = 0;
                        int wordFormsCount = targetItem.wordForms?.Length ?? 0;
                        // Image tiles show their word in the bubble. Text tiles show up to three
                        // word forms, one per line, and an ellipsis when there are more than
                        // three.
                        if (itemScrt.isMarked)
                        {
                            text = targetItem.word;
                        }
                        else if (wordFormsCount > 0)
                        {
                            text = targetItem.wordForms[0];
                            for (int i = 1; i < Math.Min(wordFormsCount, 3); i++)
                            {
                                text += "\n" + targetItem.wordForms[i];
                                linesCount++;
                            }
                        }

                        if (text != string.Empty && wordFormsCount > 3)
                        {
                            text += TextUtils.ellipsisHorizontal;
                        }

                        if (text != string.Empty)
                        {
                            if (helpBubble != null)
                            {
                                helpBubble.StopFadeEffect();
                                Destroy(helpBubble.gameObject);
                            }
                            // The bubble is 22 units wide per character, capped at 40% of the
                            // screen width, and 45 high plus 40 per extra line. For example,
                            // "run\nran\nrunning" has 15 characters and two extra lines, giving
                            // 330 × 125.
                            Vector2 bubbleSize = new Vector2(text.Length * 22 > CyvibexController.ScreenWidth * 0.4f ? CyvibexController.ScreenWidth * 0.4f : text.Length * 22, 45 + 40 * linesCount);
                        
                            helpBubble = BubbleUI_Script.Create(text, bubbleSize, "HelpBubble", dragObj.transform.parent, -100, padding: Vector4.one * CyvibexController.padding * 0.5f); 
                            var helpBubblePosition = new Vector3(targetItem.transform.localPosition.x, targetItem.transform.localPosition.y + dragSize.y / 2 + 2 * CyvibexController.padding, targetItem.transform.localPosition.z - 100);
                            var helpBubbleTextWidth = helpBubble.GetComponentInChildren<ISunText>().preferredWidth;
                            // A bubble that would cross the screen's half-width edge, with 2.5 ×
                            // padding to spare, is shifted back towards the centre by the
                            // overhang.
                            if (Mathf.Abs(helpBubblePosition.x) + (helpBubbleTextWidth / 2) + CyvibexController.padding * 2.5f > CyvibexController.ScreenWidth / 2)
                            {
                                helpBubblePosition.x -= Mathf.Sign(helpBubblePosition.x) * (Mathf.Abs(helpBubblePosition.x ) + (helpBubbleTextWidth / 2) + 
                                    CyvibexController.padding * 2.5f - CyvibexController.ScreenWidth / 2);
                            }
                            helpBubble.transform.localPosition = helpBubblePosition;
                        }
                    }
                }
                else
                {
                    dragObj = null;
                }
            }

            if (InputS.GetMouseButtonUp(0))
            {
                if (helpBubble != null)
                {
                    // The bubble fades out over PERCENT_WIDTH_TO_MOVE_IN and then destroys itself.
                    helpBubble.DoFade(0, PERCENT_WIDTH_TO_MOVE_IN, () => Destroy(helpBubble.gameObject));
                }
                if (dragObj == null) return;

                float prevDistance = 1000;
                float distance = 0;
                
                bool flagActive = false;
                int activeIdx = -1;
                
                itemScrt = dragObj.GetComponent<ItemAnim>();
                // Get min distance for active hideTextScript
                for (int boxIndex = 0; boxIndex < hideBoxes.Length; boxIndex++)
                {
                    if (hideBoxes[boxIndex].isStay && !hideBoxes[boxIndex].isDone)
                    {
                        distance = Vector3.Distance(new Vector3(hideBoxes[boxIndex].transform.position.x, hideBoxes[boxIndex].transform.position.y, hideBoxes[boxIndex].transform.position.z), dragObj.transform.position);
                        if (distance < prevDistance)
                        {
                            hbObj = hideBoxes[boxIndex];
                            
                            flagActive = true;
                            prevDistance = distance;
                            activeIdx = boxIndex;
                        }
                    }
                }

                if (flagActive)
                {
                    bFlagHide = true;
                    // The tile already in the box is remembered so OnDropAnswer can restore it,
                    // and the box now points to the dropped tile.
                    prevIcon = hbObj.iconIdx;
                    hbObj.iconIdx = itemScrt.itemId;
                    hbObj.isStay = false;
                }
                if (bFlagHide)
                {
                    var hbTrans = hbObj.transform.position;
                    hbTrans.z -= 10;
                    pEmitter.transform.position = hbTrans;

                    hbObj.currentText = itemScrt.text;
                    AnswerItem targetItem = iconSilhouettes[itemScrt.itemId];
                    // A tile whose word forms include the box's correct text counts as a match and
                    // shows the correct text. Otherwise the tile's own text goes into the box.
                    bool itemMatchesHideBox = CheckForms(targetItem.wordForms, hbObj.correctText);
                    hbObj.currentText = itemMatchesHideBox ? hbObj.correctText : itemScrt.text;

                    // CheckIfCurrentIsCorrect runs first whenever a box was chosen, and it updates
                    // the box score and isDone even when the forms match.
                    bool active = (activeIdx > -1 && CheckIfCurrentIsCorrect(activeIdx)) || itemMatchesHideBox;

                    HowManyAnswersLeft(targetItem, out var used1, out var total1);
                    targetItem.Enable = false;

                    int used0 = total1 - used1;
                    if (active || taskMode == TaskMode.AllowWrongAnswers)
                    {
                        // HowManyAnswersLeft already counts this drop, so the tile stays visible
                        // at its start only while correct boxes remain for it.
                        SetAnswerIconVisibility(dragObj, used0 > 0);
                        OnDropAnswer(activeIdx, active);
                    }
                    else if (taskMode == TaskMode.OnlyRightAnswers)
                    {
                        OnDropAnswer(activeIdx, false);
                    }
                    
                    dragObj = null;
                }
                else
                {
                    // A release away from every box sends the tile home and plays the drag sound.
                    ReturnItemToStartPos(itemScrt);
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.dragSound);
                    dragObj = null;
                }
            }

            if (dragObj != null)
            {
                // The held tile follows the pointer at a fixed z of 5 units less than where it
                // started.
                dragObj.transform.position = new Vector3(posDrag.x, posDrag.y, dragPosZ);   
            }
        }


        /// <summary>
        /// Shows the hand helper moving the right tile into the first open box. If no free tile
        /// fits, it moves the tile out of a box that holds it by mistake. The text is scrolled
        /// first when the target box is out of view.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;

            if (hideBoxes == null || hideBoxes.Length == 0) return false;

            int idx = -1;
            int idxMovedEnd = -1;
            string word = "";

            foreach (HideTextScript hide in hideBoxes)
            {
                // Picks the first box that either has no tile or is not yet done; its correct text
                // becomes the word to demonstrate.
                if (hide.iconIdx == -1 || !hide.isDone)
                {
                    word = hide.correctText;
                    idxMovedEnd = hide.selfIdx;
                    break;
                }
            }

            Vector3 move1 = Vector3.zero;
            for (int i = 0; i < oIcons.Length; i++)
            {
                string tW = iconSilhouettes[i].word;
                if (CompareWords(tW, word) || CheckForms(iconSilhouettes[i].wordForms, word))
                {
                    if (oIcons[i].GetComponent<Renderer>().enabled)
                    {
                        idx = i;
                        move1 = oIcons[idx].transform.position;
                        break;
                    }
                }
            }
            if (idx == -1)
            {
                // When no visible tile fits, looks for a box holding the needed tile with the
                // wrong text. The hand starts from that box, and the tile is shown at its start
                // position again.
                foreach (HideTextScript hide in hideBoxes)
                {
                    if (hide.iconIdx > -1 && hide.currentText != hide.correctText)
                    {
                        string tW = iconSilhouettes[hide.iconIdx].word;
                        if (CompareWords(tW, word) || CheckForms(iconSilhouettes[hide.iconIdx].wordForms, word))
                        {
                            idx = hide.selfIdx;
                            move1 = hideBoxes[idx].transform.position;
                            SetAnswerIconVisibility(oIcons[hide.iconIdx], true);
                            break;
                        }
                    }
                }
            }
            
            if (idx > -1)
            {
                // When a scroll is needed, the hand animation runs in the scroll's completion
                // callback, so it uses the box's position after scrolling. Without a scroll it
                // runs at once.
                if (!ScrollToHideBox(idxMovedEnd, () =>
                {
                    Vector3 move2 = hideBoxes[idxMovedEnd].transform.position;
                    HandHelper.Instance.AnimHelper(move1, move2, Vector3.zero, "move1(0.5);down(0.5);move2(0.5); upreal(0.1);pause(0.3); move1(0.5);upfake(0.1);", true, null);
                }))
                {
                    Vector3 move2 = hideBoxes[idxMovedEnd].transform.position;
                    HandHelper.Instance.AnimHelper(move1, move2, Vector3.zero, "move1(0.5);down(0.5);move2(0.5); upreal(0.1);pause(0.3); move1(0.5);upfake(0.1);", true, null);
                }
            }
            else
            {
                HandHelper.AnimHelperStop(false);
            }

            return true;
        }

        /// <summary>
        /// Scrolls only when the box centre is more than half the area height from the area centre.
        /// For example, with an area 600 high, a box 400 above the centre and a box height of 50,
        /// the scroll amount is 400 - 300 + 50 = 150 over 0.2 s. Returns whether a scroll started.
        /// </summary>
        private bool ScrollToHideBox(int idx, Action callback = null)
        {
            float scrollFactor = hideBoxes[idx].transform.position.y - oWorkArea2.transform.position.y;
            if (scroller != null && Mathf.Abs(scrollFactor) > workArea2Size.y / 2)
            {
                float scrollFactorSign = Mathf.Sign(scrollFactor);
                scrollFactor = scrollFactorSign * (Mathf.Abs(scrollFactor) - workArea2Size.y / 2 + hideBoxes[idx].Size.y);
                scroller.AnimToPos(new Vector2(scroller.Position.x, scroller.Position.y - scrollFactor), 0.2f, true, Ease.Linear, () =>
                {
                    callback?.Invoke();
                });
                return true;
            }

            return false;
        }

        public override void SetPause(bool value)
        {
            base.SetPause(value);
            // Disabling the component stops Update, so no input is handled while paused.
            enabled = !value; // pause for Update
        }

        public override void SaveResult()
        {
            // Nothing is saved in preview mode or before the base class reports the task loaded.
            if (PreviewMode || !_loaded)
                return;

            if (task == null) {
                Debug.LogWarning ("no current task init, can't save result!");
                return;
            }
            TaskFillBlanksResult result = new TaskFillBlanksResult(task.taskId);
            foreach (HideTextScript hideTS in hideBoxes)
            {
                // A box still showing its placeholder is saved as null. Any other box saves its
                // current word, and every box saves its score.
                if (hideTS.currentText.IndexOf(clearColorTag) >= 0)
                {
                    result.fills.Add(null);
                }
                else
                {
                    result.fills.Add(hideTS.currentText);
                }
                
                result.rewards.Add(hideTS.score);
            }
            SaveCurrentResult(result);
        }

        private void LoadResult()
        {
            TaskFillBlanksResult result = (TaskFillBlanksResult)LessonResult.GetTaskResult(task);
            // A saved result is applied only when it has exactly one fill per hide box, so an
            // edited task text discards old fills.
            if (result == null || result.fills.Count != hideBoxes.Length) 
                return;
            
            for (int i = 0; i < result.fills.Count; i++)
            {
                if (!string.IsNullOrEmpty(result.fills[i]))
                {
                    bool sameWord = CompareWords(hideBoxes[i].correctText, result.fills[i]);
                    // In OnlyRightAnswers mode only correct fills come back. In the other mode
                    // wrong words are restored too and the box stays open.
                    if (taskMode==TaskMode.AllowWrongAnswers || sameWord)
                    {
                        hideBoxes[i].isDone = sameWord;
                        hideBoxes[i].currentText = sameWord ? hideBoxes[i].correctText : result.fills[i];
                        int idx = Array.FindIndex(iconSilhouettes, o => { return CompareWords(o.word, result.fills[i]) || CheckForms(o.wordForms, result.fills[i]); } );
                        
                        if (idx >= 0)
                        {
                            hideBoxes[i].iconIdx = idx;
                            HowManyAnswersLeft(iconSilhouettes[idx], out var used1, out var total1);
                            // The restored tile stays visible only while it has unused correct
                            // boxes; otherwise it is hidden at once.
                            SetAnswerIconVisibility(oIcons[idx], used1 < total1, 0.5f);
                        }
                    }
                }
            }
            
            // A task already marked done hides every box, leaving only the filled text.
            if (result.status == TaskResult.Status.Done)
            {
                foreach (HideTextScript t in hideBoxes)
                {
                    t.gameObject.SetActive(false);
                }
            }
            CheckAllCorrect(true);
        }

        public void OnVoiceoverFinished()
        {
            // Passes 120 to the forward button's circle timer once a voiceover has finished.
            frwButtonTScript.SetCircleTimer(120);
        }

        private bool CheckIfCurrentIsCorrect(int idx)
        {
            HideTextScript hts = hideBoxes[idx];
            // The answer counts as correct when the box text equals the correct text, or when the
            // placed tile's word forms include the correct text. This needs a valid iconIdx on the
            // box.
            bool textOk = CompareWords(hts.currentText, hts.correctText) || CheckForms(iconSilhouettes[hts.iconIdx].wordForms, hts.correctText);
            if (textOk)
            {
                int addScore = hts.score;
                if (addScore > 0)
                {
                    // The score diamond shows the points and hides the box when its animation
                    // ends. The score fly is red for a full score and uses the default colour
                    // otherwise.
                    hts.GetComponent<FBScoreDiamond>().Show(1.5f, hts.score, () => { hts.gameObject.SetActive(false); });
                    AddTaskAdditionalScore(addScore);
                    if (DiamondScorePanel.Instance != null)
                    {
                        DiamondScorePanel.Instance.AddAdditionalScore(addScore);
                    }
                    ScoreFly.Show(transform, "+" + addScore, hts.transform.position, -1
                    , hts.score != scoreForRightAnswer ? default : Color.red);
                }
                else
                {
                    hts.gameObject.SetActive(false);
                }
                hts.isDone = true;
                return true;
            }
                
            
            if (taskMode == TaskMode.OnlyRightAnswers)
            {
                // Each miss costs one point, down to zero; a full score of 3 goes to 2, then 1,
                // then 0. A diamond at zero is shown for a shorter time.
                hts.score = hts.score>1 ? hts.score-1 : 0;
                hts.GetComponent<FBScoreDiamond>().Show(hts.score == 0 ? 0.65f : 2f, hts.score);
            }
            else 
            {
                hts.score = 0;
            }

            return false;
        }

        /// <summary>
        /// Compares every box's text with its correct text after turning non-breaking spaces back
        /// into spaces. Matches that still contain a colour tag do not count as answers, while any
        /// mismatch makes the task incomplete. It then reports the count and overall result to the
        /// base class.
        /// </summary>
        private bool CheckAllCorrect(bool isLoad = false)
        {
            bool allCorrect = true;
            int correctAnswers = 0;
            foreach (HideTextScript tempHB in hideBoxes)
            {
                string ctn = tempHB.currentText.Replace(TextUtils.noBreakSpace, ' ');
                string ct = tempHB.correctText.Replace(TextUtils.noBreakSpace, ' ');
                if (!CompareWords(ctn, ct))
                {
                    allCorrect = false;
                }
                else if (ctn.IndexOf(UTextCreate.ColorOpenTag) < 0)
                {
                    correctAnswers++;
                }
            }

            SelectedAnswCount = correctAnswers;
            NotifyOnNewAnswerGiven(allCorrect, isLoad);
            return allCorrect;
        }
    }
}
