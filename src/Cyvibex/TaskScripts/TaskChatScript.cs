/*
 * Runs a lesson task as a chat conversation in one of five modes: plain chat, typed answers to a
 * question list, picking from answer choices, finding words on a letter grid, or a typed-answer
 * variant. Start reshapes the task data (hints, choose items, parsed questions) and builds a
 * ChatRoom view, either from a stored task result or from a database room that ShowChatWithDB
 * waits for. ShowChat then loads messages into OnLoadMessages, which restores progress, posts the
 * title and the next question, and sets up the find-words grid. User actions come back through
 * OnChatConfirmButton, OnChose and the grid selection handler; these update currStatus, post
 * messages through AddMessageToChat and call SaveResult. The questions list, questionIdx, delayCo
 * and the static DBUtils room, user and time bounds are state shared by all of these steps.
 */
using Firebase.Extensions;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    public class TaskChatScript : TaskScript
    {
        public List<string> correctAnswerWords = new List<string>();

        /// <summary>
        /// Selects the mode. Start, CreateChatView, ShowChat, OnLoadMessages and AnimHelper branch
        /// on it, and InputText and InputTextSimulation share most of their send and question
        /// handling.
        /// </summary>
        public enum ChatType {
            Default = 0,
            InputText = 1,
            ChooseAnswer = 2,
            FindWords = 3,
            InputTextSimulation = 4,
        }

        // TASK
        Task task;

        ChatRoom chat;
        TaskChatResult result;
        public ChatType chatType = ChatType.Default;
        FindWordsLetterGrid findWordsLetterGrid;
        Color gridFontColor, gridFontHintColor;
        /// <summary>
        /// Index of the next question to post in the typed-answer modes. It grows when a question
        /// is posted and on every Send, so it can run past questions.Count; MarkAsCorrect depends
        /// on that.
        /// </summary>
        int questionIdx;
        /// <summary>
        /// Counts how many times ShowChatWithDB has retried while waiting for DBUtils.currentRoom.
        /// The limit is maxAttempts.
        /// </summary>
        int attempts;
        /// <summary>
        /// Holds the most recent delayed callback started through DelayIE, which sets the field
        /// back to null once its callback has run.
        /// </summary>
        Coroutine delayCo;
        /// <summary>
        /// Set at the end of OnLoadMessages. Until then Update keeps the chat paused, and the
        /// autotest helper does not send messages.
        /// </summary>
        bool messagesLoaded;

        protected override void InitOnAwake()
        {
            base.InitOnAwake();
        }

        // Start is called before the first frame update
        void Start()
        {
            task = InitCurrentTask();

            // With no task, chat is never created, so Update returns at once on every frame.
            if (task == null) { return; }

            // For users where User.IsUserVELVATIX is true, congratulations are turned off, and
            // with them the done panel, because RunTask derives isShowDonePanelOnDone from
            // noCongrats.
            if (User.IsUserVELVATIX) {
                task.noCongrats = true;
            }

            task.notShowDonePanelIfDone = task.noCongrats;

            // Filter audio and video hint
            List<HintsPanel.HintProp> filteredHintsProp = new List<HintsPanel.HintProp>();
            // Only hint entries named BibleHint are kept, and all text hints are removed, so no
            // other hint kind reaches chat tasks.
            foreach (HintsPanel.HintProp hp in task.hintsProp) {
                if (hp.name == HintsPanel.HintButtonName.BibleHint) {
                    filteredHintsProp.Add(hp);
                }
            }
            task.hintsProp = filteredHintsProp;
            task.textHints = new string[] { };

            if (chatType == ChatType.ChooseAnswer && task != null) {
                // Each answer becomes a ChooseItem at the same index, with its id, text,
                // correctness, background color and, if present, its first image path and first
                // image text.
                TaskChooseAnswers tc = (TaskChooseAnswers)task;

                int achs = tc.answers.Length;
                if (achs > 0) {
                    tc.chooseItems = new ChooseItem[achs]; 
                    for (int i = 0; i < achs; i++) {

                        // Background color
                        Color bgc = new Color();
                        if (!string.IsNullOrEmpty(tc.answers[i].itemBgColor)) {
                            // itemBgColor may list several colors separated by ';' or ','. Only
                            // the first non-empty entry is used, so "A;B" takes A. An empty or
                            // missing value leaves new Color(), where every channel is zero.
                            string[] colors = tc.answers[i].itemBgColor.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (colors.Length > 0) {
                                bgc = ColorUtils.HexToColor(colors[0]);
                            }
                        }

                        tc.chooseItems[i] = new ChooseItem(tc.answers[i].id, tc.answers[i].text, tc.answers[i].isCorrect, bgc);

                        if (tc.answers[i].imagePaths != null && tc.answers[i].imagePaths.Length > 0) {
                            tc.chooseItems[i].imagePath = tc.answers[i].imagePaths[0];
                            if (tc.answers[i].imageTexts != null && tc.answers[i].imageTexts.Length > 0) {
                                tc.chooseItems[i].imageText = tc.answers[i].imageTexts[0];
                            }
                        }
                    }
                }
            }

            if (task.areas != null) {
                // Only the last area counts. When its itemsBgColor is not the zero color, it
                // overrides multiQuestionColor and bottomAreaColor. Both are static, so the
                // override carries over to later instances of this script.
                if (task.areas.Last().itemsBgColor != new Color()) {
                    multiQuestionColor = task.areas.Last().itemsBgColor;
                    bottomAreaColor = task.areas.Last().bgColor;
                }
            }
            // Kept for OnLoadMessages, which compares loaded messages with the title after the
            // same bracket cleanup used for incoming text.
            mainTitle = task.title;

            if (chatType == ChatType.InputText) {
                TaskInputText tci = (TaskInputText)task;
                if (tci.questions.Count > 0) {
                    // Each question's text and keywords are copied into an AQuestion; the keywords
                    // string is stored as answerWord. AnswerStarsCount is set to zero only when
                    // the list is non-empty.
                    foreach (TaskInputText.InputTextQuestion inQ in tci.questions) {
                        AQuestion q;
                        q.question = inQ.text;
                        q.answerWord = inQ.keywords;
                        questions.Add(q);
                    }

                    task.AnswerStarsCount = 0;
                }
            } else if (chatType == ChatType.FindWords) {
                // Each line of wordsDescription that holds a "[...]" pair becomes one clue. Lines
                // without a bracket pair, or with ']' before '[', are skipped. The number of clues
                // becomes the star count.
                string[] descr = ((TaskFindWords)task).wordsDescription.Split('\n');
                foreach (string s in descr) {

                    int i = s.IndexOf("[");
                    int j = s.IndexOf("]");
                    if (i >= 0 && j > 0 && j > i) {
                        AQuestion q;
                        // The clue is the text before '[' minus its last character, followed by
                        // everything after ']'. For "Clue [WORD] more": i=5, j=10, the question is
                        // "Clue" + " more" and the answer is "WORD". When '[' is at index 0, the
                        // prefix is empty.
                        q.question = s.Substring(0, i > 0 ? i - 1 : 0) + (j < s.Length - 1 ? s.Substring(j + 1) : "");
                        q.answerWord = s.Substring(i + 1, j - i - 1);
                        questions.Add(q);
                    }
                }
                task.AnswerStarsCount = questions.Count;
            }

            try {
                // In task-result mode for users who are not VELVATIX users, or who are teachers,
                // the view is built at once from a local DBUser. Otherwise DBUtils.GetFirebaseUser
                // delivers the user to CreateChatView through a callback. SetTask runs in both
                // cases, and also after an exception, which is logged with its base message cut to
                // 50 characters.
                if (CyvibexController.taskResultChatMode && (!User.IsUserVELVATIX || User.IsTeacher)) {
                    DBUser u = DBUtils.currentUser;

                    if (DBUtils.currentUser == null) {
                        // Without a current user, the id comes from the Firebase user first, then
                        // "localuser" when UserID <= 0, otherwise UserID as text. The name prefers
                        // User.UserName when UserID > 0, and the type is Teacher or Student only
                        // when UserID > 0.
                        u = new DBUser(FirebaseAuthUtils.user != null ? FirebaseAuthUtils.user.UserId : User.UserID <= 0 ? "localuser" : User.UserID.ToString()); 
                        u.name = User.UserID > 0 ? User.UserName : FirebaseAuthUtils.user != null ? FirebaseAuthUtils.user.DisplayName : "Local User";
                        u.type = User.UserID > 0 ? User.IsTeacher ? DBUser.UserType.Teacher : DBUser.UserType.Student : DBUser.UserType.Default;
                    }

                    CreateChatView(u);
                } else { 
                    DBUtils.GetFirebaseUser(CreateChatView);
                }

                SetTask();
            } catch (Exception e) {
                Debug.LogWarning(e.Message + " Base exception: " + e.GetBaseException().Message.Truncate(50));
                SetTask();
            }
        }

        public override void RunTask(bool isRunPlayVoiceover = true)
        {
            // The incoming argument is not forwarded: base.RunTask always gets true. The done
            // panel is shown unless noCongrats was set.
            isShowDonePanelOnDone = !CurrentTask.noCongrats;
            base.RunTask(true);
        }

        void CreateChatView(DBUser u)
        {
            // Stores the user in the shared DBUtils.currentUser. Message direction checks,
            // OnLoadMessages and the remove and change handlers all compare senders against this
            // value.
            DBUtils.currentUser = u;

            // The chat height is the screen minus the nav bar and, unless answer items are hidden,
            // minus the answer area and padding. The offset moves the center by half that
            // difference. For example, screen 1920, nav 100, answer 300, padding 20 gives height
            // 1500 and offset y -110.
            Vector2 goSize = new Vector2(CyvibexController.ScreenWidth,
                CyvibexController.ScreenHeight - CyvibexController.NaviBarHeight - (task.isAnswerItemsHidden
                    ? 0
                    : answerAreaHeight + CyvibexController.padding));

            Vector3 menOffset = new Vector3(
                0, (CyvibexController.NaviBarHeight -
                    (task.isAnswerItemsHidden ? 0 : answerAreaHeight + CyvibexController.padding)) / 2,
                0);

            if (chatType == ChatType.FindWords) {
                // Find-words mode halves the chat height and lifts it by a quarter screen minus
                // two paddings. The lower part is left for the letter grid that ShowChat places
                // near the bottom.
                goSize *= new Vector2(1, .5f);
                menOffset = new Vector3(
                    0, (CyvibexController.NaviBarHeight -
                        (task.isAnswerItemsHidden ? 0 : answerAreaHeight + CyvibexController.padding)) / 2 + CyvibexController.ScreenHeight/4-2 * CyvibexController.padding, 
                    0);
            }

            Lesson l = task.lesson;
            ChatView.Flag flags = 
                ChatView.Flag.BottomArea | ChatView.Flag.RemoveSelf | ChatView.Flag.Reply;

            // Typed-answer modes also allow editing of the user's own messages. Edits come back
            // through OnChatConfirmButton in Edit mode.
            if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {
                flags |= ChatView.Flag.EditSelf;
                if (!CyvibexController.taskResultChatMode || (User.IsUserVELVATIX && !User.IsTeacher)) {
                    flags |= ChatView.Flag.Reply;
                }
            }

            // Task-result mode names the room after the lesson number and shows it at once.
            // Otherwise the room id comes from DBUtils.ChatRoomId, and display waits for the
            // database room.
            if (CyvibexController.taskResultChatMode && (!User.IsUserVELVATIX || User.IsTeacher)) {
                chat = ChatView.Init<ChatRoom>(
                    l.number.ToString(), goSize, transform, menOffset, new Color(), flags);

                ShowChat();
            } else {
                chat = ChatView.Init<ChatRoom>(
                    DBUtils.ChatRoomId(l.number), goSize, transform, menOffset, new Color(), flags);

                ShowChatWithDB();
            }
        }

        /// <summary>
        /// Polls for DBUtils.currentRoom. It retries every attemptDelay seconds through DelayIE, at
        /// most maxAttempts times, which is about 10 s with the defaults. After that it puts in a
        /// DBChatRoom named "error" and shows the chat without loading members or subscribing to
        /// room events.
        /// </summary>
        void ShowChatWithDB() 
        {
            if (DBUtils.currentRoom == null) {
                if (attempts < maxAttempts) {
                    // Any pending retry is stopped first, so only one retry coroutine waits at a
                    // time.
                    if (delayCo != null) { StopCoroutine(delayCo); }
                    delayCo = StartCoroutine(DelayIE(attemptDelay, -1, (n) => {
                        ShowChatWithDB();
                    }));

                    attempts++;
                    return;
                }
                Dbg.Log("ShowChatWithDB - after " + (attemptDelay * maxAttempts) + " sec currentRoom still null", Color.red);
                DBUtils.currentRoom = new DBChatRoom("error");

                ShowChat();
                return;
            }

            // Once the room exists, it records this task, loads room members into chat.members by
            // id, shows the chat, and only then subscribes to new, removed and changed message
            // events.
            DBUtils.currentRoom.currentTaskId = task.taskId;
            DBUtils.GetUsersForRoom(
                DBUtils.currentRoom,
                users => {
                    foreach (DBUser u in users) {
                        if (u != null) {
                            chat.members.Add(u.Id, u.name);
                        }
                    }

                    ShowChat();

                    // Subscribed after ShowChat has set DBUtils.onNewMessageEndAt, and uses that
                    // value as its bound.
                    DBUtils.OnNewMessage(DBUtils.currentRoom, DBUtils.defaultMessagesLimit, DBUtils.onNewMessageEndAt, OnNewRoomMessage);

                    DBUtils.OnRemoveMessage(DBUtils.currentRoom, 
                        (m) => {
                            if (chat != null && m != null) {
                                chat.RemoveMessage(m.Id, true);
                            }

                            // A removed message from someone else that was not yet viewed makes
                            // the lesson star display recheck unread chat messages, but only if
                            // the transition screen exists.
                            if (m.from != DBUtils.currentUser.Id && !m.is_viewed && TransitionScreen.isGameObject) {
                                TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages();
                            }
                        });

                    DBUtils.OnChangeMessage(DBUtils.currentRoom,
                       (m) => {
                           if (chat != null && m != null) {
                               chat.EditMessage(m.Id, m.text);
                           }

                           // Edited messages follow the same unread recheck as removed messages.
                           if (m.from != DBUtils.currentUser.Id && !m.is_viewed && TransitionScreen.isGameObject) {
                               TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages();
                           }
                       });
                });
        }


        void OnDestroy()
        {
            // Before leaving input-text mode, the newest chat message is removed from the view
            // when its text equals one of the questions. This drops a question the user never
            // answered. The star display then rechecks unread messages.
            if (chat != null) {
                int idx = chat.MessagesCount - 1;
                if (idx >= 0) {
                    DBMessage lastMessage = chat.GetMessage(idx).dbm;
                    if (chatType == ChatType.InputText && questions.FindIndex(q => (q.question == lastMessage.text)) >= 0) {
                        RemoveMessage(lastMessage);
                    }
                }

                if (TransitionScreen.Instance.lessonScoreStars != null) {
                    TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages();
                }
            }
            
            // Room event subscriptions end and the last-visit time is written, even when the view
            // was never created.
            DBUtils.UnsubscribeRoomEvents(DBUtils.currentRoom);
            DBUtils.UpdateRoomLastVisitTime(DBUtils.currentRoom);
        }

        void ShowChat()
        {
            // The lesson icon is loaded asynchronously when a path exists, and the chat opens only
            // after the texture arrives. With no path, the chat opens at once with no icon.
            string lessonIconPath = LessonIconController.GetIconPathForLesson(
                CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : null);

            if (!string.IsNullOrEmpty(lessonIconPath)) {
                Storage.GetTexture(lessonIconPath, delegate (Texture2D texture) {
                    ShowChat(task.taskId, task.lesson.title, texture);
                });
            } else {
                ShowChat(task.taskId, task.lesson.title);
            }
                
        }

        void ShowChat(int taskId, string title, Texture2D titleIcon = null, bool highlightTaskMessages = true)
        {
            // Captured by both the scroll-to-top callback and the first GetMessages callback. Once
            // any page returns fewer than defaultMessagesLimit messages, scrolling to the top
            // stops asking for more.
            bool fetchedAllMessages = false;

            chat.ShowChat(taskId, title, titleIcon);
            chat.BottomAreaColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];

            chat.SubscribeOnScrollToEdges(delegate (bool top) {
                // Older pages load only at the top edge, and only for non-teachers who are not in
                // task-result mode as a non-VELVATIX user. SyncRoom is set true before the request
                // and false inside its callback.
                if (top && !fetchedAllMessages && !(CyvibexController.taskResultChatMode && !User.IsUserVELVATIX) && !User.IsTeacher) {
                    DBUtils.SyncRoom(DBUtils.currentRoom, true);
                    DBUtils.GetMessages(DBUtils.currentRoom, DBUtils.defaultMessagesLimit, long.MinValue, DBUtils.onNewMessageEndAt,
                        msgs => {
                            if (DBUtils.currentRoom != null) {
                                DBUtils.SyncRoom(DBUtils.currentRoom, false);
                                fetchedAllMessages = msgs.Length < DBUtils.defaultMessagesLimit;
                                // The page's last element is not inserted. The rest go on top in
                                // reverse order, so msgs[0] ends up topmost. An empty or
                                // one-element page inserts nothing.
                                for (int i = msgs.Length - 2; i >= 0; i--) {
                                    chat.InsertOnTop(msgs[i]);
                                }
                            }
                        });
                }
            });

            try {
                // A stored result of another type gives InvalidCastException and is replaced by a
                // fresh TaskChatResult with the current status. A missing result stays null.
                result = (TaskChatResult)LessonResult.GetTaskResult(task);
            } catch (InvalidCastException) {
                result = new TaskChatResult(task.taskId) {
                    status = currStatus
                };
            }
            if (result != null) {
                chat.InputCaption = result.inputCaption;

                currStatus = result.status;

                // A result that was already done restores the full star count right away.
                if (currStatus == TaskResult.Status.Done) {
                    SelectedAnswCount = task.AnswerStarsCount;
                    NotifyOnNewAnswerGiven(true, true);
                }
            }

            if (chatType == ChatType.ChooseAnswer && task.chooseItems != null && task.chooseItems.Length > 0) {
                // Choices are offered only while the task is not done.
                if (result == null || !result.IsDone()) AddChoose();
            } else if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {
                chat.EnableStickerPanel = true;
            } else if (chatType == ChatType.FindWords) {
                chat.HideInputPanel(true);

                TaskFindWords tfw = (TaskFindWords)task;

                // The last area is used when there are several, otherwise the first. Each grid
                // color falls back to a fixed palette color when its area value is the default.
                Task.Area area = tfw.areas.Length > 1 ? tfw.areas.Last() : tfw.areas[0];

                gridFontColor = area.fontColor != default ? area.fontColor : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                gridFontHintColor = area.itemsFontEffectColor != default ? area.itemsFontEffectColor : ColorUtils.HexToColor("#F15A24FF");
                Color gridBgColor = area.itemsBgColor != default ? area.itemsBgColor : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Brown];
                Color gridSelectedColor = area.selectedItemsBgColor != default ? area.selectedItemsBgColor : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow];
                // The fallback selected-letter color scales the selected background by 1.2 on all
                // four channels, alpha included.
                Color gridSelectedColorFont = area.selectedItemsFontColor != default ? area.selectedItemsFontColor : gridSelectedColor * 1.2f;
                // The grid is full width and 45% of the screen high. Its center is placed so its
                // bottom edge sits one nav-bar height above the screen bottom: with height 1920
                // and nav 100, the grid is 864 high at y = -960 + 432 + 100 = -428.
                Vector2 gridSize = new Vector2(CyvibexController.ScreenWidth, 0.45f * CyvibexController.ScreenHeight);
                findWordsLetterGrid = FindWordsLetterGrid.CreateGrid(
                    transform, gridSize, new Vector2Int(tfw.fieldColNum, tfw.fieldRowNum), tfw.letters,
                    FindWordsLetterGrid.SelectionMode.Angled, gridFontColor, gridBgColor, gridSelectedColor, gridSelectedColorFont);

                findWordsLetterGrid.gameObject.transform.localPosition = new Vector3(0, -CyvibexController.ScreenHeight / 2 + gridSize.y / 2 + CyvibexController.NaviBarHeight, chat.BottomAreaZPos - 1);

                foreach (GameObject go in findWordsLetterGrid.LetterGrid) {
                    go.GetComponentInChildren<ISunText>().canvasOverrideSorting = true;
                }
            }

            // In task-result mode with no stored result, one title message is created locally, not
            // added to the view, and passed as the only loaded message. With a stored result, each
            // saved message is added to the view, as outgoing when sent by the current user. When
            // result.msgs is null, OnLoadMessages is not called, so messagesLoaded stays false and
            // Update keeps the chat paused.
            if (CyvibexController.taskResultChatMode && (!User.IsUserVELVATIX || User.IsTeacher)) {
                if (result == null) {
                    OnLoadMessages(new DBMessage[] { TRCreateMessage(task.title, ChatMessage.Direction.In, DBMessage.MessageType.Text) });
                }
                else {
                    if (result.msgs != null) {
                        DBUtils.onNewMessageStartAt = long.MinValue;
                        foreach (DBMessage m in result.msgs) {
                            TRAddMessage(m.text, m, m.from == DBUtils.currentUser.Id ? ChatMessage.Direction.Out : ChatMessage.Direction.In);
                        }

                        OnLoadMessages(result.msgs);
                    }
                }
            } else {
                // In database mode the first page has no upper time bound. Users where
                // User.IsUserVELVATIX is true first get their latest correct-marker state passed
                // into OnLoadMessages, and a View action is recorded for them.
                DBUtils.onNewMessageEndAt = long.MaxValue;
                DBUtils.SyncRoom(DBUtils.currentRoom, true);
                DBUtils.GetMessages(DBUtils.currentRoom, DBUtils.defaultMessagesLimit, long.MinValue, DBUtils.onNewMessageEndAt,
                    msgs => {
                        fetchedAllMessages = msgs.Length < DBUtils.defaultMessagesLimit;

                        if (User.IsUserVELVATIX) {
                            CheckIfMessagesHasCorrectMarker(msgs, (hasCorrectMarker) => {
                                OnLoadMessages(msgs, hasCorrectMarker);
                            });

                            DBUtils.UpdateStudentLastActionTime(DBUtils.currentRoom, FirebaseAuthUtils.ServerTime, DBUtils.RoomAction.View);
                        } else {
                            OnLoadMessages(msgs);
                        }

                        DBUtils.SyncRoom(DBUtils.currentRoom, false);
                    });
            }

            // Send and Edit from the input panel go to OnChatConfirmButton. User deletions only
            // delete the database record; the view removal arrives through the room's
            // remove-message event.
            chat.SubscribeOnConfirmButton(OnChatConfirmButton);
            chat.SubscribeOnRemoveMessage(OnRemoveMessage);

            if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed) {
                chat.SubscribeOnKeyboardStatus(OnKeyboardStatus);
            }
        }

        /// <summary>
        /// Applies only while a Bible hint panel exists. With the keyboard hidden, the panel
        /// returns to compact size and may be resized. With the keyboard shown, its height becomes
        /// half the screen minus the keyboard position and two paddings: 960 - 500 - 40 = 420 for
        /// height 1920, pos 500, padding 20.
        /// </summary>
        void OnKeyboardStatus(float pos, bool hidden)
        {
            if (BibleHintPanel.IsInstance) {
                BibleHintPanel.Instance.EnableResizeBtn = hidden;
                if (hidden) {
                    BibleHintPanel.Instance.ResizePanel(BibleHintPanel.SizeState.Compact);
                } else {
                    float newHeight = CyvibexController.ScreenHeight / 2 - pos - 2 * CyvibexController.padding;
                    BibleHintPanel.Instance.SetSize(new Vector2(BibleHintPanel.Instance.Size.x, newHeight));
                }
            }
        }

        /// <summary>
        /// Builds a message only in memory, for task-result mode, with a new UUID and this task's
        /// id. obj must be a string, because the cast throws for any other non-null type.
        /// Timestamps get current UTC ticks when updated_at is zero. Outgoing messages carry the
        /// current user's id; incoming ones carry DBUtils.TaskWizardId.
        /// </summary>
        DBMessage TRCreateMessage(object obj, ChatMessage.Direction dir = ChatMessage.Direction.Out, DBMessage.MessageType type = DBMessage.MessageType.Text, string path_to_media = "")
        {
            DBMessage dbm = new DBMessage(SunId.GetUUID(0)) {
                task_id = task.taskId,
                text = (string)obj,
            };
            if (dbm.updated_at == 0) {
                dbm.created_at = dbm.updated_at = DateTime.Now.ToUniversalTime().Ticks;
            }
            dbm.from = dir == ChatMessage.Direction.Out ? DBUtils.currentUser.Id : DBUtils.TaskWizardId;
            dbm.type = type;
            dbm.path_to_media = path_to_media;
            return dbm;
        }

        /// <summary>
        /// Creates the message when none is given, passes it straight to the view and runs the
        /// callback at once, with no database involved.
        /// </summary>
        DBMessage TRAddMessage(object obj, DBMessage dbm = null, ChatMessage.Direction dir = ChatMessage.Direction.Out, DBMessage.MessageType type = DBMessage.MessageType.Text, string path_to_media = "", Action callback = null) {
            if (dbm == null) dbm = TRCreateMessage(obj, dir, type, path_to_media);

            chat.OnNewDBMessageHandler(dbm);

            if (callback != null)
                callback();

            return dbm;
        }

        /// <summary>
        /// Processes the first loaded page. It sorts out the user's messages and this task's title
        /// and question messages, restores the number of answered questions, computes correctness
        /// and stars, posts a title and the next question when needed, rebuilds find-words
        /// progress, and finally unpauses the chat.
        /// </summary>
        void OnLoadMessages(DBMessage[] msgs, bool hasCorrectMarker = false)
        {
            string questionMessageId = string.Empty;
            List<DBMessage> userMessages = new List<DBMessage>();
            List<DBMessage> taskQuestions = new List<DBMessage>();
            string lastMessage = "";
            bool noQuestionsYet = true;
            bool lastMessageIsQuestion = false;
            bool hasUserMessages = false;
            bool hasTaskQuestions = false;
            bool needMessageRemoving = false;
            // True only for ChatType.InputText with at least one parsed question;
            // InputTextSimulation never sets it.
            bool isInputTextOrSim = chatType == ChatType.InputText && questions.Count > 0;

            // A correct marker found for a VELVATIX user completes the task before anything else
            // is processed.
            if (User.IsUserVELVATIX && currStatus != TaskResult.Status.Done && hasCorrectMarker) {
                MarkAsCorrect(hasCorrectMarker);
            }

            List<string> questionsToRemove = new List<string>();
            // msgs[0].created_at becomes the end bound used when scrolling up for older pages.
            if (msgs.Length > 0) DBUtils.onNewMessageEndAt = msgs[0].created_at;
            // The scan runs from the last index to the first, so hasUserMessages only reflects
            // messages at higher indices than the current one.
            for (int i = msgs.Length - 1; i >= 0; i--) {
                DBMessage dbm = msgs[i];

                if (dbm.task_id == task.taskId) {
                    if (dbm.from == DBUtils.currentUser.Id) {
                        userMessages.Add(dbm);
                        hasUserMessages = true;
                    }
                    else if (dbm.Flags.HasFlag(DBMessage.MessageFlag.MainTitle) || dbm.Flags.HasFlag(DBMessage.MessageFlag.Question)) {
                        taskQuestions.Add(dbm);
                        // Overwritten by each title or question message found, so it ends up as
                        // the MainTitle flag of the lowest-indexed such message.
                        hasTaskQuestions = dbm.Flags.HasFlag(DBMessage.MessageFlag.MainTitle);
                    }

                    // Brackets are normalized the way AddMessageToChat changes incoming text, so
                    // "Title [sub]" compares as "Title \nsub". The local mainTitle hides the field
                    // of the same name.
                    string dbText = dbm.text.Replace("[", "\n").Replace("]", "");
                    string mainTitle = this.mainTitle.Replace("[", "\n").Replace("]", "");

                    bool isMainTitleMessage = dbText == mainTitle || dbm.Flags.HasFlag(DBMessage.MessageFlag.MainTitle);

                    if (result != null && result.status != TaskResult.Status.Done && isMainTitleMessage && !hasCorrectMarker) {
                        lastMessageIsQuestion = questionIdx >= questions.Count;
                        // A leftover title on an unfinished task is removed from the view after
                        // 0.02 s, but only when it is not the last message and no user message
                        // follows it in the scan. needMessageRemoving then makes the code below
                        // post a fresh title.
                        if (noQuestionsYet && !hasUserMessages && i < msgs.Length - 1) {
                            delayCo = StartCoroutine(DelayIE(0.02f, -1, (n) => { RemoveMessage(dbm); }));
                            needMessageRemoving = true;
                            lastMessageIsQuestion = false;
                        }
                    }
                }
            }

            List<DBMessage> mesArr = msgs.ToList<DBMessage>();
            bool isAllCorrect = false;
            if (chatType == ChatType.InputText) {
                // For each question, the first question message with identical text is found in
                // msgs. If the next message is from the current user, the question counts as
                // answered and questionIdx grows. Otherwise the old message id is queued for
                // removal once the question is posted again.
                foreach (AQuestion sq in questions) {
                    // find all questions
                    int idx = taskQuestions.FindIndex(m => m.text == sq.question);
                    if (idx >= 0) {
                        // get index of message
                        idx = mesArr.FindIndex(m => m.Id == taskQuestions[idx].Id);
                        if (idx >= 0) {
                            // if user already answered -> next
                            if (idx < mesArr.Count - 1 && mesArr[idx + 1].from == DBUtils.currentUser.Id) {
                                questionIdx++;
                            } else {
                                // add message id to remove unanswered questions
                                questionsToRemove.Add(mesArr[idx].Id);
                            }
                        }
                    }
                }
            }

            // The marker only counts once every question is answered. Modes without questions
            // always pass this check, because questionIdx >= 0.
            hasCorrectMarker = hasCorrectMarker && questionIdx >= questions.Count;

            // Since && binds tighter than ||, this reads: result done, or input-text with all
            // questions answered and a marker, or another mode with a marker.
            isAllCorrect = ((result != null && result.IsDone()) || (isInputTextOrSim && questionIdx >= questions.Count) && hasCorrectMarker) || (!isInputTextOrSim && hasCorrectMarker);
            // For example, two answered questions give 2 stars. With none answered, a done result
            // gives 1, otherwise 0.
            SelectedAnswCount = questionIdx > 0 ? questionIdx : (result != null && result.IsDone()) ? 1 : 0;
            NotifyOnNewAnswerGiven(isAllCorrect, true);

            if (result != null && result.IsDone()) {
                if (!chat.Flags.HasFlag(ChatView.Flag.Reply))
                    chat.ScrollToMessage(questionMessageId);
            } else if (!hasCorrectMarker){
                // The status drops to Opened when the stored status comes before FullyViewed in
                // the enum's declaration order. Otherwise currStatus is kept.
                currStatus = result != null && (int)result.status < (int)TaskResult.Status.FullyViewed ? TaskResult.Status.Opened : currStatus;

                // find last message from ChatView
                if (chat.MessagesCount > 0) {
                    for (int i = chat.MessagesCount - 1; i >= 0; i--) {
                        ChatMessage cm = chat.GetMessage(i);
                        if (!cm.Output && cm.MessageType == ChatMessage.Type.Text)
                        {
                            lastMessage = cm.Caption;
                            break;
                        }
                    }
                }

                if (chatType != ChatType.FindWords &&
                    (!lastMessageIsQuestion || (noQuestionsYet && !hasUserMessages))) {
                    // Posts the title to the database when no title was found or one was just
                    // removed. The current question follows only after the title insert completes,
                    // and the stale unanswered copies are removed only after the new question is
                    // stored, which keeps the order title, question.
                    if (!hasTaskQuestions || needMessageRemoving) {
                        AddMessageToChat(mainTitle, ChatMessage.Direction.In, DBMessage.MessageFlag.MainTitle, insertToDB: true, callback: () => {
                            if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {
                                if (questionIdx < questions.Count) {
                                    AddMessageToChat(questions[questionIdx].question, ChatMessage.Direction.In, DBMessage.MessageFlag.Question, insertToDB: true, callback: () => {
                                        foreach (string s in questionsToRemove) {
                                            chat.RemoveMessage(s, true);
                                        }
                                    });
                                    questionIdx++;
                                }
                            }
                        });
                    } else if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {

                        // The title is already present, so only the next question is posted, with
                        // the same delayed removal of stale copies.
                        if (questionIdx < questions.Count) {
                            AddMessageToChat(questions[questionIdx].question, ChatMessage.Direction.In, DBMessage.MessageFlag.Question, insertToDB: true, callback: () => {
                                foreach (string s in questionsToRemove) {
                                    chat.RemoveMessage(s, true);
                                }
                            });
                            questionIdx++;
                        }
                    }
                }
            }

            // Init find words game
            if (chatType == ChatType.FindWords) {
                chat.BottomAreaColor = Color.clear;
                foreach (DBMessage m in userMessages) {
                    // AQuestion is a struct, so a failed Find returns one whose answerWord is
                    // null. The empty check below filters these out. A stored word matches
                    // forwards or reversed.
                    AQuestion q = questions.Find(aq => aq.answerWord == m.text || aq.answerWord == TextUtils.InverseString(m.text));
                    if (!string.IsNullOrEmpty(q.answerWord)) {
                        isAllCorrect = false;
                        SelectedAnswCount++;

                        // Removes the first entry equal by field values, then marks the word as
                        // found on the grid.
                        questions.Remove(q);
                        findWordsLetterGrid.SelectWord(m.text);
                        findWordsLetterGrid.StoreLastSelectionAsWord();
                        if (questions.Count == 0) {
                            currStatus = TaskResult.Status.Done;
                            NaviBar.Instance.DisableFwdButtonTimer();
                            NaviBar.Instance.EnableFwdButton(true);

                            isAllCorrect = true;
                            break;
                        }
                        currStatus = TaskResult.Status.FullyViewed;
                        NotifyOnNewAnswerGiven(isAllCorrect, true);
                    }
                }
                // When the newest incoming message is already the first remaining clue, it is
                // removed so the title and clue posted next do not appear twice. Both are inserted
                // into the database by default.
                if (questions.Count > 0) {
                    if (lastMessage == questions[0].question) {
                        ChatMessage cm = chat.GetMessage(chat.MessagesCount - 1);
                        chat.RemoveMessage(cm.Id, true);
                        lastMessage = chat.GetMessage(chat.MessagesCount - 1).Caption;
                    }
                    AddMessageToChat(task.title, ChatMessage.Direction.In, DBMessage.MessageFlag.MainTitle);
                    AddMessageToChat(questions[0].question, ChatMessage.Direction.In, DBMessage.MessageFlag.Question);
                }

                findWordsLetterGrid.SubscribeOnEndSelection(
                    delegate (string s) {
                        // A selection made backwards is accepted by reversing it. Only the first
                        // remaining clue can match, so words must be found in clue order.
                        if (questions.Count > 0 && questions[0].answerWord == TextUtils.InverseString(s)) {
                            s = TextUtils.InverseString(s);
                        }

                        if (questions.Count > 0 && questions[0].answerWord == s) {

                            // While the hand helper animation plays, outside an automated test,
                            // even a correct selection is cleared and ignored.
                            if (HandHelper.isAnimation && HandHelper.IsTaskHelper && !isAutoTestingByHelper) {
                                findWordsLetterGrid.ClearLastSelection(findWordsLetterGrid.SelectedWordsNum);
                                return;
                            }

                            isAllCorrect = false;
                            SelectedAnswCount++;
                            AddMessageToChat(s, ChatMessage.Direction.Out);

                            // The found clue is removed before the next one is read, so
                            // questions[0] always holds the current target. The result is saved
                            // after each correct word.
                            questions.RemoveAt(0);

                            findWordsLetterGrid.StoreLastSelectionAsWord();
                            if (questions.Count == 0) {
                                currStatus = TaskResult.Status.Done;
                                NaviBar.Instance.DisableFwdButtonTimer();
                                NaviBar.Instance.EnableFwdButton(true);

                                isAllCorrect = true;
                            } else {
                                AddMessageToChat(questions[0].question, ChatMessage.Direction.In);
                                currStatus = TaskResult.Status.FullyViewed;
                            }

                            NotifyOnNewAnswerGiven(isAllCorrect, true);
                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);

                            SaveResult();
                        } else {
                            findWordsLetterGrid.ClearLastSelection(findWordsLetterGrid.SelectedWordsNum);
                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.failureClip);
                        }
                    });
            }

            // Unpauses the chat through Update. Whenever the app pauses, messages are marked
            // viewed again and a View action is recorded.
            messagesLoaded = true;
            chat.CheckViewed();

            OnPause(delegate (bool paused) {
                if (paused) {
                    chat.CheckViewed();
                    DBUtils.UpdateStudentLastActionTime(DBUtils.currentRoom, FirebaseAuthUtils.ServerTime, DBUtils.RoomAction.View);
                }
            });
        }
        
        /// <summary>
        /// When the first item has an image path, all items are handled as image items. Textures
        /// are loaded for every path, using "" for items without one, and each item is rebuilt with
        /// its texture while keeping id, correctness, color, path and image text. Answers are
        /// always passed unshuffled.
        /// </summary>
        void AddChoose() {
            bool shuffleAnswers = false;
            if (!string.IsNullOrEmpty(task.chooseItems[0].imagePath)) {
                int numImages = task.chooseItems.Length;
                string[] paths = new string[numImages],
                         imageTexts = new string[numImages];

                for (int i = 0; i < numImages; i++) {
                    paths[i] = string.IsNullOrEmpty(task.chooseItems[i].imagePath) ? "" : task.chooseItems[i].imagePath;
                    imageTexts[i] = task.chooseItems[i].imageText;
                }

                Storage.GetTextures(paths, (textures) => {
                    for (int i = 0; i < textures.Length; i++) {
                        ChooseItem ci = task.chooseItems[i];
                        task.chooseItems[i] = new ChooseItem(ci.Id, textures[i], ci.Correct, ci.color, paths[i]);
                        task.chooseItems[i].imageText = imageTexts[i];
                    }

                    chat.AddChoose(task.chooseItems, shuffleAnswers, false,
                        OnChose);
                });
            } else {
                chat.AddChoose(task.chooseItems, shuffleAnswers, true,
                    OnChose);
            }
        }

        /// <summary>
        /// Removes newlines, braces and square brackets, so "{a}\n[b]" becomes "ab".
        /// </summary>
        string CleanFromLink(string s) {
            return s.Replace("\n", "").Replace("{", "").Replace("}", "").Replace("[", "").Replace("]", "");
        }

        /// <summary>
        /// Posts the chosen item as outgoing, followed by a localized correct or wrong reply. An id
        /// that matches no item posts nothing and leaves the status FullyViewed. The result is
        /// saved in every case.
        /// </summary>
        void OnChose(int n, ChatMessage m = null) // n is the answer-id
        {
            int numAnswers = task.chooseItems.Length;

            bool correct = false;
            for (int i = 0; i < numAnswers; i++) {
                if (n == task.chooseItems[i].Id) {
                    correct = task.chooseItems[i].Correct;

                    AddMessageToChat(task.chooseItems[i], ChatMessage.Direction.Out);
                    AddMessageToChat(Localization.Translate(correct
                        ? "correct_answer"
                        : "wrong_answer"), ChatMessage.Direction.In, callback: () => {
                        });
                }
            }

            if (correct) {
                currStatus = TaskResult.Status.Done;
                NaviBar.Instance.DisableFwdButtonTimer();
                NaviBar.Instance.EnableFwdButton(true);
            } else {
                currStatus = TaskResult.Status.FullyViewed;
            }

            SaveResult();
        }

        void AddMessageToChat(object obj, ChatMessage.Direction dir = ChatMessage.Direction.In, DBMessage.MessageFlag ctrlFlg = DBMessage.MessageFlag.None
                            , ChatMessage replyMsg = null, bool insertToDB = true, Action callback = null) {
            // Incoming strings are bracket-normalized, so "[" becomes a line break and "]" is
            // dropped.
            if (obj.GetType() == typeof(string) && dir == ChatMessage.Direction.In) {
                 obj = ((string)obj).Replace("[", "\n").Replace("]", "");
            }

            // Nothing happens, and the callback never runs, unless insertToDB is set and a room
            // exists or task-result mode is on. In database mode this method only writes the
            // record; the view is not touched here.
            if (insertToDB && (DBUtils.currentRoom != null || CyvibexController.taskResultChatMode)) {
                DBMessage.MessageType type = DBMessage.MessageType.Text;
                string message = "", path_to_media = "";

                if (obj.GetType() == typeof(string)) {
                    message = (string)obj;
                } else if (obj.GetType() == typeof(ChooseItem)) {

                    ChooseItem ci = (ChooseItem)obj;
                    // Image items are stored as TaskMedia, with the image text as the message and
                    // the image path as media. Text items use the item's Object as text. Any other
                    // object type is sent with an empty text.
                    if (ci.imagePath != "") {
                        type = DBMessage.MessageType.TaskMedia;
                        message = ci.imageText;
                        path_to_media = ci.imagePath;
                    } else {
                        type = DBMessage.MessageType.Text;
                        message = (string)ci.Object;
                    }
                }

                if (CyvibexController.taskResultChatMode && (!User.IsUserVELVATIX || User.IsTeacher)) {
                    TRAddMessage(message, null, dir, type, path_to_media, callback);
                    return;
                }

                int taskId = Task.CurrentTask.taskId;
                // Incoming messages are sent as DBUtils.TaskWizardId; outgoing ones pass an empty
                // sender.
                string from = dir == ChatMessage.Direction.In ? DBUtils.TaskWizardId : "";
                
                DBUtils.InsertMessage(DBUtils.currentRoom, message, taskId, from, type, ctrlFlg, path_to_media, replyMsg != null ? replyMsg.dbm : null)
                    .ContinueWithOnMainThread(t => {
                        // Task.IsCompleted is also true for faulted or canceled tasks, so the
                        // callback runs on the main thread even when the insert fails.
                        if (t != null && t.IsCompleted) {
                            if (callback != null) callback();
                        }
                    });
            }
        }

        /// <summary>
        /// Waits only when delay is positive, passes questionIdx to the callback, then clears
        /// delayCo.
        /// </summary>
        public IEnumerator DelayIE(float delay, int questionIdx, Action<int> callback)
        {
            if (delay > 0) yield return new WaitForSeconds(delay);

            callback?.Invoke(questionIdx);

            delayCo = null;

            yield return null;
        }

        void OnChatConfirmButton(string messageId, string msg, ChatRoom.ConfirmMode mode, ChatMessage replyMsg) {
            // A send posts the user's text. In typed-answer modes the next question follows 0.5 s
            // later, using the index captured before questionIdx is increased.
            if(mode == ChatRoom.ConfirmMode.Send) {
                AddMessageToChat(msg, dir: ChatMessage.Direction.Out, replyMsg: replyMsg);
                if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {
                    if (questions.Count > 0 && questionIdx < questions.Count) {
                        delayCo = StartCoroutine(DelayIE(.5f, questionIdx, (idx) => {
                            AddMessageToChat(questions[idx].question, ChatMessage.Direction.In, DBMessage.MessageFlag.Question);
                        }));
                    }
                }

                questionIdx++;
            } else if (mode == ChatRoom.ConfirmMode.Edit) {
                // An edit changes the stored text and updates the database record; the view is
                // updated through the room's change event.
                DBMessage dbm = chat.GetMessage(messageId).dbm;
                dbm.text = msg;
                DBUtils.UpdateMessage(dbm);
            }

            // For non-teacher VELVATIX users, a send only unlocks the forward button, and
            // completion waits for a correct marker message. For others, a message with at least
            // two characters after trimming counts: "a" does not, "ok" does. Edits reach this
            // check as well.
            if (User.IsUserVELVATIX && !User.IsTeacher && currStatus != TaskResult.Status.Done) {
                NaviBar.Instance.DisableFwdButtonTimer();
                NaviBar.Instance.EnableFwdButton(true);
            } else if (msg.Trim().Length > 1 && currStatus != TaskResult.Status.Done) {  // do not regonize empty message
                MarkAsCorrect(true);
            }
        }

        /// <summary>
        /// The newest TaskUtil message tied to this task, by task_id or reply_task_id, decides the
        /// result through its Correct flag. When there is none, the result is false. The callback
        /// always runs synchronously.
        /// </summary>
        void CheckIfMessagesHasCorrectMarker(DBMessage[] msgs, Action<bool> callback)
        {
            for (int i = msgs.Length - 1; i >= 0; i--) {
                DBMessage dbm = msgs[i];
                if (dbm != null && (dbm.task_id == task.taskId || dbm.reply_task_id == task.taskId)) {
                    if (dbm.Flags.HasFlag(DBMessage.MessageFlag.TaskUtil)) {
                        callback(dbm.Flags.HasFlag(DBMessage.MessageFlag.Correct));
                        return;
                    }
                }
            }
            callback(false);
        }

        /// <summary>
        /// The argument has no effect on the outcome. Completion is Done when the mode is not
        /// InputText, has no questions, or questionIdx exceeds the question count. With 3
        /// questions, the first question posted on load sets questionIdx to 1, and three sends take
        /// it to 4, which is greater than 3. Otherwise the status is FullyViewed.
        /// </summary>
        void MarkAsCorrect(bool correct)
        {
            if (currStatus == TaskResult.Status.Done) return;

            bool isAllCorrect = correct;

            currStatus = TaskResult.Status.FullyViewed;
            isAllCorrect = (chatType != ChatType.InputText || questions.Count <= 0 || questionIdx > questions.Count);

            NaviBar.Instance.DisableFwdButtonTimer();
            NaviBar.Instance.EnableFwdButton(true);

            if (isAllCorrect) {
                currStatus = TaskResult.Status.Done;
            }

            SaveResult();

            // For example, questionIdx 4 gives 3 stars, and 0 gives 1. The result is saved before
            // listeners are notified.
            SelectedAnswCount = questionIdx > 0 ? questionIdx - 1 : 1;
            NotifyOnNewAnswerGiven(isAllCorrect, currStatus == TaskResult.Status.Done);
        }

        void OnRemoveMessage(DBMessage dbm) {
            DBUtils.DeleteMessage(dbm);
        }

        /// <summary>
        /// Removes the message from the view only; the database record is left alone.
        /// </summary>
        void RemoveMessage(DBMessage dbm) {
            chat.RemoveMessage(dbm.Id, true);
        }

        /// <summary>
        /// In task-result mode, for users who are not VELVATIX users, every non-utility message in
        /// the view is stored in view order. ShowChat later replays these messages and restores the
        /// input caption.
        /// </summary>
        public override void SaveResult()
        {
           TaskChatResult newResult = new TaskChatResult(task.taskId) {
                status = currStatus
            };


            if (CyvibexController.taskResultChatMode && !User.IsUserVELVATIX) {
                List<DBMessage> dbms = new List<DBMessage>();

                for (int i = 0; i < chat.MessagesCount; i++) {
                    ChatMessage chm = chat.GetMessage(i);
                    if (chm.MessageType != ChatMessage.Type.Utility) {
                        dbms.Add(chm.dbm);
                    }
                }

                newResult.msgs = dbms.ToArray();
            }

            newResult.inputCaption = chat.InputCaption;
            
            SaveCurrentResult(newResult);
        }

        /// <summary>
        /// Static, so these colors are shared by every instance; Start can replace
        /// multiQuestionColor.
        /// </summary>
        static Color multiQuestionColor = "9D5188".HexToColor();
        static Color bottomAreaColor = new Color();
        static Color correctMsgColor = "528568".HexToColor();
        static Color incorrectMsgColor = "C6461D".HexToColor();

        /// <summary>
        /// With the Reply flag set, only this task's messages are shown. Task messages from others
        /// get multiQuestionColor in typed-answer modes. TaskUtil markers are colored by their
        /// Correct flag, and a correct one completes the task for VELVATIX users.
        /// </summary>
        void OnNewRoomMessage(DBMessage m) {
            if (chat != null && m != null) {
                if (!chat.Flags.HasFlag(ChatView.Flag.Reply) || m.task_id == task.taskId) {
                    chat.OnNewDBMessageHandler(m);
                    if (chatType == ChatType.InputText || chatType == ChatType.InputTextSimulation) {
                        if (questions.Count > 0 && m.task_id == task.taskId && m.from != DBUtils.currentUser.Id) {
                            chat.GetMessage(m.Id).MessageColor = multiQuestionColor;
                        }
                    }
                    if (m.Flags.HasFlag(DBMessage.MessageFlag.TaskUtil)) {
                        chat.GetMessage(m.Id).MessageColor = m.Flags.HasFlag(DBMessage.MessageFlag.Correct) ? correctMsgColor : incorrectMsgColor;

                        if (m.Flags.HasFlag(DBMessage.MessageFlag.Correct) && User.IsUserVELVATIX && currStatus != TaskResult.Status.Done)
                            MarkAsCorrect(true);
                    }
                }

                // Any unviewed message from someone else makes the star display recheck unread
                // messages, whether or not it was shown here.
                if (m.from != DBUtils.currentUser.Id && !m.is_viewed && TransitionScreen.isGameObject) TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages();
            }
        }

        string mainTitle = "";

        /// <summary>
        /// Compared by field values, which makes Find and Remove on the list match by content.
        /// </summary>
        struct AQuestion {
            public string question;
            public string answerWord;
        }
        List<AQuestion> questions = new List<AQuestion>();

        /// <summary>
        /// Together these give about 10 s of waiting for the database room.
        /// </summary>
        int maxAttempts = 10;
        float attemptDelay = 1f;
        void Update()
        {
            if (chat == null) { return; }
            // The chat stays paused until the base update reports ready and the messages are
            // loaded. Only then does the grid receive pointer positions.
            chat.Paused = !InitBaseTaskUpdate() || !messagesLoaded;

            if (chat.Paused) { return; }

            if (findWordsLetterGrid != null) {
                findWordsLetterGrid.UpdateThis(posMouse, posDrag);
            }
        }

        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) { return false; }

            // Points the hand at the button of the last correct choice. An id of 0 or below shows
            // no hint. In an automated test, the callback moves the lesson forward.
            if (chatType == ChatType.ChooseAnswer 
                    && task != null && task.chooseItems != null && chat.ChooseItems != null) {
                
                int idx = -1;
                foreach (ChooseItem c in task.chooseItems) {
                    if (c.Correct) {
                        idx = c.Id;
                    }
                }
                if(idx > 0) { 
                    SunSprite s = null;
                    foreach (SunSprite cs in chat.ChooseItems) {
                        if (cs.GetComponent<ButtonS>().Id == idx) {
                            s = cs;
                        }
                    }
                    if (s != null) {
                        Vector3 startPosition = new Vector3(0, 0, s.transform.position.z),
                                endPosition = s.transform.position;

                        HandHelper.Instance.AnimHelper(startPosition, endPosition, endPosition, "pause(0.2);move2(0.2);clr(0.9);call(done)", true, delegate (string fN) {
                            if (HandHelper.isInAutoTest) {
                                CyvibexController._LessonNavigation.AnimHelperToFwd();
                            }
                        });
                    }
                }
            } else if (chatType == ChatType.FindWords && questions != null && questions.Count > 0) {
                // Traces the letter positions of the first remaining word, in the order Exist
                // returns them.
                findWordsLetterGrid.Exist(questions[0].answerWord, out int[] chars);
                List<Vector3> fp = new List<Vector3>();
                for (int i = 0; i < chars.Length; i++) {
                    fp.Add(findWordsLetterGrid.LetterGrid[chars[i]].transform.position);
                }

                HandHelper.Instance.AnimHelperPath(fp.ToArray(), true);
            } else 
            if (HandHelper.isInAutoTest) {
                Vector3 startPosition = new Vector3(0f, 0f, -300),
                        endPosition = new Vector3(CyvibexController.ScreenWidth / 2f - 50, -CyvibexController.ScreenHeight / 2f + 100, -300);
                HandHelper.Instance.AnimHelper(startPosition, endPosition, endPosition, "pause(0.2);move2(0.2);call(done)", true, delegate (string fN) {
                    if (HandHelper.isInAutoTest && messagesLoaded) {
                        if (chatType == ChatType.InputText && questions.Count > 0) {
                            for (int i = 0; i < questions.Count + 1; i++) {
                                OnChatConfirmButton("1", "Autotest_" + i.ToString(), ChatRoom.ConfirmMode.Send, null);
                            }
                        } else {
                            OnChatConfirmButton("1", "Autotest", ChatRoom.ConfirmMode.Send, null);
                        }
                        CyvibexController._LessonNavigation.AnimHelperToFwd();
                    }
                });
            }

            return true;
        }

        Coroutine showWordsCoroutine;
        /// <summary>
        /// Restarts the hint effect, stopping any run still in progress.
        /// </summary>
        public override void StartTaskHintsEffect(float time = 0f) {
            if (showWordsCoroutine != null) {
                StopCoroutine(showWordsCoroutine);
            }

            showWordsCoroutine = StartCoroutine(ShowWordsFirstLetters(time));
        }

        /// <summary>
        /// After 0.1 s, if the task is not done, the first letter of each remaining word fades to
        /// the hint color and back to the grid font color 5 s later. Words that Exist cannot find
        /// keep index 0 in firstLettersIdxs.
        /// </summary>
        IEnumerator ShowWordsFirstLetters(float time) {
            float showTime = 5;
            Color showColor = gridFontHintColor;
            Color hideColor = gridFontColor;

            int[] firstLettersIdxs = new int[questions.Count];

            yield return new WaitForSeconds(.1f);
            if(currStatus != TaskResult.Status.Done) {
                for (int i = 0; i < questions.Count; i++) {
                    if (findWordsLetterGrid.Exist(questions[i].answerWord, out int[] idx)) {
                        firstLettersIdxs[i] = idx[0];

                        findWordsLetterGrid.LetterGrid[idx[0]].GetComponentInChildren<ISunText>()
                            .DoColor(showColor, 1, null);
                    }
                }
                yield return new WaitForSeconds(showTime);
            }

            if (showTime > 0) {
                for (int i = 0; i < firstLettersIdxs.Length; i++) {
                    findWordsLetterGrid.LetterGrid[firstLettersIdxs[i]].GetComponentInChildren<ISunText>()
                        .DoColor(hideColor, 1, null);
                }
            }
        }
    }
}
