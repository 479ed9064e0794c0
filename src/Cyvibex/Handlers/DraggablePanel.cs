/*
 * Builds a panel's background sprite and its colliders, then hands movement to the inherited
 * DraggingHandler. Subclasses call one of the CreateBaseObj overloads: a procedurally drawn
 * rounded panel, or a sprite taken from an atlas or collection. Both go through InitPanel, which
 * applies colour and anchor, keeps or removes the 3D collider, adds a child 2D collider for the
 * drag hit test, and finally reparents the panel. Show and hide wrappers forward to the inherited
 * tweens, and the coroutine forms wait for the final state.
 */
using System.Collections;
using UnityEngine;
using Utils = Cyvibex.Utils;
using TaskUtils = Cyvibex.TaskScripts.Common.TaskUtils;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// Создаём панель с основным спрайтом
    /// У класса есть несколько перегруженных методов CreateBaseObj, которые вызываются в классах наследниках
    /// </summary>
    public class DraggablePanel : DraggingHandler
    {
        protected Vector2 _size;
        /// <summary>
        /// Static, so it is shared by every panel instance and holds the height of the panel most
        /// recently initialised.
        /// </summary>
        protected static float panelHeight;
        /// <summary>
        /// Not used here; RewardPanel computes both positions and passes them to SetDragProperties.
        /// </summary>
        protected Vector3 hiddenPos;
        protected Vector3 shownPos;

        /// <summary>
        /// Основной спрайт фона
        /// </summary>
        public Utils.SunSprite panelSprite;

        private BoxCollider2D collider2d;
        private BoxCollider collider3d;

        protected virtual Utils.SunSprite CreateBaseObj(
            Vector2 size,
            Color color,
            Transform parentTrf,
            float radiusScale = 0.0f,
            string name = "",
            bool isCollider3d = true,
            bool isCollider2D = true,
            TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter,
            float extendedSizeY = 0)
        {
            if (string.IsNullOrEmpty(name)) name = "DraggablePanel";
            // Rounded panels get 0.4 of the padding added to their height; radius 0 leaves the
            // size unchanged. extendedSizeY is not applied in this overload.
            var sz = new Vector2(size.x,
                size.y + (radiusScale > 0 ? CyvibexController.padding * 0.4f : 0f));
            // The panel is drawn with fixed fill and outline colours; InitPanel then overwrites
            // the fill with the requested colour.
            panelSprite = TaskUtils.CreatePanel(transform, new Vector3(0f, 0f, -0.5f),
                sz, radiusScale, CyvibexController.CyvibexColors.BlackTransp, 0, CyvibexController.CyvibexColors.Red);
            InitPanel(name, parentTrf, size, color, isCollider3d, isCollider2D, anchor);
            return panelSprite;
        }

        protected virtual Utils.SunSprite CreateBaseObj(Vector2 size, Color color,
            Transform parentTrf,
            string name,
            string atlasName,
            string spriteName,
            bool isCollider3d = true,
            bool isCollider2D = true,
            TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter,
            float extendedSizeY = 0.0f)
        {
            if (string.IsNullOrEmpty(name)) name = "DraggablePanel";
            // extendedSizeY enlarges only the sprite. InitPanel still receives the original size,
            // so the 2D collider keeps the unextended height.
            Vector2 sz = new Vector2(size.x, size.y + extendedSizeY);
            // An atlas name containing "Atlas" selects the atlas loader; anything else, including
            // an empty name, is read as a sprite collection.
            if (!string.IsNullOrEmpty(atlasName) && atlasName.Contains("Atlas"))
                panelSprite = Utils.SunSprite.CreateSpriteFromAtlas(name, transform, sz, atlasName, spriteName,
                    isCollider3d, isCollider2D, Vector4.one * 0.5f, 1f, anchor, false);
            else
                panelSprite = Utils.SunSprite.CreateSpriteFromCollection(name, transform, sz, atlasName, spriteName,
                    isCollider3d, isCollider2D, Vector4.one * 0.5f, 1f, anchor, false);
            InitPanel(name, parentTrf, size, color, isCollider3d, isCollider2D, anchor);
            return panelSprite;
        }

        private void InitPanel(string name,
            Transform parentTrf,
            Vector2 size,
            Color color,
            bool isCollider3d = true,
            bool isCollider2D = true,
            TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter)
        {
            if (string.IsNullOrEmpty(name)) name = "DraggablePanel";
            panelSprite.Color = color;
            panelSprite.SetAnchor(anchor);
            // Picks up the BoxCollider the sprite factory may have added, so it can be exposed or
            // removed.
            collider3d = panelSprite.gameObject.GetComponent<BoxCollider>();
            if (!isCollider3d)
            {
                if (collider3d != null) Destroy(collider3d);
                collider3d = null;
            }

            if (isCollider2D)
            {
                // создание коллайдера для корректной работы DragController
                var prot2d = new GameObject(name + "Prot2d");
                // The collider lives on a separate child named name + "Prot2d". DragController
                // hit-tests by collider name, so this name must be covered by the drag names.
                prot2d.transform.SetParent(transform);
                collider2d = prot2d.AddComponent<BoxCollider2D>();
                collider2d.size = size;
                // With an UpperCenter anchor the sprite hangs below the pivot, so the collider is
                // moved down by half its height to cover it.
                var offsetY = anchor == TaskUtils.Anchor.UpperCenter ? -size.y / 2f : 0;
                prot2d.transform.localPosition = new Vector3(0, offsetY, 0);
            }

            _size = size;
            panelHeight = _size.y;
            // Reparenting happens last, after the sprite and colliders are built under this
            // transform.
            transform.SetParent(parentTrf);
        }

        /// <summary>
        /// Показ панели
        /// </summary>
        public virtual void ShowPanel(float duration = 0.5f)
        {
            AnimToShowPanel(duration);
        }

        public virtual void HidePanel(float duration = 0.5f)
        {
            AnimToHidePanel(duration);
        }
        /// <summary>
        /// Waits frame by frame for the Shown state, but gives up after 10 seconds, for example
        /// when the tween is killed before it completes.
        /// </summary>
        public IEnumerator ShowPanelIe(float duration = 0.5f)
        {
            ShowPanel(duration);
            float elapsedTime = 0;
            while (!IsPanelShown)
            {
                yield return null;
                elapsedTime += Time.deltaTime;
                if (elapsedTime > 10)
                    break;
            }
        }
        /// <summary>
        /// Same wait for Hidden. The inherited AnimToHidePanel skips when the panel is already
        /// Hidden, and then this loop exits at once.
        /// </summary>
        public IEnumerator HidePanelIe(float duration = 0.5f)
        {
            HidePanel(duration);
            float elapsedTime = 0;
            while (!IsPanelHidden)
            {
                yield return null;
                elapsedTime += Time.deltaTime;
                if (elapsedTime > 10)
                    break;
            }
        }
        public bool IsPanelShown => State == StateOfShow.Shown;

        public bool IsPanelHidden => State == StateOfShow.Hidden;

        /// <summary>
        /// Null when the panel was created without a 3D collider. Collider2d is null when the 2D
        /// collider was not requested.
        /// </summary>
        public BoxCollider Collider3d => collider3d;

        public BoxCollider2D Collider2d => collider2d;

        public void SetColor(Color color)
        {
            panelSprite.Color = color;
        }

        /// <summary>
        /// Changing Size resizes only the sprite; the colliders keep the size given at creation.
        /// </summary>
        public virtual Vector2 Size
        {
            set
            {
                _size = value;
                panelSprite.Size = _size;
            }
            get => _size;
        }
    }
}
