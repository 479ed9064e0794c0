/*
 * Static gateway from the client to Firebase Realtime Database and Storage: it signs users in,
 * either through email dialogs or a background class-user flow backed by an HTTP authentication
 * request, reads and writes user, class, school and company records, lesson results, scores,
 * preferences, activity logs and chat messages, and migrates older data layouts. InitDB must run
 * first to set baseRoot and storageRef; most methods do nothing or report an empty result while
 * they are null. currentUser supplies the ids in most paths, and each On* subscriber keeps its
 * handler and reference in a field pair so the matching Unsubscribe* detaches exactly that
 * handler.
 */
using Firebase.Database;
using Firebase.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using DG.Tweening;
using Firebase.Extensions;
using SimpleJSON;
using Cyvibex.Utils;
using Cyvibex.Scenes;
using Cyvibex.Handlers;
using Cyvibex.Common;
using Firebase.Auth;
using Cyvibex.TaskScripts.Common;
using Cyvibex.IO;
using System.Threading;
using Cyvibex.Controllers;
using Cyvibex.Models.Results;
using Cyvibex.L10n;
using Cyvibex.Net;

public class DBUtils {
    /// <summary>
    /// Selects which timestamp UpdateStudentLastActionTime writes: Update writes updated_at and
    /// View writes viewed_at, each prefixed with t_ when the current app user is a teacher.
    /// </summary>
    public enum RoomAction {
        Update,
        View,
    } ;
    /// <summary>
    /// Root of the Realtime Database, set by InitDB only when Firebase reports ready; while it is
    /// null the methods below check BaseRoot and either do nothing or report an empty result.
    /// </summary>
    static DatabaseReference baseRoot = null;
    public static DatabaseReference BaseRoot {
        get {
            return baseRoot;
        }
    }
    /// <summary>
    /// Root of Firebase Storage, also set by InitDB; UploadUserLessonResultImage checks StorageRef,
    /// while the download and delete helpers query FirebaseStorage.DefaultInstance directly.
    /// </summary>
    static StorageReference storageRef = null;
    public static StorageReference StorageRef {
        get {
            return storageRef;
        }
    }
    /// <summary>
    /// The signed-in user's database record. Its Id keys the user, results, scores and preferences
    /// paths, and its class_user_id and school_class_id key the student activity paths; the login
    /// flows set it and Logout clears it.
    /// </summary>
    public static DBUser currentUser = null;
    /// <summary>
    /// Chat room whose message node UpdateMessage and SetMessageViewed write to;
    /// GetChatRoomForLesson leaves it null until message migration for the new room has called
    /// back.
    /// </summary>
    public static DBChatRoom currentRoom = null;

	public static int defaultMessagesLimit = 50;
    /// <summary>
    /// InsertMessage and UpdateMessage trim message text and cut it to this many characters.
    /// </summary>
    public static int maxMessageLength = 1000;
    /// <summary>
    /// Minutes without newer activity after which ParseStudentActivityLog adds a synthetic Logout
    /// entry to a student's log.
    /// </summary>
    public static int logoutTimeout = 15; //min
    /// <summary>
    /// Sender id of automated messages; such messages do not bump student action times, and
    /// migration skips them when it looks for the teacher's last message.
    /// </summary>
    public static string TaskWizardId = "taskwizard";
		/// <summary>
		/// A reply keeps at most this many leading characters of the replied message as its quote.
		/// </summary>
		static int maxReplyTextLength = 100;

    /// <summary>
    /// Static initializers copy these controller values once, when DBUtils is first touched; later
    /// changes on the controller are not seen here, so the dialogs use the screen height, depth and
    /// parent transform that existed at that moment.
    /// </summary>
    static float screenWidth = CyvibexController.ScreenWidth;
    static float ScreenHeight = CyvibexController.ScreenHeight;
    static float dialogPosZ = CyvibexController.inputDialogPosZ;
    static Transform objectsTrf = CyvibexController.objectsTrf;

    /// <summary>
    /// Name given to a freshly created email user who leaves the name dialog empty.
    /// </summary>
    static string unnamedName = "Unnamed";

    //Database paths
    static string groupsRoot = "groups/";
    /// <summary>
    /// Per-user last message dates for non-public rooms, read back by GetRoomsForUser as those
    /// rooms' last_update.
    /// </summary>
    static string groupsMembersRoot = "groups_members/";
    static string messagesRoot = "messages/";
    static string usersRoot = "users/";

    /// <summary>
    /// Short segments that classesRoot, schoolsRoot and the migration helpers join into the
    /// company/{org}/schools/{school}/classes/ layout.
    /// </summary>
    static string schoolsRootShort = "schools/";
    static string companyRoot = "company/";
    static string classesRootShort = "classes/";

    /// <summary>
    /// Per-user stores: lesson results and their images live under
    /// lesson_results/{userId}/{locale}/{lesson}, scores under lesson_scores/{userId}/{locale},
    /// preferences under preferences/{userId}.
    /// </summary>
    static string userLessonResults = "lesson_results/";
    static string userLessonScores = "lesson_scores/";
    static string userPrefs = "preferences/";

    //WaitingIndicator
    static Tween waitingTween = null;
    /// <summary>
    /// Sand-clock sprite and its translucent round backdrop, created on first use and then toggled
    /// rather than destroyed; waitingTween is the endless spin that ShowWaitingSprite starts.
    /// </summary>
    static SunSprite waitingSprite = null;
    static SunSprite indicatorBg = null;

    //root references
    static EventHandler<ValueChangedEventArgs> userPrefsHandler = null;
    /// <summary>
    /// Each subscription keeps its handler together with the reference it was attached to, because
    /// a database event handler can only be detached from that same reference; a non-null handler
    /// also marks the subscription as active.
    /// </summary>
    static DatabaseReference userPrefsRef = null;

    static EventHandler<ValueChangedEventArgs> scoreResHandler = null;
    static DatabaseReference scoreResRef = null;

    static EventHandler<ValueChangedEventArgs> lessonsResHandler = null;
    static DatabaseReference lessonsResRef = null;

    static EventHandler<ChildChangedEventArgs> companyActivityHandler = null;
    static EventHandler<ChildChangedEventArgs> schoolActivityHandler = null;
    static EventHandler<ChildChangedEventArgs> classActivityHandler = null;
    static EventHandler<ValueChangedEventArgs> studentActivityHandler = null;
    static DatabaseReference companyRef = null;
    static DatabaseReference schoolRef = null;
    static DatabaseReference classRef = null;
    static DatabaseReference studentRef = null;
    /// <summary>
    /// Set when OnStudentActivity starts its listener self-test and cleared by the first event the
    /// student handler receives; the delayed check in TestStudentActivityListener reads it to
    /// decide whether the test passed.
    /// </summary>
    static bool doTest = false;
    static DatabaseReference classSettingsRef;
    static EventHandler<ValueChangedEventArgs> classSettingsHandler = null;

    //Chat room references
    static EventHandler<ChildChangedEventArgs> memberAddHandler = null;
    /// <summary>
    /// Chat listeners for the current room: new messages are watched through a query (msgAddQuery),
    /// removals and edits through plain references. UnsubscribeRoomEvents detaches all of them and
    /// nulls every field.
    /// </summary>
    static EventHandler<ChildChangedEventArgs> msgAddHandler = null;
    static EventHandler<ChildChangedEventArgs> msgChgHandler = null;
    static EventHandler<ChildChangedEventArgs> msgRemHandler = null;
    static DatabaseReference msgAddRef = null;
    static DatabaseReference msgRemRef = null;
    static DatabaseReference msgEdtRef = null;
    static Query msgAddQuery = null;
    static DatabaseReference memberAddRef = null;
    /// <summary>
    /// Bounds of the message window. GetMessages sets the end to the created_at of the oldest
    /// message it returned; UnsubscribeRoomEvents resets both to the widest range.
    /// </summary>
    public static long onNewMessageEndAt = long.MaxValue;
    public static long onNewMessageStartAt = long.MinValue;

    /// <summary>
    /// Child name of per-student activity under a class node; it is a const so it can label a
    /// switch case in OnClassActivity.
    /// </summary>
    const string studentsActivityKey = "students_activity";

    public static CancellationTokenSource getRoomsForUserCancelToken;
    public static CancellationTokenSource getMessagesCancelToken;

    /// <summary>
    /// Binds the database and storage roots when Firebase reports ready, logging DEV when a root
    /// reference contains "dev" and PROD otherwise, and then initializes auth. With chat enabled
    /// and a Firebase user already signed in, it loads that user's record into currentUser without
    /// a callback.
    /// </summary>
    public static void InitDB() {
        if (CyvibexController.firebaseReady) {
            baseRoot = FirebaseDatabase.DefaultInstance.RootReference;
            Dbg.Log("INIT DB baseRoot=" + baseRoot + (baseRoot.ToString().Contains("dev") ? " DEV" : " PROD"), Color.green);
            storageRef = FirebaseStorage.DefaultInstance.RootReference;
            Dbg.Log("INIT Storage storageRef=" + storageRef + (storageRef.ToString().Contains("dev") ? " DEV" : " PROD"), Color.green);
        }

        FirebaseAuthUtils.Init();
        if (CyvibexController.enableChat && FirebaseAuthUtils.auth != null && FirebaseAuthUtils.user != null) {
            GetFirebaseUser(null);
        }
    }
    /// <summary>
    /// Class node prefix for the current user. With both OrgId and SchoolId positive it nests under
    /// the company, e.g. OrgId 3 and SchoolId 7 give company/3/schools/7/classes/; otherwise it is
    /// the flat classes/ layout.
    /// </summary>
    static string classesRoot {
        get {
            return User.OrgId > 0 && User.SchoolId > 0 ? companyRoot + User.OrgId + "/" + schoolsRootShort + User.SchoolId + "/" + classesRootShort : classesRootShort;
        }
    }

    /// <summary>
    /// Same rule for schools: OrgId 3 and SchoolId 7 give company/3/schools/, while a missing org
    /// or school falls back to schools/. Callers append the school id.
    /// </summary>
    static string schoolsRoot {
        get {
            return User.OrgId > 0 && User.SchoolId > 0 ? companyRoot + User.OrgId + "/" + schoolsRootShort : schoolsRootShort;
        }
    }

    /// <summary>
    /// Lower-cased culture name of the active localization, such as en-us. It is the locale segment
    /// in results, scores, chat titles and lesson states, so changing the language points every
    /// such path at a different subtree.
    /// </summary>
    public static string CurrentLocale {
        get {
            return Localization.currentCultureInfo.Name.ToLower();
        }
    }

    /// <summary>
    /// Shows the sand-clock indicator. The first call builds the sprite a quarter of the screen
    /// height above centre at dialog depth, with a half-transparent backdrop slightly behind it;
    /// later calls re-enable it and fade both parts back in over 0.1 s. The spin is restarted only
    /// when no tween is playing, so repeated calls do not stack rotations.
    /// </summary>
    public static void ShowWaitingSprite() {
        if (waitingSprite == null) {
            waitingSprite = SunSprite.CreateSpriteFromTexture("WaitingIndicator", CyvibexController.objectsTrf.parent, new Vector2(100, 100), "Textures/sandClock", false);
            waitingSprite.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 4, CyvibexController.inputDialogPosZ);

            waitingSprite.Color = new Color(1, 1, 1, 1);

            indicatorBg = SunSprite.CreateSpriteFromCollection("WaitingBg", waitingSprite.transform, new Vector2(120, 120), "FrameCollection", "circleR40", false, false, 0f, 1f);
            indicatorBg.transform.localPosition = new Vector3(0, 0, .1f);
            Color clr = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
            clr.a = .5f;
            indicatorBg.Color = clr;
            
        } else if (!waitingSprite.gameObject.activeSelf) {
            waitingSprite.gameObject.SetActive(true);
            waitingSprite.DoFade(1f, .1f);
            indicatorBg.DoFade(.5f, .1f);            
        }

        if (waitingTween == null || !waitingTween.IsPlaying()) {
            // Each loop turns the sprite by -180 degrees over 0.5 s; Incremental loops add that
            // turn on every repeat and -1 makes it endless, so the clock keeps flipping until
            // HideWaitingSprite kills the tween.
            waitingTween = waitingSprite.transform.DORotate(new Vector3(0, 0, -180), .5f, RotateMode.Fast).SetLoops(-1, LoopType.Incremental).SetEase(Ease.OutSine);
        }
    }

    /// <summary>
    /// True while the indicator exists and is active; during a soft hide it stays true until the
    /// 0.2 s fade completes.
    /// </summary>
    public static bool IsActiveWaitingSprite => waitingSprite != null && waitingSprite.gameObject.activeSelf;

    /// <summary>
    /// Stops the spin and hides the indicator. With soft true both parts fade to transparent over
    /// 0.2 s and the sprite is deactivated when its fade completes; with soft false alpha is zeroed
    /// and the sprite deactivated at once. Rotation is reset to zero in both cases so the next show
    /// starts upright.
    /// </summary>
    public static void HideWaitingSprite(bool soft = true) {
        if (waitingTween != null) {
            waitingTween.Kill();
            waitingTween = null;
        }            

        if (waitingSprite != null && indicatorBg != null && waitingSprite.gameObject.activeSelf) {
            if (soft) {
                // The completion runs later, after the fade, so it checks the sprite again instead
                // of relying on the outer check.
                waitingSprite.DoFade(0f, .2f, delegate () {
                    if (waitingSprite != null) {
                        waitingSprite.transform.localEulerAngles = Vector3.zero;
                        waitingSprite.gameObject.SetActive(false);
                    }                    
                });
                indicatorBg.DoFade(0f, .2f);
            } else {
                // Multiplying by (1,1,1,0) keeps the colour and zeroes only alpha, matching the
                // faded state that ShowWaitingSprite fades back from.
                waitingSprite.Color *= new Vector4(1, 1, 1, 0);
                indicatorBg.Color *= new Vector4(1, 1, 1, 0);
                waitingSprite.transform.localEulerAngles = Vector3.zero;
                waitingSprite.gameObject.SetActive(false);
            }            
        }
    }

    /// <summary>
    /// Builds a lesson's chat room id. A staging API server appends "stage"; when IsUserVELVATIX is
    /// set and the caller is a student or passes a userId, "_class_user:" and that id are appended,
    /// defaulting to User.UserID. Example: lesson 12 on staging for student 345 gives
    /// 12stage_class_user:345, and a teacher passing no id gets 12stage.
    /// </summary>
    public static string ChatRoomId(int lessonNum, int userId = 0) {
        return lessonNum
            + (Settings.ApiServer == Settings.ApiServerEnum.Staging ? "stage" : "")
            + (User.IsUserVELVATIX && (!User.IsTeacher || userId > 0) ? "_class_user:" + (userId > 0 ? userId : User.UserID) : "");
    }

    /// <summary>
    /// Recovers the lesson number by parsing the text before "stage" or, if there is none, before
    /// "_class_user". Example: 12stage_class_user:345 is cut at index 2 and gives 12; a bare 12 has
    /// no marker and is parsed whole. Text that does not parse gives 0.
    /// </summary>
    public static int LessonNumFromRoomId(string roomId) {
        int i = roomId.IndexOf("stage");
        if (i < 0)
            i = roomId.IndexOf("_class_user"); 
        // A marker at index 0 is handled like no marker, so the whole id is parsed and, not being
        // numeric, gives 0.
        int.TryParse(i > 0 ? roomId.Substring(0, i) : roomId, out int res);
        return res;
    }

    /// <summary>
    /// Parses the user id after the last colon, e.g. 12_class_user:345 gives 345. An id with no
    /// colon, a colon at position 0 or a non-numeric tail gives 0.
    /// </summary>
    public static int UserIdFromRoomId(string roomId) {
        int i = roomId.LastIndexOf(":");
        int res = 0;
        if (i > -1)
            int.TryParse(i > 0 ? roomId.Substring(i + 1, roomId.Length - (i + 1)) : roomId, out res);
        return res;
    }

    /// <summary>
    /// Convenience overload: when no Firebase user is signed in, the login dialog opens with empty
    /// fields.
    /// </summary>
    public static void GetFirebaseUser(Action<DBUser> callback) {        
        GetFirebaseUser(string.Empty, string.Empty, callback);
    }

    /// <summary>
    /// Resolves currentUser. If it is already set, or auth is unavailable, the existing value is
    /// returned at once. With no signed-in Firebase user the login dialog runs; otherwise the
    /// user's record is loaded, and a missing record is created from the Firebase profile, typed
    /// Anonymous when the account has no email, inserted, and followed by the name dialog.
    /// </summary>
    public static void GetFirebaseUser(string login, string password, Action<DBUser> callback) {
        FirebaseAuthUtils.Init();
        if (currentUser == null && FirebaseAuthUtils.auth != null) {
            if (FirebaseAuthUtils.user == null) { //
                LoginDialogProcess(login, password, delegate (DBUser u) {
                    currentUser = u;
                    CheckCurrentVerified();
                    // This path calls the callback without a null check, so callers that can reach
                    // the login dialog need to pass a callback.
                    callback(u);
                });
            } else {
                GetUser(FirebaseAuthUtils.user.UserId, delegate (DBUser u) {
                    if (u != null) {
                        currentUser = u;
                        // A record without a stored name gets a placeholder in memory only;
                        // nothing is written back here.
                        if (string.IsNullOrEmpty(currentUser.name)) {
                            currentUser.name = "Unnamed user";
                        }
                        callback?.Invoke(currentUser);
                    } else {
                        currentUser = new DBUser(FirebaseAuthUtils.user.UserId, FirebaseAuthUtils.user.DisplayName, "", string.IsNullOrEmpty(FirebaseAuthUtils.user.Email) ? DBUser.UserType.Anonymous : DBUser.UserType.Default);
                        InsertUser(currentUser);
                        // The callback is handed to the name dialog, so it fires only when the
                        // user confirms or cancels the name, not when this read completes.
                        SetNameDialogProcess(callback);
                    }
                    // Runs after either branch so the stored verified flag follows the Firebase
                    // email verification state.
                    CheckCurrentVerified();
                });
            }           
        } else {
            callback?.Invoke(currentUser);
        }
    }

    /// <summary>
    /// Copies Firebase's email-verified flag into currentUser and saves the record only when the
    /// two differ, so logins do not write unchanged data. It dereferences FirebaseAuthUtils.user,
    /// so a signed-in Firebase user is required whenever currentUser is set.
    /// </summary>
    static void CheckCurrentVerified() {
        if (currentUser != null && currentUser.verified != FirebaseAuthUtils.user.IsEmailVerified) {
            currentUser.verified = FirebaseAuthUtils.user.IsEmailVerified;
            UpdateUser(currentUser);
        }
    }

    /// <summary>
    /// Shows the login dialog in LogIn mode, reusing an open instance, prefilled with l and p, and
    /// wires its three buttons. OK signs in by email: a user without a name continues to the name
    /// dialog, anyone else, including a null user, is passed to the callback and the dialog closes.
    /// A failed sign-in shows a popup and leaves the dialog open for another attempt. The second
    /// button switches to registration and Cancel closes, returning currentUser unchanged.
    /// </summary>
    public static void LoginDialogProcess(string l, string p, Action<DBUser> callback) {
        if (LoginDialog.IsInstance) {
            LoginDialog.Instance.SetDialogMode(LoginDialog.Mode.LogIn);
        } else {
            LoginDialog.Instance.CreateObj(objectsTrf, new Vector3(0, ScreenHeight / 3f, dialogPosZ), LoginDialog.Mode.LogIn);
        }

        LoginDialog.Instance.LoginInput.Text = l;
        LoginDialog.Instance.PassInput.Text = p;

        LoginDialog.Instance.SubscribeToOkButtonClick(
          delegate (string login, string pass) {
                          // Interactive sign-ins clear silentMode, whereas LoginClassUser sets it
                          // before its background login.
                          FirebaseAuthUtils.silentMode = false;
                          LoginWithEmail(login, pass, delegate (TaskStatus status, DBUser u) {
                              if (status == TaskStatus.RanToCompletion) {
                                  if (u != null) {
                                      if (string.IsNullOrEmpty(u.name)) {
                                          // Stored before the name dialog because
                                          // SetNameDialogProcess reads and edits currentUser, not
                                          // its argument.
                                          currentUser = u;
                                          SetNameDialogProcess(callback);                                          
                                      } else {
                                          callback(u);
                                          LoginDialog.Instance.HideAndDestroy(.3f);
                                      }                                    
                                  } else {
                                      callback(u);
                                      LoginDialog.Instance.HideAndDestroy(.3f);
                                  }
                              } else {
                                  DialogM.CreatePopup(CyvibexController.objectsTrf, new Vector2(CyvibexController.ScreenWidth * .9f, 100), "Wrong email or password", 2);
                              }
                          });
                      });
        LoginDialog.Instance.SubscribeToOk2ButtonClick(
          delegate (LoginDialog.Mode mode) {
              RegisterDialogProcess(callback);
          });

        LoginDialog.Instance.SubscribeToCancelButtonClick(
          delegate () {
              LoginDialog.Instance.HideAndDestroy(.3f);
              callback(currentUser);
          });
    }

    /// <summary>
    /// Switches the dialog to SignIn mode and wires OK and the second button. For an absent or
    /// non-anonymous current user, OK creates a Firebase account, inserts a blank record and moves
    /// to the name dialog. For an anonymous user the email credentials are linked to the existing
    /// account instead, so the uid and its data are kept and only the type becomes Default. The
    /// second button returns to login with the typed email.
    /// </summary>
    public static void RegisterDialogProcess(Action<DBUser> callback) {
        if (LoginDialog.IsInstance) {
            LoginDialog.Instance.SetDialogMode(LoginDialog.Mode.SignIn);
        } else {
            LoginDialog.Instance.CreateObj(CyvibexController.objectsTrf, new Vector3(0, CyvibexController.ScreenHeight / 3f, CyvibexController.inputDialogPosZ), LoginDialog.Mode.SignIn);
        }

        LoginDialog.Instance.SubscribeToOkButtonClick(
          delegate (string login, string pass) {
                          FirebaseAuthUtils.silentMode = false;
                          // Because of this test, the else branch only ever sees a non-null
                          // anonymous user.
                          if ((currentUser == null || currentUser.type != DBUser.UserType.Anonymous)) {
                              FirebaseAuthUtils.DoFirebaseSignIn(login, pass, delegate (TaskStatus status, FirebaseUser user) {
                                  if (status == TaskStatus.RanToCompletion) {
                                      DBUser u = new DBUser(user.UserId, "", "");
                                      InsertUser(u);
                                      currentUser = u;
                                      SetNameDialogProcess(callback);
                                  }
                              });

                          } else if (currentUser.type == DBUser.UserType.Anonymous) {
                              // After linking, the dialog closes and the callback is not invoked
                              // on either outcome.
                              FirebaseAuthUtils.LinkUserEmail(login, pass, delegate (TaskStatus status, FirebaseUser user) {
                                  LoginDialog.Instance.HideAndDestroy(.3f);
                                  if (status == TaskStatus.RanToCompletion) {
                                      currentUser.type = DBUser.UserType.Default;
                                      UpdateUser(currentUser);
                                  } else {
                                      Debug.Log("Can't link credentials to current user: " + status.ToString() + ". The User remain anonymous");
                                  }
                              });
                          }
                      });
        LoginDialog.Instance.SubscribeToOk2ButtonClick(
          delegate (LoginDialog.Mode m) {
              LoginDialogProcess(LoginDialog.Instance.LoginInput.Text, "", callback);
          });
    }

    /// <summary>
    /// Asks the current user for a display name. Without both currentUser and a Firebase user it
    /// reports null immediately. Anonymous users get AnonymName mode, others Name mode with their
    /// email appended to the title, and the field starts with the current name. OK saves the name
    /// to the Firebase profile and the user record; Cancel returns currentUser unchanged.
    /// </summary>
    public static void SetNameDialogProcess(Action<DBUser> callback) {
        if (currentUser == null || FirebaseAuthUtils.user == null) {
            callback?.Invoke(null);
            return;
        }
        LoginDialog.Mode mode = currentUser.type == DBUser.UserType.Anonymous ? LoginDialog.Mode.AnonymName : LoginDialog.Mode.Name;
        if (LoginDialog.IsInstance) {
            LoginDialog.Instance.SetDialogMode(mode);
        } else {
            LoginDialog.Instance.CreateObj(objectsTrf, new Vector3(0, ScreenHeight / 3f, dialogPosZ), mode);
        }

        LoginDialog.Instance.TitleText += (currentUser.type == DBUser.UserType.Anonymous ? "" : " " + FirebaseAuthUtils.user.Email);

        LoginDialog.Instance.LoginInput.Text = currentUser.name;

        LoginDialog.Instance.SubscribeToOkButtonClick(
          delegate (string name, string p) {
                          LoginDialog.Instance.HideAndDestroy(.3f);
                          currentUser.name = name;
                          FirebaseAuthUtils.UpdateUserProfile(name);
                          UpdateUser(currentUser);
                          if (callback != null)
                              callback(currentUser);
                      });
        LoginDialog.Instance.SubscribeToCancelButtonClick(
          delegate () {
                          LoginDialog.Instance.HideAndDestroy(.3f);
                          if (callback != null)
                              callback(currentUser);
                      });
        // For named users the second button means sign out: the dialog closes, chat listeners for
        // the user's rooms are removed, Firebase signs out and the callback gets null. For
        // anonymous users it opens registration so the account can be kept by linking an email.
        LoginDialog.Instance.SubscribeToOk2ButtonClick(
          delegate (LoginDialog.Mode m) {
              if (mode != LoginDialog.Mode.AnonymName) {
                  LoginDialog.Instance.HideAndDestroy(.3f);
                                  UnsubscribeUserMessageEvents(currentUser, delegate () {
                                      FirebaseAuthUtils.DOSignOut();
                                      currentUser = null;
                                      if (callback != null)
                                          callback(null);
                                  });
                              } else {
                  RegisterDialogProcess(callback);
              }
          });
    }

    /// <summary>
    /// Signs in by email and password, then loads the user record. An existing record gets its
    /// verified flag refreshed and saved only when it changed. A missing record is built in memory
    /// as a Default user, made current and passed through the name dialog, where an empty name
    /// becomes the unnamed placeholder before the callback. A failed sign-in reports the task
    /// status with a null user.
    /// </summary>
    static void LoginWithEmail(string email, string pass, Action<TaskStatus, DBUser> callback) {
        FirebaseAuthUtils.DoFirebaseLogIn(email, pass, delegate (TaskStatus status, FirebaseUser user) {
            if (status == TaskStatus.RanToCompletion && user != null) {
                GetUser(user.UserId, delegate (DBUser dbU) {
                    if (dbU == null) {
                        dbU = new DBUser(FirebaseAuthUtils.user.UserId, "", "");
                        dbU.type = DBUser.UserType.Default;
                        dbU.icon_path = "";
                        dbU.verified = user.IsEmailVerified;
                        currentUser = dbU;
                        // The new record is written only by the name dialog's OK, through
                        // UpdateUser; if the dialog is cancelled it exists in memory only.
                        SetNameDialogProcess(delegate (DBUser u) {
                            if (u.name == string.Empty) {
                                u.name = unnamedName;
                            }
                            callback(status, u);
                        });
                    } else {
                        if (dbU.verified != user.IsEmailVerified) {
                            dbU.verified = user.IsEmailVerified;
                            UpdateUser(dbU);
                        }
                        callback(status, dbU);
                    }
                });
            } else {
                callback(status, null);
            }
        });
    }

    /// <summary>
    /// Signs a class user into Firebase without any dialog. A login is derived from User.UserID,
    /// the backend authentication endpoint is asked for its password, and the sign-in follows; a
    /// wrong password is retried with the older role-based password and then upgraded, and an
    /// unknown login gets a new account. A successful path ends in OnClassUserLogin or
    /// OnClassUserSignIn, which make the record current and store its id through User.SetDBID.
    /// </summary>
    public static void LoginClassUser(Action<DBUser> callback) {
        // Error codes from DoFirebaseLogInPBS that select the recovery paths in LoginWithPass; any
        // other non-zero code is treated as a plain failure.
        const int wrongPasswordError = 12;
        const int userNotFoundError = 14;
        // Shared by the local functions and the timer: loginComplete marks that an outcome has
        // been handled, and timeout, once set from the timer's result, makes a late HTTP response
        // be ignored.
        bool timeout = false;
        bool loginComplete = false;
        // The login depends only on the app user id, so the same class user maps to the same
        // Firebase account on every run.
        string email = "class_user_" + User.UserID + "@cyvibex.example";
        string secret = "CLASS_USER_SECRET_PLACEHOLDER";
        // Silent mode stays set for the whole background flow; the interactive dialogs clear it
        // again.
        FirebaseAuthUtils.silentMode = true;

        // Loads the record of a signed-in class user. A missing record is created as Teacher or
        // Student with the activation code, org, school and class, and teachers get
        // school_class_id -1. An existing record is patched when its class ids are unset, it lacks
        // the current org, school or class, or the local class data has no database id; only
        // missing list entries are appended before saving.
        void OnClassUserLogin(FirebaseUser user, Action<DBUser> cb) {
            GetUser(user.UserId, delegate (DBUser dbU) {
                if (dbU == null) {
                    dbU = new DBUser(user.UserId, User.UserID, User.IsTeacher ? -1 : User.ClassId, User.UserName, "", User.IsTeacher ? DBUser.UserType.Teacher : DBUser.UserType.Student);
                    dbU.codes.Add(User.ActivCode);
                    dbU.organizations.Add(User.OrgId);
                    dbU.schools.Add(User.SchoolId);
                    dbU.classes.Add(User.ClassId);
                    InsertUser(dbU);
                } else if (dbU.class_user_id <= 0 || ((dbU.school_class_id <= 0 && !User.IsTeacher) || (!dbU.organizations.Contains(User.OrgId) || !dbU.schools.Contains(User.SchoolId) || !dbU.classes.Contains(User.ClassId) || !User.HasDBIDInClassProp))) {
                    dbU.class_user_id = User.UserID;
                    dbU.school_class_id = User.IsTeacher ? -1 : User.ClassId;
                    if (!dbU.organizations.Contains(User.OrgId))
                        dbU.organizations.Add(User.OrgId);
                    if (!dbU.schools.Contains(User.SchoolId))
                        dbU.schools.Add(User.SchoolId);
                    if (!dbU.classes.Contains(User.ClassId))
                        dbU.classes.Add(User.ClassId);
                    UpdateUser(dbU, null);
                }
                currentUser = dbU;
                // Publishes the record id to the app-side User, so later writes such as the class
                // students_list db_id link and UpdateUser know it.
                User.SetDBID(dbU.Id);
                cb?.Invoke(dbU);
                loginComplete = true;
            });
        }

        // Finishes the account-creation path: a failed creation reports null, a successful one
        // inserts a fresh record carrying the class user id, class, org, school and activation
        // code, makes it current and reports it. InsertUser also writes the db id into the class
        // students list for students.
        void OnClassUserSignIn(TaskStatus status, FirebaseUser newFirebaseUser) {
            if (status != TaskStatus.RanToCompletion) {
                Debug.LogWarning("Can't create (sign in) new class user: '" + User.UserID + "'");
                callback?.Invoke(null);
                loginComplete = true;
                return;
            }
            Dbg.Log("Signin user #" + User.UserID + " as new db user. " + User.UserName + " - " + newFirebaseUser.UserId, Color.green);
            DBUser newUser = new DBUser(newFirebaseUser.UserId, User.UserID, User.ClassId, User.UserName, "", User.IsTeacher ? DBUser.UserType.Teacher : DBUser.UserType.Student);
            newUser.codes.Add(User.ActivCode);
            newUser.organizations.Add(User.OrgId);
            newUser.schools.Add(User.SchoolId);
            newUser.classes.Add(User.ClassId);
            newUser.class_user_id = User.UserID;
            newUser.school_class_id = User.IsTeacher ? -1 : User.ClassId;
            InsertUser(newUser);
            currentUser = newUser;
            callback?.Invoke(newUser);
            loginComplete = true;
        }

        // Signs in with the given credentials and branches on the error code: 0 with a user goes
        // to OnClassUserLogin, the wrong-password code retries with the older password, and the
        // user-not-found code creates the account with the intended password. Every other outcome
        // is logged and reported as null.
        void LoginWithPass(string login, string pass) {
            FirebaseAuthUtils.DoFirebaseLogInPBS(login, pass, result => {
                FirebaseUser user = result.Item1;
                int errCode = result.Item2;
                string message = result.Item3;
                if (errCode == 0 && user != null) {
                    Dbg.Log("Login user #" + User.UserID + " " + message + ". " + User.UserName + " - " + user.UserId, Color.green);
                    OnClassUserLogin(user, callback);
                    return;
                }
                if (errCode == wrongPasswordError) {
                    Dbg.Log("On Login ClassUser exception occured: errCode=" + errCode + " " + message, Color.red);
                    // Older password scheme: the word Teacher for teachers or the activation code
                    // for students, followed by the suffix in secret.
                    string oldPass = (User.IsTeacher ? "Teacher" : User.ActivCode) + secret;
                    FirebaseAuthUtils.DoFirebaseLogInPBS(login, oldPass, oldResult => {
                        FirebaseUser oldUser = oldResult.Item1;
                        if (oldResult.Item2 == 0 && oldUser != null) {
                            Dbg.Log("Login user #" + User.UserID + " with old pass success. " + User.UserName + " - " + oldUser.UserId + ". Update pass...", Color.yellow);
                            // Once the old password works, the account is switched to the password
                            // from the backend so the next login succeeds directly; if that update
                            // fails, the login is reported as failed even though the old-password
                            // sign-in succeeded.
                            oldUser.UpdatePasswordAsync(pass).ContinueWithOnMainThread(t => {
                                if (t.IsCompletedSuccessfully) {
                                    Dbg.Log("Pass update success", Color.green);
                                    OnClassUserLogin(oldUser, callback);
                                    return;
                                }
                                Exception ex = t.Exception.InnerException;
                                Dbg.Log("On Update password exception occured: " + ex.Message, Color.red);
                                callback?.Invoke(null);
                                loginComplete = true;
                            });
                            return;
                        }
                        Dbg.Log("Login with old pass fail with error: " + oldResult.Item2 + " " + oldResult.Item3, Color.red);
                        callback?.Invoke(null);
                        loginComplete = true;
                    });
                    return;
                }
                if (errCode == userNotFoundError) {
                    Dbg.Log("Login fail with errorCode=" + errCode + ". No user record, the user may have been deleted. Need to create new user", Color.yellow);
                    FirebaseAuthUtils.DoFirebaseSignIn(login, pass, OnClassUserSignIn);
                    return;
                }
                Dbg.Log("On Login ClassUser exception occured: errCode " + errCode + " " + message, Color.red);
                callback?.Invoke(null);
                loginComplete = true;
            });
        }

        // Without an app user id there is nothing to build a login from, so the method returns
        // without calling back.
        if (User.UserID <= 0) {
            return;
        }
        // A current record for another app user is signed out first, and a student with
        // IsUserVELVATIX also gets a Logout activity entry; a record matching User.DBID is reused
        // without any network call.
        if (currentUser != null) {
            if (User.DBID != currentUser.Id) {
                if (User.IsUserVELVATIX && !User.IsTeacher) {
                    User.AddActivity(User.ActivityType.Logout, -1, -1, -1, false);
                }
                Logout();
            } else {
                callback?.Invoke(currentUser);
                return;
            }
        }
        Dictionary<string, object> postData = new Dictionary<string, object>();
        postData.Add("login", email);
        RequestScript request = RequestScript.InstantiateRequest();
        string url = Storage.GetUrlFromPath("/api/user/authenticate");
        // The endpoint is called over https only: an http URL from Storage has its scheme
        // rewritten.
        if (url.StartsWith("http:"))
            url = url.Replace("http:", "https:");
        ShowWaitingSprite();
        // Timer on the backend request: if it fires before loginComplete is set, the callback gets
        // null and its result is kept in timeout, and when that result is true the HTTP handler
        // below drops the late response.
        User.CheckDnldTimeMax(7f, delegate (bool res) {
            if (!loginComplete) {
                timeout = res;
                callback?.Invoke(null);
            }
        });
        request.StartPostRequest(url, postData, Backend.GetTokenHeaders(), delegate (string json, string err) {
            if (timeout)
                return;
            // Default password when the backend fails or sends none: the same role or code plus
            // suffix as the older scheme. A JSON object with a non-null pass field overrides it.
            string pass = (User.IsTeacher ? "Teacher" : User.ActivCode) + secret;
            if (!string.IsNullOrEmpty(json) && string.IsNullOrEmpty(err)) {
                JSONNode obj = JSON.Parse(json);
                if (obj != null && obj.IsObject) {
                    JSONNode passNode = obj["pass"];
                    if (passNode != null && passNode.Value != null) {
                        pass = passNode.Value;
                    }
                    LoginWithPass(email, pass);
                }
            } else {
                LoginWithPass(email, pass);
            }
            // Marked complete as soon as the HTTP answer is handled, before the Firebase sign-in
            // finishes, so the timer covers only the backend request.
            loginComplete = true;
        });
    }

    /// <summary>
    /// Detaches the class settings, class activity, student activity, preferences, scores and
    /// lesson results listeners before signing out, so none of them fires for a user who has left;
    /// company, school and chat listeners are removed only by their own Unsubscribe methods.
    /// </summary>
    public static void Logout() {  // очистка данных при выходе пользователя
        UnsubscribeClassSettings();
        UnsubscribeClassActivity();
        UnsubscribeStudentActivity();
        UnsubscribeUserPrefs();
        UnsubscribeUserScoresAndResultJson();
        UnsubscribeOnUserLessonsResultJson();
        FirebaseAuthUtils.DOSignOut();
        Dbg.Log("LOGOUT USER " + (currentUser != null ? currentUser.Id : "null"), Color.red);
        currentUser = null;
    }

    /// <summary>
    /// When chat is enabled, shows a dialog with a chat icon offering an anonymous user
    /// registration. Button 0 runs the registration dialog, which shows a confirmation popup when
    /// it reports back; any other button unsubscribes and closes the dialog.
    /// </summary>
    public static void AskToRegiser() {
        if (CyvibexController.enableChat) {
            const int iconWidth = 60;
            const int iconHeigh = 54;
            SunSprite iSpr = SunSprite.CreateSpriteFromAtlas("ChatIcon", CyvibexController.objectsTrf, new Vector2(iconWidth, iconHeigh), "ButtonIconsAtlas", "chatIcon");
            iSpr.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];

            DialogM.Show(iSpr.gameObject, "You use the Cyvibex chat as anonymous user", "If you would like to restore your chat messages on the future please register", new string[] { "Register", "Cancel" }, true, true);
            DialogM.SubscribeToButtonClick(delegate (int n) {
                if (n == 0) {
                    RegisterDialogProcess(
                        delegate (DBUser user) {
                            DialogM.CreatePopup(CyvibexController.objectsTrf, new Vector2(CyvibexController.ScreenWidth * .9f, 100), "New user registred and linked", 2);
                        });
                    DialogM.DestroyObj();
                } else {
                    DialogM.UnSubscribeToButtonClick();
                    DialogM.DestroyObj();
                }
            });
        }
    }

    /// <summary>
    /// Reads company/{orgId}/schools and hands the parsed list to the callback; a missing root or
    /// an empty org id produces no callback.
    /// </summary>
    public static void GetSchoolsForOrg(string orgId, Action<User.SchoolsProp[]> callback) {
        if (BaseRoot != null && !string.IsNullOrEmpty(orgId)) {
            string path = companyRoot + orgId + "/schools";
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    if (callback != null)
                        callback(ParseSchools(task.Result));
                }
            });
        }
    }

    /// <summary>
    /// Turns each child with a numeric key into a SchoolsProp: the id comes from the key, name and
    /// code are optional, and class ids are the numeric keys under classes. Non-numeric school and
    /// class keys are skipped, and a school without classes keeps the default classes value.
    /// </summary>
    static User.SchoolsProp[] ParseSchools(DataSnapshot dataSnapshot) {
        List<User.SchoolsProp> res = new List<User.SchoolsProp>();
        if (dataSnapshot != null && dataSnapshot.Children != null) {
            foreach (DataSnapshot schoolDs in dataSnapshot.Children) {
                User.SchoolsProp item = new User.SchoolsProp();
                if (int.TryParse(schoolDs.Key, out item.id)) {
                    object snapVal = schoolDs.Child("name").Value;
                    if (snapVal != null)
                        item.name = snapVal.ToString();

                    snapVal = schoolDs.Child("code").Value;
                    if (snapVal != null)
                        item.code = snapVal.ToString();

                    DataSnapshot classDs = schoolDs.Child("classes");
                    if (classDs != null && classDs.HasChildren) {
                        List<int> classesList = new List<int>();
                        foreach (DataSnapshot cl in classDs.Children) {
                            if (int.TryParse(cl.Key, out int classNum)) {
                                classesList.Add(classNum);
                            }
                        }
                        item.classes = classesList.ToArray();
                    }
                    res.Add(item);
                }
            }
        }
        return res.ToArray();
    }

    /// <summary>
    /// Loads a school's classes under schoolsRoot, so the company layout applies once the user has
    /// an org and school. The callback fires on every path, with an empty dictionary when the root
    /// or id is missing or the read gives nothing. KeepSynced keeps this subtree mirrored in the
    /// local cache for later reads.
    /// </summary>
    static void GetClassesForSchool(string schoolId, System.Action<Dictionary<int, User.ClassesProp>> callback) {
        if (BaseRoot != null && !string.IsNullOrEmpty(schoolId)) {
            string path = schoolsRoot + schoolId + "/classes";
            BaseRoot.Child(path + "/").KeepSynced(true);
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    callback?.Invoke(ParseClasses(task.Result));
                } else callback?.Invoke(new Dictionary<int, User.ClassesProp>());
            });
        }
        else callback?.Invoke(new Dictionary<int, User.ClassesProp>());
    }

    /// <summary>
    /// Builds class id to class from the child nodes; a class whose key is not a positive integer
    /// is dropped.
    /// </summary>
    static Dictionary<int, User.ClassesProp> ParseClasses(DataSnapshot dataSnapshot) {
        Dictionary<int, User.ClassesProp> res = new Dictionary<int, User.ClassesProp>();
        if (dataSnapshot != null && dataSnapshot.Children != null) {
            foreach (DataSnapshot classDs in dataSnapshot.Children) {
                User.ClassesProp cProp = ParseClass(classDs);
                if (cProp.id > 0)
                    res.Add(cProp.id, cProp);
            }
        }
        return res;
    }

    /// <summary>
    /// Reads one class node: settings are mapped onto the ClassSettings enum from the stored
    /// number, show_bible must be a boolean, lessons is a comma list kept as strings, and
    /// students_list children become UserProp entries keyed by student id, keeping the first when
    /// two ids coincide. A non-numeric key leaves only an empty students map.
    /// </summary>
    static User.ClassesProp ParseClass(DataSnapshot classDs) {
        User.ClassesProp res = new User.ClassesProp();
        res.usersDict = new Dictionary<int, User.UserProp>();
        if (int.TryParse(classDs.Key, out res.id)) {
            object snapVal = classDs.Child("name").Value;
            if (snapVal != null)
                res.name = snapVal.ToString();

            snapVal = classDs.Child("settings").Value;
            if (snapVal != null)
                res.classSettings = (User.ClassSettings)Enum.ToObject(typeof(User.ClassSettings), snapVal);

            snapVal = classDs.Child("show_bible").Value;
            if (snapVal != null)
                res.isShowBible = (bool)snapVal;
            snapVal = classDs.Child("lessons").Value;
            if (snapVal != null)
                res.visibleLessAndTags = snapVal.ToString().Split(",", StringSplitOptions.None);

            DataSnapshot stuDs = classDs.Child("students_list");
            if (stuDs != null && stuDs.HasChildren) {
                foreach (DataSnapshot stu in stuDs.Children) {
                    User.UserProp uProp = ParseStudent(stu);
                    if (!res.usersDict.ContainsKey(uProp.id))
                        res.usersDict.Add(uProp.id, uProp);
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Parses a student node keyed by the app user id, starting from name N/A and no levels. levels
    /// is a comma list such as 1,2,x, which gives [1,2], dropping entries that are not integers.
    /// archived and updated_at must be stored as integers; a failed cast is logged and the partly
    /// filled item is still returned. A non-numeric key leaves id 0 and skips every field.
    /// </summary>
    static User.UserProp ParseStudent(DataSnapshot st) {
        User.UserProp item = new User.UserProp();
        item.name = "N/A";
        item.lvl = Array.Empty<int>();
        try {
            if (int.TryParse(st.Key, out item.id)) {
                object snapVal = st.Child("db_id").Value;
                if (snapVal != null)
                    item.dbId = snapVal.ToString();

                snapVal = st.Child("name").Value;
                if (snapVal != null)
                    item.name = snapVal.ToString();

                snapVal = st.Child("archived").Value;
                if (snapVal != null)
                    item._archived = (long)snapVal;

                snapVal = st.Child("levels").Value;
                if (snapVal != null) {
                    string[] levArr = snapVal.ToString().Split(",", StringSplitOptions.None);
                    List<int> lvList = new List<int>();
                    foreach (string l in levArr) {
                        if (int.TryParse(l, out int lvl)) {
                            lvList.Add(lvl);
                        }
                    }
                    item.lvl = lvList.ToArray();
                }

                snapVal = st.Child("updated_at").Value;
                if (snapVal != null)
                    item.updatedAt = (long)snapVal;
            }
        } catch (Exception ex) {
            Dbg.LogWarning("Exception occured on student parsing - " + ex.Message, Color.red);
        }
        return item;
    }

    /// <summary>
    /// Fetches one student of a class in the current school. The callback fires on every path: with
    /// the parsed student after a successful read, otherwise with a stub holding only the requested
    /// id and empty levels.
    /// </summary>
    public static void GetUserForClass(int classId, int studentId, Action<User.UserProp> callback) {
        User.UserProp up = new User.UserProp();
        up.lvl = Array.Empty<int>();
        up.id = studentId;
        if (BaseRoot != null && User.SchoolId > 0 && classId > 0 && studentId > 0) {
            string path = schoolsRoot + User.SchoolId + "/classes/" + classId + "/students_list/" + studentId;
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                // IsCompletedSuccessfully excludes faulted and cancelled reads, so Result is
                // touched only when it exists.
                if (task.IsCompletedSuccessfully) {
                    up = ParseStudent(task.Result);
                }
                callback?.Invoke(up);
            });
        }
        else callback?.Invoke(up);
    }

    /// <summary>
    /// Writes only the settings flags, as an integer, into the class node under classesRoot; name
    /// and students are left untouched.
    /// </summary>
    public static void UpdateClass(User.ClassesProp classProp) {
        if (BaseRoot != null && classProp.id > 0) {
            string path = classesRoot + classProp.id;
            BaseRoot.Child(path + "/settings").SetValueAsync((int)classProp.classSettings);
        }
    }

    /// <summary>
    /// Reads a class under classesRoot and parses it; an unfinished read gives an empty
    /// ClassesProp, and a missing root or classId of 0 or less produces no callback.
    /// </summary>
    public static void GetClass(int classId, System.Action<User.ClassesProp> callback) {
        if (BaseRoot != null && classId > 0) {
            string path = classesRoot + classId;
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null) {
                    if (callback != null)
                        callback(ParseClass(task.Result));
                } else callback?.Invoke(new User.ClassesProp());
            });
        }
    }

    /// <summary>
    /// Rewrites one student entry of a class. SetValueAsync replaces the whole node, so archived
    /// disappears unless the student is archived and levels disappears when the list is empty;
    /// updated_at is stamped with the server time. The teacher's own id is never written as a
    /// student.
    /// </summary>
    public static void UpdateClassUser(int classId, User.UserProp up) {
        if (BaseRoot != null && up.id > 0 && up.id != User.TeacherId) {
            string path = classesRoot + classId + "/students_list/" + up.id;
            Dictionary<string, object> userParam = new Dictionary<string, object>();
            userParam["name"] = up.name;
            if (up.Archived)
                userParam["archived"] = up._archived;
            if (up.lvl.Length > 0)
                userParam["levels"] = string.Join(",", up.lvl);
            userParam["db_id"] = up.dbId;
            userParam["updated_at"] = FirebaseAuthUtils.ServerTime;
            BaseRoot.Child(path).SetValueAsync(userParam).ContinueWithOnMainThread(t => {
                //does nothing
            });
        }
    }

    /// <summary>
    /// Archives a student by storing the server time, or unarchives by writing null, which removes
    /// the archived child. Nothing is written when the current app user is a teacher.
    /// </summary>
    public static void SetUserArchived(int classId, int userID, bool archived = true) {
        if (BaseRoot != null && classId > 0 && userID > 0 && !User.IsTeacher) {
            string path = classesRoot + classId + "/students_list/" + userID + "/archived";
            BaseRoot.Child(path).SetValueAsync(archived ? FirebaseAuthUtils.ServerTime : (object)null);
        }
    }

    /// <summary>
    /// Stores a lesson result JSON for the current locale with a server-stamped updated_at and a
    /// ts. ts comes from the argument, else from the JSON through LessonResult.GetTsFromJson, else
    /// from the current epoch seconds, so the stored ts is positive. The whole lesson node is
    /// replaced; the callback runs once the write finishes, whatever its outcome, and never when
    /// the root or user is missing.
    /// </summary>
    public static void UploadUserLessonResult(DBUser user, int lessonNum, string json, long ts = 0, Action callback = null) {
        if (baseRoot != null && user != null && lessonNum > 0) {
            string path = userLessonResults + user.Id + "/" + CurrentLocale + "/" + lessonNum;
            Dictionary<string, object> postValue = new Dictionary<string, object>();
            postValue["res"] = json;
            postValue["updated_at"] = FirebaseAuthUtils.ServerTime;
            if (ts == 0)
                ts = (long)LessonResult.GetTsFromJson(json);
            postValue["ts"] = ts > 0 ? ts : TimeUtils.EpochSeconds;
            BaseRoot.Child(path).SetValueAsync(postValue).ContinueWithOnMainThread(task => {
                callback?.Invoke();
            });
        }
    }

    /// <summary>
    /// Reuses UploadUserLessonResult with a null result and no ts, so the lesson node is rewritten
    /// without a res child and with fresh timestamps.
    /// </summary>
    public static void DeleteUserLessonResult(DBUser user, int lessonNum) {
        UploadUserLessonResult(user, lessonNum, null, 0);
    }

    /// <summary>
    /// Reads the lesson result for an explicit locale as (text, updated_at, ts); absent fields read
    /// as empty or 0, and a missing root or user or an unfinished read gives ("", 0, 0). Timestamps
    /// must be stored as integers for the casts to hold.
    /// </summary>
    public static void GetUserLessonResult(DBUser user, int lessonNum, string locale, Action<(string res, long updatedAt, long ts)> callback) {
        if (baseRoot != null && user != null) {
            string path = userLessonResults + user.Id + "/" + locale + "/" + lessonNum;
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(t => {
                if (t.IsCompleted && t.Result != null) {
                    object resVal = t.Result.Child("res").Value;
                    string res = resVal != null ? resVal.ToString() : string.Empty;
                    object snapDateVal = t.Result.Child("updated_at").Value;
                    long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                    object snapTsVal = t.Result.Child("ts").Value;
                    long ts = snapTsVal != null ? (long)snapTsVal : 0;
                    callback?.Invoke((res, updatedAt, ts));
                } else callback?.Invoke((string.Empty, 0, 0));
            });
        }
        else callback?.Invoke((string.Empty, 0, 0));
    }

    // The JSON text of a lesson in a locale, read from the files on disk: the locale's lesson list
    // gives the lesson's own file. Null when either file is missing or the list lacks the lesson.
    public static string GetLesson(int lessonNum, string locale) {
        string listPath = Storage.GetLessonsJsonPath(locale, Settings.Level);
        if (!Storage.FileExists(listPath) || !Lesson.ParseJsonString(Storage.ReadString(listPath), out JSONNode obj))
            return null;
        Lesson l = Lesson.ParseSpecificLessonFromJson(locale, obj, lessonNum);
        return l != null && !string.IsNullOrEmpty(l.jsonPath) && Storage.FileExists(l.jsonPath) ? Storage.ReadString(l.jsonPath) : null;
    }

    /// <summary>
    /// Uploads a local PNG to lesson_results/{userId}/{locale}/{lesson}/{file name} in Storage,
    /// reading it through Storage.DiskFilePrefix plus the path. The callback gets (0, 0, true) on
    /// success, the StorageException's error code, HTTP status and recoverable flag on failure, or
    /// (-1, 0, false) when storage or the user is missing.
    /// </summary>
    public static void UploadUserLessonResultImage(DBUser user, int lessonNum, string filePath, Action<(int errCode, int httpResult, bool isRecover)> callback) {

        if (StorageRef != null && user != null) {
            string fileName = Storage.GetFileName(filePath);
            string path = userLessonResults + user.Id + "/" + CurrentLocale + "/" + lessonNum + "/";
            StorageReference imageRef = FirebaseStorage.DefaultInstance.GetReference(path + fileName);
            MetadataChange metadata = new MetadataChange {
                ContentType = "image/png"
            };
            var url = Storage.DiskFilePrefix + filePath;
            imageRef.PutFileAsync(url, metadata).ContinueWithOnMainThread(t => {
                if (!t.IsCompletedSuccessfully) {
                    Debug.LogWarning(t.Exception + "/n url=" + url + "/n, ref=" + imageRef);
                    var fun = t.Exception == null || t.Exception.InnerException == null ? null : t.Exception.InnerException as StorageException;
                    Debug.LogWarning(
                        string.Format("Upload file '{0}{1}' to Storage. Status={2}{3}",
                        path, fileName, t.Status.ToString(),
                        t.IsCompletedSuccessfully ? "" : ", ErrorCode: " + fun.ErrorCode + " httpResult: " + fun.HttpResultCode));
                    callback?.Invoke(t.IsCompletedSuccessfully ? (0, 0, true) : (fun.ErrorCode, fun.HttpResultCode, fun.IsRecoverableException));
                } else {
                    Debug.Log("Success !!! upload image: " + fileName);
                    callback?.Invoke((0, 0, true));
                }
            });
        }
        else callback?.Invoke((-1, 0, false));
    }

    /// <summary>
    /// Coroutine that fetches each image from the upload path and writes it to its local path. All
    /// downloads start together, each capped at 1,048,576 bytes, and the coroutine polls once per
    /// frame until every one has finished, then reports local path to (0, 0, true) or the failure's
    /// error code, HTTP status and recoverable flag. A file whose local write throws is logged and
    /// left out. With no storage root or user no callback is made.
    /// </summary>
    public static IEnumerator DownloadUserLessonResultImagesIe(DBUser user, int lessonNum, string[] filePaths, Action<Dictionary<string, (int, int, bool)>> callback) {

        if (FirebaseStorage.DefaultInstance.RootReference != null && user != null) {
            Dictionary<string, (int, int, bool)> resDic = new Dictionary<string, (int, int, bool)>();
            List<Task> getTasks = new List<Task>();
            foreach (string filePath in filePaths) {
                string fileName = Storage.GetFileName(filePath);
                string path = userLessonResults + user.Id + "/" + CurrentLocale + "/" + lessonNum + "/";
                StorageReference imageRef = FirebaseStorage.DefaultInstance.GetReference(path + fileName);
                // Continuations run on the main thread, so resDic is only touched there and needs
                // no lock.
                Task writeBytesTask = imageRef.GetBytesAsync(1048576).ContinueWithOnMainThread(task => {
                    if (task.IsCompletedSuccessfully) {
                        try {
                            Storage.WriteBytes(filePath, task.Result, false);
                            resDic.Add(filePath, (0, 0, true));
                        } catch (Exception ex) {
                            Dbg.LogWarning(ex.Message);
                        }                        
                    } else {
                        StorageException e = null;
                        if (task.Exception != null && task.Exception.InnerException != null) {
                            e = task.Exception.InnerException as StorageException;
                            Debug.LogWarning(task.Exception.InnerException + " ErrorCode: " + e.ErrorCode +
                            "\n ref=" + imageRef +
                            "\n url=" + filePath);
                        }
                        Dbg.Log(string.Format("Download file '{0}{1}' from Storage. Status={2}{3}",
                            path, fileName, task.Status.ToString(),
                            task.IsCompletedSuccessfully ? "" : ", ErrorCode: " + e.ErrorCode + " httpResult: " + e.HttpResultCode),
                            Color.yellow
                        );
                        resDic.Add(filePath, (e.ErrorCode, e.HttpResultCode, e.IsRecoverableException));
                    }
                });

                getTasks.Add(writeBytesTask);
            }
            if (getTasks.Count > 0) {
                IEnumerable<Task> dataEnumerable = getTasks;
                // WaitUntil evaluates this once per frame; each evaluation builds a WhenAll over
                // the same list, which completes once every per-file continuation has run.
                yield return new WaitUntil(() => { return Task.WhenAll(dataEnumerable).IsCompleted; });
            }
            callback?.Invoke(resDic);
        }
    }

    /// <summary>
    /// Like the previous coroutine but for any user id and locale, decoding each download into a
    /// Texture2D keyed by image name. The SortedDictionary hands images back ordered by name as
    /// strings, so img10 comes before img2. Failed downloads are logged and absent; without a
    /// Storage root there is no callback.
    /// </summary>
    public static IEnumerator DownloadImagesAsTexture(string userDBID, string locale, int lessonNum, string[] imageNames, Action<SortedDictionary<string, Texture2D>> callback) {
        if (FirebaseStorage.DefaultInstance.RootReference != null) {
            SortedDictionary<string, Texture2D> resDic = new SortedDictionary<string, Texture2D>();
            List<Task> getTasks = new List<Task>();
            string path = userLessonResults + userDBID + "/" + locale + "/" + lessonNum + "/";
            foreach (string imageName in imageNames) {
                StorageReference imageRef = FirebaseStorage.DefaultInstance.GetReference(path + imageName);
                Task writeBytesTask = imageRef.GetBytesAsync(1048576).ContinueWithOnMainThread(task => {
                    if (task.IsCompletedSuccessfully) {
                        try {
                            var tex = Storage.GetTextureFromByte(task.Result);
                            resDic.Add(imageName, tex);
                        } catch (Exception ex) {
                            Dbg.LogWarning(ex.Message);
                        }
                    } else {
                        StorageException e = null;
                        if (task.Exception != null && task.Exception.InnerException != null) {
                            e = task.Exception.InnerException as StorageException;
                            Debug.LogWarning(task.Exception.InnerException + " ErrorCode: " + e.ErrorCode +
                            "\n ref=" + imageRef +
                            "\n url=" + imageName);
                        }
                        Dbg.Log(string.Format("Download file '{0}{1}' from Storage. Status={2}{3}",
                            path, imageName, task.Status.ToString(),
                            task.IsCompletedSuccessfully ? "" : ", ErrorCode: " + e.ErrorCode + " httpResult: " + e.HttpResultCode),
                            Color.yellow
                        );
                    }
                });
                getTasks.Add(writeBytesTask);
            }
            if (getTasks.Count > 0) {
                IEnumerable<Task> dataEnumerable = getTasks;
                yield return new WaitUntil(() => { return Task.WhenAll(dataEnumerable).IsCompleted; });
            }
            callback?.Invoke(resDic);
        }
    }

    /// <summary>
    /// Deletes the stored image named after filePath's file name; the callback gets true only when
    /// the delete completed successfully, and is not called when storage or the user is missing.
    /// </summary>
    public static void DeleteUserLessonResultImage(DBUser user, int lessonNum, string filePath, Action<bool> callback) {
        if (FirebaseStorage.DefaultInstance.RootReference != null && user != null) {
            string fileName = Storage.GetFileName(filePath);
            string path = userLessonResults + user.Id + "/" + CurrentLocale + "/" + lessonNum + "/";
            StorageReference imageRef = FirebaseStorage.DefaultInstance.GetReference(path + fileName);
            imageRef.DeleteAsync().ContinueWithOnMainThread(task => {
                if (!task.IsFaulted && !task.IsCanceled) {
                    Dbg.Log(string.Format("Delete file '{0}' from Storage complete. {1}",
                        fileName, task.Status.ToString()), Color.cyan);
                }
                callback?.Invoke(task.IsCompletedSuccessfully);
            });
        }
    }

    /// <summary>
    /// Stores the scores JSON for the current locale with a server updated_at and a ts chosen like
    /// lesson results: argument, then the JSON's own ts, then now. The callback reports whether the
    /// write succeeded.
    /// </summary>
    public static void UploadUserScoresRes(DBUser user, string scoresJson, long scoresTs = 0, Action<bool> callback = null) {
        if (baseRoot != null && user != null) {
            string path = userLessonScores + user.Id + "/" + CurrentLocale;
            Dictionary<string, object> postValue = new Dictionary<string, object>();
            postValue["scores"] = scoresJson;
            postValue["updated_at"] = FirebaseAuthUtils.ServerTime;
            if (scoresTs <= 0)
                scoresTs = (long)LessonResult.GetTsFromJson(scoresJson);
            postValue["ts"] = scoresTs > 0 ? scoresTs : TimeUtils.EpochSeconds;
            BaseRoot.Child(path).SetValueAsync(postValue).ContinueWithOnMainThread(
                task => {
                    callback?.Invoke(task.IsCompletedSuccessfully);
                });
        }
    }

    /// <summary>
    /// Reads only the ts of the scores node, so callers can compare versions before fetching the
    /// full JSON; 0 when it is absent or unavailable.
    /// </summary>
    public static void GetUserScoresResTs(DBUser user, Action<long> callback) {
        if (baseRoot != null && user != null) {
            string path = userLessonScores + user.Id + "/" + CurrentLocale;
            GetTimestamp(path, delegate (long remoteScoresTs) {
                callback?.Invoke(remoteScoresTs);
            });
        } else callback?.Invoke(0);
    }

    /// <summary>
    /// Reads scores, updated_at and ts for the current locale, with the same empty results as
    /// GetUserLessonResult; KeepSynced makes the client keep this node cached and updated.
    /// </summary>
    public static void GetUserScoresAndResultJson(DBUser user, Action<(string res, long updatedAt, long ts)> callback) {
        if (baseRoot != null && user != null) {
            string path = userLessonScores + user.Id + "/" + CurrentLocale;
            var reader = BaseRoot.Child(path);
            reader.KeepSynced(true);
            reader.GetValueAsync().ContinueWithOnMainThread(t => {
                if (t.IsCompleted && t.Result != null) {
                    object resVal = t.Result.Child("scores").Value;
                    string res = resVal != null ? resVal.ToString() : string.Empty;
                    object snapDateVal = t.Result.Child("updated_at").Value;
                    long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                    object snapTsVal = t.Result.Child("ts").Value;
                    long ts = snapTsVal != null ? (long)snapTsVal : 0;
                    callback?.Invoke((res, updatedAt, ts));
                } else callback?.Invoke((string.Empty, 0, 0));
            });
        }
        else callback?.Invoke((string.Empty, 0, 0));
    }

    /// <summary>
    /// Writes each preference as its own child under prefs, then ts (argument or current epoch
    /// seconds), then updated_at. The writes are separate, so a preferences listener can see
    /// intermediate states; result reflects only the last write, and false is reported at once
    /// without a root or current user.
    /// </summary>
    public static void UpdateUserPrefs(Dictionary<string, object> prefs, long ts, Action<bool> result) {
        if (baseRoot != null && currentUser != null) {
            string path = userPrefs + currentUser.Id;
            foreach (KeyValuePair<string, object> item in prefs) {
                BaseRoot.Child(path + "/prefs/" + item.Key).SetValueAsync(item.Value);
            }
            BaseRoot.Child(path + "/ts").SetValueAsync(ts > 0 ? ts : TimeUtils.EpochSeconds);
            BaseRoot.Child(path + "/updated_at").SetValueAsync(FirebaseAuthUtils.ServerTime).ContinueWithOnMainThread(task => {
                result?.Invoke(task.IsCompletedSuccessfully);
            });
        } else
            result?.Invoke(false);
    }

    /// <summary>
    /// Keeps the preferences node synced locally and returns just its ts; 0 without a root or
    /// current user.
    /// </summary>
    public static void GetUserPrefsTs(Action<long> callback) {
        if (baseRoot != null && currentUser != null) {
            string path = userPrefs + currentUser.Id;
            BaseRoot.Child(path + "/").KeepSynced(true);
            GetTimestamp(path, (ts) => { callback?.Invoke(ts); });
        } else callback?.Invoke(0);
    }

    /// <summary>
    /// Returns the prefs subtree as raw JSON text together with updated_at and ts, whereas scores
    /// store their payload as a single string.
    /// </summary>
    public static void GetUserPrefs(Action<(string, long, long)> callback) {
        if (baseRoot != null && currentUser != null) {
            string path = userPrefs + currentUser.Id;
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(t => {
                if (t.IsCompleted && t.Result != null) {
                    string res = string.Empty;
                    DataSnapshot prefsDS = t.Result.Child("prefs");
                    if (prefsDS != null)
                        res = prefsDS.GetRawJsonValue();
                    object snapDateVal = t.Result.Child("updated_at").Value;
                    long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                    object snapTsVal = t.Result.Child("ts").Value;
                    long ts = snapTsVal != null ? (long)snapTsVal : 0;
                    callback?.Invoke((res, updatedAt, ts));
                } else callback?.Invoke((string.Empty, 0, 0));
            });
        }
        else callback?.Invoke((string.Empty, 0, 0));
    }

    /// <summary>
    /// Reads path/ts as a long, 0 when the value is absent; the stored value must be an integer for
    /// the cast to hold.
    /// </summary>
    static void GetTimestamp(string path, Action<long> callback) {
        path += "/ts";
        BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(t => {
            if (t.IsCompleted && t.Result != null) {
                callback?.Invoke(t.Result.Value != null ? (long)t.Result.Value : 0);
            } else callback?.Invoke(0);
        });
    }

    /// <summary>
    /// Subscribes to the current user's preferences node, replacing any earlier subscription.
    /// ValueChanged fires once with the current value and again after every change, each time
    /// reporting the prefs JSON, updated_at and ts; a database error shows a message box and
    /// reports an empty tuple. The path uses currentUser.Id, while the user argument is only
    /// checked for null.
    /// </summary>
    public static void OnUserPrefs(DBUser user, Action<(string res, long updatedAt, long ts)> callback) {
        if (userPrefsHandler != null)
            UnsubscribeUserPrefs();

        if (BaseRoot != null && user != null) {
            if (userPrefsHandler == null) {
                string path = userPrefs + currentUser.Id;
                userPrefsHandler = delegate (object sender, ValueChangedEventArgs args) {
                    if (args.DatabaseError != null) {
                        Debug.LogError(args.DatabaseError.Message);
                        MessageBox.Show("Database Error occurs", args.DatabaseError.Message);
                        callback?.Invoke((string.Empty, 0, 0));
                        return;
                    }

                    Dbg.LogDebug("Preferences changes!", Color.green);
                    try {
                        // Checking userPrefsHandler again drops events already queued when
                        // UnsubscribeUserPrefs cleared it; a missing node reports an empty tuple.
                        if (FirebaseAuthUtils.user != null && userPrefsHandler != null && args != null && args.Snapshot.Exists) {
                            string res = string.Empty;
                            DataSnapshot prefsDS = args.Snapshot.Child("prefs");
                            if (prefsDS != null)
                                res = prefsDS.GetRawJsonValue();
                            object snapDateVal = args.Snapshot.Child("updated_at").Value;
                            long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                            object snapTsVal = args.Snapshot.Child("ts").Value;
                            long ts = snapTsVal != null ? (long)snapTsVal : 0;
                            callback?.Invoke((res, updatedAt, ts));
                        } else callback?.Invoke((string.Empty, 0, 0));
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on preferences changes - " + ex.Message);
                        callback?.Invoke((string.Empty, 0, 0));
                    }
                };

                userPrefsRef = BaseRoot.Child(path).Reference;
                userPrefsRef.ValueChanged += userPrefsHandler;

                Dbg.Log("Subscribe on Student preferences changes: path=" + path, Color.green);
            }
        }
    }

    /// <summary>
    /// Detaches the handler from the reference it was attached to and clears it, so the next
    /// OnUserPrefs attaches afresh; the stale reference is replaced then.
    /// </summary>
    public static void UnsubscribeUserPrefs() {
        if (userPrefsHandler != null && userPrefsRef != null) {
            userPrefsRef.ValueChanged -= userPrefsHandler;
            userPrefsHandler = null;
            Dbg.Log("Unsubscribe on Student preferences changes: ref=" + userPrefsRef, Color.green);
        }
    }

    /// <summary>
    /// Same pattern as OnUserPrefs for lesson_scores/{userId}/{locale}: each change reports the
    /// scores string, updated_at and ts, with an empty tuple for errors or a missing node. The
    /// locale is fixed when subscribing, so a language switch needs a new subscription.
    /// </summary>
    public static void OnUserScoresAndResultJson(DBUser user, Action<(string res, long updatedAt, long ts)> callback) {
        if (scoreResHandler != null)
            UnsubscribeUserScoresAndResultJson();

        if (BaseRoot != null && user != null) {
            if (scoreResHandler == null) {
                string path = userLessonScores + user.Id + "/" + CurrentLocale;
                scoreResHandler = delegate (object sender, ValueChangedEventArgs args) {
                    if (args.DatabaseError != null) {
                        Debug.LogError(args.DatabaseError.Message);
                        MessageBox.Show("Database Error occurs", args.DatabaseError.Message);
                        callback?.Invoke((string.Empty, 0, 0));
                        return;
                    }

                    Dbg.Log("ScoreRes changes!", Color.green);
                    try {
                        if (FirebaseAuthUtils.user != null && scoreResHandler != null && args != null && args.Snapshot.Exists) {
                            object resVal = args.Snapshot.Child("scores").Value;
                            string res = resVal != null ? resVal.ToString() : string.Empty;
                            object snapDateVal = args.Snapshot.Child("updated_at").Value;
                            long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                            object snapTsVal = args.Snapshot.Child("ts").Value;
                            long ts = snapTsVal != null ? (long)snapTsVal : 0;
                            callback?.Invoke((res, updatedAt, ts));
                        } else callback?.Invoke((string.Empty, 0, 0));
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on ScoreRes changes - " + ex.Message);
                        callback?.Invoke((string.Empty, 0, 0));
                    }
                };

                scoreResRef = BaseRoot.Child(path).Reference;
                scoreResRef.ValueChanged += scoreResHandler;

                Dbg.Log("Subscribe on Student ScoreRes changes: path=" + path, Color.green);
            }
        }
    }

    public static void UnsubscribeUserScoresAndResultJson() {
        if (scoreResHandler != null && scoreResRef != null) {
            scoreResRef.ValueChanged -= scoreResHandler;
            scoreResHandler = null;
            Dbg.Log("Unsubscribe on Student ScoreRes changes: ref=" + scoreResRef, Color.green);
        }
    }

    /// <summary>
    /// Watches every lesson result of the user in the current locale and, on each change, reports
    /// the whole set as lesson number to (result, updated_at, ts), skipping non-numeric keys.
    /// ValueChanged delivers the full subtree, so one changed lesson resends all of them.
    /// </summary>
    public static void OnUserLessonsResultJson(DBUser user, Action<Dictionary<int, (string res, long updatedAt, long ts)>> callback) {
        if (lessonsResHandler != null)
            UnsubscribeOnUserLessonsResultJson();

        if (BaseRoot != null && user != null) {
            if (lessonsResHandler == null) {
                string path = userLessonResults + user.Id + "/" + CurrentLocale;
                lessonsResHandler = delegate (object sender, ValueChangedEventArgs args) {
                    if (args.DatabaseError != null) {
                        Debug.LogError(args.DatabaseError.Message);
                        MessageBox.Show("Database Error occurs", args.DatabaseError.Message);
                        callback?.Invoke(new Dictionary<int, (string res, long updatedAt, long ts)>());
                        return;
                    }

                    Dbg.Log("Some lesson result changes!", Color.green);
                    try {
                        if (FirebaseAuthUtils.user != null && lessonsResHandler != null && args != null && args.Snapshot.Exists && args.Snapshot.HasChildren) {
                            Dictionary<int, (string res, long updatedAt, long ts)> resDict = new Dictionary<int, (string res, long updatedAt, long ts)>();
                            foreach (DataSnapshot lesD in args.Snapshot.Children) {
                                if (int.TryParse(lesD.Key, out int lessonNum)) {
                                    object resVal = lesD.Child("res").Value;
                                    string res = resVal != null ? resVal.ToString() : string.Empty;
                                    object snapDateVal = lesD.Child("updated_at").Value;
                                    long updatedAt = snapDateVal != null ? (long)snapDateVal : 0;
                                    object snapTsVal = lesD.Child("ts").Value;
                                    long ts = snapTsVal != null ? (long)snapTsVal : 0;
                                    resDict.Add(lessonNum, (res, updatedAt, ts));
                                    Dbg.LogDebug("Has result of l#" + lessonNum + " TS=" + ts + ", json='" + res + "'", Color.green);

                                }
                            }
                            callback?.Invoke(resDict);
                        } else callback?.Invoke(new Dictionary<int, (string res, long updatedAt, long ts)>());
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on Lessons result changes - " + ex.Message);
                        callback?.Invoke(new Dictionary<int, (string res, long updatedAt, long ts)>());
                    }
                };

                lessonsResRef = BaseRoot.Child(path).Reference;
                lessonsResRef.ValueChanged += lessonsResHandler;

                Dbg.Log("Subscribe on Student Lessons result changes: path=" + path, Color.green);
            }
        }
    }

    public static void UnsubscribeOnUserLessonsResultJson() {
        if (lessonsResHandler != null && lessonsResRef != null) {
            lessonsResRef.ValueChanged -= lessonsResHandler;
            lessonsResHandler = null;
            Dbg.Log("Unsubscribe on Student Lessons result changes: ref=" + lessonsResRef, Color.green);
        }
    }

    /// <summary>
    /// Copies the locally kept activity log of a student into the class's
    /// students_activity/{id}/activity_log, replacing it with entries keyed 0, 1, 2 in list order.
    /// Each entry has type, updated_at, an optional lesson_id and, for lessons, the progress map
    /// and task statuses. Nothing is written for teachers, users without class ids or an empty log.
    /// </summary>
    public static void UpdateStudentActivity() {
        if (BaseRoot != null && currentUser != null && currentUser.class_user_id > 0 && currentUser.school_class_id > 0 && !User.IsTeacher) {
            string path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;
            if (User.ActivityLog.Count > 0) {
                Dictionary<string, object> actParam = new Dictionary<string, object>();

                foreach (var l in User.ActivityLog) {//migrate from old internal activity log
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["type"] = (int)l.activityType;
                    item["updated_at"] = l.updatedAt;
                    if (l.lessonNum > 0)
                        item["lesson_id"] = l.lessonNum;
                    if (l.progress != null && l.progress.Count > 0 && l.lessonNum > 0) {
                        Dictionary<string, object> pr = new Dictionary<string, object>();
                        foreach (var p in l.progress)
                            pr.Add(p.Key, p.Value);
                        item["progress_list"] = pr;
                    }
                    if (l.taskStatuses != null && l.taskStatuses.Count > 0 && l.lessonNum > 0) {
                        Dictionary<string, object> ts = new Dictionary<string, object>();
                        foreach (var tLang in l.taskStatuses) {
                            string vals = string.Empty;
                            foreach (var t in tLang.Value) {
                                // Task statuses become one string per locale: task 3 done and task
                                // 5 not done give 3|True;5; and ParseTaskStatuses reads any second
                                // part after | as true.
                                vals += t.Item1 + (t.Item2 ? "|" + t.Item2 : "") + ";";
                            }
                            ts.Add(tLang.Key, vals);
                        }
                        item["tasks"] = ts;
                    }
                    // The running count gives consecutive keys; ParseStudentActivityLog later
                    // moves numeric keys below 100 to lesson- or type-based keys.
                    actParam.Add(actParam.Count.ToString(), item);
                }

                BaseRoot.Child(path + "/activity_log").SetValueAsync(actParam);
            }
        }
    }

    /// <summary>
    /// Writes one activity entry under a stable key: L{lesson} for lesson activity, e.g. L12, or
    /// the activity type name otherwise, so a newer entry of the same lesson or type overwrites the
    /// older one. updated_at holds the current locale's time, which item.updatedAt must contain,
    /// and updated_at_loc holds the full per-locale map for lessons or that single time otherwise.
    /// </summary>
    public static void UpdateStudentActivity(User.LogItem item) {
        if (BaseRoot != null && currentUser != null && currentUser.class_user_id > 0 && currentUser.school_class_id > 0 && !User.IsTeacher) {
            Dictionary<string, object> itemParam = new Dictionary<string, object>();
            itemParam["type"] = (int)item.activityType;
            itemParam["updated_at"] = item.updatedAt[CurrentLocale];
            itemParam["updated_at_loc"] = (item.lessonNum > 0 ? (object)item.updatedAt : item.updatedAt[CurrentLocale]);
            if (item.lessonNum > 0)
                itemParam["lesson_id"] = item.lessonNum;
            if (item.progress != null && item.progress.Count > 0 && item.lessonNum > 0) {
                Dictionary<string, object> pr = new Dictionary<string, object>();
                foreach (var p in item.progress)
                    pr.Add(p.Key, p.Value);
                itemParam["progress_list"] = pr;
            }
            if (item.taskStatuses != null && item.taskStatuses.Count > 0 && item.lessonNum > 0) {
                Dictionary<string, object> ts = new Dictionary<string, object>();
                foreach (var tLang in item.taskStatuses) {
                    string vals = string.Empty;
                    foreach (var t in tLang.Value) {
                        vals += t.Item1 + (t.Item2 ? "|" + t.Item2 : "") + ";";
                    }
                    ts.Add(tLang.Key, vals);
                }
                itemParam["tasks"] = ts;
            }
            string key = item.lessonNum > 0 ? "L" + item.lessonNum : item.activityType.ToString();
            string path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;
            BaseRoot.Child(path + "/activity_log" + "/" + key).SetValueAsync(itemParam);
        }
    }

    /// <summary>
    /// Loads all classes of a school and summarizes them with ParseSchoolActivity; the callback
    /// gets an empty array when the root, id or data is missing.
    /// </summary>
    public static void GetSchoolActivity(int schoolId, Action<(int classNum, int userNum, int subNum, int verNum)[]> callback) {
        if (BaseRoot != null && schoolId > 0) {
            string path = schoolsRoot + schoolId + "/classes";
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    if (callback != null)
                        callback(ParseSchoolActivity(task.Result));
                } else callback?.Invoke(Array.Empty<(int, int, int, int)>());
            });
        }
        else callback?.Invoke(Array.Empty<(int, int, int, int)>());
    }

    /// <summary>
    /// Reads the current student's own activity log and returns it parsed and sorted, with an empty
    /// array when nothing is there; without a root or class ids no callback is made.
    /// </summary>
    public static void GetStudentActivity(Action<User.LogItem[]> callback) {
        if (BaseRoot != null && currentUser != null && currentUser.school_class_id > 0 && currentUser.class_user_id > 0) {
            string path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id + "/activity_log";
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    if (callback != null)
                        callback(ParseStudentActivityLog(task.Result));
                } else callback?.Invoke(Array.Empty<User.LogItem>());
            });
        }
    }

    /// <summary>
    /// Reports whether the current student's lesson in the current locale is submitted and
    /// verified, each meaning a stored time greater than 0; without ids the callback gets (false,
    /// false).
    /// </summary>
    public static void GetStudentLessonFlags(int lessonNum, Action<bool, bool> callback) {
        if (BaseRoot != null && currentUser != null && currentUser.school_class_id > 0 && currentUser.class_user_id > 0) {
            string path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id + LessonStateNode(lessonNum);
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null) {
                    DataSnapshot res = task.Result;
                    object snVal = res.Child("submit_at").Value;
                    bool isSubmitted = snVal != null ? ((long)snVal > 0) : false;
                    snVal = res.Child("verify_at").Value;
                    bool isVerified = snVal != null ? ((long)snVal > 0) : false;
                    if (callback != null)
                        callback(isSubmitted, isVerified);
                }
            });
        }
        else callback?.Invoke(false, false);
    }

    /// <summary>
    /// Watches the company node's direct children and acts only when the schools child is added or
    /// changed, reporting per school (id, students, lessons awaiting verification, verified
    /// lessons). ChildAdded also fires for children that already exist, so the first report arrives
    /// right after subscribing.
    /// </summary>
    public static void OnCompanyActivity(int companyId, Action<Tuple<int, int, int, int>[]> callback) {
        if (companyActivityHandler != null)
            UnsubscribeCompanyActivity();

        if (BaseRoot != null && companyId > 0) {
            // After the unsubscribe above this is always true; the pair of checks keeps at most
            // one handler attached.
            if (companyActivityHandler == null) {
                string path = companyRoot + (companyId);
                companyActivityHandler = delegate (object sender, ChildChangedEventArgs args) {
                    try {
                        if (FirebaseAuthUtils.user != null && companyActivityHandler != null && args != null && args.Snapshot.Exists && args.Snapshot.Key == "schools") {
                            Dbg.Log("Company activity - something changes! companyId=" + companyId, Color.green);
                            callback?.Invoke(ParseCompanyActivity(args.Snapshot));
                        }
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on company activity - " + ex.Message);
                        callback?.Invoke(Array.Empty<Tuple<int, int, int, int>>());
                    }
                };

                companyRef = BaseRoot.Child(path);
                companyRef.ChildAdded += companyActivityHandler;
                companyRef.ChildChanged += companyActivityHandler;
                Dbg.Log("SubscribeCompanyActivity: path=" + path, Color.green);

                //check if path is exists
                companyRef.Child("schools").GetValueAsync().ContinueWithOnMainThread(task => {
                    // Only a missing schools child is reported from here; an existing one is
                    // already reported by the ChildAdded event.
                    if (!task.Result.Exists) {
                        Dbg.Log("FIREBASE.DATABASE ref='" + companyRef + "/schools' is not exists", ColorUtils.HexToColor("e55582"));
                        callback?.Invoke(Array.Empty<Tuple<int, int, int, int>>());
                    }
                });
            }
        }
    }

    public static void UnsubscribeCompanyActivity() {
        if (companyActivityHandler != null && companyRef != null) {
            companyRef.ChildAdded -= companyActivityHandler;
            companyRef.ChildChanged -= companyActivityHandler;
            companyActivityHandler = null;
            Dbg.Log("Unsubscribe Company Activity: ref=" + companyRef, Color.green);
        }
    }

    /// <summary>
    /// Same pattern one level down: reacts to the classes child of a school and reports per class
    /// (class id, students, lessons submitted but not verified, verified lessons), or an empty
    /// array when classes does not exist.
    /// </summary>
    public static void OnSchoolActivity(int schoolId, Action<(int classNum, int userNum, int subNum, int verNum)[]> callback) {
        if (schoolActivityHandler != null)
            UnsubscribeSchoolActivity();

        if (BaseRoot != null && schoolId > 0) {
            if (schoolActivityHandler == null) {
                string path = schoolsRoot + schoolId;
                schoolActivityHandler = delegate (object sender, ChildChangedEventArgs args) {
                    try {
                        if (FirebaseAuthUtils.user != null && schoolActivityHandler != null && args != null && args.Snapshot.Exists && args.Snapshot.Key == "classes") {
                            Dbg.Log("School activity - something changes! schoolID=" + schoolId, Color.green);
                            callback?.Invoke(ParseSchoolActivity(args.Snapshot));
                        }
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on school activity - " + ex.Message);
                        callback?.Invoke(Array.Empty<(int, int, int, int)>());
                    }
                };

                schoolRef = BaseRoot.Child(path);
                schoolRef.ChildAdded += schoolActivityHandler;
                schoolRef.ChildChanged += schoolActivityHandler;
                Dbg.Log("SubscribeSchoolActivity: path=" + schoolRef, Color.green);

                //check if path is exists
                schoolRef.Child("classes").GetValueAsync().ContinueWithOnMainThread(task => {
                    if (!task.Result.Exists) {
                        Dbg.Log("FIREBASE.DATABASE ref='" + schoolRef + "/classes' is not exists", ColorUtils.HexToColor("e55582"));
                        callback?.Invoke(Array.Empty<(int, int, int, int)>());
                    }
                });
            }
        }
    }

    public static void UnsubscribeSchoolActivity() {
        if (schoolActivityHandler != null && schoolRef != null) {
            schoolRef.ChildAdded -= schoolActivityHandler;
            schoolRef.ChildChanged -= schoolActivityHandler;
            schoolActivityHandler = null;
            Dbg.Log("Unsubscribe School Activity: ref=" + schoolRef, Color.green);
        }
    }

    /// <summary>
    /// Watches a class node's children. A change under students_activity reports every student's
    /// parsed activity; a change of settings updates the current class properties and reports
    /// nothing; other children are only logged. Database errors and null references report an empty
    /// array.
    /// </summary>
    public static void OnClassActivity(int classId, Action<(int userId, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)[]> callback) {
        if (classActivityHandler != null)
            UnsubscribeClassActivity();

        if (BaseRoot != null && classId > 0) {
            if (classActivityHandler == null) {
                string path = classesRoot + classId;
                classActivityHandler = delegate (object sender, ChildChangedEventArgs args) {
                    try {
                        if (args.DatabaseError != null) {
                            Debug.LogWarning("FIREBASE.DATABASE Error on class activity - " + args.DatabaseError.Message);
                            callback?.Invoke(Array.Empty<(int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)>());
                        } else if (FirebaseAuthUtils.user != null && classActivityHandler != null && args != null && args.Snapshot.Exists) {
                            switch (args.Snapshot.Key) {
                                case studentsActivityKey:
                                    Dbg.Log("Class activity - classID=" + classId + ", something changes in students activity", Color.green);
                                    callback?.Invoke(ParseClassActivity(args.Snapshot));
                                    break;
                                case "settings":
                                    try {
                                        // The class properties are read, edited and assigned back,
                                        // so the change goes through the CurrentClassProp setter.
                                        User.ClassesProp cp = User.CurrentClassProp;
                                        cp.classSettings = (User.ClassSettings)Enum.ToObject(typeof(User.ClassSettings), args.Snapshot.Value);
                                        User.CurrentClassProp = cp;
                                        Dbg.Log("Class activity - classID=" + classId + ", get settings=" + cp.classSettings, Color.green);
                                    } catch (Exception ex) {
                                        Debug.LogWarning("FIREBASE.DATABASE Exception on class activity - can't parse class settings value" + ex.Message);
                                    }
                                    break;
                                default:
                                    Dbg.Log("Class activity - classID=" + classId + ", something changes in " + args.Snapshot.Key, Color.green);
                                    break;
                            }
                        }
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on class activity - " + ex.Message);
                        callback?.Invoke(Array.Empty<(int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)>());
                    }
                };

                classRef = BaseRoot.Child(path);
                classRef.ChildAdded += classActivityHandler;
                classRef.ChildChanged += classActivityHandler;
                Dbg.Log("SubscribeClassActivity: path=" + path, Color.green);

                //check if path is exists
                classRef.Child(studentsActivityKey).GetValueAsync().ContinueWithOnMainThread(task => {
                    if (!task.Result.Exists) {
                        Dbg.Log("FIREBASE.DATABASE ref='" + path + "/" + studentsActivityKey + "' is not exists", ColorUtils.HexToColor("e55582"));
                        callback?.Invoke(Array.Empty<(int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)>());
                    }
                });
            }
        }
    }

    public static void UnsubscribeClassActivity() {
        if (classActivityHandler != null && classRef != null) {
            classRef.ChildAdded -= classActivityHandler;
            classRef.ChildChanged -= classActivityHandler;
            classActivityHandler = null;
            Dbg.Log("Unsubscribe Class Activity: ref=" + classRef, Color.green);
        }
    }

    /// <summary>
    /// Subscribes to one student's lesson_state node and reports the lesson states of the current
    /// locale only, keyed by lesson number, together with the node's ts. It also self-tests the
    /// listener and returns whether a handler is now installed, which is false when the root or an
    /// id is missing.
    /// </summary>
    public static bool OnStudentActivity(int classId, int studentId, Action<(Dictionary<int, User.LessonState> states, long ts)> callback, Action<bool> testCallback = null) {
        if (studentActivityHandler != null)
            UnsubscribeStudentActivity();

        if (BaseRoot != null && classId > 0 && studentId > 0) {
            if (studentActivityHandler == null) {
                string path = classesRoot + classId + "/students_activity/" + studentId + "/lesson_state";
                studentActivityHandler = delegate (object sender, ValueChangedEventArgs args) {
                    if (args.DatabaseError != null) {
                        Debug.LogError(args.DatabaseError.Message);
                        MessageBox.Show("Database Error occurs", args.DatabaseError.Message);
                        return;
                    }
                    // First event after the test write: clearing doTest tells the pending check
                    // that the listener fired, and calling the test again with doTest false
                    // deletes the listener_test child.
                    if (doTest) {
                        doTest = false;
                        TestStudentActivityListener(path);
                    }
                    Dbg.Log("Students activity - something changes!", Color.green);
                    try {
                        if (FirebaseAuthUtils.user != null && studentActivityHandler != null && args != null && args.Snapshot.Exists && callback != null) {
                            (Dictionary<int, Dictionary<string, User.LessonState>> states, long ts) = ParseStudentLessonsStates(args.Snapshot, studentId);
                            Dictionary<int, User.LessonState> lessonStates = new Dictionary<int, User.LessonState>();
                            foreach (var state in states) {
                                if (state.Value.ContainsKey(CurrentLocale)) {
                                    lessonStates.Add(state.Key, state.Value[CurrentLocale]);
                                }
                            }

                            callback(new(lessonStates, ts));
                        }
                    } catch (NullReferenceException ex) {
                        Debug.LogWarning("FIREBASE.DATABASE Exception on student activity - " + ex.Message);
                        callback?.Invoke(new(new Dictionary<int, User.LessonState>(), 0));
                    }
                };

                studentRef = BaseRoot.Child(path).Reference;
                studentRef.ValueChanged += studentActivityHandler;

                doTest = true;
                TestStudentActivityListener(path, testCallback);

                Dbg.Log("Subscribe Student Activity: path=" + path, Color.green);
            }
        }
        return studentActivityHandler != null;
    }

    /// <summary>
    /// Also clears User.IsRunStudentActivityListener so the app knows no student listener is
    /// running.
    /// </summary>
    public static void UnsubscribeStudentActivity() {
        if (studentActivityHandler != null && studentRef != null) {
            studentRef.ValueChanged -= studentActivityHandler;
            studentActivityHandler = null;
            User.IsRunStudentActivityListener = false;
            Dbg.Log("Unsubscribe Student Activity: ref=" + studentRef, Color.green);
        }
    }

    /// <summary>
    /// Checks that a new student listener receives events. With doTest true it writes the server
    /// time to listener_test inside the watched node, which makes the handler fire, and starts a
    /// 3000 ms timer. The handler clears doTest and calls this again, now writing null to remove
    /// the test child. When the timer ends the result is !doTest, true if the handler ran in time,
    /// and DONE is logged only if the test write also completed; the callback gets that result.
    /// </summary>
    static void TestStudentActivityListener(string path, Action<bool> callback = null) {
        int delay = 3000;
        var writeComplete = false;
        if (BaseRoot != null && !string.IsNullOrEmpty(path)) {
            BaseRoot.Child(path + "/listener_test").SetValueAsync(doTest ? FirebaseAuthUtils.ServerTime : (object)null).ContinueWithOnMainThread(t => {
                writeComplete = t.IsCompletedSuccessfully;
            });
            if (doTest) {
                // Task.Run keeps the delay off the main thread; the continuation returns to it
                // before logging and calling back.
                Task.Run(async () => {
                    await Task.Delay(delay);
                    return !doTest;
                }).ContinueWithOnMainThread(t => {
                    if (t.IsCompleted && t.Result && writeComplete)
                        Dbg.Log("USER ACTIVITY LISTENER TEST - DONE", Color.green);
                    else
                        Dbg.Log("USER ACTIVITY LISTENER TEST - FAILED", Color.red);
                    callback?.Invoke(t.Result);
                });
            }
        }
    }

    /// <summary>
    /// Watches only the settings value of a class and copies it into the current class properties
    /// whenever it changes; null values and events arriving after unsubscribing are ignored.
    /// Consumers read User.CurrentClassProp, as there is no callback.
    /// </summary>
    public static void OnClassSettings(int classId) {
        if (classSettingsHandler != null)
            UnsubscribeClassSettings();

        if (BaseRoot != null && classId > 0) {
            if (classSettingsHandler == null) {
                string path = classesRoot + classId + "/settings";
                classSettingsHandler = delegate (object sender, ValueChangedEventArgs args) {
                    if (FirebaseAuthUtils.user != null && classSettingsHandler != null && args != null && args.Snapshot.Exists && args.Snapshot.Value != null) {
                        try {
                            User.ClassesProp cp = User.CurrentClassProp;
                            cp.classSettings = (User.ClassSettings)Enum.ToObject(typeof(User.ClassSettings), args.Snapshot.Value);
                            User.CurrentClassProp = cp;
                            Dbg.Log("Class settings changed - classID=" + classId + ", get settings=" + cp.classSettings, Color.green);
                        } catch (Exception ex) {
                            Debug.LogWarning("FIREBASE.DATABASE Exception on class activity - can't parse class settings value" + ex.Message);
                        }
                    }
                };

                classSettingsRef = BaseRoot.Child(path).Reference;
                classSettingsRef.ValueChanged += classSettingsHandler;

                Dbg.Log("Subscribe Class Settings: path=" + path, Color.green);
            }
        }
    }

    /// <summary>
    /// Unlike the other unsubscribers it also nulls the reference, so a later call without a
    /// subscription does nothing.
    /// </summary>
    static void UnsubscribeClassSettings() {
        if (classSettingsHandler != null && classSettingsRef != null) {
            if (classSettingsRef != null)
                classSettingsRef.ValueChanged -= classSettingsHandler;
            classSettingsHandler = null;
            Dbg.Log("Unsubscribe Class Settings: ref=" + classSettingsRef, Color.green);
            classSettingsRef = null;
        }
    }

    /// <summary>
    /// For each positive numeric school key, sums the per-class counts from ParseSchoolActivity
    /// into (school id, students, lessons awaiting verification, verified lessons). Example:
    /// classes (1, 20, 3, 5) and (2, 18, 1, 4) give (school, 38, 4, 9).
    /// </summary>
    static Tuple<int, int, int, int>[] ParseCompanyActivity(DataSnapshot dataSnapshot) {
        List<Tuple<int, int, int, int>> res = new List<Tuple<int, int, int, int>>();
        if (dataSnapshot != null && dataSnapshot.Children != null) {
            foreach (DataSnapshot cpv in dataSnapshot.Children) {
                if (int.TryParse(cpv.Key, out int schoolId) && schoolId > 0) {
                    int userNum = 0, subNum = 0, verNum = 0;
                    foreach (var cls in ParseSchoolActivity(cpv.Child("classes"))) {
                        userNum += cls.userNum;
                        subNum += cls.subNum;
                        verNum += cls.verNum;
                    }
                    res.Add(new Tuple<int, int, int, int>(schoolId, userNum, subNum, verNum));
                }
            }
        }
        return res.ToArray();
    }

    /// <summary>
    /// For each positive numeric class key, parses students_activity and counts students with a
    /// positive id, lessons with some locale submitted but not verified, and lessons with some
    /// verified locale. The tuple slots are filled in that order, so the third slot carries the
    /// awaiting count and the fourth the verified count, whatever their element names say.
    /// </summary>
    static (int classNum, int userNum, int subNum, int verNum)[] ParseSchoolActivity(DataSnapshot dataSnapshot) {
        List<(int, int, int, int)> res = new List<(int, int, int, int)>();
        if (dataSnapshot != null && dataSnapshot.Children != null) {
            foreach (DataSnapshot cpv in dataSnapshot.Children) {
                if (int.TryParse(cpv.Key, out int classId) && classId > 0) {
                    var stateClassArr = ParseClassActivity(cpv.Child(studentsActivityKey));
                    int clsNum = stateClassArr.Length, verNum = 0, sbcNum = 0;
                    foreach (var cls in stateClassArr) {
                        foreach (var lessonD in cls.Item3) {
                            foreach (var state in lessonD.Value) {
                                // The break leaves only the locale loop, so each lesson counts
                                // once: a lesson awaiting verification in two locales adds 1, not
                                // 2.
                                if (state.Value.isSubmitted) {
                                    if (!state.Value.isVerified) {
                                        verNum++;
                                        break;
                                    }
                                }
                            }
                        }
                        foreach (var lessonD in cls.Item3) {
                            foreach (var state in lessonD.Value) {
                                if (state.Value.isVerified) {
                                    sbcNum++;
                                    break;
                                }
                            }
                        }
                    }
                    res.Add((classId, clsNum, verNum, sbcNum));
                }
            }
        }
        return res.ToArray();
    }

    /// <summary>
    /// Treats each child of students_activity as one student and keeps those whose key parsed to a
    /// positive id; children without a key or value are skipped.
    /// </summary>
    static (int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)[] ParseClassActivity(DataSnapshot dataSnapshot) {
        List<(int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)> res = new List<(int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>)>();
        foreach (DataSnapshot cpv in dataSnapshot.Children) {
            if (cpv != null && cpv.Key != null && cpv.Value != null) {
                var item = ParseStudentActivity(cpv);
                if (item.Item1 > 0)
                    res.Add(item);
            }
        }
        return res.ToArray();
    }

    /// <summary>
    /// Returns (student id from the key, parsed activity log, lesson states) for one student node;
    /// a null reference while parsing is logged and gives id 0, which ParseClassActivity drops.
    /// </summary>
    static (int, User.LogItem[], Dictionary<int, Dictionary<string, User.LessonState>>) ParseStudentActivity(DataSnapshot dataSnapshot) {
        try {
            int.TryParse(dataSnapshot.Key, out int userN);
            DataSnapshot actLogDS = dataSnapshot.Child("/activity_log");
            User.LogItem[] items = actLogDS != null && actLogDS.Value != null && actLogDS.HasChildren ? ParseStudentActivityLog(actLogDS) : Array.Empty<User.LogItem>();
            DataSnapshot lessonDS = dataSnapshot.Child("/lesson_state");
            Dictionary<int, Dictionary<string, User.LessonState>> states = new Dictionary<int, Dictionary<string, User.LessonState>>();
            if (lessonDS != null && lessonDS.Value != null) {
                states = ParseStudentLessonsStates(lessonDS, userN).states;
            }
            return new(userN, items, states);
        } catch (NullReferenceException ex) {
            Dbg.LogWarning("FIREBASE.DATABASE Can't get student activity - " + ex.Message + " | snaphot.Value:" + dataSnapshot.GetRawJsonValue());
            return (0, Array.Empty<User.LogItem>(), new Dictionary<int, Dictionary<string, User.LessonState>>());
        }
    }

    /// <summary>
    /// Reads activity entries in the old or current format, sorts them newest first and may prepend
    /// a synthetic Logout. Single values from older data are attributed to a locale, numeric
    /// entries from the old log are migrated, and a failure inside one entry is logged while the
    /// partly filled entry is still kept.
    /// </summary>
    static User.LogItem[] ParseStudentActivityLog(DataSnapshot dataSnapshot) {
        // Parses 3|True;5; into (3, true) and (5, false): the part before | is the task number, 0
        // if it does not parse, and any second part means true.
        List<Tuple<int, bool>> ParseTaskStatuses(string taskStatuses) {
            List<Tuple<int, bool>> res = new List<Tuple<int, bool>>();
            foreach (string t in taskStatuses.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                string[] tArr = t.Split('|', StringSplitOptions.RemoveEmptyEntries);
                if (tArr.Length > 0) {
                    int.TryParse(tArr[0], out int tnum);
                    res.Add(new Tuple<int, bool>(tnum, tArr.Length > 1));
                }
            }
            return res;
        }
        try {
            List<User.LogItem> logItems = new List<User.LogItem>();
            foreach (DataSnapshot item in dataSnapshot.Children) {
                User.LogItem ali = new User.LogItem();
                ali.taskStatuses = new Dictionary<string, List<Tuple<int, bool>>>();
                ali.progress = new Dictionary<string, int>();
                ali.updatedAt = new Dictionary<string, long>();

                object snapDateVal = item.Child("lesson_id").Value;
                if (snapDateVal != null)
                    ali.lessonNum = Convert.ToInt32((long)snapDateVal);
                else ali.lessonNum = 0;
                try {
                    DataSnapshot prDS = item.Child("/progress_list");
                    // A map holds progress per locale; a plain number is the older single-locale
                    // form and is attributed to the current locale.
                    if (prDS != null && prDS.Value != null) {
                        if (prDS.HasChildren) {
                            string serJson = prDS.GetRawJsonValue();

                            foreach (var p in serJson != null ? Storage.DictionaryFromJson(serJson) : new Dictionary<string, object>())
                                ali.progress.Add(p.Key, Convert.ToInt32(p.Value));
                        } else ali.progress.Add(CurrentLocale, Convert.ToInt32(prDS.Value));
                    }

                    snapDateVal = item.Child("type").Value;
                    if (snapDateVal != null)
                        ali.activityType = (User.ActivityType)Enum.ToObject(typeof(User.ActivityType), snapDateVal);

                    // updated_at_loc comes first. As a map it gives per-locale times; as a single
                    // value it goes to the current locale if progress has one, else to the first
                    // progress locale, else to the current locale anyway.
                    DataSnapshot tsDS = item.Child("updated_at_loc");
                    if (tsDS != null && tsDS.Value != null) {
                        if (tsDS.HasChildren) {
                            foreach (var p in tsDS.Children)
                                ali.updatedAt.Add(p.Key, p.Value != null ? (long)p.Value : 0);
                        } else ali.updatedAt.Add(ali.progress.Count > 0 ? (ali.progress.ContainsKey(CurrentLocale) ? CurrentLocale : ali.progress.Keys.First()) : CurrentLocale, (long)tsDS.Value);
                    }

                    // updated_at only fills locales not already set from updated_at_loc, and a
                    // single value is used only when no time has been found at all.
                    tsDS = item.Child("updated_at");
                    if (tsDS != null && tsDS.Value != null) {
                        if (tsDS.HasChildren) {
                            foreach (var p in tsDS.Children) {
                                if (!ali.updatedAt.ContainsKey(p.Key))
                                    ali.updatedAt.Add(p.Key, p.Value != null ? (long)p.Value : 0);
                            }
                        } else if (ali.updatedAt.Count == 0) {
                            ali.updatedAt.Add(CurrentLocale, (long)tsDS.Value);
                        }
                    }


                    DataSnapshot tsl = item.Child("/tasks");
                    if (tsl != null && tsl.Value != null) {
                        if (tsl.HasChildren) {
                            string serJson = tsl.GetRawJsonValue();

                            foreach (var p in serJson != null ? Storage.DictionaryFromJson(serJson) : new Dictionary<string, object>())
                                ali.taskStatuses.Add(p.Key, ParseTaskStatuses((string)p.Value));
                        } else ali.taskStatuses.Add(CurrentLocale, ParseTaskStatuses((string)tsl.Value));
                    }

                    //Migration to new log Item count format
                    if (User.IsUserVELVATIX && !User.IsTeacher && int.TryParse(item.Key, out int logItemN) && logItemN < 100) {
                        // Old entries have numeric keys; when a student reads their own log, each
                        // key below 100 is deleted and, in the delete's completion, the entry is
                        // rewritten under its lesson or type key through UpdateStudentActivity.
                        string path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;
                        BaseRoot.Child(path + "/activity_log" + "/" + logItemN).SetValueAsync(null).ContinueWithOnMainThread(
                        t => {
                            UpdateStudentActivity(ali);
                            Dbg.Log("migrate activity log " + logItemN + " to " + ali.activityType + " " + new DateTime(ali.updatedAt.First().Value).ToString(),
                            Color.green);
                        });
                    }
                } catch (Exception ex) {
                    Dbg.LogWarning("FIREBASE.DATABASE Exception occured on activity log parsing -" + ex.Message);
                }
                logItems.Add(ali);
            }
            // Sorts by each entry's latest time across locales, newest first; when either entry
            // has no times the pair compares equal.
            logItems.Sort((a, b) => {
                return b.updatedAt.Count > 0 && a.updatedAt.Count > 0 ? b.updatedAt.Values.Max().CompareTo(a.updatedAt.Values.Max()) : 0;
            });

            // Times are treated as DateTime ticks here. If the newest entry is not a Logout and is
            // at least logoutTimeout minutes older than the server time, stored Logout entries are
            // dropped and one is inserted first at the newest time plus 15 minutes. Example: last
            // activity at 10:00 and server time 10:20 give a Logout at 10:15.
            if (logItems.Count > 0 && logItems[0].activityType != User.ActivityType.Logout) {
                if (new DateTime(FirebaseAuthUtils.ServerTime).Subtract(new DateTime(logItems[0].updatedAt.Count > 0 ? logItems[0].updatedAt.Values.Max() : 0)).TotalMinutes >= logoutTimeout) {
                    logItems.RemoveAll(n => n.activityType == User.ActivityType.Logout);

                    logItems.Insert(0, new User.LogItem {
                        activityType = User.ActivityType.Logout,
                        updatedAt = new Dictionary<string, long> { { CurrentLocale, new DateTime(logItems[0].updatedAt.Count > 0 ? logItems[0].updatedAt.Values.Max() : 0).AddMinutes(logoutTimeout).Ticks } }
                    });
                }
            }

            return logItems.ToArray();
        } catch (Exception ex) {
            Dbg.LogWarning("FIREBASE.DATABASE Can't get student activity log - " + ex.Message + " | snapshot.Value:" + dataSnapshot.GetRawJsonValue());
            return Array.Empty<User.LogItem>();
        }
    }

    /// <summary>
    /// Parses lesson_state/{lesson}/{locale} into lesson to locale to LessonState, with submit and
    /// verify times, the verify effect flag and per-task student and teacher update and view times.
    /// The sibling ts child, bumped by writers to trigger listeners, is returned separately.
    /// Non-positive lesson keys and task ids are skipped, and any exception discards the whole
    /// result.
    /// </summary>
    static (Dictionary<int, Dictionary<string, User.LessonState>> states, long) ParseStudentLessonsStates(DataSnapshot dataSnapshot, int userId) {
        Dictionary<int, Dictionary<string, User.LessonState>> res = new Dictionary<int, Dictionary<string, User.LessonState>>();
        long ts = 0;
        if (dataSnapshot == null)
            return (res, ts);
        try {
            foreach (DataSnapshot lsItem in dataSnapshot.Children) {
                if (int.TryParse(lsItem.Key, out int lessonNum) && lessonNum > 0) {
                    Dictionary<string, User.LessonState> lsDic = new Dictionary<string, User.LessonState>();
                    foreach (DataSnapshot lsLoc in lsItem.Children) {
                        if (lsLoc != null) {
                            User.LessonState ls = new User.LessonState();
                            ls.lessonNum = lessonNum;
                            // The room id is rebuilt from lesson and user, e.g. 12class_user:345
                            // for lesson 12 of user 345.
                            ls.roomId = ls.lessonNum + "class_user:" + userId;

                            object snDBVal = lsLoc.Child("submit_at").Value;
                            if (snDBVal != null)
                                ls.submittedAt = (long)snDBVal;

                            snDBVal = lsLoc.Child("verify_at").Value;
                            if (snDBVal != null)
                                ls.verifiedAt = (long)snDBVal;

                            snDBVal = lsLoc.Child("verify_effect").Value;
                            if (snDBVal != null)
                                ls.showVerifyEffect = (bool)snDBVal;

                            DataSnapshot tsDS = lsLoc.Child("tasks");
                            if (tsDS != null && tsDS.Value != null) {
                                ls.taskStates = new Dictionary<int, User.TaskState>();
                                foreach (var tsItem in tsDS.Children) {
                                    User.TaskState taskState = new User.TaskState();

                                    snDBVal = tsItem.Child("updated_at").Value;
                                    if (snDBVal != null)
                                        taskState.studentUpdated = (long)snDBVal;

                                    snDBVal = tsItem.Child("viewed_at").Value;
                                    if (snDBVal != null)
                                        taskState.studentViewed = (long)snDBVal;

                                    snDBVal = tsItem.Child("t_updated_at").Value;
                                    if (snDBVal != null)
                                        taskState.teacherUpdated = (long)snDBVal;

                                    snDBVal = tsItem.Child("t_viewed_at").Value;
                                    if (snDBVal != null)
                                        taskState.teacherViewed = (long)snDBVal;
                                    int.TryParse(tsItem.Key, out int tid);
                                    if (tid > 0)
                                        ls.taskStates.Add(tid, taskState);
                                }
                            }
                            lsDic.Add(lsLoc.Key, ls);
                        }
                    }
                    if (lsDic.Count > 0)
                        res.Add(lessonNum, lsDic);
                } else if (lsItem.Key == "ts" && lsItem.Value != null) {
                    try {
                        ts = (long)lsItem.Value;
                    } catch (Exception ex) {
                        Dbg.Log("Exception on parse timestamp of lesson_states: " + ex.Message, Color.red);
                    }
                }
            }
            return (res, ts);
        } catch (Exception ex) {
            Dbg.LogWarning("FIREBASE.DATABASE Exception occured on lesson states parsing - " + ex.Message + " | snapshot.Value:" + dataSnapshot.GetRawJsonValue());
            return (new Dictionary<int, Dictionary<string, User.LessonState>>(), 0);
        }
    }

    /// <summary>
    /// Moves a student's chat history from the flat messages/{lesson}_class_user:{id} node into
    /// messages/{roomId}/{locale}/{task}. Up to 1000 messages are read in created_at order, grouped
    /// by task_id or else reply_task_id, and every old message is deleted, including those without
    /// a task, which are not copied. Each group is written back and the task's last student and
    /// teacher times go into lesson_state; then MigrateActivity runs before the callback and the
    /// indicator hides.
    /// </summary>
    public static void MigrateMessages(DBChatRoom room, Action<bool> callback) {
        if (room != null && room.lessonNum > 0) {
            var count = 1000;
            var startAt = long.MinValue;
            var endAt = long.MaxValue;

            ShowWaitingSprite();

            const string keyTitle = "created_at";

            string oldPath = messagesRoot + room.lessonNum + "_class_user:" + currentUser.class_user_id;

            BaseRoot.Child(oldPath).OrderByChild(keyTitle).StartAt(startAt).EndAt(endAt).LimitToLast(count).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Debug.Log("FIREBASE.DATABASE GetMessages Error: " + task.Status.ToString());

                    callback(false);

                } else if (task.IsCompleted) {
                    DataSnapshot snapshot = task.Result;

                    // The popup appears only for moves of more than 20 messages, to explain the
                    // wait.
                    if (snapshot.Children.Count() > 20)
                        DialogM.CreatePopup(CyvibexController.objectsTrf, new Vector2(300, 100), "Migrate messages\nPlease wait", 5);

                    Dictionary<int, List<DBMessage>> msgByTask = new Dictionary<int, List<DBMessage>>();

                    foreach (var childSnapshot in snapshot.Children) {
                        DBMessage m = ParseDBMessage(childSnapshot);
                        if (m != null) {
                            int taskNum = m.task_id > 0 ? m.task_id : m.reply_task_id;
                            if (taskNum > 0) {
                                if (msgByTask.ContainsKey(taskNum))
                                    msgByTask[taskNum].Add(m);
                                else msgByTask.Add(taskNum, new List<DBMessage>() { m });
                            }
                        }
                        DeleteData(oldPath + "/" + m.Id);
                    }
                    if (snapshot.Children.Count() > 0)
                        Dbg.Log("MIGRATE MESSAGES: read " + snapshot.Children.Count() + " messages groups by tasks to " + msgByTask.Count + " groups", Color.magenta);
                    foreach (var el in msgByTask) {
                        string path = messagesRoot + room.Id + "/" + CurrentLocale + "/" + el.Key + "/";
                        foreach (var m in el.Value) {
                            MigrateMessage(m, BaseRoot.Child(path + "/" + m.Id));
                        }

                        Dictionary<string, object> taskParam = new Dictionary<string, object>();
                        // The list keeps the query's created_at order, so FindLast gives the
                        // student's latest message; the next search takes the latest from anyone
                        // else except the task wizard, which is recorded as the teacher's.
                        DBMessage lastMsg = el.Value.FindLast(m => m.from == currentUser.Id);
                        if (lastMsg != null) {
                            taskParam["updated_at"] = lastMsg.updated_at;
                            taskParam["viewed_at"] = lastMsg.updated_at;
                        }
                        lastMsg = el.Value.FindLast(m => m.from != currentUser.Id && m.from != TaskWizardId);
                        if (lastMsg != null) {
                            taskParam["t_updated_at"] = lastMsg.updated_at;
                            taskParam["t_viewed_at"] = lastMsg.updated_at;
                        }

                        if (taskParam.Count > 0) {
                            // UpdateChildrenAsync merges these times into the task node instead of
                            // replacing its other fields.
                            string mstPath = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id + "/lesson_state/" + room.lessonNum + "/" + CurrentLocale + "/tasks/" + el.Key;
                            BaseRoot.Child(mstPath).UpdateChildrenAsync(taskParam);
                        }
                        Dbg.Log("MIGRATE MESSAGES write " + el.Value.Count + " messages to path=" + path, Color.magenta);
                    }
                }
                // The callback waits for MigrateActivity, so GetChatRoomForLesson sets currentRoom
                // only after both migrations have been issued.
                MigrateActivity(() => {
                    if (callback != null)
                        callback(task.IsCompleted);
                    HideWaitingSprite();
                });
            });
        } else {
            if (callback != null)
                callback(false);
        }
    }

    /// <summary>
    /// Copies a parsed message to its new node, writing optional fields only when set; the parsed
    /// reply_user goes out under reply_from, the stored field name.
    /// </summary>
    static void MigrateMessage(DBMessage msg, DatabaseReference msgRef) {
        Dictionary<string, object> messageParam = new Dictionary<string, object>();
        messageParam["type"] = (int)msg.type;
        messageParam["text"] = msg.text;
        messageParam["from"] = msg.from;
        messageParam["created_at"] = msg.created_at;
        messageParam["updated_at"] = msg.updated_at;
        if (msg.is_viewed)
            messageParam["is_viewed"] = msg.is_viewed;
        if (msg.edited > 0)
            messageParam["edited"] = msg.edited;
        if (msg.task_id != 0)
            messageParam["task_id"] = msg.task_id;
        if (!string.IsNullOrEmpty(msg.path_to_media))
            messageParam["path_to_media"] = msg.path_to_media;
        if (!string.IsNullOrEmpty(msg.reply_on)) {
            messageParam["reply_on"] = msg.reply_on;
            messageParam["reply_from"] = msg.reply_user;
            messageParam["reply_quote"] = msg.reply_quote;
            if (msg.reply_task_id > 0)
                messageParam["reply_task_id"] = msg.reply_task_id;
        }
        if (msg.Flags != 0) {
            messageParam["control_flags"] = (int)msg.Flags;
        }
        msgRef.UpdateChildrenAsync(messageParam);
    }

    /// <summary>
    /// Converts the student's old last_messages entries, keyed by room id, into submit_at and
    /// verify_at under lesson_state/{lesson}/{current locale}, taking the lesson from
    /// LessonNumFromRoomId, and then deletes last_messages. The callback runs on every path,
    /// including when there is nothing to migrate.
    /// </summary>
    static void MigrateActivity(Action callback) {
        if (BaseRoot != null && currentUser != null && currentUser.school_class_id > 0 && currentUser.class_user_id > 0) {
            string oldPath = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;

            BaseRoot.Child(oldPath).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    // last messages
                    DataSnapshot lm = task.Result.Child("/last_messages");
                    List<User.LessonState> oldLessonStates = new List<User.LessonState>();
                    if (lm != null && lm.Value != null) {
                        //parce new lastMesState
                        foreach (DataSnapshot lmItem in lm.Children) {
                            User.LessonState msts = new User.LessonState();
                            msts.roomId = lmItem.Key;

                            object snDBVal = lmItem.Child("submit_at").Value;
                            if (snDBVal != null)
                                msts.submittedAt = (long)snDBVal;

                            snDBVal = lmItem.Child("verify_at").Value;
                            if (snDBVal != null)
                                msts.verifiedAt = (long)snDBVal;
                            oldLessonStates.Add(msts);
                        }
                    }
                    foreach (var state in oldLessonStates) {
                        int lessonNum = LessonNumFromRoomId(state.roomId);
                        string newPath = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id + LessonStateNode(lessonNum);

                        Dictionary<string, object> newParam = new Dictionary<string, object>();
                        if (state.submittedAt > 0)
                            newParam["submit_at"] = state.submittedAt;
                        if (state.verifiedAt > 0)
                            newParam["verify_at"] = state.verifiedAt;
                        // UpdateChildrenAsync merges, so the task timestamps already in that
                        // lesson state are kept, and an entry with neither time changes nothing.
                        BaseRoot.Child(newPath).UpdateChildrenAsync(newParam);
                    }
                    DeleteData(oldPath + "/last_messages");
                    if (callback != null)
                        callback();
                } else {
                    if (callback != null)
                        callback();
                }
            });
        } else {
            if (callback != null)
                callback();
        }
    }

    //Migration to company/school/class format
    public static void CheckClassMigrated(int orgId, int schoolId) {
        // Reads the migrated flag of the school's classes node in the company layout: when it is
        // missing or false every local class is copied up, otherwise local and stored classes are
        // merged.
        if (BaseRoot != null && orgId > 0 && schoolId > 0 && User.classesData != null) {
            BaseRoot.Child(companyRoot + orgId + "/" + schoolsRootShort + schoolId + "/" + classesRootShort + "migrated").GetValueAsync().ContinueWithOnMainThread(t => {
                if (t.IsCompleted && (t.Result == null || t.Result.Value == null || !(bool)t.Result.Value)) {
                    MigrateClasses(orgId, schoolId);
                } else {
                    MergeClass(orgId, schoolId);
                }
            });
        }
    }

    /// <summary>
    /// Copies every class in User.classesData into the company layout, then issues the migrated
    /// flag write after the class writes.
    /// </summary>
    static void MigrateClasses(int orgId, int schoolId) {
        if (BaseRoot != null && orgId > 0 && schoolId > 0 && User.classesData != null) {
            foreach (var cp in User.classesData.Values) {
                MigrateClass(orgId, schoolId, (User.ClassesProp)cp);
            }
            BaseRoot.Child(companyRoot + orgId + "/" + schoolsRootShort + schoolId + "/" + classesRootShort + "migrated").SetValueAsync(true);
        }
    }

    /// <summary>
    /// Writes a class's name, show_bible and comma-joined lessons, then replaces students_list with
    /// each local student's name, levels, db id and, if archived, archive time. An empty local list
    /// leaves the stored one as it is.
    /// </summary>
    static void MigrateClass(int orgId, int schoolId, User.ClassesProp cp) {
        if (BaseRoot != null && orgId > 0 && schoolId > 0 && User.classesData != null) {
            string path = companyRoot + orgId + "/" + schoolsRootShort + schoolId + "/" + classesRootShort + cp.id;
            BaseRoot.Child(path + "/name").SetValueAsync(cp.name);
            BaseRoot.Child(path + "/show_bible").SetValueAsync(cp.isShowBible);
            BaseRoot.Child(path + "/lessons").SetValueAsync(string.Join(",", cp.visibleLessAndTags));
            Dictionary<string, object> studentsList = new Dictionary<string, object>();
            foreach (var st in cp.usersDict) {
                Dictionary<string, object> stParam = new Dictionary<string, object>();
                stParam["name"] = st.Value.name;
                stParam["levels"] = string.Join(",", st.Value.lvl);
                stParam["db_id"] = st.Value.dbId;
                if (st.Value.Archived)
                    stParam["archived"] = st.Value._archived;
                studentsList.Add(st.Key + "", stParam);
            }
            if (studentsList.Count > 0)
                BaseRoot.Child(path + "/students_list").SetValueAsync(studentsList);
        }
    }

    /// <summary>
    /// Two-way sync of students for classes present on both sides: local students missing or
    /// renamed in the database are written up, and database students missing locally are added to
    /// the local class. Classes only present locally are migrated whole. classesData is then
    /// rebuilt from the local classes alone, and the user list is redrawn if anything changed while
    /// it is shown.
    /// </summary>
    static void MergeClass(int orgId, int schoolId) {
        if (BaseRoot != null && orgId > 0 && schoolId > 0 && User.classesData != null) {
            GetClassesForSchool(schoolId + "", delegate (Dictionary<int, User.ClassesProp> dbClassPropsDic) {
                bool classChanged = false;
                System.Collections.Hashtable classTable = new System.Collections.Hashtable();
                foreach (User.ClassesProp cp in User.classesData.Values.Cast<User.ClassesProp>()) {
                    if (dbClassPropsDic.ContainsKey(cp.id)) {
                        // students chech
                        foreach (var st in cp.usersDict) {
                            if (!dbClassPropsDic[cp.id].usersDict.ContainsKey(st.Key) || dbClassPropsDic[cp.id].usersDict[st.Key].name != st.Value.name) {
                                UpdateClassUser(cp.id, st.Value);
                                classChanged = true;
                            }
                        }
                        foreach (var dbs in dbClassPropsDic[cp.id].usersDict) {
                            if (!cp.usersDict.ContainsKey(dbs.Key)) {
                                // usersDict is a dictionary reference, so students added here are
                                // still present in the object stored into classTable below.
                                cp.usersDict.Add(dbs.Key, dbs.Value);
                                classChanged = true;
                            }
                        }
                        // end students check
                    } else MigrateClass(orgId, schoolId, cp);
                    classTable.Add(cp.id, cp);
                }
                User.classesData = classTable;
                if (classChanged && UsersScene.IsInstance && UsersScene.GetSceneMode == UsersScene.SceneMode.UserSelect)
                    UsersScene.Instance.ShowListCurClass();
            });
        }
    }

    //Migration to company format
    public static void CheckCompanyMigrated(int orgId) {
        // On the first run for an org, with migrated missing or false, writes the org name and
        // activation code and, for each positive school id, its name and code, then sets the flag
        // so later runs skip this.
        if (BaseRoot != null && orgId > 0 && User.schoolsData != null) {
            BaseRoot.Child(companyRoot + orgId + "/migrated").GetValueAsync().ContinueWithOnMainThread(t => {
                if (t.IsCompleted) {
                    if (t.Result == null || t.Result.Value == null || !(bool)t.Result.Value) {
                        BaseRoot.Child(companyRoot + orgId + "/name").SetValueAsync(User.OrgName);
                        BaseRoot.Child(companyRoot + orgId + "/code").SetValueAsync(User.ActivCode);
                        foreach (var s in User.schoolsData) {
                            if (s.Key > 0) {
                                string schoolPath = companyRoot + orgId + "/" + schoolsRootShort + s.Key;
                                BaseRoot.Child(schoolPath + "/name").SetValueAsync(s.Value.name);
                                BaseRoot.Child(schoolPath + "/code").SetValueAsync(s.Value.code);
                            }
                        }
                        BaseRoot.Child(companyRoot + orgId + "/migrated").SetValueAsync(true);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Saves the class's reading position for a lesson as paragraph;word, e.g. paragraph 4 and word
    /// 17 give 4;17. Only class users write; the callback runs on every path, after the write when
    /// one is made.
    /// </summary>
    public static void UpdateBiblePanelScrollPos(int lessonId, int paragraph, int wordNum, Action callback) {
        if (BaseRoot != null && User.IsClassUser) {
            string path = classesRoot + User.ClassId + "/bible/" + lessonId;
            Dictionary<string, object> bibleParam = new Dictionary<string, object>();
            bibleParam["bible_text_pos"] = paragraph + ";" + wordNum;
            BaseRoot.Child(path).SetValueAsync(bibleParam).ContinueWithOnMainThread(t => {
                callback?.Invoke();
            });
        } else callback?.Invoke();
    }

    /// <summary>
    /// Reads the class's stored reading position for a lesson; no callback is made without a class
    /// id.
    /// </summary>
    public static void GetBiblePanelScrollPos(int lessonId, Action<Tuple<int, int>> callback) {
        if (BaseRoot != null && User.ClassId > 0) {
            string path = classesRoot + User.ClassId + "/bible/" + lessonId;
            BaseRoot.Child(path).GetValueAsync().ContinueWithOnMainThread(task => {
                // update call back with position
                if (task.IsCompleted && task.Result != null && callback != null) {
                    callback(ParseBiblePos(task.Result));
                }
            });
        }
    }

    /// <summary>
    /// Splits the stored text at ; and needs at least two parts, otherwise the result is (0, 0); an
    /// unparsable part becomes 0 in its slot.
    /// </summary>
    static Tuple<int, int> ParseBiblePos(DataSnapshot ds) {
        Tuple<int, int> res = new Tuple<int, int>(0, 0);
        try {
            object snVal = ds.Child("/bible_text_pos").Value;
            if (snVal != null) {
                string[] posArr = ((string)snVal).Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (posArr.Length > 1) {
                    int.TryParse(posArr[0], out int par);
                    int.TryParse(posArr[1], out int word);
                    res = new Tuple<int, int>(par, word);
                }
            }
        } catch (NullReferenceException ex) {
            Debug.LogWarning("FIREBASE.DATABASE Can't get bible pos - " + ex.Message);
        }
        return res;
    }

    public static void RemoveBiblePanelScrollPos(int lessonId) {
        if (BaseRoot != null && User.ClassId > 0) {
            string path = classesRoot + User.ClassId + "/bible/" + lessonId;
            DeleteData(path);
        }
    }

    /// <summary>
    /// Stamps every student member of the room with the time of a chat action on the room's current
    /// task. The field combines role and action: a teacher viewing gives t_viewed_at, a student
    /// updating gives updated_at. Each stamp is followed by a server time in lesson_state/ts so
    /// listeners on lesson_state fire. Only public rooms return members, so other rooms write
    /// nothing.
    /// </summary>
    public static void UpdateStudentLastActionTime(DBChatRoom room, long datetime, RoomAction actionType) {
        if (BaseRoot != null && User.IsClassUser) {
            var path = classesRoot + User.ClassId + "/students_activity/";
            string nodeStr = (User.IsTeacher ? "t_" : "") + (actionType == RoomAction.Update ? "updated_at" : "viewed_at");
            GetUsersForRoom(room, delegate (DBUser[] users) {
                foreach (var u in users) {
                    if (u != null && u.type == DBUser.UserType.Student) {
                        int userId = u.class_user_id;
                        string stPath = path + userId + LessonStateNode(room.lessonNum) + "/tasks/" + room.currentTaskId;
                        BaseRoot.Child(stPath + "/" + nodeStr).SetValueAsync(datetime);
                        // timestamp on key "ts" in path /lesson_state/ is needed for listener obj trigger
                        BaseRoot.Child(classesRoot + User.ClassId + "/students_activity/" + userId + "/lesson_state" + "/ts").SetValueAsync(FirebaseAuthUtils.ServerTime);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Relative path of a lesson's state in the current locale, e.g. /lesson_state/12/en-us; the
    /// leading slash lets it follow a student id directly.
    /// </summary>
    static string LessonStateNode(int lessonNum) {
        return "/lesson_state/" + lessonNum + "/" + CurrentLocale;
    }

    /// <summary>
    /// Converts a lesson number into the current user's room id and defers to the room-id overload.
    /// </summary>
    public static void UpdateStudentLessonFlags(int lessonNum, string locale, object submit, object verify, bool showEffect = false) {
        if (BaseRoot != null && User.IsClassUser) {
            UpdateStudentLessonFlags(ChatRoomId(lessonNum), locale, submit, verify, showEffect);
        }
    }

    /// <summary>
    /// Sets the submit and verify state of one lesson and locale for the student in the room id.
    /// submit and verify take true, meaning the server time now, a long stored as is, or anything
    /// else, which stores 0; a boxed int therefore also stores 0. verify_effect is written, as
    /// showEffect, only when verification is being set. SetValueAsync replaces the whole locale
    /// node, so its other children are not kept.
    /// </summary>
    public static void UpdateStudentLessonFlags(string roomId, string locale, object submit, object verify, bool showEffect = false) {
        if (BaseRoot != null && User.IsClassUser) {
            // User and lesson come from the room id: 12_class_user:345 updates lesson 12 of user
            // 345, and an id without a user gives user 0.
            int userId = UserIdFromRoomId(roomId);
            int lessonNum = LessonNumFromRoomId(roomId);
            string path = classesRoot + User.ClassId + "/students_activity/" + userId.ToString() + "/lesson_state/";

            long dtime = FirebaseAuthUtils.ServerTime;
            var param = new Dictionary<string, object>() {
              { "submit_at", submit != null ? submit.GetType() == typeof(bool) && (bool)submit ? dtime : submit.GetType() == typeof(long) ? submit : 0 : 0 },
              { "verify_at", verify != null ? verify.GetType() == typeof(bool) && (bool)verify ? dtime : verify.GetType() == typeof(long) ? verify : 0 : 0 },
              { "verify_effect", (verify != null && (verify.GetType() == typeof(bool) && (bool)verify || verify.GetType() == typeof(long) &&  (long)verify > 0)) ? showEffect : (bool?)null }
            };
            BaseRoot.Child(path + lessonNum + "/" + (string.IsNullOrEmpty(locale) ? CurrentLocale : locale)).SetValueAsync(param);
            // timestamp on key "ts" in path /lesson_state/ is needed for listener obj trigger
            BaseRoot.Child(path + "ts").SetValueAsync(dtime);
        }
    }

    /// <summary>
    /// Batch form of the room-id overload for one student: each item is converted by the same rules
    /// and written to its lesson and locale with one shared server time, and a single ts write
    /// afterwards triggers listeners once. The callback follows the ts write, or runs at once when
    /// nothing is written.
    /// </summary>
    public static void UpdateStudentLessonsFlags(int userId, List<(int lessonNum, string locale, object submit, object verify, bool showEffect)> flagsState, Action callback = null) {
        if (BaseRoot != null && User.IsClassUser && userId > 0 && flagsState.Count > 0) {
            string path = classesRoot + User.ClassId + "/students_activity/" + userId + "/lesson_state/";
            long dtime = FirebaseAuthUtils.ServerTime;
            foreach (var item in flagsState) {
                var param = new Dictionary<string, object>() {
                  { "submit_at", item.submit != null ? item.submit.GetType() == typeof(bool) && (bool)item.submit ? dtime : item.submit.GetType() == typeof(long) ? item.submit : 0 : 0 },
                  { "verify_at", item.verify != null ? item.verify.GetType() == typeof(bool) && (bool)item.verify ? dtime : item.verify.GetType() == typeof(long) ? item.verify : 0 : 0 },
                  { "verify_effect", (item.verify != null && (item.verify.GetType() == typeof(bool) && (bool)item.verify || item.verify.GetType() == typeof(long) &&  (long)item.verify > 0)) ? item.showEffect : (bool?)null }
                };
                BaseRoot.Child(path + item.lessonNum + "/" + (string.IsNullOrEmpty(item.locale) ? CurrentLocale : item.locale)).SetValueAsync(param);
            }
            // timestamp on key "ts" in path /lesson_state/ is needed for listener obj trigger
            BaseRoot.Child(path + "ts").SetValueAsync(dtime).ContinueWithOnMainThread(t => {
                callback?.Invoke();
            });
        } else callback?.Invoke();
    }

    /// <summary>
    /// Lists the chat rooms recorded in a student's last_messages, ordered by updated_at; each key
    /// is a group id whose group is fetched in parallel and parsed, and a group that cannot be read
    /// gives a null entry. The indicator shows during the load.
    /// </summary>
    public static void GetRoomsForStudent(int classId, int studentId, Action<DBChatRoom[]> callback) {
        if (BaseRoot != null && User.IsUserVELVATIX && studentId > 0 && classId > 0) {
            ShowWaitingSprite();
            string path = classesRoot + classId + "/students_activity/" + studentId + "/last_messages";
            BaseRoot.Child(path).OrderByChild("updated_at").GetValueAsync().ContinueWithOnMainThread(async task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    List<Task<DBChatRoom>> taskList = new List<Task<DBChatRoom>>();
                    foreach (var ds in task.Result.Children) {
                        // Task.Run starts one fetch per room, and WhenAll returns their results in
                        // the order the tasks were added.
                        Task<DBChatRoom> t = Task.Run(async () => {
                            Task<DataSnapshot> getGroup = baseRoot.Child(groupsRoot + ds.Key).GetValueAsync();
                            await Task.WhenAll(new Task<DataSnapshot>[] { getGroup });
                            return getGroup.Result != null ? ParseGroup(getGroup.Result) : null;
                        });
                        taskList.Add(t);
                    }
                    DBChatRoom[] g = await Task.WhenAll(taskList);
                    callback?.Invoke(new List<DBChatRoom>(g).ToArray());
                } else callback?.Invoke(Array.Empty<DBChatRoom>());
                HideWaitingSprite();
            });
        }
        else callback?.Invoke(Array.Empty<DBChatRoom>());
    }

    /// <summary>
    /// Makes the lesson's chat room current. A missing or untitled room is created as public with
    /// the lesson's title, subtitle, icon and number, the current user as member and one entry per
    /// chat task; an outdated room is refreshed. The room id is added to the user's groups, the
    /// previous room's listeners are removed, and currentRoom stays null until message migration
    /// calls back.
    /// </summary>
    public static void GetChatRoomForLesson(Lesson l) {
        string chatRoomId = ChatRoomId(l.number);
        GetChatRoom(chatRoomId, delegate (DBChatRoom r) {
            if (r == null || string.IsNullOrEmpty(r.title)) {
                r = new DBChatRoom(chatRoomId);
                r.title = l.title;
                r.description = l.subtitle;
                r.icon_path = LessonIconController.GetIconPathForLesson(l);
                r.type = DBChatRoom.ChatRoomType.Public;
                r.members.Add(currentUser.Id, true);
                r.lessonNum = l.number;
                r.taskLastMessage = GetTaskChatIds(l);
                UpdateChatRoom(r);
            } else if (r.title != l.title || r.description != l.subtitle || r.lessonNum != l.number || r.taskLastMessage == null || r.taskLastMessage.Count == 0) {
                r.title = l.title;
                r.description = l.subtitle;
                r.lessonNum = l.number;
                if (r.taskLastMessage == null || r.taskLastMessage.Count == 0) {
                    r.taskLastMessage = GetTaskChatIds(l);
                }
                UpdateChatRoom(r);
            }
            // The room is registered in the user's groups with time 0, so GetRoomsForUser lists it
            // before any visit is recorded.
            if (currentUser.groups == null || !currentUser.groups.ContainsKey(chatRoomId)) {
                if (currentUser.groups == null)
                    currentUser.groups = new Dictionary<string, object>();
                currentUser.groups.Add(chatRoomId, 0);
                UpdateUser(currentUser);
            }
            // The previous room's listeners are removed before currentRoom is cleared, so no old
            // handler keeps running for it.
            UnsubscribeRoomEvents(currentRoom);
            currentRoom = null;
            MigrateMessages(r, delegate (bool wasMigration) {
                currentRoom = r;
            });
        });
    }

    /// <summary>
    /// Maps the id of each chat task of the lesson to 0, the starting last message time stored
    /// under the room's tasks.
    /// </summary>
    static Dictionary<int, long> GetTaskChatIds(Lesson l) {
        Dictionary<int, long> res = new Dictionary<int, long>();
        for (int i = 0, count = l.TaskCount; i < count; i++) {
            Cyvibex.Models.Tasks.Task t = l.GetTaskByIndex(i);
            if (t != null && t.isChat) {
                res.Add(t.taskId, 0);
            }
        }
        return res;
    }

    public static void ClearChatRoom() {
        UnsubscribeRoomEvents(currentRoom);
        currentRoom = null;
    }

    /// <summary>
    /// Loads users/{id}; the callback gets null for a faulted read, a missing user or a record that
    /// fails to parse.
    /// </summary>
    public static void GetUser(string id, Action<DBUser> callback = null) {
        if (BaseRoot != null) {
            BaseRoot.Child(usersRoot + id).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Dbg.Log("FIREBASE.DATABASE GetUser Error: " + task.Status.ToString() + " " + task.Exception, Color.red);
                    if (callback != null) {
                        callback(null);
                    }
                } else if (task.IsCompleted) {
                    DataSnapshot snapshot = task.Result;
                    if (callback != null) {
                        callback(PareseUser(snapshot));
                    }
                }
            });
        } else {
            if (callback != null) {
                callback(null);
            }
        }
    }

    /// <summary>
    /// Resolves the member keys of a public room to user records, loaded in parallel; a non-public
    /// room or missing root gives an empty array at once, and a member whose record is missing
    /// appears as null.
    /// </summary>
    public static void GetUsersForRoom(DBChatRoom room, Action<DBUser[]> callback) {
        if (BaseRoot != null && room.type == DBChatRoom.ChatRoomType.Public) {
            BaseRoot.Child(groupsRoot + room.Id + "/members").GetValueAsync().ContinueWithOnMainThread(async task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    List<Task<DBUser>> taskList = new List<Task<DBUser>>();
                    foreach (var ds in task.Result.Children) {
                        Task<DBUser> t = Task.Run(async () => {
                            Task<DataSnapshot> getUser = BaseRoot.Child(usersRoot + ds.Key).GetValueAsync();
                            await Task.WhenAll(new Task<DataSnapshot>[] { getUser });
                            return PareseUser(getUser.Result);
                        });
                        taskList.Add(t);
                    }
                    DBUser[] g = await Task.WhenAll(taskList);
                    callback(new List<DBUser>(g).ToArray());
                }
            });
        } else {
            callback(Array.Empty<DBUser>());
        }
    }

    /// <summary>
    /// Builds a DBUser from users/{id}: codes is a ;-separated string, groups maps room ids to a
    /// last visit time with 0 for non-integer values, and class ids are stored as integers. Returns
    /// null for an empty snapshot or any parsing exception.
    /// </summary>
    static DBUser PareseUser(DataSnapshot snapshot) {
        if (snapshot != null && snapshot.Key != null && snapshot.Value != null) {
            try {
                DBUser item = new DBUser(snapshot.Key, "", "");
                object snDBVal = snapshot.Child("/name").Value;
                if (snDBVal != null)
                    item.name = snDBVal.ToString();

                snDBVal = snapshot.Child("/icon_path").Value;
                if (snDBVal != null)
                    item.icon_path = snDBVal.ToString();

                snDBVal = snapshot.Child("/type").Value;
                if (snDBVal != null)
                    item.type = (DBUser.UserType)Enum.ToObject(typeof(DBUser.UserType), snDBVal);

                snDBVal = snapshot.Child("/verified").Value;
                if (snDBVal != null)
                    item.verified = (bool)snDBVal;

                snDBVal = snapshot.Child("/reg_date").Value;
                if (snDBVal != null)
                    item.reg_date = (long)snDBVal;

                snDBVal = snapshot.Child("/codes").Value;
                if (snDBVal != null) {
                    foreach (string c in snDBVal.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        item.codes.Add(c);
                }
                DataSnapshot gDS = snapshot.Child("/groups");
                if (gDS.Value != null) {
                    foreach (var g in gDS.Children) {
                        if (item.groups.ContainsKey(g.Key))
                            item.groups[g.Key] = g.Value.GetType() == typeof(long) ? (long)g.Value : 0;
                        else item.groups.Add(g.Key, g.Value.GetType() == typeof(long) ? (long)g.Value : 0);
                    }
                }

                snDBVal = snapshot.Child("/class_user_id").Value;
                if (snDBVal != null)
                    item.class_user_id = (int)(long)snDBVal;

                snDBVal = snapshot.Child("/school_class_id").Value;
                if (snDBVal != null)
                    item.school_class_id = (int)(long)snDBVal;

                return item;
            } catch (NullReferenceException ex) {
                Dbg.LogWarning("FIREBASE.DATABASE Can't parse user object - " + ex.Message + " | snaphot.Value:" + snapshot.GetRawJsonValue());
                return null;
            } catch (Exception ex) {
                Debug.LogWarning("FIREBASE.DATABASE Can't parse user object - " + ex.Message);
                return null;
            }
        } else return null;
    }

    /// <summary>
    /// Creates or replaces a user record, stamping reg_date with the server time. The JsonUtility
    /// serialization is written first, then codes as a ;-joined string and groups through an
    /// update, issued in that order so they land on top of the base record. For student app users
    /// it also stores class ids, the ;-joined organization, school and class lists, the db id in
    /// the class students_list, and calls User.SetDBID.
    /// </summary>
    public static void InsertUser(DBUser dbUser) {
        if (BaseRoot != null) {
            dbUser.reg_date = FirebaseAuthUtils.ServerTime;
            string json = JsonUtility.ToJson(dbUser);
            BaseRoot.Child(usersRoot + dbUser.Id).SetRawJsonValueAsync(json);
            string codes = string.Join(";", dbUser.codes);
            BaseRoot.Child(usersRoot + dbUser.Id + "/codes").SetValueAsync(codes);

            BaseRoot.Child(usersRoot + dbUser.Id + "/groups").UpdateChildrenAsync(dbUser.groups);

            if (User.UserID > 0 && !User.IsTeacher) {
                if (dbUser.class_user_id > 0)
                    BaseRoot.Child(usersRoot + dbUser.Id + "/class_user_id").SetValueAsync(dbUser.class_user_id);

                if (dbUser.school_class_id > 0)
                    BaseRoot.Child(usersRoot + dbUser.Id + "/school_class_id").SetValueAsync(dbUser.school_class_id);
                string orgs = string.Join(";", dbUser.organizations);
                BaseRoot.Child(usersRoot + dbUser.Id + "/organizations").SetValueAsync(orgs);

                string schools = string.Join(";", dbUser.schools);
                BaseRoot.Child(usersRoot + dbUser.Id + "/schools").SetValueAsync(schools);

                string classes = string.Join(";", dbUser.classes);
                BaseRoot.Child(usersRoot + dbUser.Id + "/classes").SetValueAsync(classes);

                BaseRoot.Child(companyRoot + User.OrgId + "/" + schoolsRootShort + User.SchoolId + "/" + classesRootShort + User.ClassId + "/students_list/" + User.UserID + "/db_id").SetValueAsync(dbUser.Id);

                User.SetDBID(dbUser.Id);
            }
        }
    }

    /// <summary>
    /// Merges the user's fields into users/{id} without removing others: name and icon only when
    /// non-empty, the whole groups map, type as an integer, verified, and codes stripped of outer ;
    /// separators. For student app users it adds class ids and lists and, while User.DBID is empty,
    /// links the record from the class students_list and sets DBID. The callback follows the
    /// update.
    /// </summary>
    public static void UpdateUser(DBUser user, Action callback = null) {
        if (BaseRoot != null && !string.IsNullOrEmpty(user.Id)) {
            Dictionary<string, object> userParam = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(user.name))
                userParam["name"] = user.name;
            if (!string.IsNullOrEmpty(user.icon_path))
                userParam["icon_path"] = user.icon_path;
            if (user.groups != null) {
                Dictionary<string, object> ug = new Dictionary<string, object>();
                foreach (var g in user.groups)
                    ug.Add(g.Key, g.Value);
                userParam["groups"] = ug;
            }
            userParam["type"] = (int)user.type;
            userParam["verified"] = user.verified;
            string codes = string.Join(";", user.codes);
            if (!string.IsNullOrEmpty(codes))
                userParam["codes"] = codes.Trim(';');
            if (User.UserID > 0 && !User.IsTeacher) {
                if (user.class_user_id > 0)
                    userParam["class_user_id"] = user.class_user_id;
                if (user.school_class_id > 0)
                    userParam["school_class_id"] = user.school_class_id;
                string orgs = string.Join(";", user.organizations);
                if (!string.IsNullOrEmpty(orgs))
                    userParam["/organizations"] = orgs;

                string schools = string.Join(";", user.schools);
                if (!string.IsNullOrEmpty(schools))
                    userParam["/schools"] = schools;

                string classes = string.Join(";", user.classes);
                if (!string.IsNullOrEmpty(classes))
                    userParam["/classes"] = classes;

                if (string.IsNullOrEmpty(User.DBID)) {
                    BaseRoot.Child(companyRoot + User.OrgId + "/" + schoolsRootShort + User.SchoolId + "/" + classesRootShort + User.ClassId + "/students_list/" + User.UserID + "/db_id").SetValueAsync(user.Id);
                    User.SetDBID(user.Id);
                }
            }

            BaseRoot.Child(usersRoot + user.Id).UpdateChildrenAsync(userParam).ContinueWithOnMainThread(task => {
                if (callback != null)
                    callback();
            });
        }
    }

    /// <summary>
    /// Removes users/{id} by writing null through DeleteData.
    /// </summary>
    public static void DeleteUser(string id, Action<Task> callback = null) {
        DeleteData(usersRoot + id, callback);
    }

    /// <summary>
    /// Reads groups/{id}; null when the read faults or the room does not exist.
    /// </summary>
    public static void GetChatRoom(string chatRoomId, Action<DBChatRoom> callback = null) {
        if (BaseRoot != null) {
            BaseRoot.Child(groupsRoot + chatRoomId).GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Debug.Log("FIREBASE.DATABASE GetChatRoom Error: " + task.Status.ToString());
                    callback?.Invoke(null);
                }
                else if (task.IsCompleted && task.Result.Exists) {
                    DataSnapshot snapshot = task.Result;
                    callback?.Invoke(ParseGroup(snapshot));
                } else callback?.Invoke(null);
            });
        } else {
            if (callback != null)
                callback(null);
        }
    }

    /// <summary>
    /// Builds a room from groups/{id}, reading title and description for the current locale only,
    /// so a room without text in that language gets none. Members and last_update are read only for
    /// public rooms, and tasks maps task ids to last message times. A null reference while parsing
    /// is logged and the partly filled room is returned.
    /// </summary>
    static DBChatRoom ParseGroup(DataSnapshot snapshot) {
        if (snapshot != null && snapshot.Key != null && snapshot.Value != null) {
            DBChatRoom item = new DBChatRoom(snapshot.Key);
            try {
                object snVal = snapshot.Child("/type").Value;
                if (snVal != null)
                    item.type = (DBChatRoom.ChatRoomType)Enum.ToObject(typeof(DBChatRoom.ChatRoomType), snVal);

                string localeTitlePath = "/title/" + CurrentLocale;
                snVal = snapshot.Child(localeTitlePath).Value;
                if (snVal != null)
                    item.title = snVal.ToString();

                string localeDescriptionPath = "/description/" + CurrentLocale;
                snVal = snapshot.Child(localeDescriptionPath).Value;
                if (snVal != null)
                    item.description = snVal.ToString();

                snVal = snapshot.Child("/icon_path").Value;
                if (snVal != null)
                    item.icon_path = snVal.ToString();

                snVal = snapshot.Child("/owner").Value;
                if (snVal != null)
                    item.owner = snVal.ToString();

                snVal = snapshot.Child("/hidden").Value;
                if (snVal != null)
                    item.hidden = (bool)snVal;
                snVal = snapshot.Child("/lesson_num").Value;
                if (snVal != null) {
                    item.lessonNum = Convert.ToInt32((long)snVal);
                }

                if (item.type == DBChatRoom.ChatRoomType.Public) {
                    snVal = snapshot.Child("/last_update").Value;
                    if (snVal != null)
                        item.last_update = (long)snVal;

                    DataSnapshot membDS = snapshot.Child("/members");
                    if (membDS.Value != null) {
                        foreach (var u in membDS.Children) {
                            item.members.Add(u.Key, true);
                        }
                    }
                }
                DataSnapshot tasksDS = snapshot.Child("/tasks");
                if (tasksDS != null && tasksDS.Value != null) {
                    item.taskLastMessage = new Dictionary<int, long>();
                    foreach (var ts in tasksDS.Children) {
                        int.TryParse(ts.Key, out int taskNum);
                        if (taskNum > 0)
                            item.taskLastMessage.Add(taskNum, (long)ts.Value);
                    }
                }
            } catch (NullReferenceException ex) {
                Dbg.LogWarning("FIREBASE.DATABASE Can't parse chatRoom object - " + ex.Message + " | snapshot.Value:" + snapshot.GetRawJsonValue());
            }
            return item;
        } else return null;
    }

    /// <summary>
    /// Records a user's last message time in a non-public room under groups_members, which
    /// GetRoomsForUser reads back as that room's last_update.
    /// </summary>
    public static void SetLastGroupUserMessageDate(string userId, string roomId, long date) {
        BaseRoot.Child(groupsMembersRoot + userId + "/" + roomId).SetValueAsync(date).ContinueWithOnMainThread(task => {
            if (!task.IsCompleted) {
                Debug.Log("FIREBASE.DATABASE SetLastGroupUserMessageDate Error: " + task.Status.ToString());
            }
        });
    }

    /// <summary>
    /// Merges room metadata into groups/{id}: icon, title and description under the current locale,
    /// type, members as true flags and last_update for public rooms, owner except for task rooms,
    /// lesson number and the tasks map. Empty values are skipped, so they never clear stored ones.
    /// </summary>
    public static void UpdateChatRoom(DBChatRoom room) {
        if (BaseRoot != null) {
            Dictionary<string, object> groupParam = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(room.icon_path))
                groupParam["icon_path"] = room.icon_path;
            if (!string.IsNullOrEmpty(room.title))
                groupParam["title/" + CurrentLocale] = room.title;
            if (!string.IsNullOrEmpty(room.description))
                groupParam["description/" + CurrentLocale] = room.description;
            groupParam["type"] = (int)room.type;
            if (room.type == DBChatRoom.ChatRoomType.Public && room.members != null) {
                Dictionary<string, object> ul = new Dictionary<string, object>();
                foreach (var u in room.members)
                    ul.Add(u.Key, true);
                groupParam["members"] = ul;
            }
            if (room.type == DBChatRoom.ChatRoomType.Public && room.last_update > 0)
                groupParam["last_update"] = room.last_update;
            if (!string.IsNullOrEmpty(room.owner) && room.type != DBChatRoom.ChatRoomType.Task)
                groupParam["owner"] = room.owner;
            if (room.lessonNum > 0)
                groupParam["lesson_num"] = room.lessonNum;
            if (room.taskLastMessage != null) {
                Dictionary<string, object> tm = new Dictionary<string, object>();
                foreach (var t in room.taskLastMessage)
                    tm.Add(t.Key + "", t.Value);
                groupParam["tasks"] = tm;
            }

            BaseRoot.Child(groupsRoot + room.Id).UpdateChildrenAsync(groupParam);
        }
    }

    /// <summary>
    /// Loads every room listed in the user's groups, fetching each room and the user's
    /// groups_members date in parallel. Unless silent, the indicator shows while loading and hides
    /// afterwards.
    /// </summary>
    public static void GetRoomsForUser(DBUser u, Action<DBChatRoom[]> callback, bool silent = false) {
        if (BaseRoot != null) {
            if (!silent)
                ShowWaitingSprite();
            BaseRoot.Child(usersRoot + u.Id + "/groups").OrderByChild("last_update").GetValueAsync().ContinueWithOnMainThread(async task => {
                if (task.IsCompleted && task.Result != null && task.Result.Children != null) {
                    List<Task<DBChatRoom>> taskList = new List<Task<DBChatRoom>>();
                    foreach (var ds in task.Result.Children) {
                        Task<DBChatRoom> t = Task.Run(async () => {
                            List<Task<DataSnapshot>> getGroup = new List<Task<DataSnapshot>>();
                            getGroup.Add(BaseRoot.Child(groupsRoot + ds.Key).GetValueAsync());
                            getGroup.Add(BaseRoot.Child(groupsMembersRoot + u.Id + "/" + ds.Key).GetValueAsync());

                            await Task.WhenAll(getGroup);
                            // Only non-public rooms take the groups_members date; public rooms
                            // keep the last_update stored on the group.
                            DBChatRoom r = getGroup[0].Result != null ? ParseGroup(getGroup[0].Result) : null;
                            if (r != null && r.type != DBChatRoom.ChatRoomType.Public && getGroup[1].Result.Value != null) {
                                r.last_update = (long)getGroup[1].Result.Value;
                            }
                            return r;
                        });
                        taskList.Add(t);
                    }
                    DBChatRoom[] g = await Task.WhenAll(taskList);
                    callback(new List<DBChatRoom>(g).ToArray());
                }
                HideWaitingSprite();
            });
        } else {
            callback(Array.Empty<DBChatRoom>());
        }
    }

    /// <summary>
    /// Stores the server time as the user's last visit both in memory and in
    /// users/{id}/groups/{room}; rooms not already among the user's groups are ignored.
    /// </summary>
    public static void UpdateRoomLastVisitTime(DBChatRoom room) {
        if (BaseRoot != null && currentUser != null && room != null && currentUser.groups.ContainsKey(room.Id)) {
            long dateNow = FirebaseAuthUtils.ServerTime;
            currentUser.groups[room.Id] = dateNow;
            BaseRoot.Child(usersRoot + currentUser.Id + "/groups/" + room.Id).SetValueAsync(dateNow);
        }
    }

    /// <summary>
    /// Chooses a room's message node. Rooms with tasks use messages/{room}/{locale}/{task},
    /// dropping the task when currentTaskId is 0; e.g. room 12_class_user:345, locale en-us and
    /// task 4 give messages/12_class_user:345/en-us/4. Rooms without tasks use messages/{room},
    /// plus /{userId}/{locale} for task rooms or /{userId} for private ones. A null room gives an
    /// empty string.
    /// </summary>
    static string NewPathToMessages(DBChatRoom room) {
        if (room == null)
            return string.Empty;
        string roomPath = messagesRoot;
        if (room.taskLastMessage != null && room.taskLastMessage.Count > 0) {
            roomPath += room.Id + "/" + (string.IsNullOrEmpty(room.locale) ? CurrentLocale : room.locale) + (room.currentTaskId > 0 ? "/" + room.currentTaskId : "");
        } else {
            roomPath += room.Id;
            if (room.type == DBChatRoom.ChatRoomType.Task) {
                roomPath += "/" + currentUser.Id + "/" + (string.IsNullOrEmpty(room.locale) ? CurrentLocale : room.locale);
            } else if (room.type == DBChatRoom.ChatRoomType.Private) {
                roomPath += "/" + currentUser.Id;
            }
        }
        return roomPath;
    }

    /// <summary>
    /// Reads one message of the room by id; null on a faulted read or when the message is missing.
    /// </summary>
    public static void GetMessage(DBChatRoom room, string messageId, Action<DBMessage> callback = null) {
        if (BaseRoot != null) {
            string messagesPath = NewPathToMessages(room) + "/" + messageId;
            BaseRoot.Child(messagesPath).GetValueAsync().ContinueWithOnMainThread((task) => {
                if (task.IsFaulted) {
                    Debug.Log("FIREBASE.DATABASE GetMessage Error: " + task.Status.ToString());
                    if (callback != null) {
                        callback(null);
                    }
                } else if (task.IsCompleted) {
                    DataSnapshot snapshot = task.Result;
                    if (callback != null) {
                        callback(ParseDBMessage(snapshot));
                    }
                }
            });
        } else {
            if (callback != null) {
                callback(null);
            }
        }
    }

    /// <summary>
    /// Turns local caching of the room's message node on or off; the node follows currentTaskId at
    /// the time of the call.
    /// </summary>
    public static void SyncRoom(DBChatRoom room, bool keepSynced) {
        BaseRoot.Child(NewPathToMessages(room)).KeepSynced(keepSynced);
    }

    /// <summary>
    /// Reads up to limit messages with created_at between startAt and endAt, keeping the newest, in
    /// ascending created_at order. Equal bounds are widened by 10000 so the range is not a single
    /// point. The created_at of the oldest message returned goes into onNewMessageEndAt. A faulted
    /// read gives null.
    /// </summary>
    public static void GetMessages(DBChatRoom room, int limit, long startAt = long.MinValue, long endAt = long.MaxValue, Action<DBMessage[]> callback = null, bool silent = false) {
        if (BaseRoot != null && room != null) {
            if (startAt == endAt) {
                endAt += 10000;
            }
            if (!silent)
                DBUtils.ShowWaitingSprite();
            BaseRoot.Child(NewPathToMessages(room)).OrderByChild("created_at").StartAt(startAt).EndAt(endAt).LimitToLast(limit).GetValueAsync().ContinueWithOnMainThread((task) => {
                if (task.IsFaulted) {
                    Debug.Log("FIREBASE.DATABASE GetMessages Error: " + task.Status.ToString());
                    if (callback != null) {
                        callback(null);
                    }
                } else if (task.IsCompleted) {
                    DataSnapshot snapshot = task.Result;
                    List<DBMessage> msgList = new List<DBMessage>();
                    foreach (DataSnapshot childSnapshot in snapshot.Children) {

                        DBMessage m = ParseDBMessage(childSnapshot);
                        if (m != null) {
                            msgList.Add(m);
                        }
                    }
                    if (msgList.Count > 0) {
                        onNewMessageEndAt = msgList[0].created_at;
                    }
                    if (callback != null) {
                        callback(msgList.ToArray());
                    }
                }
                DBUtils.HideWaitingSprite();
            });
        } else {
            if (callback != null) {
                callback(Array.Empty<DBMessage>());
            }
        }
    }

    /// <summary>
    /// Builds a DBMessage from a message node; integer fields are read through int.Parse of their
    /// string form, so numbers and numeric text both work. A null reference is logged and the
    /// partial message returned, while other exceptions, such as a non-numeric edited value,
    /// propagate.
    /// </summary>
    static DBMessage ParseDBMessage(DataSnapshot snapshot) {
        if (snapshot != null && snapshot.Key != null && snapshot.Value != null) {
            DBMessage item = new DBMessage(snapshot.Key);
            try {
                object snDBVal = snapshot.Child("/type").Value;
                if (snDBVal != null)
                    item.type = (DBMessage.MessageType)Enum.ToObject(typeof(DBMessage.MessageType), snDBVal);

                snDBVal = snapshot.Child("/text").Value;
                if (snDBVal != null)
                    item.text = snDBVal.ToString();

                snDBVal = snapshot.Child("/created_at").Value;
                if (snDBVal != null)
                    item.created_at = (long)snDBVal;

                snDBVal = snapshot.Child("/updated_at").Value;
                if (snDBVal != null)
                    item.updated_at = (long)snDBVal;

                snDBVal = snapshot.Child("/from").Value;
                if (snDBVal != null)
                    item.from = snDBVal.ToString();

                snDBVal = snapshot.Child("/edited").Value;
                if (snDBVal != null)
                    item.edited = int.Parse(snDBVal.ToString());

                snDBVal = snapshot.Child("/is_viewed").Value;
                if (snDBVal != null)
                    item.is_viewed = (bool)snDBVal;

                snDBVal = snapshot.Child("/task_id").Value;
                if (snDBVal != null)
                    item.task_id = int.Parse(snDBVal.ToString());

                snDBVal = snapshot.Child("/path_to_media").Value;
                if (snDBVal != null)
                    item.path_to_media = snDBVal.ToString();

                snDBVal = snapshot.Child("/reply_on").Value;
                if (snDBVal != null)
                    item.reply_on = snDBVal.ToString();

                snDBVal = snapshot.Child("/reply_from").Value;
                if (snDBVal != null)
                    item.reply_user = snDBVal.ToString();

                snDBVal = snapshot.Child("/reply_quote").Value;
                if (snDBVal != null)
                    item.reply_quote = snDBVal.ToString();

                snDBVal = snapshot.Child("/reply_task_id").Value;
                if (snDBVal != null)
                    item.reply_task_id = int.Parse(snDBVal.ToString());

                snDBVal = snapshot.Child("/control_flags").Value;
                if (snDBVal != null)
                    item.Flags = (DBMessage.MessageFlag)int.Parse(snDBVal.ToString());

            } catch (NullReferenceException ex) {
                Dbg.LogWarning("FIREBASE.DATABASE Can't parse DBMessage object - " + ex.Message + " | snapshot.Value:" + snapshot.GetRawJsonValue());
            }
            return item;
        } else return null;
    }

    /// <summary>
    /// Adds a message to the room's current node. It returns null without writing when the root or
    /// room is missing, or in task-result chat mode for users without IsUserVELVATIX. Text is
    /// trimmed and cut to maxMessageLength, a reply quotes at most 100 characters, and the returned
    /// task yields a DBMessage rebuilt locally from the written values.
    /// </summary>
    public static Task<DBMessage> InsertMessage(DBChatRoom room, string text, int taskId, string from = "", DBMessage.MessageType type = DBMessage.MessageType.Text, DBMessage.MessageFlag controlFlag = DBMessage.MessageFlag.None, string pathToMedia = "", DBMessage reply = null) {
        if (BaseRoot == null || room == null || (CyvibexController.taskResultChatMode && !User.IsUserVELVATIX)) {
            return null;
        }
        string roomPath = NewPathToMessages(room);
        Dbg.Log("DBUTILS: InsertMessage, path = " + roomPath);
        from = string.IsNullOrEmpty(from) ? currentUser.Id : from;
        text = string.IsNullOrEmpty(text) ? string.Empty : text.Trim().Truncate(maxMessageLength);
        long createdAt = FirebaseAuthUtils.ServerTime;
        Dictionary<string, object> messageParam = new Dictionary<string, object>();
        messageParam["type"] = (int)type;
        messageParam["text"] = text;
        messageParam["from"] = from;
        messageParam["created_at"] = createdAt;
        messageParam["updated_at"] = createdAt;
        if (taskId != 0)
            messageParam["task_id"] = taskId;
        if (type == DBMessage.MessageType.TaskMedia) {
            messageParam["path_to_media"] = pathToMedia;
        }

        if (reply != null) {
            messageParam["reply_on"] = reply.Id;
            messageParam["reply_from"] = reply.from;
            messageParam["reply_quote"] = reply.text.Substring(0, Mathf.Min(reply.text.Length, maxReplyTextLength));
            if (reply.task_id != 0)
                messageParam["reply_task_id"] = reply.task_id;

            // обновить флаги оригинального сообщения
            controlFlag |= DBMessage.MessageFlag.ContainsReply;
            reply.Flags |= DBMessage.MessageFlag.HasReplied;
            UpdateMessage(reply, false);
        } else controlFlag &= ~DBMessage.MessageFlag.ContainsReply;

        // control_flags is omitted when no flag is set; without a reply ContainsReply is cleared
        // even if the caller passed it.
        if (controlFlag != DBMessage.MessageFlag.None) {
            messageParam["control_flags"] = (int)controlFlag;
        }

        // Push generates a unique, time-ordered key on the client, so the id is known before
        // anything is written.
        string id = BaseRoot.Child(roomPath).Push().Key;

        // All paths go into one multi-path update, so the message and the room's members,
        // last_update and task time are written together.
        Dictionary<string, object> messageValues = new Dictionary<string, object>();
        messageValues[roomPath + "/" + id] = messageParam;
        if (room.type == DBChatRoom.ChatRoomType.Public) {
            messageValues[groupsRoot + room.Id + "/members/" + from] = true;
            messageValues[groupsRoot + room.Id + "/last_update"] = createdAt;
            if (room.currentTaskId > 0) {
                messageValues[groupsRoot + room.Id + "/tasks/" + room.currentTaskId] = createdAt;
            }
            // Messages from the task wizard do not count as student or teacher actions.
            if (from != TaskWizardId) {
                UpdateStudentLastActionTime(room, createdAt, RoomAction.Update);
            }
        } else {
            SetLastGroupUserMessageDate(from, room.Id, createdAt);
        }
        return BaseRoot.UpdateChildrenAsync(messageValues).ContinueWithOnMainThread(task => {
            if (task.IsCompleted) {
                DBMessage item = new DBMessage(id);
                item.type = type;
                item.text = text;
                item.from = from;
                item.created_at = createdAt;
                item.updated_at = createdAt;
                item.task_id = taskId;
                item.is_viewed = false;
                item.edited = 0;
                if (reply != null) {
                    item.reply_on = reply.Id;
                    item.reply_user = reply.from;
                    item.reply_task_id = reply.task_id;
                    item.reply_quote = reply.text.Substring(0, Mathf.Min(reply.text.Length, maxReplyTextLength));
                }
                if (type == DBMessage.MessageType.TaskMedia) {
                    item.path_to_media = pathToMedia;
                }
                return item;
            } else return null;
        });
    }

    /// <summary>
    /// Saves edited text, the edited value held in msg and any non-empty flags, and refreshes the
    /// activity times of currentRoom, whose path is used, so currentRoom must be the message's
    /// room. With updateDate false, updated_at is left unchanged, as InsertMessage does when
    /// marking a replied message.
    /// </summary>
    public static Task<DBMessage> UpdateMessage(DBMessage msg, bool updateDate = true) {
        if (BaseRoot == null || CyvibexController.taskResultChatMode && !User.IsUserVELVATIX) {
            return null;
        }

        long dateEdit = FirebaseAuthUtils.ServerTime;
        msg.text = msg.text.Trim().Truncate(maxMessageLength);
        Dictionary<string, object> messageParam = new Dictionary<string, object>();
        messageParam["text"] = msg.text;
        if (updateDate)
            messageParam["updated_at"] = dateEdit;
        messageParam["edited"] = msg.edited;
        if (msg.Flags != DBMessage.MessageFlag.None)
            messageParam["control_flags"] = (int)msg.Flags;

        if (currentRoom.type == DBChatRoom.ChatRoomType.Public) {
            BaseRoot.Child(groupsRoot + currentRoom.Id + "/last_update").SetValueAsync(dateEdit);
            if (currentRoom.currentTaskId > 0) {
                BaseRoot.Child(groupsRoot + currentRoom.Id + "/tasks/" + currentRoom.currentTaskId).SetValueAsync(dateEdit);
            }
            if (msg.from != TaskWizardId) {
                UpdateStudentLastActionTime(currentRoom, dateEdit, RoomAction.Update);
            }
        } else {
            SetLastGroupUserMessageDate(msg.from, currentRoom.Id, dateEdit);
        }

        string messagePath = NewPathToMessages(currentRoom) + "/" + msg.Id;
        return BaseRoot.Child(messagePath).UpdateChildrenAsync(messageParam).ContinueWithOnMainThread(task => {
            if (task.IsCompleted) {
                return msg;
            } else return null;
        });
    }

    /// <summary>
    /// Marks the message viewed locally in every case, and in the database only when a room is
    /// current and writing is allowed.
    /// </summary>
    public static DBMessage SetMessageViewed(DBMessage msg) {
        msg.is_viewed = true;
        if (BaseRoot == null || currentRoom == null || (CyvibexController.taskResultChatMode && !User.IsUserVELVATIX)) {
            return msg;
        }

        string messagePath = NewPathToMessages(currentRoom) + "/" + msg.Id;
        string path = messagePath + "/is_viewed";
        BaseRoot.Child(path).SetValueAsync(true);
        return msg;
    }

    /// <summary>
    /// Deletes one message from the current room's node.
    /// </summary>
    public static void DeleteMessage(DBMessage msg, Action<Task> callback = null) {
        DeleteMessages(currentRoom, new DBMessage[] { msg }, callback);
    }

    /// <summary>
    /// Removes the given messages in one update by mapping each id to null; the callback gets the
    /// task, or null when writing is not allowed.
    /// </summary>
    public static void DeleteMessages(DBChatRoom room, DBMessage[] msgs, Action<Task> callback = null) {
        if (BaseRoot != null && (!CyvibexController.taskResultChatMode || User.IsUserVELVATIX)) {
            Dictionary<string, object> deleteValues = new Dictionary<string, object>();
            foreach (DBMessage m in msgs) {
                deleteValues[m.Id] = null;
            }
            BaseRoot.Child(NewPathToMessages(room)).UpdateChildrenAsync(deleteValues).ContinueWithOnMainThread(task => {
                if (callback != null) {
                    callback(task);
                }
            });
            return;
        }
        if (callback != null) {
            callback(null);
        }
    }

    /// <summary>
    /// Deletes all messages of one task. It sets room.currentTaskId to taskId before building the
    /// path, so the room stays pointed at that task afterwards. Users with IsUserVELVATIX also lose
    /// that task's timestamps in their lesson_state.
    /// </summary>
    public static void DeleteMessages(DBChatRoom room, int taskId, Action<Task> callback = null) {
        if (BaseRoot != null && (!CyvibexController.taskResultChatMode || User.IsUserVELVATIX)) {
            room.currentTaskId = taskId;
            string path = NewPathToMessages(room);
            BaseRoot.Child(path).SetValueAsync(null).ContinueWithOnMainThread(task => {
                if (callback != null) {
                    callback(task);
                }
            });
            if (User.IsUserVELVATIX) {
                path = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;
                path += LessonStateNode(room.lessonNum) + "/tasks/" + taskId;
                BaseRoot.Child(path).SetValueAsync(null);
            }
            return;
        }
        if (callback != null) {
            callback(null);
        }
    }

    /// <summary>
    /// Clears the room's current message node; with currentTaskId 0 on a room with tasks that is
    /// the whole locale, every task included. Users with IsUserVELVATIX also lose all task
    /// timestamps of that lesson state. No callback when writing is not allowed.
    /// </summary>
    public static void DeleteAllMessages(DBChatRoom room, Action<Task> callback = null) {
        if (BaseRoot != null && (!CyvibexController.taskResultChatMode || User.IsUserVELVATIX)) {
            BaseRoot.Child(NewPathToMessages(room)).SetValueAsync(null).ContinueWithOnMainThread(task => {
                if (callback != null) {
                    callback(task);
                }
            });
            if (User.IsUserVELVATIX) {
                string sPath = classesRoot + currentUser.school_class_id + "/students_activity/" + currentUser.class_user_id;
                sPath += LessonStateNode(room.lessonNum) + "/tasks";
                BaseRoot.Child(sPath).SetValueAsync(null);
            }
        }
    }

    /// <summary>
    /// Reports each member of the room as a user record; ChildAdded fires first for every existing
    /// member and then for each new one.
    /// </summary>
    public static void OnNewMember(DBChatRoom room, Action<DBUser> callback) {
        if (BaseRoot != null) {
            memberAddHandler = delegate (object sender, ChildChangedEventArgs args) {
                try {
                    if (FirebaseAuthUtils.user != null && args != null && args.Snapshot.Exists) {
                        GetUser(args.Snapshot.Key, delegate (DBUser user) {
                            callback(user);
                        });
                    }
                } catch (NullReferenceException ex) {
                    Debug.LogWarning("DBUtils: OnNewMember handler - " + ex.Message);
                }
            };

            memberAddRef = BaseRoot.Child(groupsRoot + room.Id + "/members");
            memberAddRef.ChildAdded += memberAddHandler;
        }
    }

    /// <summary>
    /// Replaces the new-message listener with one on the room's current node, limited to the last
    /// limit children up to endAt. ChildAdded fires once for every child already in that window and
    /// then for each new message; each event hides the indicator and reports the parsed message.
    /// </summary>
    public static void OnNewMessage(DBChatRoom room, int limit, long endAt, Action<DBMessage> callback) {
        if (BaseRoot != null) {
            if (msgAddQuery != null && msgAddHandler != null) {
                msgAddQuery.ChildAdded -= msgAddHandler;
            }
            string path = NewPathToMessages(room);
            msgAddRef = BaseRoot.Child(path);
            msgAddHandler = delegate (object sender, ChildChangedEventArgs args) {
                HideWaitingSprite();
                try {
                    if (FirebaseAuthUtils.user != null && args != null && args.Snapshot.Exists && room != null) {
                        callback(ParseDBMessage(args.Snapshot));
                    }
                } catch (NullReferenceException ex) {
                    Debug.LogWarning("DBUTILS: OnNewMessage handler - " + ex.Message);
                }
            };

            msgAddQuery = msgAddRef.EndAt((double)endAt).LimitToLast(limit);
            msgAddQuery.ChildAdded += msgAddHandler;
        }
    }

    /// <summary>
    /// Replaces the removal listener; each removed message is reported with its last content.
    /// </summary>
    public static void OnRemoveMessage(DBChatRoom room, Action<DBMessage> callback) {
        if (BaseRoot != null) {
            if (msgRemRef != null && msgRemHandler != null) {
                msgRemRef.ChildRemoved -= msgRemHandler;
            }
            string path = NewPathToMessages(room);
            msgRemRef = BaseRoot.Child(path);
            msgRemHandler = delegate (object sender, ChildChangedEventArgs args) {
                HideWaitingSprite();
                try {
                    if (FirebaseAuthUtils.user != null && args != null && args.Snapshot.Exists && room != null) {
                        callback(ParseDBMessage(args.Snapshot));
                    }
                } catch (Exception ex) {
                    Debug.LogWarning("DBUTILS: OnRemoveMessage handler - " + ex.Message);
                }
            };
            msgRemRef.ChildRemoved += msgRemHandler;
        }
    }

    /// <summary>
    /// Replaces the change listener; each edited message, such as one with new text or an is_viewed
    /// flag, is reported in its new form.
    /// </summary>
    public static void OnChangeMessage(DBChatRoom room, Action<DBMessage> callback) {
        if (BaseRoot != null) {
            if (msgEdtRef != null && msgChgHandler != null) {
                msgEdtRef.ChildChanged -= msgChgHandler;
            }
            string path = NewPathToMessages(room);
            msgEdtRef = BaseRoot.Child(path);
            msgChgHandler = delegate (object sender, ChildChangedEventArgs args) {
                HideWaitingSprite();
                try {
                    if (FirebaseAuthUtils.user != null && args != null && args.Snapshot.Exists && room != null) {
                        callback(ParseDBMessage(args.Snapshot));
                    }
                } catch (Exception ex) {
                    Debug.LogWarning("DBUTILS: OnChangeMessage handler - " + ex.Message);
                }
            };
            msgEdtRef.ChildChanged += msgChgHandler;
        }
    }

    /// <summary>
    /// Resets the message window and detaches every chat listener from the query or reference it
    /// was attached to, then clears all chat fields; the member listener is detached only when a
    /// room is passed.
    /// </summary>
    public static void UnsubscribeRoomEvents(DBChatRoom room) {
        onNewMessageEndAt = long.MaxValue;
        onNewMessageStartAt = long.MinValue;
        if (BaseRoot != null) {
            if (msgAddQuery != null && msgAddHandler != null) {
                msgAddQuery.ChildAdded -= msgAddHandler;
            }
            if (msgRemRef != null && msgRemHandler != null) {
                msgRemRef.ChildRemoved -= msgRemHandler;
            }
            if (msgEdtRef != null && msgChgHandler != null) {
                msgEdtRef.ChildChanged -= msgChgHandler;
            }
            if (room != null && memberAddRef != null) {
                memberAddRef.ChildAdded -= memberAddHandler;
            }
        }

        msgAddHandler = null;
        msgRemHandler = null;
        msgChgHandler = null;
        msgAddRef = null;
        msgAddQuery = null;
        msgRemRef = null;
        msgEdtRef = null;
        memberAddHandler = null;
        memberAddRef = null;
    }

    /// <summary>
    /// Loads the user's rooms and clears chat listeners for each; the listeners live in shared
    /// fields, so the first pass already removes them. The callback runs after the room list
    /// arrives.
    /// </summary>
    public static void UnsubscribeUserMessageEvents(DBUser user, Action callback = null) {
        GetRoomsForUser(user, delegate (DBChatRoom[] rooms) {
            foreach (DBChatRoom r in rooms) {
                UnsubscribeRoomEvents(r);
            }
            if (callback != null)
                callback();
        });
    }

    /// <summary>
    /// Deletes any node by writing null; the callback gets the write task, or null without a root.
    /// </summary>
    static void DeleteData(string reference, Action<Task> callback = null) {
        if (BaseRoot != null) {
            BaseRoot.Child(reference).SetValueAsync(null).ContinueWithOnMainThread(task => {
                if (callback != null) {
                    callback(task);
                }
            });
        } else {
            if (callback != null) {
                callback(null);
            }
        }
    }

    public static void SearchGroups(string pattern, Action<DBChatRoom[]> callback) {
        if (BaseRoot != null && pattern.Length > 0) {
            List<DBChatRoom> groups = new List<DBChatRoom>();
            BaseRoot.Child("groups").OrderByChild("title").StartAt(pattern).EndAt(pattern + "\uf8ff").GetValueAsync().ContinueWithOnMainThread((task) => {
                if (task.IsFaulted) {
                    Debug.Log("FIREBASE.DATABASE GetMessages Error: " + task.Status.ToString());
                    if (callback != null) {
                        callback(new DBChatRoom[0]);
                    }
                } else if (task.IsCompleted) {
                    DataSnapshot snapshot = task.Result;
                    foreach (DataSnapshot childSnapshot in snapshot.Children) {
                        DBChatRoom group = ParseGroup(childSnapshot);
                        if (group != null && !group.hidden) {
                            groups.Add(group);
                        }
                    }
                    if (callback != null) {
                        callback(groups.ToArray());
                    }
                }
            });
        } else {
            if (callback != null) {
                callback(new DBChatRoom[0]);
            }
        }
    }
}
