using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using Cyvibex.IO;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// Chat room view object with inheritance from ChatView.
	/// </summary>
	internal class ChatRoom : ChatView
	{
		public enum ChatRoomType
        {
			Public,
			Private
        }

		public enum ConfirmMode
        {
			Send,
			Edit,
        }

		public ChatRoomType chatRoomType = ChatRoomType.Private;
		private ConfirmMode mode;
		private ButtonS_UI[] msgUtilsBtns;
		private SunSprite chatOverlay;
		private ButtonS_UI chatSettingsBtn;

		public Dictionary<string, string> members = new Dictionary<string, string>();
		private readonly List<ChatMessage> messagesList = new List<ChatMessage>();
		private int _taskId = -1;
		private List<ButtonS_UI> chatRoomButtons = new List<ButtonS_UI>();
		private string lastFrom = "";

		private static Color[] membersColors =
        {
			ColorUtils.HexToColor("EBA80A"),
			ColorUtils.HexToColor("F4B5D7"),
			ColorUtils.HexToColor("FF9A00"),
			ColorUtils.HexToColor("B786FF"),
			ColorUtils.HexToColor("7FE8BE"),
			ColorUtils.HexToColor("85C9FA"),
			ColorUtils.HexToColor("A2E15B"),
		};
		private static Color deletedUserColor = new Color(1f, 1f, 1f, 0.7f);
		
		private bool isMember;
		private bool extendedHeader;
		private ISunText description;
		private DateTime lastMessageDate;
		private int lastMessageModified;
		private static int deltaMinutesToShowIcon = 15;
		private bool chooseMode;
		private SunSprite[] _chooseItems;
		private float choosePanelHeight;
		private static float animDuration = 0.3f;
		private bool utilBtnsShown;

		public int MessagesCount
        {
            get { return messagesList.Count; }
        }
        public ChatMessage GetMessage(int idx)
        {
            return messagesList[idx < MessagesCount ? idx : 0];
        }
        public ChatMessage GetMessage(string id)
        {
            int idx = messagesList.FindLastIndex(m => m.Id == id);
            return idx >= 0 ? messagesList[idx] : null;
        }

        /// <summary>
        /// Highlight message acording to message ID.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="highlighted">If set to <c>true</c> highlighted.</param>
		public void HighlightMessage(string messageId, bool highlighted = true)
        {
            ChatMessage cm = GetMessage(messageId);
            if (cm != null) cm.Highlighted = highlighted;
        }

		public int TaskId
        {
            get { return _taskId; }
        }

        /// <summary>
        /// Create ChatView with this chat UI header title and icon.
        /// </summary>
        /// <param name="title">Chat title.</param>
        /// <param name="icon">Chat icon.</param>
		public void ShowChat(int taskId, string title, Texture2D icon = null)
        {
            if (view == null)
            {
                this.view =
            CreateView(title, icon, CyvibexController.ButtonTypes.UpArrow, OnConfirmClick);
            }
            else
            {
                this.title.text = title;
            }
            _taskId = taskId;
            SetHeaderHeight(this.title.preferredHeight);

            if (DBUtils.currentRoom != null && Flags.HasFlag(Flag.SettingsBtn))
            {
                Vector2 btnSize = new Vector2(40, 40);

                chatSettingsBtn = 
				ButtonS_UI.CreateButtonS(topArea.transform,
                                         new Vector3((CyvibexController.ScreenWidth - btnSize.x) / 2f - CyvibexController.padding, 0.0f, -0.1f),
                                         CyvibexController.ButtonTypes.GroupV, btnSize, CyvibexController.ButtonColors.Red, "", 0, false, "");

				chatSettingsBtn.ButtonColor = new Color();
                chatSettingsBtn.IconSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmBrown] * new Vector4(1, 1, 1, 0.65f);
                chatSettingsBtn.IconSprite.transform.localScale = new Vector3(0.7f, 0.7f, 1);

                chatSettingsBtn.SubscribeOnButtonClick((n) => {
                    ShowChatSettings(!extendedHeader);
                });

                isMember = DBUtils.currentUser.groups.ContainsKey(DBUtils.currentRoom.Id);
                if (!isMember)
				{
					ShowChatSettings(true);
					HideInputPanel(true);
				}
            }
        }

		private void ShowChatSettings(bool show)
        {
            if (show)
            {
                if (DBUtils.currentRoom != null)
                {
                    float height = title.preferredHeight / 2f;
                    if (!string.IsNullOrEmpty(DBUtils.currentRoom.description))
                    {
                        
                        description = UTextCreate.CreateUiTextGO(topArea.gameObject, "Description");
                        description.TextContainerSize = new Vector2(0.9f * TopAreaSize.x, 40);
                        description.FontSize(24);
                        description.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                        description.text = DBUtils.currentRoom.description;

                        height += description.preferredHeight / 2f;
                        description.transf.localPosition = new Vector3(0, -height, 0.0f);
                        height += description.preferredHeight / 2f + CyvibexController.padding;
                    }

                    if (DBUtils.currentRoom.type == DBChatRoom.ChatRoomType.Public)
                    {
                        Vector2 btnSize = new Vector2(0.6f * TopAreaSize.x, 40);
                        height += CyvibexController.padding + btnSize.y / 2f;
                        var locLeave = Localization.Translate("leaveGroup");
                        var locJoin = Localization.Translate("joinGroup");
						
                        var btn = ButtonS_UI.CreateButtonS(
                                topArea.transform,
                                new Vector3(0, -height, 1f),
                                CyvibexController.ButtonTypes.NoIcon,
                                btnSize,
                                isMember ? CyvibexController.ButtonColors.Gray : CyvibexController.ButtonColors.Blue,
                                isMember ? locLeave : locJoin);

                        btn.SubscribeOnButtonClick(n => {
                            if (isMember)
                                DBUtils.currentUser.groups.Remove(DBUtils.currentRoom.Id);
                            else
                            {
                                if (!DBUtils.currentUser.groups.ContainsKey(DBUtils.currentRoom.Id))
                                {
                                    DBUtils.currentUser.groups.Add(DBUtils.currentRoom.Id, 0);
                                    ShowChatSettings(false);
                                }
                            }
                            DBUtils.UpdateUser(
							DBUtils.currentUser,
							() => {
									if (!DBUtils.currentRoom.members.ContainsKey(DBUtils.currentUser.Id))
									{
										DBUtils.currentRoom.members.Add(DBUtils.currentUser.Id, 0);
										DBUtils.UpdateChatRoom(DBUtils.currentRoom);
									}
									isMember = !isMember;
									if (btn != null)
									{
										btn.ButtonCaptionText = isMember ? locLeave : locJoin;
										btn.FadeButtonColor(isMember ? CyvibexController.ButtonColors.Gray : CyvibexController.ButtonColors.Blue, 0.0f);
									}
									HideInputPanel(!isMember);
								});
                        });
                        chatRoomButtons.Add(btn);
                        height += btnSize.y / 2f + CyvibexController.padding;
                    }
                    height += TopAreaSize.y / 2f;
                    SetHeaderHeight(height);
                }
            }
            else
            {
                if (description != null)
                {
                    Destroy(description.gameObj);
                    description = null;
                }
                foreach (var btn in chatRoomButtons)
                    if (btn != null)
                        Destroy(btn.gameObject);
                SetHeaderHeight(TopAreaSize.y);
            }
            extendedHeader = show;
        }

        protected override void OnKeyboardStatus(float pos, bool hidden)
        {
            base.OnKeyboardStatus(pos, hidden);
            if (!hidden) ShowChatSettings(false);
        }

        private string GetUtilBubbleDateString(DateTime d)
        {
            string format = "m";
            if (d.Year != DateTime.Now.Year)
            {
                format = "dd MMMM yyyy";
            }
            return d.ToString(format, Localization.currentCultureInfo);
        }

        /// <summary>
        /// Adds the message on this instance of Chat UI.
        /// </summary>
        /// <returns>The message.</returns>
        /// <param name="obj">Object can be a piece of text, image (Texture2D).</param>
        /// <param name="dir">Message line.</param>
		/// <param name="dbm">Firebase message record.</param>
		/// <param name="scrollTo">If set to <c>true</c> scroll content to new added message.</param>
        public string AddMessage(object obj, ChatMessage.Direction dir = ChatMessage.Direction.Out, DBMessage dbm = null, bool scrollTo = true)
        {
            if (chatScroller == null) return null;

            bool highlight = _taskId > 0 && dbm != null && (dbm.task_id == _taskId || dbm.reply_task_id == _taskId);
            if (Flags.HasFlag(Flag.Reply))                 
                if (!highlight) return string.Empty;

            var customCaption = (chatRoomType == ChatRoomType.Public && dbm != null) ? members.ContainsKey(dbm.from) ? members[dbm.from] : 
                                                                                                                    (dbm.from == DBUtils.TaskWizardId ? "Task Wizard" : Localization.Translate("Deleted user")) : null;
            var needCaption = (chatRoomType == ChatRoomType.Public && dir == ChatMessage.Direction.In);

            string replyCaption = Localization.Translate("Deleted user");
            if (dbm != null)
            {
                replyCaption = members.ContainsKey(dbm.reply_user)
                    ? members[dbm.reply_user]
                    : (dbm.reply_user == DBUtils.TaskWizardId ? "Task Wizard" : Localization.Translate("Deleted user"));
            }

            ChatMessage cm = ChatMessage.CreateMessage(obj, dir, dbm == null ? SunId.GetUUID(SunId.UUIDVersion.Sequential) : dbm.Id, dbm,
                                                       _chatSize.x, customCaption, needCaption, replyCaption, OnMessageClick,
                                                       dbm != null ? (id) => { ScrollToMessage(id); } : (Action<string>)null);

            if (cm != null)
            {
                if (cm.CreatedAt.DayOfYear != lastMessageDate.DayOfYear)
                {
                    ChatMessage cut = ChatMessage.CreateUtilityBubble(GetUtilBubbleDateString(cm.CreatedAt), _chatSize.x);
                    cut.transform.SetParent(chatScroller.ContentObject.transform);
                    if (messagesList.Count == 0)
                    {
                        cut.transform.localPosition = new Vector3(0f, cm.Size.y - contentHeight + cut.Size.y / 2f + CyvibexController.padding, -1f);
                    }
                    else
                    {
                        cut.transform.localPosition = new Vector3(0f, -cut.Size.y / 2f - CyvibexController.padding - contentHeight, -1f);
                        contentHeight += cut.Size.y + 2f * CyvibexController.padding;
                    }
                    messagesList.Add(cut);
                }

                if (needCaption && dbm != null)
                {
                    TimeSpan delta = new TimeSpan(cm.CreatedAt.Ticks - lastMessageDate.Ticks);
                    cm.EnableIcon = (dbm.from != lastFrom) || (delta.TotalSeconds > deltaMinutesToShowIcon * 60);
                    cm.FromTextColor = GetMemberColor(dbm.from);
                }
                if (dbm != null) lastFrom = dbm.from;

                cm.transform.SetParent(chatScroller.ContentObject.transform);
                if (messagesList.Count == 1 && messagesList[0].MessageType == ChatMessage.Type.Utility)
                {
                    contentHeight -= cm.Size.y;
                }
                cm.transform.localPosition = new Vector3(0, -cm.Size.y / 2f - contentHeight, -1f);

                messagesList.Add(cm);
                lastMessageDate = cm.CreatedAt;
                lastMessageModified = cm.dbm.edited;
                if (!Flags.HasFlag(Flag.Reply))
                    cm.Highlighted = highlight;

                contentHeight += cm.Size.y + CyvibexController.padding / 2f;

                Vector2 nContentSize = new Vector2(_chatSize.x, contentHeight + CyvibexController.padding / 2f);
                chatScroller.UpdateContentSize(nContentSize, true, 0f, 0f);

                if (scrollTo)
                    ScrollTo(cm.transform.localPosition.y, cm.Size.y);
            }

            return cm != null ? cm.Id : null;
        }

        private Color GetMemberColor(string memberId)
        {
            int idx = Array.IndexOf(members.Keys.ToArray<string>(), memberId);
            return (idx >= 0) ? membersColors[idx % membersColors.Length] : deletedUserColor;
        }

        public void InsertOnTop(DBMessage m)
        {
            if (m.type == DBMessage.MessageType.Text)
            {
                InsertOnTop(m.text, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
            }
            else if (m.type == DBMessage.MessageType.TaskMedia)
            {
                Storage.GetTexture(m.path_to_media, (texture) =>
                {
                    InsertOnTop(texture, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
                });
            }
            else if (m.type == DBMessage.MessageType.Sticker)
            {
                Vector2 sStickerSize = new Vector2(128, 128);
                SunSprite sEmoji = SunSprite.CreateSpriteFromCollection("Sticker", transform,
                                                                          sStickerSize, "ChatEmojiCollection", m.text, true);
                InsertOnTop(sEmoji, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
            }
        }

        /// <summary>
        /// Inserts the message on top instance of chat.
        /// </summary>
        /// <returns>The message.</returns>
        /// <param name="obj">Object can be a piece of text, image (Texture2D).</param>
        /// <param name="dir">Message line.</param>
		/// <param name="dbm">Firebase message record.</param>
		/// <param name="scrollTo">If set to <c>true</c> scroll content to new added message.</param>
        public string InsertOnTop(object obj, ChatMessage.Direction dir = ChatMessage.Direction.Out, DBMessage dbm = null, bool scrollTo = true)
        {
            if (chatScroller == null) return null;

            var customCaption = (chatRoomType == ChatRoomType.Public && dbm != null) ? members.ContainsKey(dbm.from) ? members[dbm.from] : 
                                                                                                                       (dbm.from == DBUtils.TaskWizardId ? "Task Wizard" : "Deleted user") : null;
            var needCaption = (chatRoomType == ChatRoomType.Public && dir == ChatMessage.Direction.In);

            string replyCaption = "Deleted user";
            if (dbm != null)
            {
                replyCaption = members.ContainsKey(dbm.reply_user)
                    ? members[dbm.reply_user]
                    : (dbm.reply_user == DBUtils.TaskWizardId ? "Task Wizard" : "Deleted user");
            }

            ChatMessage cm = ChatMessage.CreateMessage(obj, dir, dbm == null ? SunId.GetUUID(SunId.UUIDVersion.Sequential) : dbm.Id, dbm, _chatSize.x,
                                                       customCaption, needCaption, replyCaption, OnMessageClick, dbm != null ? (id) => { ScrollToMessage(id); } : (Action<string>)null);
            if (cm != null)
            {
                float displacement = cm.Size.y + CyvibexController.padding / 2f;
                bool hasCut = true;
                if (messagesList[1].CreatedAt.DayOfYear != cm.CreatedAt.DayOfYear)
                {
                    hasCut = false;
                    ChatMessage cut = ChatMessage.CreateUtilityBubble(GetUtilBubbleDateString(cm.CreatedAt), _chatSize.x);
                    cut.transform.SetParent(chatScroller.ContentObject.transform);
                    cut.transform.localPosition = new Vector3(0f, messagesList[0].transform.localPosition.y + -cut.Size.y / 2f + CyvibexController.padding, -1f);
                    displacement += cut.Size.y + 2f * CyvibexController.padding;
                    messagesList.Insert(0, cut);
                }
                else
                {
                    messagesList[0].transform.localPosition += new Vector3(0f, displacement);
                }
                float newY = messagesList[1].transform.localPosition.y + messagesList[1].Size.y / 2f + cm.Size.y / 2f + CyvibexController.padding / 2f;
                cm.transform.SetParent(chatScroller.ContentObject.transform);
                cm.transform.localPosition = new Vector3(0f, newY, -1f);
                messagesList.Insert(1, cm);
                if (dir == ChatMessage.Direction.In)
                {
                    TimeSpan delta = new TimeSpan(messagesList[2].CreatedAt.Ticks - cm.CreatedAt.Ticks);
                    if (messagesList.Count > 2 && delta.TotalSeconds < deltaMinutesToShowIcon * 60) messagesList[2].EnableIcon = false;
                    cm.FromTextColor = GetMemberColor(dbm.from);
                }

                for (int i = hasCut ? 0 : 1; i < messagesList.Count; i++)
                {
                    Vector3 p = messagesList[i].transform.localPosition;
                    p.y -= displacement;
                    messagesList[i].transform.localPosition = p;
                }

                contentHeight += displacement;
                Vector2 pScroll = chatScroller.Position;
                pScroll.y += displacement;

                Vector2 nContentSize = new Vector2(_chatSize.x, contentHeight + CyvibexController.padding / 2f);
                chatScroller.UpdateContentSize(nContentSize, true, 0f, 0f);
                chatScroller.Position = pScroll;
            }

            return cm != null ? cm.Id : null;
        }

        /// <summary>
        /// Messages the add push handling by sender. Can handle only text messages and Firebase Storage images.
        /// </summary>
        /// <param name="m">Firebase message record.</param>
        public void OnNewDBMessageHandler(DBMessage m)
        {
            if (DBUtils.onNewMessageEndAt == long.MaxValue)
                DBUtils.onNewMessageEndAt = m.created_at;
            
            if (m.created_at >= DBUtils.onNewMessageStartAt)
            {
                DBUtils.onNewMessageStartAt = m.created_at;
                if (m.type == DBMessage.MessageType.Text)
                {
                    AddMessage(m.text, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
                }
                else if (m.type == DBMessage.MessageType.TaskMedia)
                {
                    Storage.GetTexture(m.path_to_media, (Texture2D texture) =>
                    {
                        AddMessage(texture, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
                    });
                }
                else if (m.type == DBMessage.MessageType.Sticker)
                {
                    Vector2 sStickerSize = new Vector2(128, 128);
                    SunSprite sEmoji = SunSprite.CreateSpriteFromCollection("Sticker", transform,
                                                                              sStickerSize, "ChatEmojiCollection", m.text, true);

                    AddMessage(sEmoji, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In, m);
                }
            }
        }

        public SunSprite[] ChooseItems { get { return _chooseItems; } }

        public void AddChoose(ChooseItem[] items, bool shuffle, bool fillSpaces, Action<int, ChatMessage> callback = null)
        {
            _chooseItems = CreateChoose(items, (n) => { if (callback != null) callback(n, replyMessage); });

            if (_chooseItems != null)
            {
                this.chooseMode = true;
                HideInputPanel(true);
                float height = EnableChoosePanel(true, _chooseItems, shuffle, fillSpaces);
                this.choosePanelHeight = Mathf.Clamp(height, 40, bottomAreaMaxHeight);
                ShowBottomPanel(true, choosePanelHeight);
            }
        }

		private Action<DBMessage> OnRemoveMessage;

        public void SubscribeOnRemoveMessage(Action<DBMessage> callback)
        {
            OnRemoveMessage = callback;
        }

        /// <summary>
        /// Remove instance of message by its ID.
        /// </summary>
        /// <param name="messageId">Firebase message ID.</param>
        public bool RemoveMessage(string messageId, bool invokeCallback = true)
        {
            int idx = messagesList.FindLastIndex(m => m.Id == messageId);
            if (idx >= 0)
            {
                ChatMessage cm = messagesList[idx];
                ChatMessage.Type mType = cm.MessageType;
                DBMessage dbm = cm.dbm;
                float displacement = cm.Size.y + ((mType == ChatMessage.Type.Utility) ? 2f * CyvibexController.padding : CyvibexController.padding / 2f);
                Destroy(messagesList[idx].gameObject);
                messagesList.RemoveAt(idx);
                contentHeight -= displacement;

                for (int i = idx; i < messagesList.Count; i++)
                {
                    Vector3 p = messagesList[i].transform.localPosition;
                    p.y += displacement;
                    messagesList[i].transform.localPosition = p;
                }

                Vector2 nContentSize = new Vector2(_chatSize.x, contentHeight + CyvibexController.padding / 2f);
                chatScroller.UpdateContentSize(nContentSize, true, 0f, 0f);

                //Fire OnRemove callback
                if (invokeCallback)
                    if (OnRemoveMessage != null) OnRemoveMessage(dbm);

                if (mType != ChatMessage.Type.Utility) FixUtilityBubbles();

                return true;
            }
            return false;
        }

        private void FixUtilityBubbles()
        {
            ChatMessage prev = null;
            List<string> toRemove = new List<string>();
            foreach (ChatMessage m in messagesList)
            {
                if (prev != null && prev.MessageType == ChatMessage.Type.Utility && m.MessageType == ChatMessage.Type.Utility)
                {
                    toRemove.Add(prev.Id);
                }
                prev = m;
            }
            if (prev != null && prev.MessageType == ChatMessage.Type.Utility)
                toRemove.Add(prev.Id);

            foreach (string id in toRemove)
            {
                RemoveMessage(id, false);
            }

            if (toRemove.Count > 0)
            {
                this.lastMessageDate = messagesList.Count > 0 ? messagesList[messagesList.Count - 1].CreatedAt : new DateTime();
            }
        }

        private void EditMessage(string messageId)
        {
            ChatMessage cm = GetMessage(messageId);
            if (cm != null)
            {
                mode = ConfirmMode.Edit;
                confirmBtn.ButtonType = CyvibexController.ButtonTypes.CheckMark;
                confirmBtn.name = messageId;
                sunInputText.Text = cm.Caption;
                sunInputText.Select();
            }
        }

        private void ReplyMessage(string messageId)
        {
            ChatMessage cm = GetMessage(messageId);
            if (cm != null)
            {
                ShowReplyPanel(cm);
            }
        }

        private ChatMessage replyMessage;

        private void ShowReplyPanel(ChatMessage m)
        {
            this.replyMessage = m;
            if (replyPanel != null)
            {
                if (chooseMode)
                {
                    bottomPanel.transform.localPosition += new Vector3(0, replyPanel.Size.y, 0);
                }
                Destroy(replyPanel.gameObject);
                replyPanel = null;
            }

            Vector2 nSize = new Vector2(_chatSize.x, replyPanelHeight);
            replyPanelShown = true;
            replyPanel = SunSprite.CreateSpriteFromCollection("ReplyPanel", bottomArea.transform, nSize, "FrameCollection", "primitiv_9s",
                                            false, true, 0.0f, 1.0f, TaskUtils.Anchor.UpperCenter);
            replyPanel.Color = Color.clear;
            RectTransform rt = replyPanel.gameObject.AddComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 1f);
            replyPanel.transform.localPosition = new Vector3(0, 0, -1f);
            UpdateBottomAreaHeight();
            if (chooseMode)
            {
                replyPanel.transform.localPosition += new Vector3(0, 0, -15f);
                bottomPanel.transform.localPosition -= new Vector3(0, replyPanel.Size.y, 0);
            }

            Vector2 closeBtnSize = new Vector2(30, 30);
            ButtonS_UI closeBtn = ButtonS_UI.CreateButtonS(
                replyPanel.transform, new Vector3((_chatSize.x / 2f - closeBtnSize.x / 2f - CyvibexController.padding), -closeBtnSize.y / 2f, -1f),
                CyvibexController.ButtonTypes.Close, closeBtnSize, CyvibexController.ButtonColors.Blue, "");
            closeBtn.SubscribeOnButtonClick(n => { HideReply(); });

            float iconOffsetX = 50.0f;

            ISunText replyOnTitle = UTextCreate.CreateUiTextGO(replyPanel.gameObject, "ReplyOn");
            replyOnTitle.TextContainerSize = new Vector2(_chatSize.x - (2 * CyvibexController.padding) - iconOffsetX, 30f);
            replyOnTitle.FontSize(20);
            replyOnTitle.fontStyle = FontStyle.Normal;
            replyOnTitle.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            replyOnTitle.alignment = TextAnchor.UpperLeft;
            replyOnTitle.text = Localization.Translate("ReplyOn") + " " + (members.ContainsKey(m.dbm.from) ? members[m.dbm.from] : "Task Wizard");
            replyOnTitle.transf.localPosition = new Vector3(iconOffsetX/2f, -replyOnTitle.TextContainerSize.y / 2, -1f);

            ISunText replyMsg = UTextCreate.CreateUiTextGO(replyPanel.gameObject, "ReplyText");
            replyMsg.TextContainerSize = new Vector2(_chatSize.x - (2 * CyvibexController.padding) - iconOffsetX, 30f);
            replyMsg.FontSize(20);
            replyMsg.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            replyMsg.alignment = TextAnchor.UpperLeft;
            replyMsg.text = m.Caption.Replace('\n', ' ').Replace("{", "").Replace("}", "");
            TextUtils.TruncateText(replyMsg, replyMsg.TextContainerSize.x);
            replyMsg.transf.localPosition = new Vector3(iconOffsetX /2f, -replyOnTitle.TextContainerSize.y - replyMsg.TextContainerSize.y / 2, -1f);

            SunSprite resultBg = SunSprite.CreateSpriteFromCollection("bg", replyPanel.transform,
                                                                           new Vector2(_chatSize.x - CyvibexController.padding, replyPanelHeight), 
                                                                           "FrameCollection", "primitiv_9s", false);
            resultBg.transform.localPosition = new Vector3(0, -resultBg.Size.y / 2, 0);
            resultBg.Color = Color.clear;

            SunSprite replyIcon = SunSprite.CreateSpriteFromCollection("icon", resultBg.transform,
                                                                            new Vector2(25, 25), "FrameCollection", "replyIcon", false,
                                                                            false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, true);
            replyIcon.transform.localPosition = new Vector3(-resultBg.Size.x / 2f + replyIcon.Size.y / 2f + CyvibexController.padding, 0, -0.1f);
            replyIcon.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
        }

        private void HideReply()
        {
            replyMessage = null;
            replyPanelShown = false;
            if (chooseMode) bottomPanel.transform.localPosition += new Vector3(0, replyPanel.Size.y, 0);
            Destroy(replyPanel.gameObject);
            replyPanel = null;
            if (KeyboardHidden)
            {
                UpdateBottomAreaHeight();
            }
            else
            {
#if UNITY_IOS || UNITY_ANDROID
            if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
                OnKeyboardShown(keybPos);
#endif
            }
        }

        protected override void OnStickerPanel(bool shown)
        {
            if (shown && replyPanelShown)
                HideReply();
        }

        public void ScrollToMessage(string id)
        {
            int idx = messagesList.FindIndex((m) => m.Id == id);
            if (idx >= 0)
            {
                ChatMessage msg = messagesList[idx];
                msg.Highlighted = true;
                float offset = _scrollViewSize.y - msg.Size.y / 2f - CyvibexController.padding / 2f;
                float scrollingTo = msg.transform.localPosition.y + offset;
                if (contentHeight > _scrollViewSize.y)
                    chatScroller.AnimToPos(new Vector2(0f, -scrollingTo), 0.18f, false, Ease.Linear);
            }
        }

        private Action<string, string, ConfirmMode, ChatMessage> OnConfirm;

        public void SubscribeOnConfirmButton(Action<string, string, ConfirmMode, ChatMessage> callback)
        {
            OnConfirm = callback;
        }
        private void OnConfirmClick(string messageId)
        {
            if (Paused) return;

            if (!string.IsNullOrEmpty(sunInputText.Text.Trim()))
            {
                if (mode == ConfirmMode.Edit)
                {
                    EditMessage(messageId, sunInputText.Text);
                    confirmBtn.ButtonType = CyvibexController.ButtonTypes.UpArrow;
                }
                foreach (ChatMessage m in messagesList) m.Highlighted = false;
                if (OnConfirm != null) OnConfirm(messageId, sunInputText.Text, mode, replyMessage);
                sunInputText.Text = "";
                replyMessage = null;
            }
            if (replyPanelShown) HideReply();
            ShowBottomPanel(false, ChatView.defaultBottomHeight);
            mode = ConfirmMode.Send;
        }

        protected override void OnStickerSelect(string unicode)
        {
            if (!Paused)
                DBUtils.InsertMessage(DBUtils.currentRoom, unicode, _taskId, DBUtils.currentUser.Id, DBMessage.MessageType.Sticker);
        }

        /// <summary>
        /// Edit ChatMessage with specific ID change old text with new one.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="text">Changed message text</param>
        public void EditMessage(string messageId, string text)
        {
            int idx = messagesList.FindLastIndex(m => m.Id == messageId);
            if (idx >= 0)
            {
                ChatMessage msg = messagesList[idx];
                float prevHeight = msg.Size.y;
                msg.Caption = text;
                float displacement = (prevHeight - msg.Size.y);
                msg.transform.localPosition = new Vector3(msg.transform.localPosition.x, msg.transform.localPosition.y + displacement / 2f, -1f);
                for (int i = idx + 1; i < messagesList.Count; i++)
                {
                    Vector3 p = messagesList[i].transform.localPosition;
                    p.y += displacement;
                    messagesList[i].transform.localPosition = p;
                }

                contentHeight -= displacement;

                Vector2 nContentSize = new Vector2(_chatSize.x, contentHeight + CyvibexController.padding / 2f);
                chatScroller.UpdateContentSize(nContentSize, true, 0f, 0f);
            }
        }
        
        private void OnMessageLongPress(string messageId)
        {
        }

        private void OnMessageClick(string messageId)
        {
            if (chatScroller.IsScrolling || !KeyboardHidden || Paused) return;
            
            Vector2 btnSize = new Vector2(40, 40);

            ChatMessage m = GetMessage(messageId);
            if (m != null)
            {
                Vector3 displacement = m.transform.position;
                displacement.x = m.bubblePos.x;
                displacement.y += m.Size.y / 2f + btnSize.y / 2f - CyvibexController.padding;
                //Message util buttons instance not allowed to create under Top Area
                if (displacement.y + btnSize.y / 2f - CyvibexController.padding >
                    topArea.transform.position.y - TopAreaSize.y / 2f) return;

                if (m.Size.x / 2 < btnSize.x)
                {
                    int delta = m.Output ? -1 : 1;
                    displacement.x += delta * (btnSize.x - m.Size.x / 2);
                }

                List<CyvibexController.ButtonTypes> types = new List<CyvibexController.ButtonTypes>();
                if (m.Output && Flags.HasFlag(Flag.EditSelf))
                {
                    if ((new DateTime(FirebaseAuthUtils.ServerTime) - m.CreatedAt).TotalMinutes < selfMessageEditAbilityTimeout)
                        types.Add(CyvibexController.ButtonTypes.EditPen);
                }
                if (Flags.HasFlag(Flag.Reply))
                {
                    if (m.dbm.type == DBMessage.MessageType.Text)
                    {
                        types.Add(CyvibexController.ButtonTypes.Reply);
                    }
                }
                if (m.Removable)
                {
                    bool income = (!m.Output && Flags.HasFlag(Flag.RemoveIncome) && m.dbm.from != DBUtils.TaskWizardId);
                    bool wizard = (!m.Output && Flags.HasFlag(Flag.RemoveWizard) && m.dbm.from == DBUtils.TaskWizardId);
                    bool self = (m.Output && Flags.HasFlag(Flag.RemoveSelf) && (new DateTime(FirebaseAuthUtils.ServerTime) - m.CreatedAt).TotalMinutes < selfMessageRemoveAbilityTimeout);
                    bool teacher = m.Output && User.IsTeacher;
                    if (income || wizard || self || teacher)
                        types.Add(CyvibexController.ButtonTypes.Bin);
                }

                if (types.Count > 0)
                {
                    msgUtilsBtns = CreateMessageUtilBtns(transform.InverseTransformPoint(displacement), btnSize, types.ToArray(), messageId);
                    chatOverlay = TaskUtils.OverlayFadeIn(transform, msgUtilsBtns[0].transform.localPosition.z + 1, 0.15f, animDuration);
                    utilBtnsShown = true;
                }
            }
        }

        private ButtonS_UI[] CreateMessageUtilBtns(Vector3 lPos, Vector2 btnSize, CyvibexController.ButtonTypes[] types, string messageId)
        {
            int btnCount = types.Length;
            ButtonS_UI[] resultBtns = new ButtonS_UI[btnCount];
            float btnsTotalWidth = btnSize.x + CyvibexController.padding / 2f;
            float finalWidth = btnCount > 1 ? (btnCount * btnsTotalWidth) : btnSize.x;
            //Calculate displacement if reach out of bounds
            float displacement = -Math.Sign(lPos.x) * (((Mathf.Abs(transform.TransformPoint(lPos).x) + (finalWidth / 2f)) > (CyvibexController.ScreenWidth / 2f)) ?
                                                        (Mathf.Abs(transform.TransformPoint(lPos).x) + (finalWidth / 2f)) - (CyvibexController.ScreenWidth / 2f) : 0f);
            for (int i = 0; i < btnCount; i++)
            {
                resultBtns[i] = ButtonS_UI.CreateButtonS(
                    transform,
                    new Vector3(displacement + lPos.x - (finalWidth / 2f) + (btnsTotalWidth / 2f) + (i * btnsTotalWidth), lPos.y, lPos.z - 200f),
                    types[i],
                    btnSize,
                    CyvibexController.ButtonColors.Blue,
                    "");
                resultBtns[i].name = messageId;
                resultBtns[i].enabled = false;
                resultBtns[i].transform.localScale = CyvibexController.nearZeroVector;
                resultBtns[i].SubscribeOnButtonClick((str, t) => OnMessageUtilButton(str, t));
                ButtonS_UI btn = resultBtns[i];
                resultBtns[i].transform.DOScale(Vector3.one, animDuration).OnComplete(() => { btn.enabled = true; });
            }
            return resultBtns;
        }
        private void OnMessageUtilButton(string messageId, CyvibexController.ButtonTypes type)
        {
            switch (type)
            {
                case CyvibexController.ButtonTypes.Bin:
                    RemoveMessage(messageId);
                    break;
                case CyvibexController.ButtonTypes.EditPen:
                    EditMessage(messageId);
                    break;
                case CyvibexController.ButtonTypes.Reply:
                    ReplyMessage(messageId);
                    break;
            }
            HideMessageUtilBtns(0.6f * animDuration);
        }

        private void HideMessageUtilBtns(float duration)
        {
            TaskUtils.OverlayFadeOut(chatOverlay, duration, () => utilBtnsShown = false);
            foreach (ButtonS_UI btn in msgUtilsBtns)
            {
                if (btn != null)
                    btn.transform.DOScale(CyvibexController.nearZeroVector, duration).OnComplete(() => Destroy(btn.gameObject));
            }
        }

        protected override void Update()
        {
            base.Update();
            if (Paused) return;
            //Keyboard
            if (sunInputText != null && sunInputText.IsSelected)
            {
                sunInputText.UpdateInputText();
            }
            //Outside click for UI conrols
            if ((chatOverlay != null || BottomPanelShown) && InputS.GetMouseButtonDown(0))
            {
                RaycastHit hit = new RaycastHit();
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance))
                {
                    if (chatOverlay != null && utilBtnsShown && hit.collider.name.Contains("Overlay"))
                    {
                        HideMessageUtilBtns(0.6f * animDuration);
                    }
                    else if (BottomPanelShown && hit.collider.name.Contains("oMaskTk2dTop"))
                    {
                        ShowBottomPanel(false, 180f);
                    }
                }
            }
            //Handling received messages
            if (didScrollingOrAnimating)
                CheckViewed();
        }

        private Action<string> onMessageViewed;

		public void OnViewMessage(Action<string> callback)
        {
            onMessageViewed = callback;
        }

        public void CheckViewed()
        {
            bool exitFast = false;
			foreach (ChatMessage cm in messagesList)
			{
				bool isVisible = CheckMessageVisibility(cm);
				if (isVisible && cm.MessageType != ChatMessage.Type.Utility &&
				    cm.dbm != null && cm.dbm.from != DBUtils.currentUser.Id && !cm.dbm.is_viewed)
				{
                    if (_taskId <= 0 || _taskId == cm.dbm.reply_task_id || _taskId == cm.dbm.task_id) {
                        //Fire event for Firebase database ServerValue update
                        cm.dbm = DBUtils.SetMessageViewed(cm.dbm);
                        if (onMessageViewed != null)
                            onMessageViewed(cm.dbm.Id);
                    }
				}
				if (exitFast && !isVisible) break;
			}
        }

        private static bool CheckMessageVisibility(ChatMessage m)
        {
            float activationOffset = CyvibexController.ScreenHeight;
            bool nextState = m.transform.position.y < CyvibexController.ScreenHeight / 2f + activationOffset &&
                             m.transform.position.y > -CyvibexController.ScreenHeight / 2f - activationOffset;
            if (m.gameObject.activeSelf != nextState) m.gameObject.SetActive(nextState);
            return nextState;
        }

		public SunSprite[] CreateChoose(ChooseItem[] items, Action<int> onClick)
        {
            int smallFontSize = 20;
            float maxWidth = _chatSize.x - 2 * CyvibexController.padding;

            Color bgC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];

            int btnCount = items.Length;
            SunSprite[] btns = new SunSprite[btnCount];
            for (int i = 0; i < btnCount; i++)
            {
				Type iType = items[i].Object.GetType();
				Vector2 size = new Vector2(100, 100);
				ISunText text = null;
                SunSprite btn = null;
				if (iType == typeof(string) || !string.IsNullOrEmpty(items[i].imageText))
				{
					text = UTextCreate.CreateUiTextGO(this.gameObject, "Text", false);
					text.TextContainerSize = new Vector2(maxWidth - CyvibexController.padding, 60.0f);
					text.FontSize(smallFontSize);
					text.alignment = TextAnchor.MiddleCenter;
					text.NotBoxColliderForAllTextOnTextLink = true;
					text.text = (iType == typeof(string) ? (string)items[i].Object : items[i].imageText);
					text.TextContainerSize = new Vector2(Mathf.Clamp(text.renderedWidth + CyvibexController.padding, 40, maxWidth), text.preferredHeight);
					text.color = bgC;
					size = text.TextContainerSize + new Vector2(CyvibexController.padding, CyvibexController.padding);

					btn = SunSprite.CreateSpriteFromCollection("ChooseItem_" + items[i].Id.ToString(), transform, size,
						"FrameCollection", "circleR40", true, false, 0.5f, 0.3f);
					btn.Color = (items[i].color == default(Color)) ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ColdGray] : items[i].color;
					text.transf.SetParent(btn.transform);
					text.transf.localPosition = new Vector3(0, 0, -0.1f);
				}
				if (iType == typeof(Texture2D))
				{
					Texture2D texture = (Texture2D)items[i].Object;
					float scaler = texture.width > maxWidth ? maxWidth / texture.width : 1f;
					Vector2 tSize = new Vector2(texture.width, texture.height) * scaler;

					SunSprite img = SunSprite.CreateSpriteFromTexture("Image", btn == null ? transform : btn.transform, tSize, texture, btn == null, false);
					if (btn == null)
					{
						btn = img;
					}
					else
					{
						btn.Size = new Vector2(Mathf.Max(img.Size.x, size.x), size.y + img.Size.y + CyvibexController.padding / 2f);
						img.transform.localPosition = new Vector3(0, (btn.Size.y - img.Size.y - CyvibexController.padding) / 2f, -0.1f);
						text.transf.localPosition = new Vector3(0, (-btn.Size.y + text.TextContainerSize.y + CyvibexController.padding) / 2f, -0.1f); ;
					}
				}
                ButtonS chooseItem = btn.gameObject.AddComponent<ButtonS>();
                chooseItem.Id = items[i].Id;
                chooseItem.SubscribeOnButtonClick((n) =>
                {
                    onClick(n);
                    if (replyPanelShown) HideReply();
                });
                btns[i] = btn;
            }
            return btns;
        }
    }
}
