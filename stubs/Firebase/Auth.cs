// Stand-in for the Firebase SDK's Firebase.Auth (no sign-in service here): a sign-in service kept in this
// process. Anonymous sign-in makes a fresh user; an email account exists only once it is created in this run,
// and signing in to it needs the password it was created (or last changed) with. Failures fault the task with
// a FirebaseException whose ErrorCode and message say what went wrong.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Firebase.Auth
{
    public sealed class FirebaseAuth
    {
        // Error codes the app tests for (12: wrong password, 14: no such user) and the other refusals.
        internal const int EmailAlreadyInUse = 8, InvalidEmail = 11, WrongPassword = 12, UserNotFound = 14, Failure = 1;

        static FirebaseAuth defaultInstance;
        readonly object sync = new object();
        readonly Dictionary<string, FirebaseUser> accountsByEmail = new Dictionary<string, FirebaseUser>(StringComparer.OrdinalIgnoreCase);

        public static FirebaseAuth DefaultInstance
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new FirebaseAuth();
                    UnityEngine.EngineLoop.OnReset += defaultInstance.ClearForReset;
                }
                return defaultInstance;
            }
        }

        public FirebaseUser CurrentUser { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler IdTokenChanged;

        /// <summary>
        /// This always makes a new anonymous user and replaces whoever is signed in. The Firebase
        /// SDK instead returns the current user when an anonymous user is already signed in.
        /// </summary>
        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            var user = new FirebaseUser(this, null);
            SetCurrent(user);
            return Task.FromResult(new AuthResult(user));
        }

        public Task<AuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            FirebaseException refused;
            FirebaseUser user;
            lock (sync)
            {
                refused = CheckNewEmail(email);
                user = null;
                if (refused == null)
                {
                    user = new FirebaseUser(this, email) { Password = password };
                    accountsByEmail[email] = user;
                }
            }
            if (refused != null)
                return Task.FromException<AuthResult>(refused);
            SetCurrent(user);
            return Task.FromResult(new AuthResult(user));
        }

        public Task<FirebaseUser> SignInWithCredentialAsync(Credential credential)
        {
            FirebaseUser user;
            lock (sync)
                accountsByEmail.TryGetValue(credential.Email ?? "", out user);
            if (!IsWellFormedEmail(credential.Email))
                return Task.FromException<FirebaseUser>(new FirebaseException(InvalidEmail, "The email address is badly formatted."));
            if (user == null)
                return Task.FromException<FirebaseUser>(new FirebaseException(UserNotFound,
                    "There is no user record corresponding to this identifier. The user may have been deleted."));
            if (user.Password != credential.Password)
                return Task.FromException<FirebaseUser>(new FirebaseException(WrongPassword,
                    "The password is invalid or the user does not have a password."));
            SetCurrent(user);
            return Task.FromResult(user);
        }

        // EngineLoop.Reset: no accounts, nobody signed in, no subscribers.
        void ClearForReset()
        {
            lock (sync)
                accountsByEmail.Clear();
            CurrentUser = null;
            StateChanged = null;
            IdTokenChanged = null;
        }

        public void SignOut()
        {
            if (CurrentUser == null)
                return;
            CurrentUser = null;
            Raise(StateChanged);
            Raise(IdTokenChanged);
        }

        // Turns an anonymous user into an email account (FirebaseUser.LinkWithCredentialAsync).
        internal FirebaseException Link(FirebaseUser user, Credential credential)
        {
            lock (sync)
            {
                var refused = CheckNewEmail(credential.Email);
                if (refused != null)
                    return refused;
                user.Email = credential.Email;
                user.Password = credential.Password;
                accountsByEmail[credential.Email] = user;
                return null;
            }
        }

        FirebaseException CheckNewEmail(string email)
        {
            if (!IsWellFormedEmail(email))
                return new FirebaseException(InvalidEmail, "The email address is badly formatted.");
            if (accountsByEmail.ContainsKey(email))
                return new FirebaseException(EmailAlreadyInUse, "The email address is already in use by another account.");
            return null;
        }

        static bool IsWellFormedEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email.Contains(" "))
                return false;
            int at = email.IndexOf('@');
            return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".");
        }

        void SetCurrent(FirebaseUser user)
        {
            bool changed = CurrentUser != user;
            CurrentUser = user;
            if (changed)
                Raise(StateChanged);
            Raise(IdTokenChanged);
        }

        // Auth events reach the app on the main thread, during the next frame.
        void Raise(EventHandler handlers)
        {
            if (handlers != null)
                UnityEngine.EngineLoop.Post(() => handlers(this, EventArgs.Empty));
        }
    }

    public sealed class FirebaseUser
    {
        static readonly Random random = new Random();
        readonly FirebaseAuth auth;

        internal FirebaseUser(FirebaseAuth auth, string email)
        {
            this.auth = auth;
            Email = email ?? "";
            UserId = NewId(28);
        }

        internal string Password;

        public string UserId { get; }
        public string Email { get; internal set; }
        public string DisplayName { get; private set; } = "";
        public Uri PhotoUrl { get; private set; }
        // The service that keeps the account (this stand-in, in the real SDK's name), whatever the sign-in method.
        public string ProviderId => "firebase";
        public bool IsAnonymous => string.IsNullOrEmpty(Email);
        // No mail is sent here, so no address is ever verified.
        public bool IsEmailVerified => false;

        public Task<string> TokenAsync(bool forceRefresh)
        {
            // A token is the user's own id with a fresh random part; there is no server to revoke it.
            return Task.FromResult(UserId + "." + NewId(32));
        }

        public Task<AuthResult> LinkWithCredentialAsync(Credential credential)
        {
            if (!string.IsNullOrEmpty(Email))
                return Task.FromException<AuthResult>(new FirebaseException(FirebaseAuth.EmailAlreadyInUse,
                    "This user already has an email account; the email address is already in use."));
            var refused = auth.Link(this, credential);
            if (refused != null)
                return Task.FromException<AuthResult>(refused);
            return Task.FromResult(new AuthResult(this));
        }

        /// <summary>
        /// This succeeds without sending any mail, while the SDK has the service send a
        /// verification email. Here the address never becomes verified.
        /// </summary>
        public Task SendEmailVerificationAsync()
        {
            if (string.IsNullOrEmpty(Email))
                return Task.FromException(new FirebaseException(FirebaseAuth.InvalidEmail, "The user has no email address."));
            return Task.CompletedTask;
        }

        public Task UpdateUserProfileAsync(UserProfile profile)
        {
            if (profile != null)
            {
                DisplayName = profile.DisplayName ?? "";
                PhotoUrl = profile.PhotoUrl;
            }
            return Task.CompletedTask;
        }

        public Task UpdatePasswordAsync(string password)
        {
            if (string.IsNullOrEmpty(Email))
                return Task.FromException(new FirebaseException(FirebaseAuth.Failure, "An anonymous user has no password to change."));
            Password = password;
            return Task.CompletedTask;
        }

        static string NewId(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var id = new char[length];
            lock (random)
                for (int i = 0; i < length; i++)
                    id[i] = chars[random.Next(chars.Length)];
            return new string(id);
        }
    }

    public sealed class UserProfile
    {
        public string DisplayName { get; set; }
        public Uri PhotoUrl { get; set; }
    }

    public sealed class Credential
    {
        internal Credential(string email, string password)
        {
            Email = email;
            Password = password;
        }

        internal string Email { get; }
        internal string Password { get; }
    }

    public static class EmailAuthProvider
    {
        public static Credential GetCredential(string email, string password)
        {
            return new Credential(email, password);
        }
    }

    public sealed class AuthResult
    {
        internal AuthResult(FirebaseUser user)
        {
            User = user;
        }

        public FirebaseUser User { get; }
    }
}
