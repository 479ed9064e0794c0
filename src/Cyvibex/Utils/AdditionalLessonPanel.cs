/*
 * Builds a slide-out strip holding a circle sprite with a star and score text, a tappable
 * localized caption and a scaled lesson icon, placed left to right from the panel origin.
 * CreateObj makes the GameObject and circle, adds this component and calls CreatePrefab.
 * CreatePrefab lays out the children, computes a hidden and a shown position for horizontal
 * dragging, and starts the panel hidden. The icon controller sits in a static field, so the most
 * recently built panel's icon is the one that iconController and ProcessAdditionalLessonIconClick
 * reach.
 */
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.Controllers;
using Cyvibex.L10n;

namespace Cyvibex.Utils{

	public class AdditionalLessonPanel: PanelBase {
		public static string nameObj = "AdditionalLessonPanelObj";
		Transform _tr;		
		
		Transform scoreStarTrf;

		float addIconHeight;
		
		/// <summary>
		/// Shared by every instance and overwritten by each CreatePrefab call; it stays null until
		/// a panel has been built.
		/// </summary>
		static LessonIconController iconCtrl;
		public static LessonIconController iconController{
			get{ return iconCtrl;}
		}		
		Vector2 hiddenPanelPos;
		Vector2 shownPanelPos;		
		
		/// <summary>
		/// The GameObject and circle are always built at 128; panelHeight only sizes the caption
		/// box, the icon and the shown y position.
		/// </summary>
		public static AdditionalLessonPanel CreateObj(UnityEngine.Transform parentTrf, Lesson additionalLesson, float panelHeight = 128) {
			GameObject obj    =  CreateGO(nameObj, parentTrf, 128f);

			SunSprite circleSpr = SunSprite.CreateSpriteFromCollection("Circle", obj.transform, Vector2.one * 128f, "FrameCollection", "circleR40", false, false, 0.5f, 0.5f, Cyvibex.TaskScripts.Common.TaskUtils.Anchor.MiddleCenter);
			// The circle's pivot is centred, so shifting it by half its width puts its left edge
			// on the panel origin (size 128 gives x = 64).
			circleSpr.transform.localPosition = new Vector3(circleSpr.Size.x / 2, 0, -1);

			AdditionalLessonPanel panelAdditLesson = obj.AddComponent<AdditionalLessonPanel>();
			panelAdditLesson.CreatePrefab(panelHeight, additionalLesson, circleSpr);
			
            return panelAdditLesson;			
		}

		protected void CreatePrefab(float panelHeight, Lesson additionalLesson, SunSprite circleSpr){
			
			_tr = transform;
			
			// The star prefab is loaded and instantiated per panel, then parented to the circle at
			// z = -1 so it draws in front of it.
			var starResource = Instantiate(Resources.Load("Prefabs/tk2d_1/prefStar"));
			GameObject starGO = (GameObject)starResource;
			scoreStarTrf = starGO.transform; 
			scoreStarTrf.SetParent(circleSpr.transform);
			scoreStarTrf.localPosition = new Vector3(0, 0, -1);


			var scoreTxt = UTextCreate.CreateUiTextGO(starGO, "text");
			scoreTxt.transf.localPosition = new Vector3(-1, -4, -1);
			scoreTxt.FontSize(30);
			scoreTxt.SetShadow(CyvibexController.defaultBlackColor);
			// Sizing the text box to the star's sliced-sprite dimensions keeps the score centred
			// on the star.
			scoreTxt.TextContainerSize = starGO.GetComponent<tk2dSlicedSprite>().dimensions;
			
			Vector2 spCircleSz = circleSpr.Size;

			
			var panelText = UTextCreate.CreateUiTextGO(gameObject, "panelText");
			panelText.color = CyvibexController.defaultBlackColor;

			panelText.alignment =  TextAnchor.MiddleCenter;
			panelText.Pivot = new Vector2(0.5f, 0.5f);
			// Width is a third of the screen minus one padding, and height is panelHeight minus
			// padding on both sides.
			panelText.TextContainerSize = new Vector2(CyvibexController.ScreenWidth / 3 - CyvibexController.padding, panelHeight - CyvibexController.padding * 2);
			
			// The centred pivot needs half the box width added, so the caption begins half a
			// padding after the circle's right edge.
			panelText.rectTransform.localPosition = new Vector3(spCircleSz.x + CyvibexController.padding / 2 +  panelText.TextContainerSize.x / 2, 0, -1);
			panelText.FontSize(30, 15);
			panelText.text = Localization.Translate("PreviousVersion");

			// A box collider matching the caption area makes the text tappable; its centre is
			// zeroed to align with the centred pivot.
			panelText.gameObj.AddComponent<BoxCollider>().size = new Vector3(panelText.TextContainerSize.x, panelText.TextContainerSize.y, 1);
			panelText.rectTransform.GetComponent<BoxCollider>().center = new Vector3(0, 0, 0);	

			iconCtrl = LessonIconController.CreateInstance(_tr, additionalLesson, default, default, false, false, false, true);

			Vector2 iconSize = iconCtrl.GetComponent<BoxCollider>().size;
			//Здесь расчет размера иконки предвключенного урока in the PanelAdditionalLesson
			addIconHeight = panelHeight * 1.5f;
			// Scales the icon so its collider width becomes 1.5 × panelHeight; for example,
			// panelHeight 128 gives 192, and a collider 96 wide gives a ratio of 2, doubling
			// localScale.
			float icScaleRatio = addIconHeight / iconSize.x;			
			Vector3 icScale = iconCtrl.transform.localScale;
			icScale *= icScaleRatio;
			iconCtrl.transform.localScale = icScale;

			float panelAdditionalLessonY = 0f;
			// Places the icon after the circle, one padding, and the caption, plus half its own
			// width; z = -250 keeps it in front of the rest.
			iconCtrl.transform.localPosition = new Vector3(spCircleSz.x + CyvibexController.padding + panelText.TextContainerSize.x + addIconHeight/2, panelAdditionalLessonY, -250);

			//панель anim in-out
			panelAdditionalLessonY = -CyvibexController.ScreenHeight/2 + CyvibexController.GetNaviBarHeight() 
								+ panelHeight + CyvibexController.padding;
			// Hidden leaves only the circle's width left of half the screen width. With
			// ScreenWidth 1080, circle 128, padding 20, caption 340 and icon 192, hidden x is 412
			// and shown x is 540 - 680 = -140.
			hiddenPanelPos = new Vector2(CyvibexController.ScreenWidth/2 - spCircleSz.x, panelAdditionalLessonY);
			shownPanelPos = new Vector2(CyvibexController.ScreenWidth/2 - (spCircleSz.x + CyvibexController.padding + panelText.TextContainerSize.x + addIconHeight), panelAdditionalLessonY);

			SetDragProperties(shownPanelPos, hiddenPanelPos, CyvibexController.DirectionMode.Horizontal);
			// Starts hidden while keeping the current z.
			_tr.localPosition = new Vector3(hiddenPanelPos.x, hiddenPanelPos.y, transform.localPosition.z);
		}		

		/// <summary>
		/// Keeps both x endpoints but adopts the panel's current y, so call it after moving the
		/// panel vertically or dragging will snap it back to the old row.
		/// </summary>
		public void AnimPositionUpdate(){
			hiddenPanelPos = new Vector2(hiddenPanelPos.x, _tr.localPosition.y);
			shownPanelPos = new Vector2(shownPanelPos.x, _tr.localPosition.y);	
			
			SetDragProperties(shownPanelPos, hiddenPanelPos, CyvibexController.DirectionMode.Horizontal);
		}
		
		/// <summary>
		/// Returns the scaled icon height (1.5 × panelHeight), not the panelHeight argument.
		/// </summary>
		public float Height {
			get { return addIconHeight; }
		}
		
		/// <summary>
		/// Acts on the static icon controller, which belongs to the last panel built.
		/// </summary>
		public void ProcessAdditionalLessonIconClick(){
			iconCtrl.UpdateClickIcon();
		}
	}
}
