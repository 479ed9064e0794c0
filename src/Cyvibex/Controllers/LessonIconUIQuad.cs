/*
 * Builds a square lesson icon in Unity out of sprites, text objects, colliders and a mesh
 * renderer, and later updates its parts. CreatePrefab makes a new GameObject, and BuildPrefabObj
 * adds named children to it: "Frame", "Label", "Bgr", "RadialProgress", "NewBadge", "Status",
 * "LessonName" and "iconSprObj". On each instance, InitOnInstantiate finds those children by name
 * and caches them in fields, so the names in the two methods must match. The setter overrides then
 * change only the cached parts. Progress goes either to the radial progress child or to the
 * "_EffectFill" float on the icon material, depending on AppConfig.colorFillIconProgress and
 * whether that child exists.
 */
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using System;
using DG.Tweening;

namespace Cyvibex.Controllers
{
    public class LessonIconUIQuad : LessonIconUI
    {
        /// <summary>
        /// Static, so it is shared by all instances; each BuildPrefabObj call sets it again from
        /// LessonIconUI.IconPrefSize.
        /// </summary>
        private static Vector2 prefSize;
        /// <summary>
        /// Zero means the scale has not been captured yet. SetStatusText saves the text's first
        /// scale here before stretching it for the Soon state, so repeated calls stretch from that
        /// saved scale instead of compounding.
        /// </summary>
        private Vector3 statusTextDefScale = Vector3.zero;
        private Vector2 sizeLast;

        /// <summary>
        /// Returns the component on a new root object with its child hierarchy already built. When
        /// isIconTitle is set, the method adds a title text and moves the frame, badge and status
        /// down by 18.2 units.
        /// </summary>
        public static LessonIconUIQuad CreatePrefab(bool isIconTitle, bool isIconHaveFrame)
        {
            GameObject go = new GameObject("LessonIconPref");
            LessonIconUIQuad iconScrt = go.AddComponent<LessonIconUIQuad>();
            iconScrt.BuildPrefabObj(isIconTitle, isIconHaveFrame);
            return iconScrt;
        }

        private void BuildPrefabObj(bool isIconTitle, bool isIconHaveFrame)
        {
            prefSize = LessonIconUI.IconPrefSize;

            Transform tr = this.transform;

            // The picture is a square at 90% of the prefab width; for example, a width of 200
            // gives 180x180. InitOnInstantiate and SetTexture reuse this size for the progress
            // ring and the picture mesh.
            _iconSprSize = Vector2.one * (prefSize.x * 0.9F);

            this.gameObject.AddComponent<ButtonS>();

            BoxCollider collider = this.gameObject.AddComponent<BoxCollider>();
            collider.size = prefSize * 0.95F;
            // The y offset is half of (width minus height). For example, a 200x220 prefab gives a
            // 190x209 box, so the centre is -9.5 and the box moves down.
            collider.center = new Vector3(0F, (collider.size.x - collider.size.y) * 0.5F, 0F);

            // InitOnInstantiate looks up "Frame" and "Label" whenever AppConfig.isIconHaveFrame is
            // set, so the flag passed here has to agree with that setting.
            if (isIconHaveFrame)
            {
                SunSprite sunSprFrame = SunSprite.CreateSpriteFromCollection("Frame", tr, prefSize, "LessonsIconsCollection", isIconTitle ? "frameIconT" : "frameIcon", false, false, isIconTitle ? new Vector4(0.46F, 0.65F, 0.46F, 0.33F) : Vector4.one * 0.46F);
                // The frame sits at z -1.5, between the picture at z 1 and the badge and status at
                // z -2.
                sunSprFrame.transform.localPosition = new Vector3(0F, isIconTitle ? -18.2F : 0F, -1.5F);

                Vector2 sizeBtn = new Vector2(40F, 38F);
                SunSprite sunSprLabel = SunSprite.CreateSpriteFromCollection("Label", tr, sizeBtn, "LessonsIconsCollection", "frameIcon_label", o: TaskUtils.Anchor.MiddleLeft);
                // Because the label is anchored middle-left, this x value puts its left edge one
                // padding inside the icon's left side, 75 units below the centre.
                sunSprLabel.transform.localPosition = new Vector3(-prefSize.x / 2F + CyvibexController.padding, -75F, -1.5F);
                ISunText sTextLabel = UTextCreate.CreateUiTextGO(sunSprLabel.gameObject, "Text");
				sTextLabel.transf.localPosition = new Vector3(sunSprLabel.Size.x / 2F, isIconTitle ? 2.8F : -2.8F, -1.5F);
				sTextLabel.lineSpacing = CyvibexController.defaultFontLineSpacing * 0.7F;
				// The text area is the label size minus half a padding on each axis; SetLabelText
				// works out the same size again whenever the text changes.
				sTextLabel.TextContainerSize = sunSprLabel.Size - Vector2.one * 0.5F * CyvibexController.padding;
                sTextLabel.FontSize(12F, 11F);
                sTextLabel.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray] * new Vector4(0.8F, 0.8F, 0.8F, 1F);


                Vector2 sizeBgr = new Vector2(175F, 175F);
                Color color = Color.gray;
                color.a = 0.6F;
                // A 2x2 translucent gray texture is stretched to 175x175 as a backdrop at z 1.5,
                // behind the picture.
                Texture2D bgrTexture = TaskUtils.CreateTexture2x2(color);
                SunSprite sunSpr = SunSprite.CreateSpriteFromTexture("Bgr", tr, sizeBgr, bgrTexture);
                sunSpr.transform.localPosition = new Vector3(0F, 0F, 1.5F);

                // The ring starts at the icon's origin with no size set; InitOnInstantiate sizes
                // it to the picture size.
                GameObject goRadialProgress = new GameObject("RadialProgress");
                Transform trProgress = goRadialProgress.transform;
                trProgress.SetParent(tr);
                goRadialProgress.AddComponent<RadialProgress>();
                trProgress.localPosition = new Vector3(0F, 0F, 0F);
            }

            Vector2 sizeBadge = new Vector2(85F, 85F);
            // Anchored upper-left, the badge's corner sits on the icon's top-left corner and moves
            // down by the same 18.2 as the frame on title icons.
            GameObject goNewBadge = SunSprite.CreateSpriteFromCollection("NewBadge", tr, sizeBadge, "LessonsIconsCollection", "badge-new", o: TaskUtils.Anchor.UpperLeft).gameObject;
            goNewBadge.transform.localPosition = new Vector3(-prefSize.x * 0.5F, prefSize.y * 0.5F + (isIconTitle ? -18.2F : 0F), -2F);


            Vector2 sizeStatus = new Vector2(50F, 50F);
            // The status sprite starts with "icon-down" and gets its own ButtonS, so it can be
            // clicked apart from the icon itself.
            GameObject goStatus = SunSprite.CreateSpriteFromCollection("Status", tr, sizeStatus, "LessonsIconsCollection", "icon-down", true).gameObject;
            goStatus.transform.localPosition = new Vector3(prefSize.x * 0.5F - 21F, prefSize.y * 0.5F - 19F + (isIconTitle ? -18.2F : 0F), -2F);
            goStatus.AddComponent<ButtonS>();

            // SetStatusText reads this flag to choose the status text area (60% or 70%) and the
            // font size.
            lessonIconTitle = isIconTitle;
            if (isIconTitle)
            {
                ISunText sText = UTextCreate.CreateUiTextGO(this.gameObject, "LessonName");
                // Setting the height to 40 makes sizeTitleText.y greater than 1, which turns on
                // the length check in SetTitleText.
                sizeTitleText = Vector2.one;
                sizeTitleText.x = prefSize.x - CyvibexController.padding * 1.5F;
                sizeTitleText.y = 40F;
                sText.TextContainerSize = sizeTitleText;
                sText.lineSpacing = sText.lineSpacing * 0.79F;
                sText.alignment = TextAnchor.MiddleCenter;
                sText.FontSize(16F);
                sText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray] * new Vector4(0.8F, 0.8F, 0.8F, 1F);
                // This places the title near the bottom edge; for example, a height of 220 gives
                // -110 + 14 = -96.
                sText.transf.localPosition = new Vector3(-CyvibexController.padding * 0.12F, -prefSize.y * 0.5F + sizeTitleText.y * 0.35F, -2F);
            }

            // SetTexture later fills this object's mesh and material, and InitOnInstantiate finds
            // it by the name "iconSprObj".
            GameObject spriteObj = new GameObject("iconSprObj", new Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            Transform trSprite = spriteObj.transform;
            trSprite.SetParent(tr);
            trSprite.localScale = Vector3.one;
            trSprite.localPosition = new Vector3(0F, 0F, 1F);
        }

        public override void InitOnInstantiate()
        {
            // This is the ratio of the wanted width to the prefab width; for example, 150 / 200 =
            // 0.75 scales x and y, and z is forced back to 1.
            float scaleMofifier = LessonIconUI.LessonIconWidth / LessonIconUI.IconPrefSize.x;

            // These lookups and the scaling run only while _iconRenderer is unset. Once the picture
            // renderer is found, later calls skip them, so the scale is not multiplied again.
            if (_iconRenderer == null)
            {
                Transform tr = this.transform;

                // The parent gets a Canvas with overrideSorting, once per icon, because this block
                // runs only on the first call.
                tr.parent.gameObject.AddComponent<Canvas>().overrideSorting = true;

                Vector3 scale = tr.localScale;
                scale *= scaleMofifier;
                scale.z = 1F;
                tr.localScale = scale;

                iconButtonScrt = tr.GetComponent<ButtonS>();
                iconButtonScrt.OnClickScaleValue = 1.06F;

                if (AppConfig.isIconHaveFrame)
                {
                    _frameSpr = tr.Find("Frame").GetComponent<SunSprite>();
                    Transform trLabel = tr.Find("Label");
                    _labelSpr = trLabel.GetComponent<SunSprite>();
                    _labelSText = trLabel.GetComponentInChildren<ISunText>();
                    // The label stays hidden until SetLabelText receives non-empty text.
                    _labelSpr.gameObject.SetActive(false);
                }

                Transform trTitle = tr.Find("LessonName");
                if (trTitle)
                {
                    _titleSText = trTitle.GetComponent<ISunText>();
                }

                Transform trProgress = tr.Find("RadialProgress");
                if (trProgress)
                {
                    _radialProgress = trProgress.GetComponent<RadialProgress>();
                    _radialProgress.SetSize = _iconSprSize;
                }

                Transform trBadge = tr.Find("NewBadge");
                if (trBadge)
                {
                    _badgeSpr = trBadge.GetComponent<SunSprite>();
                }

                _statusSpr = tr.Find("Status").GetComponent<SunSprite>();
                statusButtonScrt = _statusSpr.GetComponent<ButtonS>();
                statusCollider = _statusSpr.GetComponent<BoxCollider>();

                _iconRenderer = tr.Find("iconSprObj").GetComponent<MeshRenderer>();
                // A fill of 1 is the starting value. SetStartProgress sets it to 0, UpdateProgress
                // sets 0 to 1, and SetTexture sets 0 or 1 depending on grayscale.
                _iconRenderer.material.SetFloat("_EffectFill", 1F);
            }
        }

        public override void SetScore(int score)
        {
			// Icons with the HRect shape ignore the score entirely, including hiding the badge.
			if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect) return;
			
            // Negative scores are clamped, so -3 is shown as "0".
            if (score < 0)
            {
                score = 0;
            }

            // Setting any score hides the "new" badge.
            SetNewBadge(false);

            // The number is shown only for Available or the enum's zero value; for any other
            // status the status sprite is left without text.
            if (status == Status.Available || status == 0)
            {
                SetStatusText(score.ToString());
            }
        }

        public override void SetNewBadge(bool isNew)
        {
            // The badge is toggled only when its state differs; when no badge was found, the call
            // does nothing.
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

            // Any icon type not listed in the switch keeps the gold star at scale 1.
            string sprName = "icon-star-gold";
            float starScaleModifier = 1F;
            Color spriteColor = Color.white;
            switch (iconType)
            {
                case IconType.GoldStar:
                    sprName = "icon-star-gold";
                    break;
                case IconType.GrayStar:
                    sprName = "icon-star-gray";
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
                case IconType.Grouped:
                    sprName = "icon-grouped";
                    break;
                case IconType.Submitted:
                    sprName = "icon-star-gray";
                    starScaleModifier = 1.4F;
                    break;
				case IconType.Verified:
                    sprName = "icon-star-gold";
                    starScaleModifier = 1.4F;
                    break;
            }

            // Every type except StopDownload hides the ring; StopDownload leaves the ring as it
            // is.
            if (_radialProgress != null && iconType != IconType.StopDownload)
            {
                _radialProgress.gameObject.SetActive(false);
            }

            // The sprite is applied again only when its name, x scale or colour changed. For
            // example, going from GrayStar to Submitted keeps the same name but changes the scale
            // from 1 to 1.4, so the sprite is updated.
            if (sunSprite.SpriteName != sprName || sunSprite.transform.localScale.x != starScaleModifier || sunSprite.Color != spriteColor)
            {
                sunSprite.SetSprite(sprName);

                // Verified starts at scale 1 and bounces to 1.4 over 0.3 seconds with a DOTween
                // tween; every other type is set to its scale at once.
                if (iconType == IconType.Verified)
				{
					sunSprite.transform.localScale = Vector3.one;
					sunSprite.transform.DOScale(Vector3.one * starScaleModifier, 0.3F).SetEase(Ease.OutBounce);	
				}
				else
				{
					sunSprite.transform.localScale = Vector3.one * starScaleModifier;
				}
               

                sunSprite.Color = spriteColor;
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
                // The text object is created on the first non-empty text. Its area is sized from
                // the status sprite's renderer bounds, scaled by 0.6 for title icons or 0.7
                // otherwise.
                if (statusText == null)
                {
                    statusText = UTextCreate.CreateUiTextGO(_statusSpr.gameObject, "Text");
                    statusText.lineSpacing = CyvibexController.defaultFontLineSpacing * 0.7F;
                    statusText.TextContainerSize = _statusSpr.GetComponent<MeshRenderer>().bounds.size * (lessonIconTitle ? 0.6F : 0.7F);
                    statusText.FontSize(lessonIconTitle ? 18 : 24, 8);
                }

                statusText.text = text;

                // In the Soon state the text is white and stretched 1.5 times in y from the saved
                // default scale, so repeated calls do not stretch it further.
                if (status == Status.Soon)
                {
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
                    // In every other state the text is black and placed slightly lower.
                    statusText.transf.localPosition = new Vector3(0F, CyvibexController.padding * (UTextCreate.isSTM ? -0.15F : -0.1F), -1F);
                    statusText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
                }
            }
            else
            {
                // Null or empty text clears an existing text object but never creates one.
                if (statusText != null)
                {
                    statusText.text = text;
                }
            }
        }

        public override void SetStartProgress()
        {
            // The ring shows progress only when it exists and colour fill is off; otherwise the
            // icon material's fill is used.
            if (_radialProgress != null && !AppConfig.colorFillIconProgress)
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
            if (_radialProgress != null && !AppConfig.colorFillIconProgress)
            {
                // The ring receives a truncated integer, so 42.9 becomes 42.
                _radialProgress.UpdateProgress((int)value);
            }
            else if (_iconRenderer != null)
            {
                // The value is a percentage, so 42.9 becomes 0.429; values below 0 or above 100
                // are clamped to 0 or 1.
                float progressValue = Mathf.Clamp01(value / 100F);
                _iconRenderer.material.SetFloat("_EffectFill", progressValue);
            }
        }

        public override void SetTitleText(string text)
        {
            _titleSText.text = text;

            // If the laid-out title is taller than its 40-unit area, it is cut to its first 15
            // characters plus an ellipsis. This check runs once and is not repeated on the
            // shortened text.
            if (sizeTitleText.y > 1F && _titleSText.preferredHeight > sizeTitleText.y)
            {
                _titleSText.text = _titleSText.text.Substring(0, Math.Min(15, _titleSText.text.Length)) + TextUtils.ellipsisHorizontal;
            }
        }

        public override void SetLabelText(string text)
        {
            bool isTextVisible = !string.IsNullOrEmpty(text);

            if (_labelSpr != null)
            {
                // Empty text hides the label, but the text and layout below are still applied.
                _labelSpr.gameObject.SetActive(isTextVisible);

                // The text is re-centred horizontally inside the middle-left anchored label, using
                // its current size.
                _labelSText.TextContainerSize = _labelSpr.Size - Vector2.one * 0.5F * CyvibexController.padding;
                _labelSText.text = text;
                sizeLast = _labelSpr.Size;
                Vector3 pos = _labelSText.transf.localPosition;
                pos.x = _labelSpr.Size.x / 2F;
                _labelSText.transf.localPosition = pos;
            }
        }

        public override void SetTexture(Texture2D texture, bool grayscale = false)
        {
            if (_iconRenderer != null)
            {
                // The picture mesh is built at _iconSprSize with the "Sprites/GrayScale" shader
                // name. After that, the fill is 0 when grayscale is requested and 1 otherwise.
                TaskUtils.SetTextureInMeshRenderer(texture, _iconSprSize, _iconRenderer.gameObject, "Sprites/GrayScale", false);
                _iconRenderer.material.SetFloat("_EffectFill", grayscale ? 0F : 1F);
                _iconRenderer.material.mainTexture = texture;
            }
        }
    }
}
