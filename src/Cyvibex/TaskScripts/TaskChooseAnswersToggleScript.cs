/*
 * Turns a choose-answers task into a vertical list of answer plates, each carrying a three-state
 * switch (unknown, on, off) in place of click selection. Through SetItemsToAreas,
 * CreateAnswerObjects reshapes the plates already held in answerObjects, stacks them from the top
 * and returns the total height. Flipping a switch calls OnTogglingState, which recolors the plate
 * and relabels the switch at once, then after 0.2 s runs CheckAllCorrect to report the result.
 * AnimHelperT finds the first switch still unknown or set wrongly, scrolls it into view and plays
 * a hand hint. answerObjects and answers are read with the same index throughout.
 */
using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    public class TaskChooseAnswersToggleScript : TaskChooseAnswersScript
    {
        /// <summary>
        /// Labels shown above each switch for its states; CreateAnswerObjects replaces them when
        /// the task supplies more than one toggle text.
        /// </summary>
        private string toggleTextOn = "YES";
        private string toggleTextUnknown = "?";
        private string toggleTextOff = "NO";

        /// <summary>
        /// Template for an answer area: a UI text object parented to this script's GameObject with
        /// a 200 by 100 text box.
        /// </summary>
        protected override GameObject GetAreaPrefabs()
        {
            ISunText unit = UTextCreate.CreateUiTextGO(gameObject, "oTextUI", true);
            unit.TextContainerSize = new Vector2(200f, 100f);
            
            return unit.gameObj;
        }

        protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor)
        {            
            // A zero vector in the inspector fields means "not set", so padding and spacing fall
            // back to 5 by 5.
            areaPadding = itemsPadding != Vector2.zero ? itemsPadding : new Vector2(5f, 5f);
            areaSpacing = itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(5f, 5f);
            areasColor = new Color();           
         }

        /// <summary>
        /// Collects the area colors into itemColorDef, then builds and lays out the answer plates;
        /// the returned value is the laid-out content height.
        /// </summary>
        protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false)
        {
            for (int i = 0; i < areasColors.Length; i++)
            {
                if (areasColors != null)
                    itemColorDef.Add(areasColors[i]);
            }
            return CreateAnswerObjects(textures);
        }
        
        List<Color> itemColorDef = new List<Color>();
        /// <summary>
        /// Runs once per build; every answer object must already have a BoxCollider, a child named
        /// "highlightSprite", an ISunText child, a tk2dSlicedSprite and an ItemAnim, or the lookups
        /// below fail.
        /// </summary>
        private float CreateAnswerObjects(Texture2D[] textures)
        {
            if (task.toggleControlData.texts != null && task.toggleControlData.texts.Length > 1)
            {
                toggleTextOn = Localization.Translate("YES");
                toggleTextOff = Localization.Translate("NO");

                string textUnknown = task.toggleControlData.texts[0];
                string textOn = task.toggleControlData.texts[task.toggleControlData.texts.Length - 1];
                string textOff = task.toggleControlData.texts[1];

                if (!string.IsNullOrEmpty(textUnknown)) toggleTextOn = textUnknown;
                if (!string.IsNullOrEmpty(textOn)) toggleTextUnknown = textOn;
                if (!string.IsNullOrEmpty(textOff)) toggleTextOff = textOff;
            }

            Color[] defaultColors = null;
            // The four-color palette is only built when the task gives at least two colors;
            // otherwise toggles keep their own colors.
            if (task.toggleControlData.colors != null && task.toggleControlData.colors.Length > 1)
            {
                defaultColors = new Color[4];
                defaultColors[0] = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Blue];
                defaultColors[1] = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
                defaultColors[2] = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ColdGray];
                defaultColors[3] = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
                // Only the first four task colors are used; entries equal to default(Color) keep
                // the palette color in that slot.
                int cnt = task.toggleControlData.colors.Length > 4 ? 4 : task.toggleControlData.colors.Length;
                for (int i = 0; i < cnt; i++)
                {
                    defaultColors[i] = task.toggleControlData.colors[i] == default(Color) ? defaultColors[i] : task.toggleControlData.colors[i];
                }
            }

            // позиция следующего объекта
            float y = -CyvibexController.padding;
            for (int i = 0; i < answerObjects.Length; i++)
            {
                // объект, в котором vector-2d спрайт(ы)
                var parent = answerObjects[i];

                // The collider size is read before the collider is destroyed, because it is the
                // only record of the plate's width used for the layout below.
                Vector3 spriteSize = parent.GetComponent<BoxCollider>().size;
                Destroy(parent.GetComponent<BoxCollider>());

                // удаляем запасной спрайт
                Destroy(parent.transform.Find("highlightSprite").gameObject);

                // объект с текстом
                var textObj = parent.GetComponentInChildren<ISunText>();
                // позициия тогула
                Vector2 tgSize = new Vector2(88, 48);
                // Puts the switch at the plate's right edge. With a 600-wide plate and padding 10:
                // 300 - 44 - 20 = 236.
                Vector3 tgPos = new Vector3(spriteSize.x / 2f - tgSize.x / 2f - 2 * CyvibexController.padding, -CyvibexController.padding / 2f, -1f);
                // Text width is the plate width minus the switch and five paddings, e.g. 600 - 88
                // - 50 = 462.
                textObj.TextContainerSize = new Vector2(spriteSize.x - tgSize.x - 5*CyvibexController.padding, 0);
                // Left-aligns the text box with one padding of margin: -(600 - 462) / 2 + 10 =
                // -59.
                textObj.transf.localPosition = new Vector3(-(spriteSize.x - textObj.TextContainerSize.x) / 2f + CyvibexController.padding, 0, 0);

                textObj.color = itemFontColorDef == default(Color) ? new Color(0.4f, 0.4f, 0.4f) : itemFontColorDef;
                textObj.SetShadow(new Color(), new Vector2());

                // если есть картинка
                float imageWidth = 0;
                // An image is only placed when the answer has image paths and a loaded texture at
                // the same index.
                if (answers[i].imagePaths != null && textures != null && textures[i] != null)
                {
                    imageWidth = 128f;
                    // Images are 128 wide, with height scaled to keep the texture's aspect ratio.
                    Vector2 picSize = new Vector2(imageWidth, imageWidth * textures[i].height / textures[i].width);                    
                    var img = SunSprite.CreateSpriteFromTexture("icon", parent.transform, picSize, textures[i], false, false, 0, 0, TaskUtils.Anchor.MiddleCenter);

                    img.transform.localPosition = new Vector3(-spriteSize.x / 2 + CyvibexController.padding/2 + picSize.x / 2, 0, -1f);

                    // модифицируем объект с текстом
                    float picOffs = picSize.x + CyvibexController.padding;
                    // The text box shrinks by the image width plus one padding and its center
                    // moves right by half that, so its right edge stays put: with padding 10, 462
                    // - 138 = 324 wide and x moves from -59 to 10.
                    Vector2 txtSize = textObj.TextContainerSize;
                    txtSize.x -= picOffs;
                    textObj.TextContainerSize = txtSize;
                    Vector3 txtPos = textObj.transf.localPosition;
                    txtPos.x += picOffs / 2;
                    textObj.transf.localPosition = txtPos;
                }

                // определить высоту позиционированного текста
                var txtH = textObj.preferredHeight;

                // определить положение объекта в пространстве
                var pos = answerObjects[i].transform.localPosition;

                // значение высоты объекта, текст + padding 
                txtH = txtH < 110f ? 110f : txtH;
                // Plate height is the text height, at least 110, plus one padding, but never less
                // than the image width plus one padding. With padding 10, text of 80 gives 120;
                // with an image it becomes 138.
                var tk2dSpr = answerObjects[i].GetComponent<tk2dSlicedSprite>();
                var hDelt = txtH + CyvibexController.padding;
                float objH = (hDelt < imageWidth + CyvibexController.padding) ? imageWidth + CyvibexController.padding : (hDelt);
                // tk2d dimensions are in unscaled units, so the height is divided by the sprite's
                // y scale.
                tk2dSpr.dimensions = new Vector2(tk2dSpr.dimensions.x, objH / tk2dSpr.scale.y);
                // Plates stack downward; y is the top edge for this plate. Starting at -10 with
                // objH 138, the center lands at -79 and the next top is -79 - 74 = -153.
                pos.y = y - objH / 2;

                answerObjects[i].transform.localPosition = pos;

                // новое положения для следующего объекта
                y = pos.y - (objH / 2 + CyvibexController.padding / 2);


                // Every plate starts in the unknown state, matching the switch created in
                // ToggleS.States.Unknown below.
                answerObjects[i].GetComponent<ItemAnim>().unknownState = true;
                ToggleS tgS = ToggleS.Create(answerObjects[i].transform, tgPos, tgSize, ToggleS.States.Unknown);
                // The id is what OnTogglingState receives, so it must equal the plate's index in
                // answerObjects and answers.
                tgS.Id = i;
                if (defaultColors != null)
                    tgS.DefineColors(defaultColors[1], defaultColors[0], defaultColors[2], defaultColors[3]);
                tgS.SubscribeOnToggling(OnTogglingState);

                // Label text sits above the switch: y = 48 / 2 + 40 / 2 = 44.
                var txtTg = UTextCreate.CreateUiTextGO(tgS.gameObject, "ToggleTextUI", true);
                txtTg.color = itemFontColorDef == default(Color) ? new Color(0.4f, 0.4f, 0.4f) : itemFontColorDef;
                txtTg.alignment = TextAnchor.MiddleCenter;
                txtTg.TextContainerSize = new Vector2(tgSize.x + 2*CyvibexController.padding, 40);
                txtTg.horizontalOverflow = HorizontalWrapMode.Wrap;
                txtTg.FontSize(20, 16);
                txtTg.text = toggleTextUnknown;
                txtTg.transf.localPosition = new Vector3(0f, tgSize.y / 2f + txtTg.TextContainerSize.y / 2, 0f);               
            }
            
            // y ends one half-padding below the last plate, so its absolute value is the full
            // content height.
            return Mathf.Abs(y);
        }

        /// <summary>
        /// A new toggle cancels any pending coroutine, so only the latest flip triggers the delayed
        /// answer check; the earlier flip's visual update has already run, because a coroutine
        /// executes up to its first yield inside StartCoroutine.
        /// </summary>
        private void OnTogglingState(int id)
        {
            if (onToggling != null)
                StopCoroutine(onToggling);

            onToggling = StartCoroutine(OnTogglingCo(id));
        }

        Coroutine onToggling;
        IEnumerator OnTogglingCo(int id)
        {
            var tog = answerObjects[id].GetComponentInChildren<ToggleS>();
            // Only the On state counts as selected; Off and Unknown both use the unselected plate
            // colors.
            var isSelected = tog.State == ToggleS.States.On ? true : false;
            SetColorTextPlate(id, isSelected);
            var anim = answerObjects[id].GetComponent<ItemAnim>();
            anim.isSelected = isSelected;
            anim.unknownState = false;

            var text = tog.GetComponentInChildren<ISunText>();
            text.text = isSelected ? toggleTextOn : (tog.State == ToggleS.States.Unknown ? toggleTextUnknown : toggleTextOff);

            // The short wait delays the answer check so that quick successive flips collapse into
            // one check.
            yield return new WaitForSeconds(0.2f);

            CheckAllCorrect();

            onToggling = null;

            yield return null;
        }

        protected override void BeforeUpdate()
        {
            // Switches are locked once the task is done and no drag is in progress, or while the
            // task or lesson is paused.
            if ((currStatusFromResult == Models.Results.TaskResult.Status.Done && dragObj == null && !dragAnim) || IsPaused || PausedByLessonState)
            {
                foreach (var itemObj in answerObjects)
                {
                    var toggle = itemObj.GetComponentInChildren<ToggleS>();
                    if (toggle != null) toggle.Paused = true;
                }
            }
        }

        /// <summary>
        /// Counts switches not in Unknown as given answers. A switch is right when On matches a
        /// correct answer or Off matches a wrong one. The task is only all correct when the right
        /// count equals the number of answers, so any switch left unknown yields false.
        /// </summary>
        public override bool CheckAllCorrect(bool isLoad = false)
        {
            bool allCorrect = true;


            int selectedAnsCount = 0;
            int selectedAnsCountCorrect = 0;
            for (int i = 0; i < answerObjects.Length; i++)
            {
                //сравнение ид строки с ид выбранных строк                 
                var itemToggle = answerObjects[i].GetComponentInChildren<ToggleS>();
                if (itemToggle.State != ToggleS.States.Unknown)
                {
                    selectedAnsCount++;
                    if ((answers[i].isCorrect && itemToggle.State == ToggleS.States.On) ||
                        (!answers[i].isCorrect && itemToggle.State == ToggleS.States.Off))
                    {
                        selectedAnsCountCorrect++;
                    }
                }
            }
            if (selectedAnsCountCorrect < answerObjects.Length)
            {
                allCorrect = false;
            }

            SelectedAnswCount = selectedAnsCount;
            showDonePanelDelayedForOldNav = true;
            NotifyOnNewAnswerGiven(allCorrect, isLoad);
            return allCorrect;
        }


        /// <summary>
        /// Overridden to do nothing; selection feedback comes from the switches via
        /// SetColorTextPlate instead.
        /// </summary>
        protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false)
        { }

        /// <summary>
        /// Plate colors from itemsColors win when present for this index: the second color when
        /// selected and more than one is given, otherwise the first. Without them, only the sprite
        /// name depends on the selection.
        /// </summary>
        private void SetColorTextPlate(int idx, bool isSelect)
        {
            var sprName = "circleR40";
            Color plColor;
            if (idx < itemsColors.Length && itemsColors[idx].colors != null)
            {
                plColor = itemsColors[idx].colors.Length > 1 ? (isSelect ? itemsColors[idx].colors[1] : itemsColors[idx].colors[0]) : itemsColors[idx].colors[0];
            }
            else
            {
                sprName = isSelect ? "texture_ylw_stroke1" : "circleR40";
                plColor = (isSelect ? new Color32(255, 255, 255, 0) : new Color32(255, 255, 255, 0));
            }

            Color txtColor = isSelect ?
                (selectedItemFontColor == default(Color) ? new Color(0.2f, 0.2f, 0.2f) : selectedItemFontColor) :
                (itemFontColorDef == default(Color) ? new Color(0.4f, 0.4f, 0.4f) : itemFontColorDef);

            var sprite = answerObjects[idx].GetComponent<tk2dBaseSprite>();
            if (sprite != null)
            {
                sprite.color = plColor;
                // The sprite is only swapped if its collection has a sprite of that name;
                // otherwise only the color changes.
                if (sprite.Collection.GetSpriteIdByName(sprName) > -1)
                    sprite.SetSprite(sprName);

                var txt = answerObjects[idx].GetComponentInChildren<ISunText>();

                if (txt != null)
                    txt.color = txtColor;


                var bUI = answerObjects[idx].GetComponentInChildren<BubbleUI_Script>();
                if (bUI != null)
                    bUI.TextColor = txtColor;
            }
        }

        /// <summary>
        /// Reapplies the plate look from the ItemAnim selection flag that OnTogglingCo maintains,
        /// before the base handling and the click sound.
        /// </summary>
        protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false)
        {
            if (answerObjects[idx].GetComponent<ItemAnim>().isSelected)
            {
                SetColorTextPlate(idx, true);
            }
            else
            {
                SetColorTextPlate(idx, false);
            }
            base.ClickUpItemEffect(idx, isClickOutsideButton);
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);
        }

        /// <summary>
        /// The scroll nudge only runs for a freshly opened task with a scroller; the base start
        /// animation then runs from its callback.
        /// </summary>
        protected override void RunAnimOnStart()
        {
            if (scroller != null && currStatus == Models.Results.TaskResult.Status.Opened)
            {
                ScrollAnimOnStart(() =>
                {
                    base.RunAnimOnStart();
                });
            }
            else
            {
                base.RunAnimOnStart();
            }
        }        

        /// <summary>
        /// Moves the content up by a tenth of the screen height over 0.2 s, then back to one
        /// padding below the start over another 0.2 s, and only then invokes callback.
        /// </summary>
        protected void ScrollAnimOnStart(Action callback)
        {
            if (scroller != null)
            {
                var sclPos = (Vector3)scroller.Position;
                float delt = CyvibexController.ScreenHeight / 10f;
                scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y + delt, sclPos.z), 
                    0.2f, false, Ease.Linear,()=> { scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y - CyvibexController.padding, sclPos.z), 0.2f, true, Ease.Linear, () => { if (callback != null) callback(); }); });
            }
        }

        /// <summary>
        /// Picks the first switch that is unknown, Off on a correct answer or On on a wrong one; if
        /// none matches, answIdx keeps targetAnswerIdx and tg holds the last switch checked.
        /// </summary>
        protected override bool AnimHelperT(int targetAnswerIdx)
        {
            int answIdx = targetAnswerIdx;

            ToggleS tg = null;
            for (int i = 0; i < answerObjects.Length; i++)
            {
                tg = answerObjects[i].GetComponentInChildren<ToggleS>();
                if (tg != null)
                {
                    if ((tg.State == ToggleS.States.Off && answers[i].isCorrect) || (tg.State == ToggleS.States.On && !answers[i].isCorrect) || tg.State == ToggleS.States.Unknown)
                    {
                        answIdx = i;
                        break;
                    }
                }
            }

            if (answIdx >= 0 && answIdx < answerObjects.Length && tg != null)
            {
                if (scroller != null)
                {
                    float scrDelt = 0;

                    // Visible bounds come from the work area's collider; the scroll delta is how
                    // far the knob sticks out above the top or below the bottom, and stays 0 when
                    // it is fully visible.
                    float scrHeight = oWorkArea.GetComponent<BoxCollider>().size.y;
                    float scrTopPos = oWorkArea.transform.position.y + scrHeight / 2;
                    float scrBttmPos = oWorkArea.transform.position.y - scrHeight / 2;

                    float tgPosY = tg.Knob.position.y;
                    float tgHeight = tg.Knob.gameObject.GetComponent<BoxCollider>().size.y;
                    float tgTopPos = tgPosY + tgHeight / 2;
                    float tgBttmPos = tgPosY - tgHeight / 2;

                    if (tgTopPos > scrTopPos)
                    {
                        scrDelt = tgTopPos - scrTopPos;
                    }
                    else if(tgBttmPos < scrBttmPos)
                    {
                        scrDelt = -scrBttmPos + tgBttmPos;
                    }

                    // выполняем скрол
                    var sclPos = (Vector3)scroller.Position;
                    // Returns true at once; the hand hint starts only after the 0.2 s scroll
                    // completes.
                    scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y - scrDelt, sclPos.z), 0.2f, true, Ease.OutQuad, () =>
                    {
                        AnimHelperNew(tg, answers[answIdx].isCorrect);
                    });

                    return true;
                }
                else
                {
                    return AnimHelperNew(tg, answers[answIdx].isCorrect);
                }
            }
            return false;
        }
 
        /// <summary>
        /// The hand moves toward the side that sets the right answer: right for a correct answer,
        /// left otherwise. For a switch 88 wide, the distance is 88 * 0.55 / 2 = 24.2 from the
        /// unknown middle, or 88 * 1.05 / 2 = 46.2 from the other side.
        /// </summary>
        private bool AnimHelperNew(ToggleS tg, bool isCorrect)
        {
            var P0 = tg.Knob.position;
            float delt = (isCorrect ? 1 : -1) * tg.Size.x * (tg.State == ToggleS.States.Unknown ? 0.55f : 1.05f) / 2f;

            var P1 = P0;
            P1.x += delt;

            var P2 = P0;
            // The third point lies one switch height below the knob.
            P2.y -= tg.Size.y;

            HandHelper.Instance.AnimHelper(P0, P1, P2, "pause(0.2);move1(1.0);down(0.0);move2(0.2);up(0.5);move3(0.2);");

            return true;
        }
    }
}
