using System;
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// The list of the user's chat rooms, newest first: one row per room with its title and description; a tap
	/// on a row reports the room's id. The input at the bottom searches the titles; while a search shows, the
	/// back button ends it.
	/// </summary>
	class ChatList : ChatView
	{
		const float rowHeight = 90f;

		DBChatRoom[] rooms = new DBChatRoom[0];
		readonly List<GameObject> rows = new List<GameObject>();
		int startIdx;
		Action<string> onItemClick;
		Action onSearchBack;

		public void SubscribeOnItemClick(Action<string> callback) { onItemClick = callback; }
		public void SubscribeOnSearchBackClick(Action callback) { onSearchBack = callback; }

		/// <summary>Shows the list under the title, from the room of this index on, and loads the rooms.</summary>
		public void ShowList(int fromIdx, string title)
		{
			startIdx = Mathf.Max(fromIdx, 0);
			if (view == null) view = CreateView(title, null, ButtonTypes.ListSearch, OnSearch);
			else this.title.text = title;
			if (DBUtils.currentUser == null) return;
			DBUtils.GetRoomsForUser(DBUtils.currentUser, r =>
			{
				rooms = r ?? new DBChatRoom[0];
				Array.Sort(rooms, (a, b) => (b != null ? b.last_update : 0).CompareTo(a != null ? a.last_update : 0));
				FillList();
			});
		}

		/// <summary>All the (not hidden) rooms loaded.</summary>
		public void FillList()
		{
			Fill(null);
		}

		void OnSearch(string text)
		{
			if (string.IsNullOrEmpty(text)) return;
			Fill(text);
			EnableBackButton(true, n => { if (onSearchBack != null) onSearchBack(); });
		}

		void Fill(string search)
		{
			foreach (var r in rows) if (r != null) Destroy(r);
			rows.Clear();
			if (view == null) return;
			float y = -padding / 2f;
			for (int i = startIdx; i < rooms.Length; i++)
			{
				var room = rooms[i];
				if (room == null || room.hidden) continue;
				if (search != null && room.title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
				var row = SunSprite.CreateSpriteFromCollection("Room_" + room.Id, view.transform, new Vector2(_chatSize.x - 2f * padding, rowHeight),
					"FrameCollection", "circleR40", true, false, 0.2f);
				row.Color = Color.white;
				row.transform.localPosition = new Vector3(0f, y - rowHeight / 2f, -1f);
				var title = UTextCreate.CreateUiTextGO(row.gameObject, "Title");
				title.Init(new Vector2(_chatSize.x - 4f * padding, rowHeight * 0.55f), 30, ColorUtils.cyvibexColors[CyvibexColors.TextDefault],
					room.title, TextAnchor.MiddleLeft);
				title.transf.localPosition = new Vector3(0f, rowHeight * 0.2f, -1f);
				var descr = UTextCreate.CreateUiTextGO(row.gameObject, "Description");
				descr.Init(new Vector2(_chatSize.x - 4f * padding, rowHeight * 0.4f), 22, ColorUtils.cyvibexColors[CyvibexColors.WarmGray],
					room.description, TextAnchor.MiddleLeft);
				descr.transf.localPosition = new Vector3(0f, -rowHeight * 0.25f, -1f);
				var btn = row.gameObject.AddComponent<ButtonS>();
				btn.SetNotScaleOnClick = true;
				string id = room.Id;
				btn.SubscribeOnButtonClick(n => { if (onItemClick != null) onItemClick(id); });
				rows.Add(row.gameObject);
				y -= rowHeight + padding / 2f;
			}
		}
	}
}
