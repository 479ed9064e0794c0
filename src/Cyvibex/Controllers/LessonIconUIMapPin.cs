/*
 * Builds a map-pin lesson icon and keeps it up to date. CreatePrefab assembles a template object
 * with a collider and named children (Frame, RadialProgress, Status, TitleSpr with its text,
 * iconSprObj). InitOnInstantiate later finds those children by name, so the two methods must agree
 * on the names. CreatePrefab must also run before any instance is initialised, because it sets the
 * static prefSize that InitOnInstantiate divides by. The setter overrides then work on the cached
 * children. Progress is drawn either by the radial ring or by the _EffectFill value of the icon
 * material, and SetStartProgress and UpdateProgress use the same test to choose.
 */
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using System;

namespace Cyvibex.Controllers
{
    public class LessonIconUIMapPin : LessonIconUI
    {
        /// <summary>
        /// Shared by every pin. It is set from LessonIconUI.IconPrefSize when the prefab is built,
        /// and all instances use it to scale and place their parts.
        /// </summary>
        private static Vector2 prefSize;
        private BoxCollider _iconBoxCollider;
        /// <summary>
        /// Zero means the status text's own scale has not been recorded yet. SetStatusText records
        /// it the first time it applies the Soon layout, so the 1.5 vertical stretch always starts
        /// from that recorded scale and never multiplies on itself.
        /// </summary>
        private Vector3 statusTextDefScale = Vector3.zero;

        public static LessonIconUIMapPin CreatePrefab()
        {
            GameObject go = new GameObject("LessonIconPref");
            LessonIconUIMapPin iconScrt = go.AddComponent<LessonIconUIMapPin>();
            // The children must be built here before the object is cloned, because
            // InitOnInstantiate looks them up by name on each copy.
            iconScrt.BuildPrefabObj();
            return iconScrt;
        }

        private void BuildPrefabObj()
        {
            prefSize = LessonIconUI.IconPrefSize;

            Transform tr = this.transform;

            // The picture is a square 0.876 times the pin width. With a 100-wide pin it is 87.6 by
            // 87.6, and this size is reused for the texture and the progress ring.
            _iconSprSize = Vector2.one * (prefSize.x * 0.876F);

            ButtonS buttonScrt = this.gameObject.AddComponent<ButtonS>();

            BoxCollider collider = this.gameObject.AddComponent<BoxCollider>();
            collider.size = prefSize;


            // The ElriRa flavor takes the frame and status sprites from its own collection, using
            // the same sprite names.
            string sColName = AppConfig.flavor == AppConfig.Flavor.ElriRa ? "LessonsIconsCollection_G4k" : "LessonsIconsCollection";
            SunSprite sunSprFrame = SunSprite.CreateSpriteFromCollection("Frame", tr, prefSize, sColName, "pin_icon");
            sunSprFrame.transform.localPosition = new Vector3(0F, 0F, 0F);

            GameObject goRadialProgress = new GameObject("RadialProgress");
            Transform trProgress = goRadialProgress.transform;
            trProgress.SetParent(tr);
            goRadialProgress.AddComponent<RadialProgress>();
            // The ring sits 15% of the pin height above centre and well apart from the other parts
            // in z (-21.5).
            trProgress.localPosition = new Vector3(0F, prefSize.y * 0.15F, -21.5F);

            Vector2 sizeStatus = Vector2.one * 25F;
            SunSprite status = SunSprite.CreateSpriteFromCollection("Status", tr, sizeStatus, sColName, "icon-down", true);
            status.transform.localPosition = new Vector3(prefSize.x * 0.42F, prefSize.y * 0.42F, -1.5F);
            status.gameObject.AddComponent<ButtonS>();

            // Marks that this pin has a title, which makes SetStatusText use the smaller text box
            // (60% instead of 70%) and the smaller font (18 instead of 24).
            lessonIconTitle = true;
            Vector2 labelSize = new Vector2(prefSize.x * 1.2F, CyvibexController.padding * 2F);
            SunSprite sunSprTitle = SunSprite.CreateSpriteFromCollection("TitleSpr", tr, labelSize, "FrameCollection", "circleR16", center: new Vector2(0.5F, 0.8F));
            sunSprTitle.Color = new Color(0F, 0F, 0F, 0.5F);
            // The title plate sits above the pin: half the pin height plus 1.5 padding.
            sunSprTitle.transform.localPosition = new Vector3(0F, prefSize.y * 0.5F + CyvibexController.padding * 1.5F, -0.5F);

            ISunText sText = UTextCreate.CreateUiTextGO(sunSprTitle.gameObject, "Text");
            sizeTitleText = new Vector2(prefSize.x * 1.5F, CyvibexController.padding * 2F);
            sText.TextContainerSize = sizeTitleText;
            sText.lineSpacing = sText.lineSpacing * 0.79F;
            sText.alignment = TextAnchor.MiddleCenter;
            sText.FontSize(12F);
            sText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
            sText.transf.localPosition = new Vector3(0F, 0F, -1F);

            // This is an empty mesh object. SetTexture later puts the lesson picture on it, and
            // InitOnInstantiate finds it by the name iconSprObj.
            GameObject spriteObj = new GameObject("iconSprObj", new Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            Transform trSprite = spriteObj.transform;
            trSprite.SetParent(tr);
            trSprite.localScale = Vector3.one;
            trSprite.localPosition = new Vector3(0F, prefSize.y * 0.147F, -.8F);
        }

        public override void InitOnInstantiate()
        {
            // The ratio from the built size to the wanted on-screen width. A 100-wide prefab shown
            // 120 wide gives 1.2.
            float scaleMofifier = LessonIconUI.LessonIconWidth / prefSize.x;

            // _iconRenderer is set at the end of this block, so the lookups and scaling run only
            // on the first call for each instance.
            if (_iconRenderer == null)
            {
                Transform tr = this.transform;

                // A Canvas with overrideSorting on the parent lets that canvas use its own sorting
                // order.
                tr.parent.gameObject.AddComponent<Canvas>().overrideSorting = true;

                Vector3 scale = tr.localScale;
                scale *= scaleMofifier;
                // Only x and y take the ratio; z is set back to 1.
                scale.z = 1F;
                tr.localScale = scale;

                iconButtonScrt = tr.GetComponent<ButtonS>();
                iconButtonScrt.OnClickScaleValue = 1.06F;

                if (AppConfig.isIconHaveFrame)
                {
                    _frameSpr = tr.Find("Frame").GetComponent<SunSprite>();
                    // The Label child is optional; when it is absent the label fields are left
                    // unset.
                    Transform trLabel = tr.Find("Label");
                    if (trLabel != null)
                    {
                        _labelSpr = trLabel.GetComponent<SunSprite>();
                        _labelSText = trLabel.GetComponentInChildren<ISunText>();
                        // The label starts hidden until SetLabelText shows it.
                        _labelSpr.gameObject.SetActive(false);
                    }
                }

                Transform trTitle = tr.Find("TitleSpr");
                if (trTitle)
                {
                    _titleSText = trTitle.GetComponentInChildren<ISunText>();
                    _titleSpr = trTitle.GetComponent<SunSprite>();
                }

                Transform trProgress = tr.Find("RadialProgress");
                if (trProgress)
                {
                    _radialProgress = trProgress.GetComponent<RadialProgress>();
                    _radialProgress.SetRadius = 1F;
                    // The ring is 1.18 times the picture: 87.6 gives about 103.4.
                    _radialProgress.SetSize = _iconSprSize * 1.18F;
                }

                _statusSpr = tr.Find("Status").GetComponent<SunSprite>();
                statusButtonScrt = _statusSpr.GetComponent<ButtonS>();
                statusCollider = _statusSpr.GetComponent<BoxCollider>();

                _iconRenderer = tr.Find("iconSprObj").GetComponent<MeshRenderer>();
                // A fill of 1 shows the picture in full colour from the start.
                _iconRenderer.material.SetFloat("_EffectFill", 1F);
                _iconBoxCollider = this.gameObject.GetComponent<BoxCollider>();
            }

            // This block deactivates the frame, and the condition needs an active frame, so the
            // resize happens only once per instance. It never happens when the frame was not
            // looked up (isIconHaveFrame false).
            if (isLastIconInTag && _frameSpr != null && _frameSpr.gameObject.activeSelf)
            {
                _frameSpr.gameObject.SetActive(false);
                // Without a frame the picture grows 2.4 times, from 87.6 to 210.24. The ring then
                // takes 0.55 of that, about 115.6, and moves 20% higher.
                _iconSprSize *= 2.4F;
                _titleSpr.transform.localPosition = new Vector3(0F, prefSize.y * 0.5F + CyvibexController.padding * 3F, -0.5F);
                _statusSpr.transform.localPosition = new Vector3(prefSize.x * 0.64F, prefSize.y * 0.64F, -1.5F);

                _radialProgress.SetSize = _iconSprSize * 0.55F;
                Vector3 progessLocPos = _radialProgress.transform.localPosition;
                progessLocPos.y *= 1.2F;
                _radialProgress.transform.localPosition = progessLocPos;

                Vector3 iconCollSize = _iconBoxCollider.size;
                // The click area is made 1.2 times as wide as it is high and shifted up and right
                // to cover the larger picture.
                iconCollSize.x = iconCollSize.y * 1.2F;
                _iconBoxCollider.size = iconCollSize;
                Vector3 iconCollCenter = _iconBoxCollider.center;
                iconCollCenter.x += CyvibexController.padding * 0.5F;
                iconCollCenter.y += CyvibexController.padding * 1.5F;
                _iconBoxCollider.center = iconCollCenter;
            }
        }

        public override void SetScore(int score)
        {
			if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect) return;
			
            if (score < 0)
            {
                score = 0;
            }
        }

        public override void SetNewBadge(bool isNew)
        {
            // Nothing happens when there is no badge or it already has the requested state.
            if (_badgeSpr != null && _badgeSpr.gameObject.activeSelf != isNew)
            {
                _badgeSpr.gameObject.SetActive(isNew);
            }
        }

        public override void SetStatusSprite(IconType iconType)
        {
            SunSprite sunSprite = _statusSpr;
            if (sunSprite == null)
            {
                return;
            }

            // Any icon type not listed keeps the empty name, which hides the status sprite below.
            string sprName = string.Empty;
            switch (iconType)
            {
                case IconType.GoldStar:
                    sprName = "icon-tick";
                    break;
                case IconType.Lock:
                    sprName = "icon-lock";
                    break;
                case IconType.LockDownload:
                    sprName = "icon-lock-down";
                    break;
                case IconType.Soon:
                    sprName = "icon-soon";
                    break;
                case IconType.Bell:
                    sprName = "icon-bell";
                    break;
                case IconType.Download:
                    sprName = "icon-down";
                    break;
                case IconType.StopDownload:
                    sprName = "icon-close";
                    break;
            }

            // The ring stays visible only for StopDownload, that is, while a running download can
            // be cancelled. Every other status hides it.
            if (_radialProgress != null && iconType != IconType.StopDownload)
            {
                _radialProgress.gameObject.SetActive(false);
            }

            if (string.IsNullOrEmpty(sprName))
            {
                sunSprite.gameObject.SetActive(false);
                return;
            }

            // The sprite is swapped and shown only when its name changes.
            if (sunSprite.SpriteName != sprName)
            {
                sunSprite.gameObject.SetActive(true);
                sunSprite.SetSprite(sprName);
            }
        }

        public override void SetStatusText(string text)
        {
            if (_statusSpr == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(text))
            {
                // The text object is created on the first non-empty text and then reused.
                if (statusText == null)
                {
                    statusText = UTextCreate.CreateUiTextGO(_statusSpr.gameObject, "Text");
                    statusText.lineSpacing = CyvibexController.defaultFontLineSpacing * 0.7F;
                    // The text box is 60% of the status sprite's rendered bounds when there is a
                    // title and 70% otherwise.
                    statusText.TextContainerSize = _statusSpr.GetComponent<MeshRenderer>().bounds.size * (lessonIconTitle ? 0.6F : 0.7F);
                    statusText.FontSize(lessonIconTitle ? 18 : 24, 8);
                }

                statusText.text = text;

                if (status == Status.Soon)
                {
                    // The scale is recorded once, so later calls stretch from the same base.
                    if (statusTextDefScale == Vector3.zero)
                    {
                        statusTextDefScale = statusText.transf.localScale;
                    }

                    statusText.transf.localPosition = new Vector3(0F, CyvibexController.padding * (UTextCreate.isSTM ? -0.02F : 0.14F), -1F);
                    statusText.transf.localScale = new Vector3(statusTextDefScale.x, statusTextDefScale.y * 1.5F, statusTextDefScale.z);
                    statusText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                }
                else
                {
                    statusText.transf.localPosition = new Vector3(0F, CyvibexController.padding * (UTextCreate.isSTM ? -0.15F : -0.1F), -1F);
                    statusText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
                }
            }
            else
            {
                // Empty text blanks an existing text object but keeps it, and creates none.
                if (statusText != null)
                {
                    statusText.text = text;
                }
            }
        }

        public override void SetStartProgress()
        {
            // The ring is used only when it exists, colour-fill progress is off and this is not
            // the last icon in its tag. Otherwise the picture's fill is reset to 0.
            if (_radialProgress != null && !AppConfig.colorFillIconProgress && !isLastIconInTag)
            {
                _radialProgress.SetStartProgress();
            }
            else if (_iconRenderer != null)
            {
                _iconRenderer.material.SetFloat("_EffectFill", 0F);
            }
        }

        public override void UpdateProgress(float value)
        {
            if (_radialProgress != null && !AppConfig.colorFillIconProgress && !isLastIconInTag)
            {
                // The value is a percentage, and the ring gets its whole part: 57.9 becomes 57.
                _radialProgress.UpdateProgress((int)value);
            }
            else if (_iconRenderer != null)
            {
                // The shader fill takes a 0 to 1 fraction: 57.9 becomes 0.579, 150 becomes 1 and
                // -5 becomes 0.
                float progressValue = Mathf.Clamp01(value / 100F);
                _iconRenderer.material.SetFloat("_EffectFill", progressValue);
            }
        }

        public override void SetTitleText(string text)
        {
            _titleSText.text = text;

            // The plate is resized to the rendered text plus padding. Empty text leaves its size
            // as it was.
            if (!string.IsNullOrEmpty(text))
            {
                Vector2 currSize = _titleSpr.Size;
                currSize.x = _titleSText.renderedWidth + CyvibexController.padding * 0.7F;
                currSize.y = _titleSText.renderedHeight + CyvibexController.padding * 0.8F;
                _titleSpr.Size = currSize;
            }
        }

        public override void SetLabelText(string text)
        {
            bool currVisibleStatus = !string.IsNullOrEmpty(text);

            // This does nothing without a label and acts only when the visibility would change.
            if (_labelSpr != null && _labelSpr.gameObject.activeSelf != currVisibleStatus)
            {
                _labelSpr.gameObject.SetActive(currVisibleStatus);
				_labelSText.text = text;
            }
        }

        public override void SetTexture(Texture2D texture, bool grayscale = false)
        {
            if (_iconRenderer != null)
            {
                TaskUtils.SetTextureInMeshRenderer(texture, _iconSprSize, _iconRenderer.gameObject, "Sprites/GrayScale", true);
                // The fill value chooses the look: 0 shows the texture in grey and 1 in full
                // colour.
                _iconRenderer.material.SetFloat("_EffectFill", grayscale ? 0F : 1F);
                _iconRenderer.material.mainTexture = texture;
            }
        }
    }
}
