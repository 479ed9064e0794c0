/*
 * Builds one chat bubble as a Unity GameObject: a text message, an image message or a centred
 * utility notice. The static factories create the object, set type, direction and available width,
 * assign the DBMessage record and then call Message. Message lays out the child texts (caption,
 * date, sender, reply quote), sizes the bubble, places it on the right for outgoing and the left
 * for incoming messages, and adds the highlight, row collider, tail and avatar. The DBMessage
 * holds the text, edit count and timestamps; editing Caption writes to it and runs Message again,
 * so the children are created once and reused.
 */
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using UnityEngine;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// Singular chat messages, may be of different types
	/// </summary>
	public class ChatMessage : CyvibexController
	{
		/// <summary>
		/// Message direction, to define a place on screen
		/// </summary>
		public enum Direction
		{
			Out, In
		}

		/// <summary>
		/// Type of message
		/// </summary>
		public enum Type
		{
			Text, Image, Link, Choose, Utility
		}
		private DBMessage _dbm;
		public DBMessage dbm
		{
			get { return _dbm; }
			set 
			{
				// A null assignment is replaced by a new record with a fresh UUID, so Message and
				// the time properties always have a record to read.
				_dbm = value == null ? (new DBMessage(SunId.GetUUID())) : value;
			}
		}

		/// <summary>
		/// Message update time
		/// </summary>
		public DateTime UpdatedAt
		{
			// Stored ticks are UTC plus the server offset, and this getter subtracts the offset
			// and converts to local time; a zero or negative value yields tick 0 instead of a real
			// time.
			get { return new DateTime(dbm.updated_at > 0 ? dbm.updated_at - FirebaseAuthUtils.ServerTimeOffset : 0).ToLocalTime(); }
			// This is the inverse of the getter: local time goes to UTC ticks and the server
			// offset is added back.
			set { dbm.updated_at = value.ToUniversalTime().Ticks + FirebaseAuthUtils.ServerTimeOffset; }
		}

		/// <summary>
		/// Message creation time
		/// </summary>
		public DateTime CreatedAt
		{
			get { return new DateTime(dbm.created_at > 0 ? dbm.created_at - FirebaseAuthUtils.ServerTimeOffset : 0).ToLocalTime(); }
		}

		private Type _type;
		public Type MessageType {get { return _type; } }

		private string _id;
		/// <summary>
		/// Message id
		/// </summary>
		public string Id
		{
			set { _id = value; if (bs != null) bs.gameObject.name = _id; }
			get { return _id; }
		}

		private Direction _direction;
		public bool Output { get { return _direction == Direction.Out; } }

		private Vector2 _msgSize;

		/// <summary>
		/// Size of the message bubble
		/// </summary>
		public Vector2 Size
		{
			get
			{
				return _msgSize;
			}
			set
			{
				// Half the width change is added to x, which keeps the right edge fixed; shrinking
				// from 200 to 160 gives offset 40, so the centre moves 20 right and the right edge
				// stays at centre + 100.
				float offset = _msgSize.x - value.x;
				_msgSize = value;

				Vector3 temp = bubble.transform.localPosition;
				temp.x += offset / 2;
				bubble.transform.localPosition = temp;

				// Only text and utility bubbles resize their sprite; image bubbles keep the size
				// taken from their texture or sprite.
				if (_type == Type.Text || _type == Type.Utility) bubble.Size = _msgSize;
			}
		}

		private bool _removable = true;

		public bool Removable { get { return _removable; } }

		public int Modified { get { return dbm.edited; } }

		/// <summary>
		/// Maximal width recommended per one message
		/// </summary>
		private float messageMaxWidth;


		[HideInInspector]
		public string from = string.Empty;
		public string replyOn = string.Empty;

		public string Caption 
		{
			get { return dbm.text; }
			set
			{
				// Only text messages accept edits, and an unchanged value is ignored so the edit
				// count does not grow; a real edit bumps the count, stamps the time and rebuilds
				// the layout.
				if (_type == Type.Text && dbm.text != value)
				{
					dbm.edited++;
					dbm.text = value;
					UpdatedAt = DateTime.Now;
					Message(value);
				}
			}
		}

		public Color FromTextColor {set 
			{
				if (ft != null) ft.color = value;
				if (icon != null)
				{
					icon.Item1.Color = value;
					Color.RGBToHSV(value, out float h, out float s, out float v);
					// The avatar label keeps the hue, loses 0.2 saturation (clamped at 0) and gets
					// brightness v + 0.5, or v − 0.499 if that would pass 1; v = 0.3 gives 0.8 and
					// v = 0.7 gives 0.201.
					icon.Item2.color = Color.HSVToRGB(h, Mathf.Clamp01(s - 0.2f), v + 0.5f > 1f ? v - 0.499f : v + 0.5f);
				}
			} }
		public Color MessageColor { set { if (_type == Type.Text && bubble != null) { bubble.Color = value; if (tail != null) tail.Color = value; } } }
		private float _viewWidth = CyvibexController.ScreenWidth;
		public Vector3 bubblePos { get { return bubble.transform.localPosition; } }

		/// <summary>
		/// Hiding the icon also shrinks the sender label and runs the layout again, because Message
		/// drops the sender height once its y scale is 0.01 or less.
		/// </summary>
		public bool EnableIcon { set { if (icon != null) { icon.Item1.transform.localScale = value ? Vector3.one : nearZeroVector; if (ft != null && !value) { ft.transf.localScale = nearZeroVector; Message(t.text); } } } }

		private readonly int messageFontSize = 20;
		private readonly int dateFontSize = 12;

		private Color textColor = ColorUtils.cyvibexColors[CyvibexColors.White];

		public bool ShowFrom { set { } }

		public bool ShowTail { set { tail.gameObject.SetActive(value); } }

		private ISunText t, dt, ft, ro, rt;
		private SunSprite replyLine;

		private Action<string> _onReplyClick;

		private SunSprite bubble, highlight;
		private Tuple<SunSprite, ISunText> icon;
		private SunSprite tail;

		private static Vector2 tailSize = new Vector2(30f, 15f);

		private ButtonS bs;

		private bool _highlighted = false;
		public bool Highlighted { 
			get { return _highlighted; }
			set {
				_highlighted = value;
				// On, the overlay shows white at 55% alpha; off, it is fully transparent.
				if (highlight != null) highlight.Color = value ? new Color(1f, 1f, 1f, 0.55f) : new Color(1f, 1f, 1f, 0f);
			}
		}

		public static ChatMessage CreateMessage(object obj, Direction dir, string id, DBMessage dbm = null, float viewWidth = 0, string from = null, bool withIcon = false, string replyOn = null, Action<string> onClick = null, Action<string> onReplyClick = null)
		{
			// Strings become text messages and Texture2D or SunSprite objects become image
			// messages; any other object makes the method return null.
			ChatMessage m = new GameObject("Message_" + id).AddComponent<ChatMessage>();

			//define what we get and define type
			if (obj.GetType() == typeof(string)) m._type = Type.Text;
			else if (obj is Texture2D || obj is SunSprite) m._type = Type.Image;
			else return null;

			m._direction = dir;
			m._id = id;
			// A viewWidth of 40 or less keeps the screen width. The bubble may use 75% of the
			// width, so 800 gives 600.
			if (viewWidth > 40) m._viewWidth = viewWidth;
			m.messageMaxWidth = 0.75f * m._viewWidth;

			m.from = from;

			m.replyOn = replyOn;

			// dbm must be set before Message runs, because Message reads and writes its text and
			// timestamps.
			m.dbm = dbm;
			m.Message(obj);

			// The button goes on the bubble, which exists only after Message has run. A long press
			// toggles the highlight.
			m.bs = m.bubble.gameObject.AddComponent<ButtonS>();
			m.bs.SetNotScaleOnClick = true;
			m.bs.gameObject.name = m._id;
			m.bs.SubscribeOnButtonClick(onClick);
			m.bs.SubscribeOnButtonLongClick((s) =>
			{
				m.Highlighted = !m._highlighted;
			});

			m._onReplyClick = onReplyClick;

			return m;
		}

		public static ChatMessage CreateUtilityBubble(string msg, float viewWidth = 0)
		{
			// The utility bubble is laid out as text, then forced to half the view width and 25
			// high. It is centred by setting x to 0 after the Size setter has shifted it, and its
			// tail is hidden.
			ChatMessage m = new GameObject("utility").AddComponent<ChatMessage>();

			m._id = SunId.GetUUID();
			m._type = Type.Utility;

			if (viewWidth > 40) m._viewWidth = viewWidth;
			m.messageMaxWidth = 0.75f * m._viewWidth;

			m.dbm = new DBMessage("utility");
			
			m.Message(msg);
			m.t.color = ColorUtils.cyvibexColors[CyvibexColors.DarkBrown];

			m.bubble.Color = ColorUtils.cyvibexColors[CyvibexColors.BrownTransp];

			m.t.alignment = TextAnchor.MiddleCenter;
			m.Size = new Vector2(0.5f * m._viewWidth, 25f);
			var temp = m.bubble.transform.localPosition;
			temp.x = 0;
			m.bubble.transform.localPosition = temp;
			m.ShowTail = false;
			return m;
		}

		/// <summary>
		/// Picks a layout from the object's runtime type. Texts and sprites are created only when
		/// missing, so running it again on an edit updates the same children.
		/// </summary>
		void Message(object obj)
		{
			//defince type
			System.Type objType = obj.GetType();
			if (objType == typeof(string))
			{
				if (bubble == null)
					bubble = SunSprite.CreateSpriteFromAtlas("MessageBubble", transform, new Vector2(100, 100), "ButtonIconsAtlas", "circleR16", true, false, anchor: TaskUtils.Anchor.MiddleCenter);
				bubble.Color = (_direction == Direction.Out) ? ColorUtils.cyvibexColors[CyvibexColors.Yellow] : ColorUtils.HexToColor("544940");

				float timeOffset = 0;
				float msgLineWidth = 0;
				// Text may be as wide as the maximum width minus one padding, but the bubble is
				// never narrower than 80.
				float msgContainerWidth = messageMaxWidth - padding;
				float minWidth = 80;

				//caption
				if(t == null)
				{
					t = UTextCreate.CreateUiTextGO(bubble.gameObject, "Text");
					t.alignment = TextAnchor.MiddleLeft;
					t.FontSize(messageFontSize);
					t.NotBoxColliderForAllTextOnTextLink = true;
					t.color = textColor;
				}

				t.TextContainerSize = new Vector2(msgContainerWidth, 60);
				// The shown text is also written to the record, so dbm.text always matches the
				// caption.
				t.text = dbm.text = (string)obj;

				// The line width starts at the caption's natural width, capped to the container
				// width; the date, sender and reply texts can widen it later, up to the same cap.
				msgLineWidth = Mathf.Min(t.preferredWidth, msgContainerWidth);

				//date
				if (dt == null) dt = UTextCreate.CreateUiTextGO(bubble.gameObject, "Date");
				// The date appears only when the record has an update time. It shows the short
				// time, with "edited" and either "today" or the month and day in front of it once
				// the message has been edited.
				if (dbm.updated_at > 0)
				{
					dt.TextContainerSize = new Vector2(msgContainerWidth, 40);
					dt.alignment = TextAnchor.MiddleRight;
					dt.FontSize(dateFontSize);
					dt.text = UpdatedAt.ToString("t", L10n.Localization.currentCultureInfo);
					if (dbm.edited > 0) dt.text = (L10n.Localization.Translate("edited") + " " + (UpdatedAt.Date == DateTime.Now.Date ? L10n.Localization.Translate("today") : UpdatedAt.ToString("m", L10n.Localization.currentCultureInfo))) + " " + dt.text;
					dt.color = textColor * new Vector4(1, 1, 1, 0.7f);
					if (dt.preferredWidth > msgLineWidth) msgLineWidth = Mathf.Min(dt.preferredWidth, msgContainerWidth);
				}

				//from
				if (ft == null && !string.IsNullOrEmpty(from) && _direction != Direction.Out)
				{
					ft = UTextCreate.CreateUiTextGO(bubble.gameObject, "From");
					ft.TextContainerSize = new Vector2(msgContainerWidth, 0);
					ft.alignment = TextAnchor.MiddleLeft;
					ft.FontSize(dateFontSize + 4);
					ft.color = textColor * new Vector4(1, 1, 1, 0.7f);
					ft.text = from;

					if (ft.preferredWidth > msgLineWidth) msgLineWidth = Mathf.Min(ft.preferredWidth, msgContainerWidth);
				}

				// One padding of horizontal indent leaves room for the reply bar beside the quoted
				// texts.
				float replyHeight = 1 * padding;
				//reply on
				if (!string.IsNullOrEmpty(dbm.reply_on) && !string.IsNullOrEmpty(dbm.reply_quote))
				{
					// The reply block needs both the reply id and the quote. Its texts are set
					// only when first created, and braces are stripped from the quote.
					if (ro == null)
                    {
						ro = UTextCreate.CreateUiTextGO(bubble.gameObject, "ReplyOn", true);
						ro.TextContainerSize = new Vector2(msgContainerWidth - replyHeight, 20);
						ro.FontSize(Mathf.Max(messageFontSize - 5, 14));
						ro.fontStyle = UnityEngine.FontStyle.Normal;
						ro.color = ColorUtils.cyvibexColors[_direction == Direction.Out ? CyvibexColors.Brown : CyvibexColors.LightYellow] * new Vector4(1, 1, 1, 0.75f);
						ro.alignment = TextAnchor.UpperLeft;
						ro.text = L10n.Localization.Translate("ReplyOn") + " " + replyOn;
					}

					if (ro.preferredWidth + replyHeight > msgLineWidth) msgLineWidth = Mathf.Min(ro.preferredWidth,ro.TextContainerSize.x) + replyHeight;

					if (rt == null)
                    {
						rt = UTextCreate.CreateUiTextGO(bubble.gameObject, "ReplyText", true);
						rt.TextContainerSize = new Vector2(msgContainerWidth - replyHeight, 30);
						rt.FontSize(messageFontSize);
						rt.color = ro.color;
						rt.alignment = TextAnchor.UpperLeft;
						rt.text = dbm.reply_quote.Replace("{", "").Replace("}","");
					}

					if (rt.preferredWidth + replyHeight > msgLineWidth) msgLineWidth = Mathf.Min(rt.preferredWidth, rt.TextContainerSize.x) + replyHeight;
				}

				msgLineWidth = Mathf.Max(minWidth, msgLineWidth);
				float messageHeight = 0;

				t.text = dbm.text;
				// The caption is resized to the final line width so that preferredHeight reflects
				// the wrapped height; each visible part then adds its height.
				t.TextContainerSize = new Vector2(msgLineWidth, t.preferredHeight);
				messageHeight = t.TextContainerSize.y;

				if (ft != null && ft.transf.localScale.y > 0.01f)
				{
					ft.TextContainerSize = new Vector2(msgLineWidth, ft.preferredHeight);
					messageHeight += ft.TextContainerSize.y;
				}
				if (dt != null && dbm.updated_at > 0)
				{
					dt.TextContainerSize = new Vector2(msgLineWidth, dt.preferredHeight);
					messageHeight += dt.TextContainerSize.y;

					var preferredWidthDate = dt.preferredWidth;

					//checking if there is a space for a date in the message's last line
					Bounds boundsLastLine = t != null && t.text.Length > 1 ? t.GetPhraseBounds(t.text.Length - 1, t.text.Length - 1) : new Bounds();
					// The date shares the caption's last line when that line's right end plus the
					// date width plus padding is under half the container width (container 300,
					// end 40, date 60, padding 20 gives 120 < 150). Otherwise the caption is
					// raised and the bubble grows by half the date height.
					if (boundsLastLine.max.x + preferredWidthDate + padding < t.TextContainerSize.x / 2)
						timeOffset = 0.65f * padding;
					else
					{
						timeOffset = dt.preferredHeight / 2 + 0.95f * padding;
						messageHeight += dt.preferredHeight / 2;
					}
				}
				if(ro != null && rt != null)
				{
					ro.TextContainerSize = new Vector2(msgLineWidth - replyHeight, ro.TextContainerSize.y);
					rt.TextContainerSize = new Vector2(msgLineWidth - replyHeight, rt.TextContainerSize.y);
					messageHeight += ro.TextContainerSize.y + rt.TextContainerSize.y;
				}

				// The final width is clamped between 80 and the container width, then one padding
				// is added.
				Size = new Vector2(Mathf.Max(minWidth, Mathf.Min(msgContainerWidth, msgLineWidth)) + padding, messageHeight);

				// The caption sits at the bottom, raised by timeOffset; the sender sits at the top
				// and the date at the bottom.
				t.transf.localPosition = new Vector3(0, -Size.y / 2 + t.TextContainerSize.y / 2 + timeOffset, -0.1f);
				if (ft != null)
					ft.transf.localPosition = new Vector3(0, Size.y / 2 - ft.TextContainerSize.y / 2 - 0.10f * padding, 0);
				if (dt != null) dt.transf.localPosition = dt.transf.localPosition = new Vector3(0, -Size.y / 2 + dt.TextContainerSize.y / 2 + 0.3f * padding, -0.1f);
				if(ro != null && rt != null)
                {
					TextUtils.TruncateText(rt, rt.TextContainerSize.x);
					// The reply block goes under the sender label if it is visible, otherwise 0.3
					// padding below the top.
					ro.transf.localPosition = new Vector3(replyHeight / 2, (_msgSize.y - ro.TextContainerSize.y - padding) / 2 - (ft != null && ft.transf.localScale.y > 0.01f ? ft.TextContainerSize.y : 0.30f * padding), -0.1f);
					rt.transf.localPosition = new Vector3(replyHeight / 2, ro.transf.localPosition.y - (ro.TextContainerSize.y + rt.TextContainerSize.y) / 2, -0.1f);

					// A thin bar is drawn left of the quote. Its collider is widened to the quote
					// width and shifted right, so tapping the quote passes reply_on to the reply
					// callback.
					if (replyLine == null)
						replyLine = SunSprite.CreateSpriteFromCollection("line", bubble.transform, new Vector2(3, ro.TextContainerSize.y + rt.TextContainerSize.y - 0.35f * padding), "FrameCollection", "primitiv_9s", true);
					replyLine.Color = rt.color;
					replyLine.transform.localPosition = new Vector3(ro.transf.localPosition.x - ro.TextContainerSize.x / 2 - padding / 2, (ro.transf.localPosition.y + rt.transf.localPosition.y) / 2, -0.1f);
					var replyColdier = replyLine.GetComponent<BoxCollider>();
					replyColdier.size = new Vector3(rt.TextContainerSize.x, replyLine.Size.y, 1);
					replyColdier.center = new Vector3(replyColdier.size.x / 2, 0, 0);
					var replyButton = replyLine.gameObject.AddComponent<ButtonS>();
					replyButton.SetNotScaleOnClick = true;
					replyButton.SubscribeOnButtonClick((int n) =>
					{
						_onReplyClick?.Invoke(dbm.reply_on);
					});
				}
				// Outgoing bubbles go against the right edge and incoming ones against the left,
				// one padding in; view 800, width 300 and padding 20 give x = ±230.
				float offset = _viewWidth / 2 - Size.x / 2 - padding;
				bubble.transform.localPosition = new Vector3(Output ? offset : -offset, 0, -1);

				t.text = dbm.text;

				if (highlight == null) highlight = SunSprite.CreateSpriteFromCollection("MessageHightlight", transform, new Vector2(_viewWidth, _msgSize.y + padding / 2), "FrameCollection", "primitiv_9s", false);
				highlight.Color = Color.clear;
				highlight.transform.localPosition = new Vector3(0, 0, -0.5f);

				var bubbleCollider = bubble.GetComponent<BoxCollider>();
				// The collider spans the full row width and is moved back to the row centre by
				// negating the bubble's x, so a tap anywhere in the row hits the message.
				bubbleCollider.size = new Vector3(_viewWidth, bubbleCollider.size.y, bubbleCollider.size.z);
				bubbleCollider.center = new Vector3(-bubble.transform.localPosition.x, 0, 0);

				if (tail == null) tail = SunSprite.CreateSpriteFromCollection("Tail", bubble.transform, tailSize, "FrameCollection", "bubbleTail");
				tail.Color = bubble.Color;
				// The tail sits at the bottom outer corner and is rotated 225° for outgoing
				// messages and 135° for incoming ones.
				tail.transform.localPosition = new Vector3((bubble.Size.x / 2 - 0.485f * padding) * (_direction == Direction.Out ? 1 : -1),
					-bubble.Size.y / 2 + 0.485f * padding, 0.1f);
				tail.transform.eulerAngles = new Vector3(0, 0, 180 + 45 * (_direction == Direction.Out ? 1 : -1));

			}
			else if (objType == typeof(Texture2D))
			{
				Texture2D texture = (Texture2D)obj;
				// Wide images are scaled down to the maximum width, keeping the aspect ratio;
				// 1200×600 with a maximum of 600 gives k = 0.5 and 600×300.
				float k = texture.width > messageMaxWidth ? messageMaxWidth / texture.width : 1;
				Vector2 size = new Vector2(texture.width, texture.height) * k;
				if (bubble == null)
					bubble = SunSprite.CreateSpriteFromTexture("Image", (transform), size, texture, true, false);
				float offset = _viewWidth / 2 - bubble.Size.x / 2 - padding;
				bubble.transform.localPosition = new Vector3(Output ? offset : -offset, 0, -1);
				_msgSize = size;
			}
			else if (objType == typeof(SunSprite))
			{
				// A given sprite becomes the bubble itself; it is reparented and keeps its own
				// size.
				bubble = (SunSprite)obj;
				float offset = _viewWidth / 2 - bubble.Size.x / 2 - padding;
				bubble.transform.SetParent(transform);
				bubble.transform.localPosition = new Vector3(Output ? offset : -offset, 0, -1);
				_msgSize = bubble.Size;
			}

			// Incoming messages with a sender get an avatar left of the bubble, aligned to its
			// bottom, and the bubble moves right by the avatar width plus half a padding.
			if (!string.IsNullOrEmpty(from) && !Output)
			{
				if(icon == null)
                {
					icon = ChatView.CreateAvatarIcon(from, new Vector2(45,45));
				}
				
				icon.Item1.transform.SetParent(bubble.transform);
				icon.Item1.transform.localPosition = new Vector3(- (bubble.Size.x + icon.Item1.Size.x + padding) / 2, (-bubble.Size.y + icon.Item1.Size.y) / 2, 0);
				bubble.transform.localPosition += new Vector3(icon.Item1.Size.x + padding / 2, 0, 0);
			}
		}
	}
}
