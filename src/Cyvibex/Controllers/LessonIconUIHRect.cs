/*
 * Builds the wide lesson tile once as a prefab, then binds each instance to its children and fills
 * them. CreatePrefab calls BuildPrefabObj, which lays out the frame, picture, ring, three texts,
 * status sprite and badge by name from LessonIconUI.IconPrefSize and the padding.
 * InitOnInstantiate must run before the setters: it finds those children by the same names and
 * stores them in the base class fields. Most setters return early while their field is still null,
 * but SetTitleText and SetLabelText do not check, and the status text is created on first use.
 */
using System;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.Controllers
{
    /// <summary>
    /// The wide lesson tile (LessonIconShape.HRect): a white rounded bar across the screen with the lesson's
    /// picture (and its progress ring) at the left, the course label, the lesson title and the task progress
    /// ("3/10") beside it, and the status sprite at the right end.
    /// </summary>
    public class LessonIconUIHRect : LessonIconUI
    {
        /// <summary>
        /// Shared by every instance and overwritten by each BuildPrefabObj call.
        /// </summary>
        private static Vector2 prefSize;

        public static LessonIconUIHRect CreatePrefab()
        {
            GameObject go = new GameObject("LessonIconPref");
            LessonIconUIHRect iconScrt = go.AddComponent<LessonIconUIHRect>();
            iconScrt.BuildPrefabObj();
            return iconScrt;
        }

        private void BuildPrefabObj()
        {
            prefSize = LessonIconUI.IconPrefSize;
            Transform tr = this.transform;
            float pad = CyvibexController.padding;
            // The picture is a square of 0.8 of the bar's height, one padding in from the left end.
            _iconSprSize = Vector2.one * (prefSize.y * 0.8F);
            // Example with a 600 by 120 bar and a padding of 10: the picture is 96 square and its
            // centre is at -300 + 10 + 48 = -242.
            float picX = -prefSize.x * 0.5F + pad + _iconSprSize.x * 0.5F;

            this.gameObject.AddComponent<ButtonS>();
            // The whole bar is the tap target; the status sprite gets a ButtonS of its own below.
            this.gameObject.AddComponent<BoxCollider>().size = prefSize;

            SunSprite frame = SunSprite.CreateSpriteFromCollection("Frame", tr, prefSize, "FrameCollection", "circleR16", false, false, 0.5F);
            frame.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
            // The z values order the layers: frame 1.5, picture 1, ring -1, texts and status -2,
            // lower values standing nearer the camera.
            frame.transform.localPosition = new Vector3(0F, 0F, 1.5F);

            GameObject goRadialProgress = new GameObject("RadialProgress");
            goRadialProgress.transform.SetParent(tr);
            goRadialProgress.AddComponent<RadialProgress>();
            goRadialProgress.transform.localPosition = new Vector3(picX, 0F, -1F);

            // The texts fill the room between the picture and the status sprite.
            Vector2 sizeStatus = Vector2.one * 50F;
            float textLeft = picX + _iconSprSize.x * 0.5F + pad;
            // With the numbers above the texts start at -242 + 48 + 10 = -184 and are 300 - 20 -
            // 50 + 184 = 414 wide, ending at 230, one padding left of the status sprite's edge at
            // 240.
            float textWidth = prefSize.x * 0.5F - pad * 2F - sizeStatus.x - textLeft;
            sizeTitleText = new Vector2(textWidth, prefSize.y * 0.4F);
            Color textColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray];
            // Label 0.3 of the height above the middle, title centred, progress 0.3 below; their
            // heights add up to 0.9 of the bar.
            CreateText("Label", new Vector2(textWidth, prefSize.y * 0.25F), 14F, textColor, textLeft, prefSize.y * 0.3F);
            CreateText("LessonName", sizeTitleText, 22F, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black], textLeft, 0F);
            CreateText("Progress", new Vector2(textWidth, prefSize.y * 0.25F), 14F, textColor, textLeft, -prefSize.y * 0.3F);

            SunSprite status = SunSprite.CreateSpriteFromCollection("Status", tr, sizeStatus, "LessonsIconsCollection", "icon-down", true);
            status.transform.localPosition = new Vector3(prefSize.x * 0.5F - pad - sizeStatus.x * 0.5F, 0F, -2F);
            status.gameObject.AddComponent<ButtonS>();

            SunSprite badge = SunSprite.CreateSpriteFromCollection("NewBadge", tr, Vector2.one * 60F, "LessonsIconsCollection", "badge-new",
                anchor: TaskUtils.Anchor.UpperLeft);
            badge.transform.localPosition = new Vector3(-prefSize.x * 0.5F, prefSize.y * 0.5F, -2F);

            lessonIconTitle = true;
            // This bare mesh renderer draws the picture; SetTexture gives it its texture and
            // material.
            GameObject spriteObj = new GameObject("iconSprObj", new Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
            spriteObj.transform.SetParent(tr);
            spriteObj.transform.localScale = Vector3.one;
            spriteObj.transform.localPosition = new Vector3(picX, 0F, 1F);
        }

        /// <summary>A left-aligned text whose left edge is at x.</summary>
        private void CreateText(string name, Vector2 size, float fontSize, Color color, float x, float y)
        {
            ISunText sText = UTextCreate.CreateUiTextGO(this.gameObject, name);
            sText.Init(size, fontSize, color, string.Empty, TextAnchor.MiddleLeft);
            // Half the width is added so the text's left edge, not its centre, lands at x.
            sText.transf.localPosition = new Vector3(x + size.x * 0.5F, y, -2F);
        }

        public override void InitOnInstantiate()
        {
            // Runs once per instance: a set _frameSpr marks it as already bound.
            if (_frameSpr != null) return;
            Transform tr = this.transform;
            // Needs a parent; the Canvas is added to that parent, not to the tile.
            tr.parent.gameObject.AddComponent<Canvas>().overrideSorting = true;
            // The bar keeps its build width, the screen's less the side margins, so it is not scaled.
            iconButtonScrt = tr.GetComponent<ButtonS>();
            iconButtonScrt.OnClickScaleValue = 1.03F;
            // These names must match BuildPrefabObj's; with a renamed child Find returns null and
            // the GetComponent call throws.
            _frameSpr = tr.Find("Frame").GetComponent<SunSprite>();
            _labelSText = tr.Find("Label").GetComponent<ISunText>();
            _titleSText = tr.Find("LessonName").GetComponent<ISunText>();
            _progressSText = tr.Find("Progress").GetComponent<ISunText>();
            _badgeSpr = tr.Find("NewBadge").GetComponent<SunSprite>();
            _radialProgress = tr.Find("RadialProgress").GetComponent<RadialProgress>();
            // The ring is 10% larger than the picture so it shows around it.
            _radialProgress.SetSize = _iconSprSize * 1.1F;
            _statusSpr = tr.Find("Status").GetComponent<SunSprite>();
            statusButtonScrt = _statusSpr.GetComponent<ButtonS>();
            statusCollider = _statusSpr.GetComponent<BoxCollider>();
            _iconRenderer = tr.Find("iconSprObj").GetComponent<MeshRenderer>();
            // 1 is the value SetTexture uses for a picture in colour, 0 for grey.
            _iconRenderer.material.SetFloat("_EffectFill", 1F);
        }

        public override void SetNewBadge(bool isNew)
        {
            if (_badgeSpr != null && _badgeSpr.gameObject.activeSelf != isNew)
                _badgeSpr.gameObject.SetActive(isNew);
        }

        public override void SetStatusSprite(IconType iconType)
        {
            if (_statusSpr == null) return;
            string sprName;
            switch (iconType)
            {
                case IconType.GrayStar:
                case IconType.Submitted:
                    // Submitted shares the grey star; any type not listed gets the gold star.
                    sprName = "icon-star-gray"; break;
                case IconType.Lock: sprName = "icon-lock"; break;
                case IconType.LockDownload: sprName = "icon-lock-down"; break;
                case IconType.Soon: sprName = "icon-soon"; break;
                case IconType.Bell: sprName = "icon-bell"; break;
                case IconType.Download: sprName = "icon-down"; break;
                case IconType.StopDownload: sprName = "icon-close"; break;
                case IconType.Grouped: sprName = "icon-grouped"; break;
                default: sprName = "icon-star-gold"; break;
            }
            // Every type but StopDownload hides the ring; StopDownload leaves it as it was.
            if (_radialProgress != null && iconType != IconType.StopDownload)
                _radialProgress.gameObject.SetActive(false);
            _statusSpr.gameObject.SetActive(true);
            if (_statusSpr.SpriteName != sprName) _statusSpr.SetSprite(sprName);
        }

        /// <summary>The score (or a short status word) written on the status sprite.</summary>
        public override void SetStatusText(string text)
        {
            if (_statusSpr == null) return;
            if (statusText == null)
            {
                // Empty text before first use creates nothing; once created, an empty text clears
                // it.
                if (string.IsNullOrEmpty(text)) return;
                statusText = UTextCreate.CreateUiTextGO(_statusSpr.gameObject, "Text");
                statusText.TextContainerSize = _statusSpr.Size * 0.7F;
                statusText.FontSize(18, 8);
                statusText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
                statusText.transf.localPosition = new Vector3(0F, 0F, -1F);
            }
            statusText.text = text;
        }

        public override void SetTitleText(string text)
        {
            _titleSText.text = text;
        }

        public override void SetLabelText(string text)
        {
            // Null becomes empty here, while SetTitleText passes null on as it is.
            _labelSText.text = text ?? string.Empty;
        }

        public override void SetTexture(Texture2D texture, bool grayscale = false)
        {
            if (_iconRenderer == null) return;
            // The fill value set next picks grey (0) or colour (1) for this grayscale shader.
            TaskUtils.SetTextureInMeshRenderer(texture, _iconSprSize, _iconRenderer.gameObject, "Sprites/GrayScale", true);
            _iconRenderer.material.SetFloat("_EffectFill", grayscale ? 0F : 1F);
            _iconRenderer.material.mainTexture = texture;
        }
    }
}
