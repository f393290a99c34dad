/*
 * Exercises the logon service end to end against a simulated robot and a hosted display window,
 * with each test run through Host.Run. The tests drive the service by writing the watchdog and
 * external ID KRL variables, changing the robot's operation mode, calling the authentication
 * manager and pumping the message loop for set spans of milliseconds. They then check what the
 * service produced: the announced or current user, the lock and timeout state, the user mode, the
 * page shown, and the messages and logbook entries. Private helpers write the KRL variables, press
 * a key through X11 focus and SendKeys, and post raw window messages through the toolkit's
 * internal message layer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BelneVel.KRCModel.Robot;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.LogOn.Display;
using BelneVel.LogOn.Service.PowerStateMonitoring;
using Xunit;

namespace BelneVel.LogOn.Tests
{
    public class LogonServiceTests
    {
        /// <summary>
        /// The ID is still unannounced 200 ms after it is set and announced by 500 ms. A hex ID
        /// with no matching user is reported in decimal, so "ABCD" appears as 43981.
        /// </summary>
        [Fact]
        public void KnownExternalIdIsAnnouncedAfterTheDelayUnknownOneReported()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                using (Host host = new Host(robot: robot))
                {
                    // Ticking the watchdog before the 700 ms pump means the ID set afterwards
                    // arrives under a watchdog tick that is already old.
                    Tick(robot);
                    Host.Pump(700);
                    Id(robot, "1234");
                    Host.Pump(200);
                    Assert.Null(Host.Manager.AnnouncedUser);
                    Host.Pump(300);
                    Assert.Equal("expert", Host.Manager.AnnouncedUser.Name);
                    Assert.True(host.Sent("stateUserAnnounced"));
                    Assert.Null(host.ShownPage);

                    // Logging the announced user on and then off clears the announcement, so the
                    // next matching ID opens the user list instead of announcing again.
                    Host.Manager.LogonAnnouncedUser(true);
                    Host.Manager.LogOff();
                    SendId(robot, "1234");
                    Host.Pump(500);
                    Assert.Equal(Page.UserList, host.ShownPage);

                    SendId(robot, "ABCD");
                    Host.Pump(500);
                    Assert.Contains(host.Messages, m => m.Key == "errUnknownExternalID" && m.Text.Contains("43981"));
                }
            });
        }

        /// <summary>
        /// Each block here must end with no announcement and no message, covering a retraction to
        /// 0, a stalled watchdog, and an ID written before the watchdog recovers.
        /// </summary>
        [Fact]
        public void NothingIsAnnouncedForZeroOrASilentWatchdog()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                using (Host host = new Host(robot: robot))
                {
                    // 0 within the delay.
                    SendId(robot, "1234");
                    Host.Pump(100);
                    Id(robot, "0");
                    Host.Pump(400);
                    // Silent watchdog at the delay's end.
                    Tick(robot);
                    // After the 1200 ms pump the watchdog counts as silent, so the ID written next
                    // is ignored.
                    Host.Pump(1200);
                    Id(robot, "1234");
                    Host.Pump(500);
                    // Set while silent, then the watchdog ticks.
                    Id(robot, "1234");
                    Tick(robot);
                    Host.Pump(500);

                    Assert.Null(Host.Manager.AnnouncedUser);
                    Assert.Empty(host.Messages);
                }
            });
        }

        /// <summary>
        /// With the short lease, the first tick at 600 ms does not count as a renewal because the
        /// lease has not expired yet. By 1200 ms it has expired, and only then does a tick clear
        /// the timeout bit.
        /// </summary>
        [Fact]
        public void WatchdogTickRenewsTheLeaseOnlyWhenItTimedOut()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                using (Host host = new Host(Host.ShortLease, robot))
                {
                    Host.Pump(600);
                    Tick(robot);
                    Host.Pump(600);
                    Assert.True(TimedOut);
                    Tick(robot);
                    Assert.False(TimedOut);
                }
            });
        }

        /// <summary>
        /// Giving admin ExternalID '1' lets the second announcement replace the first, and the
        /// captured console output shows each state message removed before its successor is sent.
        /// </summary>
        [Fact]
        public void AnnouncedUserChangeRemovesTheOldStateMessageFirst()
        {
            Host.Run(() =>
            {
                using (Host host = new Host(Host.Users.Replace("Password='admin'", "Password='admin' ExternalID='1'")))
                using (StringWriter output = new StringWriter())
                {
                    // Console output is redirected only around the three calls and restored in
                    // finally, so a failing call cannot leave the test runner's console captured.
                    TextWriter console = Console.Out;
                    Console.SetOut(output);
                    try
                    {
                        Host.Manager.AnnounceWellKnownUserId("4660");
                        Host.Manager.AnnounceWellKnownUserId("1");
                        Host.Manager.LogonAnnouncedUser(true);
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    string expert = "User Expert has been announced and can log on.";
                    string admin = expert.Replace("Expert", "Administrator");
                    // Only lines containing "announced" are compared, in order: the expert state,
                    // its removal, the admin state, and its removal after the logon.
                    Assert.Equal(new[] { "[State] " + expert, "[Removed] " + expert, "[State] " + admin, "[Removed] " + admin },
                                 output.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Contains("announced")));
                }
            });
        }

        /// <summary>
        /// The first lock shows the logon info page and sends its state once, and logging off does
        /// not repeat it. After admin logs on the state is gone, and host.Hmi(5002) closes the page
        /// before the second lock.
        /// </summary>
        [Fact]
        public void LockSendsItsStateOnceAndOpensTheDisplayUnlockRemovesIt()
        {
            Host.Run(() =>
            {
                using (Host host = new Host())
                {
                    Host.LogOn("expert", "secret");
                    Host.Manager.LockSystem();
                    Assert.Equal(Page.LogonInfo, host.ShownPage);
                    Host.Manager.LogOff();
                    Assert.Single(host.Messages, m => m.Key == "stateSystemLocked");

                    Host.LogOn("admin", "admin");
                    Assert.False(host.Sent("stateSystemLocked"));
                    host.Hmi(5002);
                    Assert.Null(host.ShownPage);
                    Host.Manager.LockSystem();
                    Assert.Single(host.Messages, m => m.Key == "stateSystemLocked");
                    Assert.Equal(Page.LogonInfo, host.ShownPage);
                }
            });
        }

        /// <summary>
        /// The user modes are 20 for expert, 0 after logging off, and 30 for admin. The first logon
        /// reports a change from Operator, the user in place when the host started.
        /// </summary>
        [Fact]
        public void UserChangesSendTheirMessageAndLogEntryAndSetUserMode()
        {
            Host.Run(() =>
            {
                using (Host host = new Host())
                {
                    Host.LogOn("expert", "secret");
                    // The user mode is read from the host window, so these checks cover what the
                    // service forwards to the display as well as the manager's state.
                    Assert.Equal(20, host.Window.UserMode);
                    Host.Manager.LogOff();
                    Assert.Equal(0, host.Window.UserMode);
                    Host.LogOn("admin", "admin");
                    Assert.Equal(30, host.Window.UserMode);

                    Assert.Equal(new[] { "User Operator logged off, user Expert logged on.", "User Expert logged off.", "User Administrator logged on." },
                                 host.Messages.Select(m => m.Text));
                    Assert.Equal(new[] { "Log-on changed from Operator to Expert", "Log-off Expert", "Log-on Administrator" },
                                 host.Window.LogBook.Entries.Select(e => e.ShortText));
                }
            });
        }

        /// <summary>
        /// Only the second mode change after a logon locks. After that, the default user and a
        /// session with nobody logged on both stay unlocked through mode changes.
        /// </summary>
        [Fact]
        public void ModeChangeAfterTheFirstLocksAUserButLeavesNobodyAndTheDefaultUser()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                using (Host host = new Host(robot: robot))
                {
                    Host.LogOn("expert", "secret");
                    robot.ModeOperation = OperationModes.T1andAUT_EXT;
                    Assert.False(Host.Manager.IsLocked);
                    robot.ModeOperation = OperationModes.T1andAUT_EXT;
                    Assert.True(Host.Manager.IsLocked);

                    Host.Manager.LogonDefaultUser();
                    robot.ModeOperation = OperationModes.AUTandCOLLAB;
                    Assert.False(Host.Manager.IsLocked);
                    Host.Manager.LogOff();
                    robot.ModeOperation = OperationModes.AUTandCOLLAB;
                    Assert.False(Host.Manager.IsLocked);
                    Assert.Null(Host.Manager.CurrentUser);
                }
            });
        }

        /// <summary>
        /// The replacement rewrites the user configuration's auto-lock setting. With it, the T1
        /// change keeps expert logged on, and the change back to AUTandCOLLAB logs on operator
        /// without locking.
        /// </summary>
        [Fact]
        public void ModeChangeLocksPerAutoLockAndLogsOnTheDefaultUserWhereLockingIsBarred()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                string users = Host.Users.Replace("'true' AutoLock='WhenTestMode, ", "'false' AutoLock='");
                using (Host host = new Host(users, robot))
                {
                    Host.LogOn("expert", "secret");
                    robot.ModeOperation = OperationModes.AUTandCOLLAB;
                    robot.ModeOperation = OperationModes.T1andAUT_EXT;
                    Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                    robot.ModeOperation = OperationModes.AUTandCOLLAB;
                    Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                    Assert.False(Host.Manager.IsLocked);
                }
            });
        }

        /// <summary>
        /// Once the short lease has expired at 1100 ms, a single key press on the panel clears the
        /// timeout bit.
        /// </summary>
        [Fact]
        public void KeyPressOnThePanelRenewsTheLease()
        {
            Host.Run(() =>
            {
                using (Host host = new Host(Host.ShortLease))
                {
                    Host.Pump(1100);
                    Assert.True(TimedOut);
                    PressKey(host);
                    Assert.False(TimedOut);
                }
            });
        }

        /// <summary>
        /// A robot named "Other" lacks the KRL variables the service watches. The service still
        /// registers as an ExternalToken authenticator, sets user mode 10 and sends logon change
        /// messages.
        /// </summary>
        [Fact]
        public void ConnectionWithoutTheKrlVariablesRegistersAndSetsUserMode()
        {
            Host.Run(() =>
            {
                using (Host host = new Host(robot: new SimulatedRobot("Other")))
                {
                    Assert.Contains(Host.Manager.Authenticators, a => a == host.Service && a.SupportedAuthenticationTypes == AuthenticationTypes.ExternalToken);
                    Assert.Equal(10, host.Window.UserMode);
                    Host.LogOn("expert", "secret");
                    Assert.True(host.Sent("msgLogOnChanged"));
                }
            });
        }

        /// <summary>
        /// After the plug-in is unloaded, none of the inputs used by the other tests has any
        /// effect: ID and watchdog writes, mode changes, lease expiry, key presses, announcements
        /// and locks. No message is produced either.
        /// </summary>
        [Fact]
        public void DisconnectionRemovesEveryHandler()
        {
            Host.Run(() =>
            {
                SimulatedRobot robot = new SimulatedRobot();
                using (Host host = new Host(Host.ShortLease, robot))
                {
                    Tick(robot);
                    host.Window.UnloadPlugIn(host.Service);
                    Assert.DoesNotContain(host.Service, Host.Manager.Authenticators);

                    Id(robot, "1234");
                    Host.LogOn("expert", "secret");
                    robot.ModeOperation = OperationModes.T1andAUT_EXT;
                    robot.ModeOperation = OperationModes.T1andAUT_EXT;
                    Host.Pump(1100);
                    Assert.Null(Host.Manager.AnnouncedUser);
                    Assert.False(Host.Manager.IsLocked);
                    Tick(robot);
                    PressKey(host);
                    Assert.True(TimedOut);
                    Host.Manager.AnnounceWellKnownUserId("4660");
                    Host.Manager.LockSystem();

                    Assert.Empty(host.Messages);
                }
            });
        }

        /// <summary>
        /// A monitor built on a zero handle throws NullReferenceException. With two handlers
        /// attached, one broadcast is collected twice, and the message posted at 0x0400 adds
        /// nothing.
        /// </summary>
        [Fact]
        public void PowerBroadcastReachingTheMonitorsWindowRaisesTheDecodedState()
        {
            Host.Run(() =>
            {
                Assert.Throws<NullReferenceException>(() => new PowerStateMonitor(IntPtr.Zero));
                using (PowerStateMonitor monitor = new PowerStateMonitor())
                {
                    BlockingCollection<PowerStates> raised = new BlockingCollection<PowerStates>();
                    monitor.PowerStateChangedEvent += (sender, e) => raised.Add(e.PowerState);
                    monitor.PowerStateChangedEvent += (sender, e) => raised.Add(e.PowerState);
                    Post(monitor.Handle, 0x0400, 8);
                    // 0x0218 is WM_POWERBROADCAST and 0x12 is PBT_APMRESUMEAUTOMATIC, which the
                    // monitor decodes as ResumingAutomatically.
                    Post(monitor.Handle, 0x0218, 0x12);
                    Host.Pump();
                    PowerStates state;
                    // Events are awaited with timeouts because they can arrive after Pump returns.
                    // The final 200 ms wait confirms that no third event follows.
                    Assert.True(raised.TryTake(out state, 2000));
                    Assert.Equal(PowerStates.ResumingAutomatically, state);
                    Assert.True(raised.TryTake(out state, 2000));
                    Assert.Equal(PowerStates.ResumingAutomatically, state);
                    Assert.False(raised.TryTake(out state, 200));
                }
            });
        }

        /// <summary>
        /// True while the AuthenticatorTimedOut bit is set in the manager's state flags. The other
        /// bits are ignored.
        /// </summary>
        private static bool TimedOut
        {
            get { return (Host.Manager.State & AuthenticationService.AuthenticatorTimedOut) != 0; }
        }

        /// <summary>
        /// Writing "1" counts as a watchdog tick each time, even when the variable already holds
        /// "1".
        /// </summary>
        private static void Tick(SimulatedRobot robot)
        {
            robot.KRLVariables["ExtUserIDWatchDog"].Value = "1";
        }

        /// <summary>
        /// The value is a hex string, and "0" is used as the retracted ID.
        /// </summary>
        private static void Id(SimulatedRobot robot, string hex)
        {
            robot.KRLVariables["ExtUserID"].Value = hex;
        }

        /// <summary>
        /// The watchdog ticks before the ID is written, so the ID always arrives with a fresh tick.
        /// </summary>
        private static void SendId(SimulatedRobot robot, string hex)
        {
            Tick(robot);
            Id(robot, hex);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        // Xvfb has no window manager to activate the window, so it takes the X input focus itself;
        // then SendKeys reaches its focused control through the message loop.
        private static void PressKey(Host host)
        {
            // Opens a connection to the default display, sets the focus on the window's handle,
            // and closes the connection again right away.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // A revertTo value of 2 is RevertToParent, so focus falls back to the parent window if
            // this one becomes unviewable.
            XSetInputFocus(display, host.Window.Handle, 2, IntPtr.Zero);
            XCloseDisplay(display);
            // Pumps at most 100 times for the focus change to make the window active, then goes on
            // either way.
            for (int i = 0; i < 100 && Form.ActiveForm != host.Window; i++)
            {
                Host.Pump();
            }
            // The key is sent to the control named "messages", which must hold focus for SendWait
            // to deliver it.
            host.Find<Control>("messages").Focus();
            SendKeys.SendWait("{DOWN}");
        }

        // Posts into the window's queue by Mono's internal XplatUI, for the message loop.
        private static void Post(IntPtr window, int message, int wParam)
        {
            // Msg and XplatUI are internal types, so both are looked up by name and the message
            // number is converted to the Msg enum before the call.
            Type msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
            typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { window, Enum.ToObject(msg, message), (IntPtr)wParam, IntPtr.Zero });
        }
    }
}
