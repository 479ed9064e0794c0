/*
 * Serves as the base component for selectable items: Awake caches the transform and then calls the
 * virtual Init, so subclasses do their setup there. It stores per-item state such as id, marked
 * and selected flags, color, tags, text, size and anchor, and exposes do-nothing effect hooks that
 * subclasses override to show color, selection and position feedback.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Cyvibex.TaskScripts.Common
{
    public class SunItemBase : MonoBehaviour
    {
        // --------------------------------------------------
        /// <summary>
        /// Properties & Fields
        /// </summary>

        protected int itemId;  // 아이템 데이터의 인덱스 (0, 1, 2, 3...)

        private string text;

        protected Color itemColor;

        protected string tag1 = "";
        protected string tag2 = "";

        protected int idMark;
        protected bool isMarked = false;
        
        protected bool isSelected = false;

        public int taskIdx;

        [SerializeField]
        protected Vector2 _size;
        [SerializeField]
        protected TaskUtils.Anchor _anchor;
        protected Transform _tr;


        private void Awake()
        {
            // Cached before Init runs, so an overriding Init can already use _tr.
            _tr = transform;
            Init();
        }


        protected virtual void Init() { }


        public virtual Vector2 Size { get { return _size; } set { _size = value; } }

        public int ItemId { get { return itemId; } set { itemId = value; } }

        public bool IsMarked { get { return isMarked; } set { isMarked = value; } }

        /// <summary>
        /// Setting this only stores the flag; it does not call EffectOnSelect.
        /// </summary>
        public virtual bool IsSelected { get { return isSelected; } set { isSelected = value; } }
        
        public string Tag1 { get { return tag1; } set { tag1 = value; } }

        public Color ItemColor { get { return this.itemColor; } set { this.itemColor = value; } }

        public virtual string Text { get { return text; } set { text = value; } }

        public virtual void SetColorEffect(Color color) { } 

        public virtual void EffectOnSelect(bool isSelect) { }

        public virtual void EffectOnPosition(float value) { }
    }
}
