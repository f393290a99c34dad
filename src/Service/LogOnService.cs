/*
 * Plug-in service that registers itself as an external-token authenticator and connects
 * AuthenticationManager events to controller variables, the robot operation mode, power state,
 * keypad activity and the logon display. OnConnection subscribes to all of these, and Clean
 * removes every subscription on disconnection or after a failed connection. External IDs travel a
 * two-step path. Each ExtUserIDWatchDog change stamps lastLifeEvent. A nonzero ExtUserID change
 * then starts a 400 ms timer, but only if that stamp is under 1500 ms old. On the tick the
 * variable is read again, and a well-known ID is announced. State and user events post or remove
 * HMI state messages, open the logon display and mirror the user level into krcModel.UserMode.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using BelneVel.KCPKeyHandling;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Variables;
using BelneVel.LogOn.Display;
using BelneVel.LogOn.Service.PowerStateMonitoring;
using BelneVel.PlugIn;
using BelneVel.UserAdministration;

namespace BelneVel.LogOn.Service
{
    [PlugInQuality(PlugInRole.Service, LoadingType = PlugInLoadingType.Automatic, CanUnLoad = false)]
    public class LogonService : PlugInService, IAuthenticator
    {
        /// <summary>
        /// A System.Windows.Forms timer, so Tick runs on the thread that owns its message loop. It
        /// delays acceptance of an ExtUserID change.
        /// </summary>
        private Timer delayTimer;
        private PowerStateMonitor powerStateMonitor;

        /// <summary>
        /// Created on first access with the current krcModel; every later access reuses the same
        /// helper.
        /// </summary>
        internal LogOnMessageHelper LogOnServiceMessageHelper
        {
            get
            {
                if (messageHelper == null)
                {
                    messageHelper = new LogOnMessageHelper("LOS", "LogonDisplay", krcModel);
                }
                return messageHelper;
            }
        }

        private LogOnMessageHelper messageHelper;
        private BelneVel.KRCModel.Robot.IRobot robot;
        private VariableInfo externalUserIdInfo;
        private VariableInfo externalUserIdWatchDogInfo;
        /// <summary>
        /// Starts an hour in the past, so IsValid is false until the first watchdog change arrives:
        /// Now minus (Now minus 1 h) is 3,600,000 ms, well above 1500.
        /// </summary>
        private DateTime lastLifeEvent = DateTime.Now.AddHours(-1);
        /// <summary>
        /// Never reset in this class, so only the first mode change after connection is skipped.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Non-null while the system-locked state message is posted; the handle is kept so the
        /// message can be removed when the lock ends.
        /// </summary>
        private BelneVel.KRCModel.Messages.MessageData stateMsgSystemLocked;
        private BelneVel.KRCModel.Messages.MessageData stateMsgUserAnnounced;
        /// <summary>
        /// Sticky flag: IsValid ANDs each freshness result into it, and a successful announcement
        /// in OnDelayElapsed sets it back to true.
        /// </summary>
        private bool userIsValid = true;

        public LogonService()
        {

            delayTimer = new Timer();
            delayTimer.Tick += OnDelayElapsed;
            // Starts stopped; only OnExternalUserIdChanged starts it, and OnDelayElapsed stops it
            // on the first tick, so it works as a one-shot.
            delayTimer.Enabled = false;
            delayTimer.Interval = 400;

            powerStateMonitor = new PowerStateMonitor();
        }


        protected override void OnConnection()
        {
            base.OnConnection();

            // The robot comes from krcModel acting as a service provider; the variable and
            // mode-change hookups below depend on it.
            robot = (IRobot)((IServiceProvider)krcModel).GetService(typeof(IRobot));

            AuthenticationManager.Instance.RegisterAuthenticator(this);

            try
            {
                // Each variable gets its own try, so a missing ExtUserID does not stop the
                // watchdog hookup. A null field makes the matching handlers return early.
                try { externalUserIdInfo = robot.KRLVariables["ExtUserID"]; externalUserIdInfo.Changed += OnExternalUserIdChanged; }
                catch (KRCException e)
                {
                    Trace.WriteLine("LogonService::OnConnection(): Initialization of ExtUserID failed:" + e.Message);
                    externalUserIdInfo = null;
                }

                try { externalUserIdWatchDogInfo = robot.KRLVariables["ExtUserIDWatchDog"]; externalUserIdWatchDogInfo.Changed += OnWatchDog; }
                catch (KRCException e)
                {
                    Trace.WriteLine("LogonService::OnConnection(): Initialization of ExtUserIDWatchDog failed:" + e.Message);
                    externalUserIdWatchDogInfo = null;
                }


                // Mode changes are watched only if AutoLock contains at least one of the two
                // flags. For example, with AutoLock = WhenTestMode alone the handler is attached,
                // but it then locks only on T1andAUT_EXT.
                if ((AuthenticationManager.Instance.AutoLock & (UserLockMode.WhenTestMode | UserLockMode.WhenAutomaticMode)) != 0)
                {
                    robot.ModeOperationChanged += OnModeOperationChanged;
                }

                AuthenticationManager.Instance.AnnouncedUserChanged += OnAnnouncedUserChanged;
                AuthenticationManager.Instance.StateChanged += OnStateChanged;
                AuthenticationManager.Instance.CurrentUserChanged += OnCurrentUserChanged;
                AuthenticationManager.Instance.UserListChanged += OnUserListChanged;
                UserInformation.TranslateDisplayName += OnTranslateDisplayName;

                // Mirrors the level of a user who is already logged on at connection time; later
                // changes reach UserMode through OnCurrentUserChanged.
                if (AuthenticationManager.Instance.CurrentUser != null)
                {
                    krcModel.UserMode = (short)AuthenticationManager.Instance.CurrentUser.UserLevel;
                }

                powerStateMonitor.PowerStateChangedEvent += OnPowerStateChanged;

                KCPFilter.Instance.UserActivityDetected += OnUserActivityDetected;

            }
            catch (Exception ex)
            {
                // Any failure during setup rolls back the registration and subscriptions through
                // Clean.
                if (TraceSwitches.General.TraceError)
                {
                    Trace.Fail("OnConnection failed!", ex.Message);
                }
                Clean();
                return;
            }
        }

        protected override void OnDisconnection()
        {
            Clean();
        }

        private void OnPowerStateChanged(object sender, PowerStateChangedEventArgs args)
        {
            Control mainWindow = GetMainWindow();
            // Without a main window the event is dropped and nothing is marshalled.
            if (mainWindow == null)
            {
                return;
            }

            if (mainWindow.InvokeRequired)
            {
                // Invoke re-runs this same handler synchronously on the UI thread, where
                // InvokeRequired is false and the else branch runs.
                mainWindow.Invoke(new PowerStateChangedEventHandler(OnPowerStateChanged), new object[] { sender, args });
            }
            else
            {
                // Only the four resume states fall back to the default user; entering standby or
                // suspension does nothing.
                if (args.PowerState == PowerStates.ResumingAfterStandby ||
                    args.PowerState == PowerStates.ResumingAfterCriticalSuspension ||
                    args.PowerState == PowerStates.ResumingAfterSuspension ||
                    args.PowerState == PowerStates.ResumingAutomatically)
                {
                    AuthenticationManager.Instance.LogonDefaultUser();
                }
            }
        }

        private void OnUserListChanged(object sender, UserListChangedEventArgs args)
        {
            Control mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                return;
            }

            if (mainWindow.InvokeRequired)
            {
                mainWindow.Invoke(new UserListChangedEventHandler(OnUserListChanged), new object[] { sender, args });
            }
            else
            {
                // Falls back to the default user only if the changed list is the one in use and
                // the current user is flagged DefaultUserAfterDeviceRemoved.
                if (AuthenticationManager.Instance.UsedUserListName != null && AuthenticationManager.Instance.UsedUserListName == args.UserListName &&
                    AuthenticationManager.Instance.CurrentUser != null && AuthenticationManager.Instance.CurrentUser.DefaultUserAfterDeviceRemoved)
                {
                    AuthenticationManager.Instance.LogonDefaultUser();
                }

                // If the logon display is loaded, its page is reselected and adjusted to the new
                // user list.
                LogonDisplay logOnDialog = LogonDisplay.LogOnPlugIn as LogonDisplay;
                if (logOnDialog != null)
                {
                    logOnDialog.SetPageForState();
                    if (logOnDialog.ThePage != null)
                    {
                        logOnDialog.ThePage.AdjustForState();
                    }
                }
            }
        }

        //Methode zur Übersetzung der Anzeigenamen der Benutzer
        private void OnTranslateDisplayName(object sender, TranslateDisplayNameEventArgs ea)
        {
            string displayName = ea.DisplayName;
            // Splits at the first '#' into at most two parts. For example, "Res#Key#x" uses
            // resource file "Res" and key "Key#x". A name without '#' is looked up as a key in the
            // KrcSecurity resources.
            string[] splittedName = displayName.Split(new char[] { '#' }, 2);
            if (splittedName.Length == 2)
            {
                LanguageResources lr = new LanguageResources(splittedName[0].Trim());
                ea.DisplayName = lr.GetString(splittedName[1].Trim());
            }
            else
            {
                LanguageResources lr = new LanguageResources("KrcSecurity");
                ea.DisplayName = lr.GetString(splittedName[0].Trim());
            }
        }

        // Watchdog tick
        private void OnWatchDog(object sender, EventArgs ea)
        {
            // This timestamp is what IsValid measures against.
            lastLifeEvent = DateTime.Now;

            // A fresh life sign clears a timed-out authenticator lease.
            if ((AuthenticationManager.Instance.State & AuthenticationService.AuthenticatorTimedOut) != 0)
            {
                AuthenticationManager.Instance.ResetLease();
            }
        }

        private void OnModeOperationChanged(object sender, ModeOperationChangedEventArgs ea)
        {
            if (!initialized)
            {
                // first prevents logout when system starts
                initialized = true;
            }
            else
            {
                // if logged in and any change in mode operation means logout ...
                switch (ea.NewModeOp)
                {
                    // test mode
                    case OperationModes.T1andAUT_EXT:
                        // The flag is tested again because the subscription was made if either
                        // flag was set.
                        if ((AuthenticationManager.Instance.AutoLock & UserLockMode.WhenTestMode) == UserLockMode.WhenTestMode)
                        {
                            LockSystem();
                        }
                        break;
                    // automatic mode
                    case OperationModes.AUTandCOLLAB:
                        if ((AuthenticationManager.Instance.AutoLock & UserLockMode.WhenAutomaticMode) == UserLockMode.WhenAutomaticMode)
                        {
                            LockSystem();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void OnExternalUserIdChanged(object sender, EventArgs ea)
        {
            if (externalUserIdInfo == null)
                return;

            int newValue;

            // externalUserIdInfo doubles as the lock shared with OnDelayElapsed, so the two reads
            // of the variable do not interleave.
            lock (externalUserIdInfo)
            {
                // convert HEX TO DEC
                newValue = externalUserIdInfo.ConvertToInt32(false);
                if (newValue != 0)
                {
                    // Zero is ignored. A nonzero value starts the timer only if it is not already
                    // running and the watchdog is fresh, so further changes within the 400 ms do
                    // not restart it.
                    if (!delayTimer.Enabled && IsValid)
                    {
                        // start the delay timer and check if the value is valid anymore
                        delayTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Runs once, 400 ms after a qualifying ExtUserID change.
        /// </summary>
        private void OnDelayElapsed(object sender, EventArgs ea)
        {
            int newValue;

            if (externalUserIdInfo == null)
                return;

            try
            {
                // Disabled before any early return, so the timer never fires a second time for the
                // same change.
                delayTimer.Enabled = false;

                // The watchdog freshness is checked again after the delay; if it lapsed in
                // between, the change is dropped.
                if (!IsValid)
                {
                    // time difference between the messages received is too large!
                    // we might have an fake message
                    return;
                }

                lock (externalUserIdInfo)
                {
                    // convert HEX TO DEC and reread the waited time to get the actual value
                    newValue = externalUserIdInfo.ConvertToInt32(true);

                    // A value that went back to zero during the delay cancels the announcement.
                    if (newValue == 0)
                    {
                        return;
                    }
                }

                //now accept the new user level
                if (AuthenticationManager.Instance.IsWellKnownUserId(newValue.ToString()))
                {
                    AuthenticationManager.Instance.AnnounceWellKnownUserId(newValue.ToString());
                    userIsValid = true;
                }
                else
                {
                    // Unknown IDs only produce an info message; no user is announced.
                    LogOnServiceMessageHelper.SendInfo(Errors.errUnknownExternalID, newValue.ToString());
                }
            }
            catch (Exception ex)
            {
                if (TraceSwitches.General.TraceError)
                {
                    Trace.Fail("OnDelayElapsed failed!", ex.Message);
                }
            }
        }

        public AuthenticationTypes SupportedAuthenticationTypes
        {
            get
            {
                // Tells AuthenticationManager which kind of authentication this authenticator
                // provides.
                return AuthenticationTypes.ExternalToken;
            }
        }


        private void OnAnnouncedUserChanged(object sender, EventArgs ea)
        {

            // The previous announcement message is removed first, so at most one is posted at a
            // time.
            if (stateMsgUserAnnounced != null)
            {
                stateMsgUserAnnounced.Remove();
                stateMsgUserAnnounced = null;
            }

            if (AuthenticationManager.Instance.AnnouncedUser != null)
            {
                stateMsgUserAnnounced = LogOnServiceMessageHelper.SendState(States.stateUserAnnounced, 
                                                                            new string[] {AuthenticationManager.Instance.AnnouncedUser.DBName}, 
                                                                            new bool[] {true});

                // Falls noch niemand eingeloggt ist, dann den Login einblenden
                if (AuthenticationManager.Instance.CurrentUser == null)
                {
                    // The logon display opens only when nobody is logged on yet.
                    ShowLogOn();
                }
            }
        }

        // change of the authentication service state
        private void OnStateChanged(object sender, EventArgs ea)
        {
            if (AuthenticationManager.Instance.IsLocked)
            {
                // The stored message acts as a guard, so repeated StateChanged events while locked
                // post one message and open the logon display once.
                if (stateMsgSystemLocked == null)
                {
                    stateMsgSystemLocked = LogOnServiceMessageHelper.SendState(States.stateSystemLocked);
                    ShowLogOn();
                }
            }
            else
            {
                if (stateMsgSystemLocked != null)
                {
                    stateMsgSystemLocked.Remove();
                    stateMsgSystemLocked = null;
                }
            }
        }

        private void OnCurrentUserChanged(object sender, UserChangingEventArgs ea)
        {
            // Three cases: a user switch, a fresh logon or a logoff, each sent as info and written
            // to the log. If both users are null, nothing is reported and UserMode becomes 0.
            if (ea.CurrentUser != null && ea.NewUser != null)
            {
                LogOnServiceMessageHelper.SendInfo(Messages.msgLogOnChanged,
                                                   new string[] { ea.CurrentUser.DBName, ea.NewUser.DBName },
                                                   new bool[] { true, true });
                LogOnServiceMessageHelper.WriteLog(Logging.logLogonChanged,
                                                   new string[] { ea.CurrentUser.DBName, ea.NewUser.DBName },
                                                   new bool[] { true, true });

            }
            else if (ea.NewUser != null)
            {
                LogOnServiceMessageHelper.SendInfo(Messages.msgLogOnSucceeded, new string[] { ea.NewUser.DBName }, new bool[] { true });
                LogOnServiceMessageHelper.WriteLog(Logging.logLogonUser, new string[] { ea.NewUser.DBName }, new bool[] { true });
            }
            else if (ea.CurrentUser != null)
            {
                LogOnServiceMessageHelper.SendInfo(Messages.msgLogOffSucceeded, new string[] { ea.CurrentUser.DBName }, new bool[] { true });
                LogOnServiceMessageHelper.WriteLog(Logging.logLogoffUser, new string[] { ea.CurrentUser.DBName }, new bool[] { true });
            }

            if (ea.NewUser != null)
            {
                // UserMode follows the new user's level and is 0 while nobody is logged on.
                krcModel.UserMode = (short)ea.NewUser.UserLevel;
            }
            else
            {
                krcModel.UserMode = 0;
            }
        }

        private void OnUserActivityDetected(object sender, EventArgs ea)
        {
            // Any keypad activity extends the authentication lease.
            AuthenticationManager.Instance.ResetLease();
        }

        /// <summary>
        /// Undoes OnConnection; it also runs after a failed connection. The variable fields are
        /// checked for null because either may have failed to initialize.
        /// </summary>
        private void Clean()
        {
            AuthenticationManager.Instance.RemoveAuthenticator(this);

            if (externalUserIdWatchDogInfo != null)
            {
                externalUserIdWatchDogInfo.Changed -= OnWatchDog;
                externalUserIdWatchDogInfo = null;
            }

            if (externalUserIdInfo != null)
            {
                externalUserIdInfo.Changed -= OnExternalUserIdChanged;
                externalUserIdInfo = null;
            }

            robot.ModeOperationChanged -= OnModeOperationChanged;

            AuthenticationManager.Instance.AnnouncedUserChanged -= OnAnnouncedUserChanged;
            AuthenticationManager.Instance.StateChanged -= OnStateChanged;
            AuthenticationManager.Instance.CurrentUserChanged -= OnCurrentUserChanged;
            AuthenticationManager.Instance.UserListChanged -= OnUserListChanged;
            UserInformation.TranslateDisplayName -= OnTranslateDisplayName;
            powerStateMonitor.PowerStateChangedEvent -= OnPowerStateChanged;
            KCPFilter.Instance.UserActivityDetected -= OnUserActivityDetected;
        }


        private Control GetMainWindow()
        {
            // Finds the UI control behind the process main window handle. It returns null if there
            // is no window or the handle does not belong to a Control.
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess == null)
                return null;

            IntPtr handle = currentProcess.MainWindowHandle;
            // The Process object is disposed as soon as the handle has been read; only the handle
            // is used afterwards.
            currentProcess.Dispose();
            if (handle == IntPtr.Zero)
                return null;

            return Control.FromHandle(handle);
        }

        private void LockSystem()
        {
            // Locking applies only to a real, non-default user; otherwise the mode change is
            // ignored.
            if (AuthenticationManager.Instance.CurrentUser == null ||
                AuthenticationManager.Instance.IsDefaultUser(AuthenticationManager.Instance.CurrentUser))
            {
                // nobody or the DefaultUser is logged in, there is no need to lock

            }
            else if (AuthenticationManager.Instance.CanLockSystem)
            {
                // Darf Benutzer abmelden -> System sperren
                AuthenticationManager.Instance.LockSystem();
            }
            else
            {
                // Benutzer darf sich nicht selber abmelden -> Standardbenutzer
                AuthenticationManager.Instance.LogonDefaultUser();
            }
        }

        // Some more helper functions

        private void ShowLogOn()
        {
            // Opens the logon display through an HMI command, naming the loaded plug-in or else
            // "LogonDisplay". On a KRCException with the plug-in loaded, the error is reported.
            // Without the plug-in, the invocation is tried once more, and a second failure is
            // reported.
            try
            {
                if (LogonDisplay.LogOnPlugIn != null)
                {
                    krcModel.Commands.Invoke(new ModulProcIdentifyer("HMI", 5000, LogonDisplay.LogOnPlugIn.Name));
                }
                else
                {
                    krcModel.Commands.Invoke(new ModulProcIdentifyer("HMI", 5000, "LogonDisplay"));
                }
            }
            catch (KRCException ex)
            {
                if (LogonDisplay.LogOnPlugIn != null)
                {
                    LogOnServiceMessageHelper.SendError(ex);
                }
                else
                {
                    try
                    {
                        krcModel.Commands.Invoke(new ModulProcIdentifyer("HMI", 5000, "LogonDisplay"));
                    }
                    catch (KRCException krcException)
                    {
                        LogOnServiceMessageHelper.SendError(krcException);
                    }
                    catch (Exception ex2)
                    {
                        if (TraceSwitches.General.TraceError)
                        {
                            Trace.Fail("Show Logon failed!", ex2.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (TraceSwitches.General.TraceError)
                {
                    Trace.Fail("Show Logon failed!", ex.Message);
                }
            }
        }
        /// <summary>
        /// True only if the last watchdog change is at most 1500 ms old. For example, 1200 ms gives
        /// true, and 2000 ms gives false and also clears userIsValid, since every read ANDs its
        /// result into that flag.
        /// </summary>
        public bool IsValid
        {
            get
            {
                TimeSpan diffTime = DateTime.Now - lastLifeEvent;
                bool isValid = diffTime.TotalMilliseconds <= 1500.0;
                userIsValid &= isValid;
                return isValid;
            }
        }
    }
}
