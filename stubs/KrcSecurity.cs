// Stand-in for the host's security libraries (BelneVel.KrcSecurity,
// BelneVel.KrcSecurity.AuthenticationManager, BelneVel.UserAdministration): users and options come
// from KrcSecurity.xml beside the program. See ../shared/HOST.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BelneVel.KRCModel;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.UserAdministration;

namespace BelneVel.UserAdministration
{
    [Flags]
    public enum UserLockMode { WhenTestMode = 1, WhenAutomaticMode = 2 }

    public interface IAuthenticator
    {
        AuthenticationTypes SupportedAuthenticationTypes { get; }
    }
}

namespace BelneVel.KrcSecurity
{
    public class KrcSecurityException : KRCException
    {
        public enum ExceptionTypes
        {
            NoAnnouncedUser, NoCurrentUser, NoDefaultUser, ExternalIDUnknown, UserNameUnknown,
            LoggedOnOffConflict, UserPasswordUnmatched, ChangePasswordFailed, InvalidUserPassword
        }

        public KrcSecurityException(UserInformation userInfo, ExceptionTypes exceptionType)
            : base(exceptionType.ToString())
        {
            UserInfo = userInfo;
            ExceptionType = exceptionType;
        }

        public UserInformation UserInfo { get; private set; }
        public ExceptionTypes ExceptionType { get; private set; }
    }

    /// <summary>
    /// The stand-in's account store: the passwords of the users of KrcSecurity.xml.
    /// </summary>
    public static class WindowsUserAccess
    {
        public static void ChangePassword(string name, string oldPassword, string domain, string newPassword)
        {
            UserInformation user = AuthenticationManager.AuthenticationManager.Instance.Find(name);
            if (user == null || !AuthenticationManager.AuthenticationManager.IsThisMachine(domain) || user.PasswordOrEmpty != oldPassword)
            {
                throw new KrcSecurityException(user, KrcSecurityException.ExceptionTypes.ChangePasswordFailed);
            }
            user.Password = newPassword;
        }
    }
}

namespace BelneVel.KrcSecurity.AuthenticationManager
{
    public enum AuthenticationTypes { Interactive, External, ExternalToken }

    public delegate void TranslateDisplayNameEventHandler(object sender, TranslateDisplayNameEventArgs ea);

    public delegate void UserListChangedEventHandler(object sender, UserListChangedEventArgs args);

    public class TranslateDisplayNameEventArgs : EventArgs
    {
        public TranslateDisplayNameEventArgs(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; set; }
    }

    public class UserChangingEventArgs : EventArgs
    {
        public UserChangingEventArgs(UserInformation currentUser, UserInformation newUser)
        {
            CurrentUser = currentUser;
            NewUser = newUser;
        }

        public UserInformation CurrentUser { get; private set; }
        public UserInformation NewUser { get; private set; }
    }

    public class UserListChangedEventArgs : EventArgs
    {
        public UserListChangedEventArgs(string userListName)
        {
            UserListName = userListName;
        }

        public string UserListName { get; private set; }
    }

    public class UserInformation
    {
        internal string Password;

        public UserInformation(string name, string dbName, int userLevel)
        {
            Name = name;
            DBName = dbName;
            UserLevel = userLevel;
        }

        public static event TranslateDisplayNameEventHandler TranslateDisplayName;

        public string Name { get; private set; }
        public string DBName { get; private set; }
        public int UserLevel { get; private set; }
        public string ExternalID { get; internal set; }
        public bool DefaultUserAfterDeviceRemoved { get; internal set; }
        public DateTime LogonTime { get; internal set; }

        /// <summary>
        /// A user without a password logs on with the password used automatically.
        /// </summary>
        public bool UsePasswordAutomaticaly
        {
            get { return Password == null; }
        }

        internal string PasswordOrEmpty
        {
            get { return Password ?? string.Empty; }
        }

        /// <summary>
        /// DBName passed through TranslateDisplayName.
        /// </summary>
        public string DisplayName
        {
            get
            {
                TranslateDisplayNameEventArgs ea = new TranslateDisplayNameEventArgs(DBName);
                if (TranslateDisplayName != null)
                {
                    TranslateDisplayName(this, ea);
                }
                return ea.DisplayName;
            }
        }
    }

    public static class AuthenticationService
    {
        public const AuthenticationManager.LogOnStates AuthenticatorTimedOut = AuthenticationManager.LogOnStates.AuthenticatorTimedOut;
    }

    /// <summary>
    /// The users, the log-on state, the lock, the announced user and the lease. Each event is
    /// raised when its value changes.
    /// </summary>
    public class AuthenticationManager
    {
        [Flags]
        public enum LogOnStates { LoggedOn = 1, Locked = 2, AuthenticatorTimedOut = 4 }

        private static AuthenticationManager instance;
        private readonly List<IAuthenticator> authenticators = new List<IAuthenticator>();
        private readonly Timer leaseTimer = new Timer();
        private List<UserInformation> users = new List<UserInformation>();
        private UserInformation currentUser;
        private UserInformation announcedUser;
        private LogOnStates state;
        private AuthenticationTypes authenticationType;

        private AuthenticationManager()
        {
            leaseTimer.Tick += delegate
            {
                leaseTimer.Stop();
                SetState(state | LogOnStates.AuthenticatorTimedOut);
            };
        }

        public static AuthenticationManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AuthenticationManager();
                    instance.Load(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KrcSecurity.xml")));
                }
                return instance;
            }
        }

        public event EventHandler StateChanged;
        public event EventHandler AuthenticationTypeChanged;
        public event EventHandler AnnouncedUserChanged;
        public event EventHandler<UserChangingEventArgs> CurrentUserChanged;
        public event UserListChangedEventHandler UserListChanged;

        public bool IsListLogonAllowed { get; private set; }
        public bool IsFreeLogonAllowed { get; private set; }
        public bool IsDefaultLogonAllowed { get; private set; }
        public bool IsInteractivLogonAllowed { get; private set; }
        public bool CanLockSystem { get; private set; }
        public UserLockMode AutoLock { get; private set; }
        public string UsedUserListName { get; private set; }
        public List<UserInformation> WellKnownUserList
        {
            get { return users; }
        }
        public UserInformation DefaultUser { get; private set; }
        public UserInformation CurrentUser
        {
            get { return currentUser; }
        }
        public UserInformation AnnouncedUser
        {
            get { return announcedUser; }
        }
        public LogOnStates State
        {
            get { return state; }
        }
        public bool IsLocked
        {
            get { return (state & LogOnStates.Locked) != 0; }
        }
        public AuthenticationTypes AuthenticationType
        {
            get { return authenticationType; }
        }

        /// <summary>
        /// Host side: the registered authenticators.
        /// </summary>
        public IList<IAuthenticator> Authenticators
        {
            get { return authenticators.AsReadOnly(); }
        }

        /// <summary>
        /// Host side: takes users and options from this XML, resets the state (a default user
        /// starts logged on) and raises UserListChanged for that list.
        /// </summary>
        public void Load(string xml)
        {
            XElement root = XElement.Parse(xml);
            IsListLogonAllowed = (bool?)root.Attribute("ListLogon") ?? false;
            IsFreeLogonAllowed = (bool?)root.Attribute("FreeLogon") ?? false;
            IsDefaultLogonAllowed = (bool?)root.Attribute("DefaultLogon") ?? false;
            IsInteractivLogonAllowed = (bool?)root.Attribute("InteractivLogon") ?? false;
            CanLockSystem = (bool?)root.Attribute("CanLockSystem") ?? false;
            AutoLock = (UserLockMode)Enum.Parse(typeof(UserLockMode), (string)root.Attribute("AutoLock") ?? "0");
            UsedUserListName = (string)root.Attribute("UserListName");
            leaseTimer.Interval = ((int?)root.Attribute("LeaseSeconds") ?? 60) * 1000;

            users = new List<UserInformation>();
            DefaultUser = null;
            foreach (XElement element in root.Elements("User"))
            {
                UserInformation user = new UserInformation((string)element.Attribute("Name"), (string)element.Attribute("DBName"), (int)element.Attribute("Level"));
                user.Password = (string)element.Attribute("Password");
                user.ExternalID = (string)element.Attribute("ExternalID");
                user.DefaultUserAfterDeviceRemoved = (bool?)element.Attribute("DefaultUserAfterDeviceRemoved") ?? false;
                users.Add(user);
                if ((bool?)element.Attribute("Default") ?? false)
                {
                    DefaultUser = user;
                }
            }

            currentUser = DefaultUser;
            announcedUser = null;
            authenticationType = AuthenticationTypes.Interactive;
            state = DefaultUser != null ? LogOnStates.LoggedOn : 0;
            if (DefaultUser != null)
            {
                DefaultUser.LogonTime = DateTime.Now;
            }
            leaseTimer.Stop();
            leaseTimer.Start();
            if (UserListChanged != null)
            {
                UserListChanged(this, new UserListChangedEventArgs(UsedUserListName));
            }
        }

        public bool IsDefaultUser(UserInformation user)
        {
            return user != null && user == DefaultUser;
        }

        public bool IsCurrentUser(UserInformation user)
        {
            return user != null && user == currentUser;
        }

        public bool IsCurrentUser(string name)
        {
            return currentUser != null && currentUser == Find(name);
        }

        /// <summary>
        /// A domain other than this machine, an unknown name, a wrong password or the current
        /// user again while unlocked is refused; while locked, that user's log-on unlocks.
        /// </summary>
        public void LogonUser(bool interactive, string name, string password, string domain)
        {
            if (!IsThisMachine(domain))
            {
                throw new KrcSecurityException(new UserInformation(name, name, 0), KrcSecurityException.ExceptionTypes.UserPasswordUnmatched);
            }
            UserInformation user = Find(name);
            if (user == null)
            {
                throw new KrcSecurityException(new UserInformation(name, name, 0), KrcSecurityException.ExceptionTypes.UserNameUnknown);
            }
            if (user.PasswordOrEmpty != password)
            {
                throw new KrcSecurityException(user, KrcSecurityException.ExceptionTypes.InvalidUserPassword);
            }
            if (user == currentUser && !IsLocked)
            {
                throw new KrcSecurityException(user, KrcSecurityException.ExceptionTypes.LoggedOnOffConflict);
            }
            SetCurrentUser(user, AuthenticationTypes.Interactive);
        }

        public void LogonWellKnownUser(bool interactive, UserInformation user)
        {
            SetCurrentUser(user, AuthenticationTypes.Interactive);
        }

        public void LogonDefaultUser()
        {
            if (DefaultUser == null)
            {
                throw new KrcSecurityException(null, KrcSecurityException.ExceptionTypes.NoDefaultUser);
            }
            SetCurrentUser(DefaultUser, AuthenticationTypes.Interactive);
        }

        /// <summary>
        /// Logs on the announced user and consumes the announcement.
        /// </summary>
        public void LogonAnnouncedUser(bool interactive)
        {
            UserInformation user = announcedUser;
            if (user == null)
            {
                throw new KrcSecurityException(null, KrcSecurityException.ExceptionTypes.NoAnnouncedUser);
            }
            SetAnnouncedUser(null);
            SetCurrentUser(user, AuthenticationTypes.External);
        }

        public void LogOff()
        {
            SetCurrentUser(null, AuthenticationTypes.Interactive);
        }

        public void LockSystem()
        {
            if (currentUser == null)
            {
                throw new KrcSecurityException(null, KrcSecurityException.ExceptionTypes.NoCurrentUser);
            }
            SetState(state | LogOnStates.Locked);
        }

        public void RegisterAuthenticator(IAuthenticator authenticator)
        {
            authenticators.Add(authenticator);
        }

        public void RemoveAuthenticator(IAuthenticator authenticator)
        {
            authenticators.Remove(authenticator);
        }

        public bool IsWellKnownUserId(string id)
        {
            return users.Any(u => u.ExternalID == id);
        }

        public void AnnounceWellKnownUserId(string id)
        {
            UserInformation user = users.FirstOrDefault(u => u.ExternalID == id);
            if (user == null)
            {
                UserInformation unknown = new UserInformation(id, id, 0);
                unknown.ExternalID = id;
                throw new KrcSecurityException(unknown, KrcSecurityException.ExceptionTypes.ExternalIDUnknown);
            }
            SetAnnouncedUser(user);
        }

        /// <summary>
        /// Clears AuthenticatorTimedOut and starts the lease again.
        /// </summary>
        public void ResetLease()
        {
            leaseTimer.Stop();
            leaseTimer.Start();
            SetState(state & ~LogOnStates.AuthenticatorTimedOut);
        }

        internal UserInformation Find(string name)
        {
            return users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsThisMachine(string domain)
        {
            return string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A log-on unlocks.
        /// </summary>
        private void SetCurrentUser(UserInformation user, AuthenticationTypes type)
        {
            UserInformation before = currentUser;
            currentUser = user;
            if (user != null)
            {
                user.LogonTime = DateTime.Now;
            }
            if (before != user && CurrentUserChanged != null)
            {
                CurrentUserChanged(this, new UserChangingEventArgs(before, user));
            }
            if (authenticationType != type)
            {
                authenticationType = type;
                if (AuthenticationTypeChanged != null)
                {
                    AuthenticationTypeChanged(this, EventArgs.Empty);
                }
            }
            SetState(user == null ? state & ~LogOnStates.LoggedOn : (state | LogOnStates.LoggedOn) & ~LogOnStates.Locked);
        }

        private void SetAnnouncedUser(UserInformation user)
        {
            if (announcedUser != user)
            {
                announcedUser = user;
                if (AnnouncedUserChanged != null)
                {
                    AnnouncedUserChanged(this, EventArgs.Empty);
                }
            }
        }

        private void SetState(LogOnStates newState)
        {
            if (state != newState)
            {
                state = newState;
                if (StateChanged != null)
                {
                    StateChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}
