/*
 * Shows a sliding panel with an arithmetic question and an on-screen numeric keyboard, and reports
 * through a callback whether the typed answer matches. CreateCaptcha sizes the panel, and
 * CreateInstance builds the header, note, question, close and OK buttons and the keyboard, then
 * slides the panel in and pops the OK button in. Keyboard presses go to OnMouseUpButton and
 * OnMouseUpBackSpBtn, which edit the typed answer and redraw it after the question. The question,
 * expected answer and typed answer are static fields, so all Captcha instances share them and each
 * CreateInstance resets them.
 */
using DG.Tweening;
using System;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Utils
{
    public class Captcha : CyvibexController
    {
        int answerMaxLength = 10;
        string backspace = "<";

        static ISunText questionSunText;

        static string userAnswerTxt = "";

        static string answerTxt = "";
        static string questionTxt = "";

        Color questionColor = ColorUtils.cyvibexColors[CyvibexColors.Blue];
        private Transform _tr;

        SunSprite captchaOverlay;

        Vector3 startPos;
        GameObject[] digBtns;

        CustomKeyboard customKeyboard;
        Action<bool> callbackOk;
        Action callbackBack;

        ButtonS_UI buttonOk;
        ButtonS_UI buttonBack;

        public static Captcha CreateCaptcha(string name, Transform parentTrf, Vector3 localPos, Vector3 startPos,
            string header = "", string note = "",
            string buttonOkText = "OK",
            string btnLabels = "123456789.0<")
        {
            // Wider screens get a panel 65% of screen width; others span the screen minus a
            // padding on each side. Height is 1.8 times the width, held between 65% of screen
            // height and screen height minus 5 paddings.
            float width = safeAspect > 0.66f ? 0.65f * ScreenWidth : ScreenWidth - 2 * padding;
            Vector2 panelSize = new Vector2(width, Mathf.Clamp(width * 1.8f, 0.65f * ScreenHeight, ScreenHeight - 5 * padding));

            Component captchaPanelComp = SunSprite.CreateSpriteFromAtlas(string.IsNullOrEmpty(name) ? "CaptchaPanel" : name, parentTrf,
                panelSize, "ButtonIconsAtlas", "panelBorder",  false, false);
            captchaPanelComp.transform.localPosition = localPos;

            Captcha newObj = captchaPanelComp.gameObject.AddComponent<Captcha>();
            newObj.CreateInstance(panelSize, localPos, startPos, header, note, buttonOkText, btnLabels);
            return newObj;
        }

        void CreateInstance(Vector2 size, Vector3 lPos, Vector3 sPos, string header = "", string note = "",
            string buttonOkText = "OK",
            string btnLabels = "123456789.0<")
        {
            _tr = transform;
            // The panel starts at sPos and later slides to lPos. startPos is kept so
            // HideAndDestroy can move the panel out to the mirrored position.
            _tr.localPosition = startPos = sPos;

            // Running distance from the panel's top edge. It grows after each text block so the
            // next one is placed below it.
            float yValue = padding * 3;

            GetNewAnswerQuestion();
            userAnswerTxt = "";

            // Half the panel height, which is the top edge in local coordinates.
            float pos0X0Y = size.y / 2;

            ISunText headerSunText = UTextCreate.CreateUiTextGO(gameObject, "Header");

            headerSunText.transf.SetParent(_tr);
            float pnlHdrHeight = 80f;
            headerSunText.TextContainerSize = new Vector2(size.x * 0.9f, pnlHdrHeight);
            headerSunText.FontSize(50f, 10f);
            headerSunText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            headerSunText.text = header;
            headerSunText.transf.localPosition = new Vector3(0f, pos0X0Y - yValue - headerSunText.preferredHeight / 2, -1f);
            yValue += headerSunText.preferredHeight + padding;

            ISunText noteSunText = UTextCreate.CreateUiTextGO(gameObject, "Note", true);

            noteSunText.transf.SetParent(_tr);
            // Notes longer than 20 characters get a taller text box.
            float pnl0fNoteHeight = note.Length > 20 ? 160 : 40;
            noteSunText.TextContainerSize = new Vector2(size.x * 0.9f, pnl0fNoteHeight);
            noteSunText.FontSize(40f, 10f);
            noteSunText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            noteSunText.text = note;
            noteSunText.transf.localPosition = new Vector3(0f, pos0X0Y - yValue - (noteSunText.preferredHeight) / 2, -1f);
            yValue += noteSunText.preferredHeight + padding;

            //question
            questionSunText = UTextCreate.CreateUiTextGO(gameObject, "Question", true);
            questionSunText.transf.SetParent(_tr);
            float pnl0fQuestHeight = 80f;
            questionSunText.TextContainerSize = new Vector2(size.x * 0.9f, pnl0fQuestHeight);
            questionSunText.transf.localPosition = new Vector3(0f, pos0X0Y - yValue - (pnl0fQuestHeight / 2) - padding, -1f);
            questionSunText.FontSize(60f, 10f);
            questionSunText.color = questionColor;
            questionSunText.text = questionTxt;
            yValue += pnl0fQuestHeight;

            //Button Back
            buttonBack = ButtonS_UI.CreateButtonS(_tr, new Vector3(size.x / 2 - 10f, size.y / 2 - 10f, -padding * 2),
                                    ButtonTypes.Close, ButtonColors.Red);
            buttonBack.SubscribeOnButtonClick(n =>
            {
                callbackBack?.Invoke();
                HideAndDestroy();
            });
            buttonBack.gameObject.name = "buttonBack";

            //button OK 
            Vector2 buttonOkSize = new Vector2(0.7f * size.x, 57f);
            // Center of a button whose bottom sits 2 paddings above the panel's bottom edge.
            float buttonOkBottomPos = -size.y / 2 + buttonOkSize.y / 2 + padding * 2;

            buttonOk = ButtonS_UI.CreateButtonS(_tr, new Vector3(0f, buttonOkBottomPos, -padding * 2),
                    ButtonTypes.NoIcon, buttonOkSize, ButtonColors.Blue, buttonOkText);
            buttonOk.SubscribeOnButtonClick(n =>
            {
                // Exact string comparison, so "109" matches but "109.0" or "0109" does not.
                bool isOk = userAnswerTxt == answerTxt;

                if (isOk)
                {
                    HideAndDestroy();
                }
                else
                {
                    OnWrongAnswer();
                }

                callbackOk?.Invoke(isOk);            //Must appear after HideAndDestroy, because it contains timer reset funktion
            });
            // Hidden until the slide-in completes, then scaled up from near zero with a sound.
            buttonOk.gameObject.SetActive(false);

            customKeyboard = CustomKeyboard.CreateInstance(transform, CustomKeyboard.KeybType.ColoredCircle,
                btnLabels, false, new Vector2(size.x / 2, size.x / 2 * 1.334f), CustomKeyboard.BackSpcPos.InEnd, true, Vector2.one * padding * 0.9f);

            // The keyboard is centered in the space left between the text blocks and the OK
            // button.
            customKeyboard.transform.localPosition = new Vector3(0f, pos0X0Y - yValue - (size.y - yValue - buttonOkSize.y) / 2, -padding * 0.1f);
            customKeyboard.SupscribeOnInputEvents(null, OnMouseUpBackSpBtn, OnMouseUpButton);            

            _tr.DOLocalMove(lPos, 0.3f).SetEase(Ease.OutSine).OnComplete(() =>
            {
                Vector3 targetInitialScale = buttonOk.gameObject.transform.localScale;

                buttonOk.gameObject.transform.localScale = nearZeroVector;
                buttonOk.gameObject.SetActive(true);

                soundControl.PlayNewAudioOnce(soundControl.dragSound);
                buttonOk.gameObject.transform.DOScale(targetInitialScale, 0.3f).SetEase(Ease.OutBack);
            });

            // The overlay sits one unit behind the panel's final z.
            captchaOverlay = TaskUtils.OverlayFadeIn(transform.parent, lPos.z + 1f);
        }

        public void OnMouseUpBackSpBtn()
        {
            if (userAnswerTxt.Length > 0)
            {
                userAnswerTxt = userAnswerTxt.Remove(userAnswerTxt.Length - 1);
                // Redraws the question with its "?" removed and the typed answer appended, e.g.
                // "17+92=" followed by "10".
                questionSunText.text = questionTxt.Replace("?", "") + userAnswerTxt;
            }
        }

        public void OnMouseUpButton(string btnText, int btnIdx = -1)
        {
            if (!string.IsNullOrEmpty(btnText))
            {
                // Only the last character of the button label is used.
                var valueStr = btnText.Substring(btnText.Length - 1);
                if (valueStr == ".") //Prevent start or add 2'nd dot in result
                {
                    // A dot is refused as the first character or when the answer already has one;
                    // IndexOf never returns 0 here because a leading dot is blocked.
                    if (userAnswerTxt.IndexOf(".") > 0 || userAnswerTxt.Length == 0)
                    {
                        return;
                    }
                }

                // The backspace label adds nothing here; deletion is handled by
                // OnMouseUpBackSpBtn.
                if (valueStr != backspace)
                {
                    if (userAnswerTxt.Length <= answerMaxLength)
                    {
                        userAnswerTxt += valueStr;
                    }
                }

                questionSunText.text = questionTxt.Replace("?", "") + userAnswerTxt;
            }
        }

        private void GetNewAnswerQuestion()
        {
            int diffLevel = Features.GetInt("CaptchaDifficultLevel");
            string key = "captcha_adult_d" + diffLevel + "_";
            // With ints, Random.Range excludes the upper bound, so the index runs from 0 to the
            // key count minus one for the chosen difficulty. At level 2 with 5 keys the keys are
            // captcha_adult_d2_0 to captcha_adult_d2_4.
            key = key + UnityEngine.Random.Range(0, Localization.GetKeyCount(key));
            string resultStr = Localization.Translate(key,"en");

            if(resultStr == key)        //No translation for key. Default value.
            {
                resultStr = "17+92=?109";
            }

            // The text after the last "?" is the answer, and everything up to and including it is
            // the question: "17+92=?109" gives answer "109" and question "17+92=?".
            answerTxt = resultStr.Substring(resultStr.LastIndexOf("?") + 1);
            questionTxt = resultStr.Remove(resultStr.LastIndexOf("?") + 1);
        }

        public void OnWrongAnswer()
        {
            // Draws a new question and clears the input. The old text stays red during the
            // 0.3-second shake, and the new question is shown only when the shake ends.
            GetNewAnswerQuestion();

            userAnswerTxt = "";
            questionSunText.color = Color.red;

            _tr.DOShakePosition(0.3f, 8, 20).OnComplete(() =>
            {
                questionSunText.text = questionTxt;
                questionSunText.color = questionColor;
            });
        }

        /// <summary>
        /// Setting replaces the previous callback. The OK callback gets true only for a matching
        /// answer, and it runs after HideAndDestroy or OnWrongAnswer has started.
        /// </summary>
        public void SubscribeToOkButtonClick(Action<bool> action) { callbackOk = action; }
        public void SubscribeToCancelButtonClick(Action action) { callbackBack = action; }

        public void UnSubscribeToButtonClick()
        {
            callbackBack = null;
            callbackOk = null;
        }

        public void HideAndDestroy()
        {
            // The overlay fades over 0.2 seconds while the panel slides to -startPos over 0.5
            // seconds. Callbacks are cleared and the object is destroyed only when the slide ends.
            TaskUtils.OverlayFadeOut(captchaOverlay, 0.2f);

            _tr.DOLocalMove(-startPos, 0.5f).OnComplete(() =>
            {
                UnSubscribeToButtonClick();
                Destroy(gameObject);
            });
        }

        private void Update()
        {
            // The keyboard receives the pointer position every frame through UpdateThis.
            if (customKeyboard != null)
            {
                customKeyboard.UpdateThis((Vector2)InputS.mousePosition);
            }
        }
    }
}
