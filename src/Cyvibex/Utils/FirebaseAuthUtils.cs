/*
 * Wraps Firebase Auth and Realtime Database in static state shared by the whole app: auth, the
 * cached user and profile, the server clock offset and the connection flag. Init subscribes once
 * to auth state and token events and to the database's .info/connected and .info/serverTimeOffset
 * nodes, and every login method calls Init first. Sign-in, account creation and linking continue
 * on Unity's main thread and pass their task to ProcAuthTask. ProcAuthTask uses ParseAuthResult to
 * report failures, then caches the user and profile and invokes the callback.
 * UnsubscribeFBDBListeners detaches what Init and the database utilities attached.
 */
using System;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
using UnityEngine;

/*
Game auth or sign users.
*/
namespace Cyvibex.Utils
{
    // FirebaseAuthUtils
    public static class FirebaseAuthUtils
    {
        public static FirebaseAuth auth;
        /// <summary>
        /// Last user seen by AuthStateChanged or a successful auth task; comparing it with
        /// auth.CurrentUser is how sign-in and sign-out are detected.
        /// </summary>
        public static FirebaseUser user;

        static Firebase.Auth.UserProfile _userProfile;
        public static UserProfile userProfile
        {
            get => _userProfile;
        }

        private static long serverTimeOffset = 0;
        /// <summary>
        /// The database reports the offset in milliseconds; multiplying by 10,000 ticks per
        /// millisecond turns 250 ms into 2,500,000 ticks.
        /// </summary>
        public static long ServerTimeOffset => serverTimeOffset * TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// Estimated server time as UTC ticks: the local UTC clock plus the offset.
        /// </summary>
        public static long ServerTime => DateTime.Now.ToUniversalTime().Ticks + ServerTimeOffset;

        public static bool HasFirebaseConnection = false;
        

        static DatabaseReference connectedRef;
        static DatabaseReference timeOffsetRef;

        /// <summary>
        /// When set, failures skip the error popup and call the callback at once, and no
        /// verification popup is shown.
        /// </summary>
        public static bool silentMode = false; 

        public static void UnsubscribeFBDBListeners()
        {
            // Database activity listeners are detached only for users flagged by
            // User.IsUserVELVATIX; the auth and .info handlers below are detached for everyone.
            if (User.IsUserVELVATIX)
            {
                DBUtils.UnsubscribeClassActivity();
                DBUtils.UnsubscribeStudentActivity();
                DBUtils.UnsubscribeSchoolActivity();
                DBUtils.UnsubscribeCompanyActivity();
                DBUtils.UnsubscribeUserPrefs();
                DBUtils.UnsubscribeUserScoresAndResultJson();
                DBUtils.UnsubscribeOnUserLessonsResultJson();
            }

            if (auth != null)
                auth.StateChanged -= AuthStateChanged;
            if (connectedRef != null)
                connectedRef.ValueChanged -= ConnectedChanged;
            if (timeOffsetRef != null)
                timeOffsetRef.ValueChanged -= ServerTimeOffsetChanged;

            DBUtils.getMessagesCancelToken?.Dispose();
            DBUtils.getRoomsForUserCancelToken?.Dispose();

            Dbg.Log("Unsubscribe Firebase Database event listeners", ColorUtils.HexToColor("F9C7C7"));   
        }

        public static void Init()
        {
            // The null check makes Init run once, so repeated calls from the login methods add no
            // duplicate handlers.
            if (auth == null)
            {
                auth = FirebaseAuth.DefaultInstance;
                auth.StateChanged += AuthStateChanged;
                // This manual call adopts a user who is already signed in before any event fires.
                // Its sender is null, so the token check it may start returns at once.
                AuthStateChanged(null, null);
                auth.IdTokenChanged += IdTokenChanged;

                connectedRef = FirebaseDatabase.DefaultInstance.GetReference(".info/connected");
                connectedRef.ValueChanged += ConnectedChanged;

                timeOffsetRef = FirebaseDatabase.DefaultInstance.GetReference(".info/serverTimeOffset");
                timeOffsetRef.ValueChanged += ServerTimeOffsetChanged;

                Dbg.Log("Subscribe Firebase Database event listeners", ColorUtils.HexToColor("FCEAC8"));   
            }
        }

        public static void AuthStateChanged(object sender, System.EventArgs eventArgs)
        {
            // Nothing happens unless the current user differs from the cached one.
            if (auth != null && auth.CurrentUser != user)
            {
                // A change to a non-null user counts as a sign-in; a change to null is logged as a
                // sign-out of the previous user id.
                bool signedIn = user != auth.CurrentUser && auth.CurrentUser != null;
                if (!signedIn)
                    Dbg.Log("AuthStateChanged: Signed out " + (user != null ? user.UserId : "null"), ColorUtils.HexToColor("FCEAC8"));
                    

                user = auth.CurrentUser;
                if (signedIn)
                {
                    Dbg.Log("AuthStateChanged: Signed in " + user.UserId, ColorUtils.HexToColor("FCEAC8"));
                    FirebaseAuth senderAuth = sender as FirebaseAuth;

                    // Every user except a VELVATIX teacher gets a forced token refresh, which
                    // fails if the session was revoked on the server.
                    if (!User.IsUserVELVATIX || !User.IsTeacher)
                    {
                        CheckTokenRevocation(senderAuth, true);
                    }
                }
            }
        }

        private static void IdTokenChanged(object sender, System.EventArgs eventArgs)
        {
            Dbg.Log("IdTokenChanged Listener Fired", ColorUtils.HexToColor("FCEAC8"));

            FirebaseAuth senderAuth = sender as FirebaseAuth;
            // Only events from this auth instance with a signed-in user are checked; refresh is
            // false here, so a cached token may be reused.
            if (senderAuth == auth && senderAuth.CurrentUser != null)
            {
                // If status changes, it may mean the user has been logged out due to their credentials being revoked server-side.
                CheckTokenRevocation(senderAuth, false);
            }
        }

        static void CheckTokenRevocation(FirebaseAuth auth, bool refresh)
        {
            if (auth == null || auth.CurrentUser == null)
                return;

            auth.CurrentUser.TokenAsync(refresh).ContinueWithOnMainThread(task =>
            {
                // Failing to get a token ends the session: sign out, clear the users scene, hide
                // scores and reload the users scene, in that order.
                if (task.IsCanceled || task.IsFaulted)
                {
                    // unsucessfully checked for token. if teh other side revoked it, then signout right after inital auth

                    auth.SignOut();
                    Dbg.Log("Session expired. Please log in again.", Color.red);
                    CyvibexController.mainScript.CleanScene(Scenes.UsersScene.objName);
                    Scenes.HomeScene.HideScoresPanel();
                    CyvibexController.LoadUsersScene(User.ActivCode, true, true);
                }

            });
        }

        private static void DOLogIn(Credential credential, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback = null)
        {
            auth.SignInWithCredentialAsync(credential).ContinueWithOnMainThread(task =>
            {
                ProcAuthTask(task, callback);
            });
        }

        /// <summary>
        /// Reports a (user, errorCode, message) tuple instead of a TaskStatus and skips
        /// ProcAuthTask, so it doesn't set user or the profile itself. Success gives (user, 0,
        /// "Success"), and an empty email or password gives (null, -1, message) with no network
        /// call.
        /// </summary>
        public static void DoFirebaseLogInPBS(string email = "", string pass = "", Action<(FirebaseUser, int, string)> callback = null)
        {
            Init();

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pass))
            {
                Credential credential = EmailAuthProvider.GetCredential(email, pass);
                auth.SignInWithCredentialAsync(credential).ContinueWithOnMainThread(task =>
                {
                    int errorCode = 0;
                    string errorMessage = "Success";

                    if (task.Exception != null && task.Exception.InnerException != null)
                    {
                        Firebase.FirebaseException firebaseEx = task.Exception.InnerException as Firebase.FirebaseException;
                        errorCode = firebaseEx.ErrorCode;
                        errorMessage = firebaseEx.Message;
                    }

                    // The user is returned only when the task succeeded; otherwise it is null.
                    var firebaseUser = task.IsCompletedSuccessfully ? task.Result : null;
                    callback?.Invoke((firebaseUser, errorCode, errorMessage));
                    
                });
            }
            else
            {
                callback?.Invoke((null, -1, "Login or password is empty"));
            }
        }

        
        /// <summary>
        /// >> NEW Signs in a user if email and password are provided or creates an anonymous user
        /// </summary>
        public static void DoFirebaseLogIn(string email = "", string pass = "", Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback = null)
        {
            Init();

            // If either field is empty, this falls back to an anonymous sign-in.
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pass))
            {
                Credential credential = EmailAuthProvider.GetCredential(email, pass);
                DOLogIn(credential, callback);
            }
            else
            {
                auth.SignInAnonymouslyAsync().ContinueWithOnMainThread(task =>
                {
                    ProcAuthTask(task, callback);
                });
            }
        }

        
        /// <summary>
        /// >> NEW Signs in a user creates a new user
        /// </summary>
        public static void DoFirebaseSignIn(string email, string pass, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback = null)
        {
            Init();

            // With an empty email or password nothing runs and the callback is never invoked.
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pass))
            {
                auth.CreateUserWithEmailAndPasswordAsync(email, pass).ContinueWithOnMainThread(task =>
                {
                    ProcAuthTask(task, callback);
                    // The verification mail goes out only after creation succeeds, once
                    // ProcAuthTask has cached the new user.
                    if (task.Status == TaskStatus.RanToCompletion)
                        SendEmailVerification();
                });

            }
        }


        /// <summary>
        /// >> Convert an Anonymous Account to a Permanent Account Merge data
        /// </summary>
        public static void LinkUserEmail(string email, string pass, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback)
        {
            Credential credential = EmailAuthProvider.GetCredential(email, pass);
            if (auth != null)
            {
                auth.CurrentUser.LinkWithCredentialAsync(credential).ContinueWithOnMainThread(task =>
                {
                    // Callback is passed on success and on failure; on failure it fires after the
                    // error popup closes, or at once in silent mode.
                    ProcAuthTask(task, callback);

                    if (task.Status == TaskStatus.RanToCompletion)
                        SendEmailVerification();
                });
            }
            else
                callback.Invoke(System.Threading.Tasks.TaskStatus.Canceled, user);

        }

        /// <summary>
        /// Both overloads behave alike and differ only in where the user comes from: task.Result
        /// here, task.Result.User in the other.
        /// </summary>
        private static void ProcAuthTask(Task<FirebaseUser> task, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback)
        {
            if (!ParseAuthResult(task, callback))
                return;

            user = task.Result;
            // A fresh profile copy is kept so UpdateUserProfile can tell whether anything changed.
            _userProfile = new Firebase.Auth.UserProfile();
            _userProfile.DisplayName = user.DisplayName;
            _userProfile.PhotoUrl = user.PhotoUrl;

            Debug.LogFormat("Task successfully done, user: {0} ({1})", user.DisplayName, user.UserId);

            if (callback != null)
                callback.Invoke(task.Status, user);   
        }
        
        private static void ProcAuthTask(Task<AuthResult> task, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback)
        {
            if (!ParseAuthResult(task, callback))
                return;

            user = task.Result.User;
            _userProfile = new Firebase.Auth.UserProfile();
            _userProfile.DisplayName = user.DisplayName;
            _userProfile.PhotoUrl = user.PhotoUrl;

            Debug.LogFormat("Task successfully done, user: {0} ({1})", user.DisplayName, user.UserId);

            if (callback != null)
                callback.Invoke(task.Status, user); 
        }
        
        /// <summary>
        /// Returns false if canceledor or faulted
        /// </summary>
        static bool ParseAuthResult(Task task, Action<System.Threading.Tasks.TaskStatus, FirebaseUser> callback)
        {

            // On cancellation the callback gets a null user at once, with no popup.
            if (task.IsCanceled)
            {
                Debug.LogError("SignInAsync was canceled.");
                if (callback != null)
                    callback.Invoke(task.Status, null);                
                return false;
            }

            if (task.IsFaulted)
            {

                if (silentMode)
                {
                    if (callback != null)
                        callback.Invoke(task.Status, null);
                }
                else
                {
                    // The popup text comes from the first phrase found in the exception text,
                    // falling back to a generic message when none matches.
                    string ErrorMessage_Error = "Can't register a new user :(";
                    if (task.Exception.ToString().Contains("already in use"))
                        ErrorMessage_Error = "This email already in use";
                    else if (task.Exception.ToString().Contains("The user may have been deleted"))
                        ErrorMessage_Error = "Wrong email or password";
                    else if (task.Exception.ToString().Contains("email address is badly"))
                        ErrorMessage_Error = "Bad email";
                    else if (task.Exception.ToString().Contains("There is no user"))
                        ErrorMessage_Error = "Can't find user";

                    // The callback is deferred until the popup closes, so callers get their result
                    // only after the user dismisses it.
                    DialogM.CreatePopup(CyvibexController.objectsTrf, new Vector2(CyvibexController.ScreenWidth * 0.9f, 100), ErrorMessage_Error,
                            6, (bool b) => {
                                if (callback != null)
                                    callback.Invoke(task.Status, null);
                            });
                }

                return false;
            }
            // True only when the task was neither canceled nor faulted.
            return true;
        }

        private static void SendEmailVerification()
        {
            if ((auth != null) && (user != null))
            {
                // The send isn't awaited, so the popup appears whether or not the mail actually
                // went out.
                user.SendEmailVerificationAsync();
                if (!silentMode)
                {
                    DialogM.CreatePopup(CyvibexController.objectsTrf, new Vector2(CyvibexController.ScreenWidth * 0.9f, 150), "We have sent you a email verification. Please check your mail box");
                }
            }
        }

        /// <summary>
        /// Updates the user profile data asynchronously.
        /// </summary>
        public static void UpdateUserProfile(string displayName, Uri photoUrl = null)
        {
            // Requires a user and profile cached by ProcAuthTask; after DOSignOut both are null,
            // so the call does nothing.
            if (user == null || _userProfile == null)
                return;
            // The server is called only when the name or photo actually differs from the cached
            // profile.
            if (_userProfile.DisplayName != displayName || _userProfile.PhotoUrl != photoUrl)
            {
                _userProfile.DisplayName = displayName;
                _userProfile.PhotoUrl = photoUrl;
                user.UpdateUserProfileAsync(_userProfile);
            }
        }
        
        public static void DOSignOut()
        {
            if (auth != null)
                auth.SignOut();
            // The local cache is cleared even when auth was never set up.
            user = null;
            _userProfile = null;
        }

        static void ConnectedChanged(object sender, ValueChangedEventArgs e)
        {
            Dbg.Log(string.Format("Firebase db connected: {0}", e.Snapshot.Value), ColorUtils.HexToColor("FCEAC8"));
            // .info/connected holds a boolean that flips as the client connects and disconnects.
            HasFirebaseConnection = (bool)e.Snapshot.Value;
        }
        static void ServerTimeOffsetChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                serverTimeOffset = Convert.ToInt64(e.Snapshot.Value);
            }
            catch (System.Exception ex)
            {
                // If the value can't be converted, the offset resets to 0 and ServerTime falls
                // back to the local clock.
                serverTimeOffset = 0;
                Dbg.LogWarning($"Unable convert to long the object = {e.Snapshot.Value} \n exception:" + ex.Message);
                
            }
            
            Dbg.Log(string.Format(" ServerTimeOffsetChanged Offset: {0}", serverTimeOffset), ColorUtils.HexToColor("FCEAC8"));   
        }
    }
}
