using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.Utils;
using static Cyvibex.Utils.ColorUtils;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// Vertical list that stacks items downward from its own origin. Each Add call places the item
    /// below the running contentHeight, so items appear in call order and cannot be reordered or
    /// removed one by one.
    /// </summary>
    public class ListS_UI : CyvibexController
    {
        private ListItem.Flag _flags;

        #region List<T> Interface Members

        public List<ListItem> List
        {
            get { return itemsList; }
            // Replacing the list does not move, parent or destroy any GameObjects, and
            // contentHeight keeps its old value.
            set { itemsList = value; }
        }

        /// <summary>
        /// Destroys every item's GameObject, empties the list and resets contentHeight,
        /// so items added afterwards start at the origin.
        /// </summary>
        public void Clear()
        {
            foreach (var item in itemsList)
            {
                Destroy(item.Obj);
            }

            itemsList.Clear();
            contentHeight = 0;
        }

        public int Count { get { return itemsList.Count; } }

        #endregion

        private List<ListItem> itemsList = new List<ListItem>();

        private Vector2 _size;
        private Action<string> _onItemClick;
        private Action<string> _onItemDoubleClick;
        private Action<string> _onItemLongClick;

        private float contentHeight;

        /// <summary>
        /// Size of the ListS
        /// </summary>
        public Vector2 Size
        {
            get => new Vector2(_size.x, _size.y);
        }

        /// <summary>
        /// Height of the content
        /// </summary>
        public float ContentHeight
        {
            get => contentHeight;
        }

        /// <summary>
        /// Sets false to all the possible clicks. On true - back to the normal
        /// </summary>
        public bool Enabled
        {
            // Write-only. It affects only items already added, and subtitles and separators ignore
            // it because ListItem.SetEnabled acts only on default items.
            set
            {
                foreach (var item in itemsList)
                {
                    item.Enabled = value;
                }
            }
        }

        /// <summary>
        /// Not use this method! Use: CreateListS(...) instead.
        /// This method will create object name "ListS" with component ListS_UI
        /// </summary>
        /// <param name="width">Width of the ListS</param>
        /// <param name="onItemClick">Action event for item left button click</param>
        /// <param name="onItemDoubleClick">Action event for item left button double click</param>
        /// <param name="onItemLongClick">Action event for item left button long click</param>
        /// <returns>Returns created list</returns>
        public static ListS_UI CreateListS(float width, Action<string> onItemClick,
            Action<string> onItemDoubleClick = null, Action<string> onItemLongClick = null)
        {
            // Height is 0 because the list grows with its content. Icons are shown by default.
            return CreateListS(new Vector2(width, 0), Cyvibex.Handlers.ListItem.Flag.ShowIcons, onItemClick,
                onItemDoubleClick, onItemLongClick);
        }

        /// <summary>
        /// Not use this method! Use: CreateListS(...) instead.
        /// This method will create object name "ListS" with component ListS_UI
        /// </summary>
        /// <param name="size">Size of the ListS</param>
        /// <param name="onItemClick">Action event for item left button click</param>
        /// <param name="onItemDoubleClick">Action event for item left button double click</param>
        /// <param name="onItemLongClick">Action event for item left button long click</param>
        /// <returns>Returns created list</returns>
        public static ListS_UI CreateListS(Vector2 size, ListItem.Flag config, Action<string> onItemClick,
            Action<string> onItemDoubleClick = null, Action<string> onItemLongClick = null)
        {
            // The new object has no parent. The caller has to place it, and _size.x becomes the
            // width of every item added later.
            var obj = new GameObject("ListS");
            var list = obj.AddComponent<ListS_UI>();
            list._size = size;
            list._onItemClick = onItemClick;
            list._onItemDoubleClick = onItemDoubleClick;
            list._onItemLongClick = onItemLongClick;
            list._flags = config;

            return list;
        }

        private void OnDestroy()
        {
            // Item objects are children of this transform, so they would be destroyed with it
            // anyway. Clear also drops the stale references.
            Clear();
        }

        /// <summary>
        /// Adds new item for list
        /// </summary>
        /// <param name="id">ID of item</param>
        /// <param name="caption">Title of item</param>
        /// <param name="iconTexture">Texture2D for Icon</param>
        /// <param name="lastUpdate">Last update item data</param>
        /// <returns>Returns item what was created</returns>
        public ListItem AddItem(string id, string caption, Texture2D iconTexture = null, DateTime lastUpdate = default)
        {
            var item = new ListItem(id, caption, _size.x, _flags, iconTexture, lastUpdate, _onItemClick,
                _onItemDoubleClick, _onItemLongClick);
            item.Obj.transform.SetParent(transform);
            // The item pivot is its centre, so it is moved down by half its height below the
            // current bottom. The small negative z keeps items in front of the list object.
            item.Obj.transform.localPosition = new Vector3(0, -contentHeight - item.Size.y / 2, -0.1f);

            // Example: with a 90-high item and a gap of 10, the next item starts 100 lower.
            contentHeight += item.Size.y + gap;

            itemsList.Add(item);
            return item;
        }

        /// <summary>
        /// Adds new ListItem with custom spirte and custom size
        /// </summary>
        /// <param name="id">ID of item</param>
        /// <param name="customObject">GameObject what need be add to item</param>
        /// <param name="size">Size of item</param>
        /// <param name="lastUpdate">last update item data</param>
        /// <returns>Returns created item</returns>
        public ListItem AddCustomItem(string id, GameObject customObject, Vector2 size, DateTime lastUpdate = default)
        {
            // The custom item's height comes from the size argument rather than from its caption,
            // and the list's flags are not applied.
            var item = new ListItem(id, customObject, size, lastUpdate, onClick: _onItemClick,
                onDoubleClick: _onItemDoubleClick, onLongClick: _onItemLongClick);

            item.Obj.transform.SetParent(transform);
            item.Obj.transform.localPosition = new Vector3(0, -contentHeight - item.Size.y / 2, -0.1f);

            contentHeight += item.Size.y + gap;

            itemsList.Add(item);
            return item;
        }

        /// <summary>
        /// Add Subtitle item for ListS
        /// </summary>
        /// <param name="name">Caption of Subtitle</param>
        /// <returns>Returns created Subtitle item</returns>
        public ListItem AddSubtitle(string name)
        {
            // Subtitles never show icons even when the list does. The & binds tighter than the |,
            // so this reads as (flags without ShowIcons) plus Subtitle.
            var item = new ListItem("subtitle", name, _size.x, _flags & ~ListItem.Flag.ShowIcons | ListItem.Flag.Subtitle);
            item.Obj.transform.SetParent(transform);
            // Three gaps above the subtitle and one below it add up to the 4 * gap added to
            // contentHeight.
            item.Obj.transform.localPosition = new Vector3(0, -contentHeight - item.Size.y / 2 - 3 * gap, -0.1f);

            contentHeight += item.Size.y + 4 * gap;

            itemsList.Add(item);
            return item;
        }

        /// <summary>
        /// Adds Separator for ListS
        /// </summary>
        /// <returns>Returns created Separator</returns>
        public ListItem AddSeparator()
        {
            var item = new ListItem("separator", "", _size.x, ListItem.Flag.Separator);
            item.Obj.transform.SetParent(transform);
            // One gap above the separator and two below it make up its 3 * gap share.
            item.Obj.transform.localPosition = new Vector3(0, -contentHeight - item.Size.y / 2 - gap, -0.1f);

            contentHeight += item.Size.y + 3 * gap;

            itemsList.Add(item);
            return item;
        }

        /// <summary>
        /// Half of the controller's padding. It is a field initializer, so it is set before any Add
        /// call runs.
        /// </summary>
        private readonly float gap = padding / 2;
    }
}
