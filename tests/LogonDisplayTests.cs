/*
 * Tests that drive the log-on display through the Host harness and check, by assertion, the page
 * it shows, its soft-key texts and labels, the user the authentication manager holds and the
 * messages sent. Every test runs inside Host.Run on the shared UI thread. It builds a fresh Host
 * for each user configuration through With, loading that XML into the single manager and loading
 * both plug-ins, and disposes it afterwards. Input goes in through LogonDisplay commands, HMI
 * procs 5000 (open) and 5002 (cancel), soft-key slots 0..6, list selection and text boxes. The
 * helpers at the end fill text boxes, press keys and count the "err" messages that result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BelneVel.KRCModel.Messages;
using BelneVel.KrcSecurity;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.LogOn.Display;
using BelneVel.PlugIn;
using Xunit;

namespace BelneVel.LogOn.Tests
{
    public class LogonDisplayTests
    {
        /// <summary>
        /// Expected text of the lock notice; Renamed makes the expert's display name resolve to
        /// this same text.
        /// </summary>
        private const string Locked = "The controller is locked. Log on again to unlock it.";
        /// <summary>
        /// Removes only the operator's default flag: DefaultLogon='true' and
        /// DefaultUserAfterDeviceRemoved='true' do not contain the substring " Default='true'", so
        /// they stay.
        /// </summary>
        private static readonly string NoDefault = Host.Users.Replace(" Default='true'", "");
        private static readonly string NoList = Host.Users.Replace("ListLogon='true'", "ListLogon='false'");
        /// <summary>
        /// "LogonDisplay#LockInfo" has the "Module#key" form that LanguageResources.Translate looks
        /// up, so the expert shows under a translated name instead of "Expert".
        /// </summary>
        private static readonly string Renamed = Host.Users.Replace("DBName='Expert'", "DBName='LogonDisplay#LockInfo'");

        [Fact]
        public void OpenShowsThePageForTheState()
        {
            Host.Run(() =>
            {
                // The four cases differ only in their XML: a default user gives the info page, no
                // default gives the list, no list gives name and password, and no list and no free
                // log-on falls back to the info page.
                With(Host.Users, host => Assert.Equal(Page.LogonInfo, Open(host)));
                With(NoDefault, host => Assert.Equal(Page.UserList, Open(host)));
                With(NoDefault.Replace("ListLogon='true'", "ListLogon='false'"), host => Assert.Equal(Page.UserPassword, Open(host)));
                With(NoDefault.Replace("ListLogon='true' FreeLogon='true'", "ListLogon='false' FreeLogon='false'"), host => Assert.Equal(Page.LogonInfo, Open(host)));
            });
        }

        [Fact]
        public void LogOnByNamePasswordAndDomain()
        {
            Host.Run(() => With(NoList, host =>
            {
                // With ListLogon off, the interactive log-on opens the name and password page. The
                // user box is filled in with the current default user.
                host.Command(LogonDisplay.MP.LogOnInteractiv);
                Assert.Equal(Page.UserPassword, host.ShownPage);
                Assert.Equal("operator", host.Find<TextBox>("textBoxUser").Text);
                Assert.Equal(new[] { "Default user", "Password", "", "", "", "Log on", "Cancel" }, host.SoftKeys);

                Accept(host, "errLogOnFailed", "textBoxUser", "expert", "textBoxPassword", "wrong");
                // A failed log-on leaves the user name as typed but empties the password box.
                Assert.Equal("", host.Find<TextBox>("textBoxPassword").Text);
                Accept(host, "errUnknownUser", "textBoxUser", "nobody", "textBoxPassword", "secret");
                // The message text takes the typed name as its parameter.
                Assert.Equal("The user nobody is unknown.", host.Messages.Last().Text);
                // The name and password are right but the domain is not the machine, so the log-on
                // fails. The current user stays the default operator and the page stays open.
                Accept(host, "errUnknownUserOrPassword", "textBoxUser", "expert", "textBoxPassword", "secret", "textBoxDomain", "elsewhere");
                Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                Assert.Equal(Page.UserPassword, host.ShownPage);

                // The user box still holds "expert" from the earlier Accept calls, so only the
                // password and the domain are set. Host.LogOn uses the same
                // Environment.MachineName as the domain.
                Accept(host, null, "textBoxPassword", "secret", "textBoxDomain", Environment.MachineName);
                Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                Assert.Null(host.ShownPage);
            }));
        }

        [Fact]
        public void LogOnFromTheUserList()
        {
            Host.Run(() => With(Host.Users, host =>
            {
                host.Command(LogonDisplay.MP.LogOnInteractiv);
                Assert.Equal(Page.UserList, host.ShownPage);
                // Index 1 is the second user of the XML, expert, who has a password, so slot 1
                // offers "Password".
                Select(host, 1);
                Assert.Equal(new[] { "Default user", "Password", "", "", "", "Log on", "Cancel" }, host.SoftKeys);
                Assert.Contains("\"Log on\" logs on the selected user.", host.Find<Label>("labelInfo").Text);

                // Slot 5 "Log on" for a user with a password opens the password panel instead of
                // logging on at once.
                host.PressSoftKey(5);
                Assert.True(host.Find<Panel>("panelPassword").Visible);
                Accept(host, "errWrongPassword", "textBoxPassword", "wrong");
                Assert.True(host.Find<Panel>("panelPassword").Visible);
                // Slot 6 "Cancel" closes only the panel. The list page stays and nobody new is
                // logged on.
                host.PressSoftKey(6);
                Assert.False(host.Find<Panel>("panelPassword").Visible);
                Assert.Equal(Page.UserList, host.ShownPage);
                Assert.Equal("operator", Host.Manager.CurrentUser.Name);

                host.PressSoftKey(5);
                Accept(host, null, "textBoxPassword", "secret");
                Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                Assert.Null(host.ShownPage);
                Assert.True(host.Sent("msgLogOnChanged"));

                host.Command(LogonDisplay.MP.LogOnInteractiv);
                // The operator has no password, so slot 1 is blank and "Log on" takes effect at
                // once, with no panel.
                Select(host, 0);
                Assert.Equal("", host.SoftKeys[1]);
                host.PressSoftKey(5);
                Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                Assert.Null(host.ShownPage);
            }));
        }

        [Fact]
        public void ChangePasswordOfTheSelectedUser()
        {
            Host.Run(() => With(Host.Users, host =>
            {
                host.Command(LogonDisplay.MP.LogOnInteractiv);
                Select(host, 1);
                // Slot 1 "Password" opens the change page for the selected user, whose name is
                // shown read-only.
                host.PressSoftKey(1);
                Assert.Equal(Page.ChangePassword, host.ShownPage);
                Assert.Equal("expert", host.Find<TextBox>("textBoxUserName").Text);
                Assert.True(host.Find<TextBox>("textBoxUserName").ReadOnly);
                Assert.Equal(new[] { "", "", "", "", "", "OK", "Cancel" }, host.SoftKeys);

                // Each Change call expects exactly one new error message with the given key, or
                // none when the key is null.
                Change(host, "errNewPasswordDifferent", "secret", "new", "other");
                Change(host, "errChangePasswordFailed", "secret", "<default-password>", "<default-password>");
                Change(host, "errChangePasswordFailed", "wrong", "new", "new");
                // The text uses the display name (DBName "Expert"), not the log-on name.
                Assert.Equal("The password of Expert could not be changed.", host.Messages.Last().Text);
                Assert.Equal(Page.ChangePassword, host.ShownPage);

                // A change that succeeds returns to the user list. The log-on that follows proves
                // the new password replaced the old one.
                Change(host, null, "secret", "new", "new");
                Assert.Equal(Page.UserList, host.ShownPage);
                Select(host, 1);
                host.PressSoftKey(5);
                Accept(host, null, "textBoxPassword", "new");
                Assert.Equal("expert", Host.Manager.CurrentUser.Name);
            }));
        }

        [Fact]
        public void InfoPageShowsTheLogOnAndTheKeysForIt()
        {
            Host.Run(() => With(Host.Users, host =>
            {
                Open(host);
                // With the default operator logged on, only "Log on" and "Close" are offered and
                // the help text lists only the close key.
                Assert.Equal("The default user Operator is logged on.", host.Find<Label>("labelUser").Text);
                Assert.Equal(new[] { "", "", "", "", "", "Log on", "Close" }, host.SoftKeys);
                Assert.Equal(Lines("Choose a user and log on to change the current log-on.", "", "\"Close\" closes this display."), host.Find<Label>("labelInfo").Text);

                // Proc 5002 closes the display so that it can be reopened after the user changes.
                host.Hmi(5002);
                Host.LogOn("expert", "secret");
                // 4660 is the expert's ExternalID in Host.Users, so an announced user exists and
                // slot 3 offers "Announced user".
                Host.Manager.AnnounceWellKnownUserId("4660");
                Open(host);
                DateTime time = Host.Manager.CurrentUser.LogonTime;
                Assert.Equal("Expert is logged on.", host.Find<Label>("labelUser").Text);
                // The label builds the date and time text from the manager's LogonTime with the
                // short date and short time formats of the current culture.
                Assert.Equal("Logged on since " + time.ToShortDateString() + " " + time.ToShortTimeString(), host.Find<Label>("labelLogonTime").Text);
                Assert.Equal("", host.Find<Label>("labelExternalLogon").Text);
                Assert.Equal(new[] { "Default user", "", "Log off", "Announced user", "", "Log on", "Close" }, host.SoftKeys);
                Assert.Equal(Lines("Choose a user and log on to change the current log-on.", "",
                    "\"Default user\" logs on the default user.", "\"Log off\" logs off the current user.",
                    "\"Announced user\" logs on the announced user.", "\"Close\" closes this display."), host.Find<Label>("labelInfo").Text);

                Host.Manager.LogonAnnouncedUser(true);
                // Pumping lets the display pick up the state change before the label is read.
                // After an external log-on the "Announced user" key disappears.
                Host.Pump();
                Assert.Equal("External log-on is active.", host.Find<Label>("labelExternalLogon").Text);
                Assert.Equal("", host.SoftKeys[3]);
            }));
        }

        [Fact]
        public void LogOnTheDefaultUser()
        {
            Host.Run(() =>
            {
                With(Host.Users, host =>
                {
                    Host.LogOn("expert", "secret");
                    // With a default user configured, the command both logs it on and leaves the
                    // display closed.
                    host.Command(LogonDisplay.MP.LogOnDefaultUser);
                    Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                    Assert.Null(host.ShownPage);

                    Host.LogOn("expert", "secret");
                    host.Command(LogonDisplay.MP.LogOnInteractiv);
                    // Slot 0 "Default user" on the list page works like the command.
                    host.PressSoftKey(0);
                    Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                    Assert.Null(host.ShownPage);
                });
                With(NoDefault, host =>
                {
                    Host.LogOn("expert", "secret");
                    // Without a default user the log-on is unchanged and the display opens on the
                    // info page.
                    host.Command(LogonDisplay.MP.LogOnDefaultUser);
                    Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                    Assert.Equal(Page.LogonInfo, host.ShownPage);
                });
            });
        }

        [Fact]
        public void LogOnTheAnnouncedUser()
        {
            Host.Run(() => With(Host.Users, host =>
            {
                // Nothing has been announced yet, so the current user stays the same and the info
                // page opens.
                host.Command(LogonDisplay.MP.LogOnAnnouncedUser);
                Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                Assert.Equal(Page.LogonInfo, host.ShownPage);

                host.Hmi(5002);
                Host.Manager.AnnounceWellKnownUserId("4660");
                Open(host);
                host.PressSoftKey(3);
                // The announced log-on is external and consumes the announcement, so AnnouncedUser
                // is null afterwards.
                Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                Assert.Equal(AuthenticationTypes.External, Host.Manager.AuthenticationType);
                Assert.Null(Host.Manager.AnnouncedUser);
                Assert.Null(host.ShownPage);
            }));
        }

        [Fact]
        public void LogOffThroughTheDialog()
        {
            Host.Run(() =>
            {
                With(Host.Users, host =>
                {
                    Host.LogOn("expert", "secret");
                    host.Command(LogonDisplay.MP.LogOff);
                    // Log-off first asks through a dialog, the last message in the list.
                    Assert.Equal("dlgAreYouSureToLogoff", host.Messages.Last().Key);
                    // "No" removes the dialog from the messages and keeps the expert logged on.
                    Answer(host, 1, "No");
                    Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                    Assert.DoesNotContain(host.Messages, m => m is DialogData);
                    Assert.Equal(Page.LogonInfo, host.ShownPage);

                    host.Command(LogonDisplay.MP.LogOff);
                    // Answer 0 confirms the log-off. With a default user configured, the operator
                    // ends up logged on.
                    Answer(host, 0, "Log off");
                    Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                    Assert.True(host.Sent("msgLogOffSucceeded"));
                    Assert.Null(host.ShownPage);
                });
                With(NoDefault, host =>
                {
                    Host.LogOn("expert", "secret");
                    host.Command(LogonDisplay.MP.LogOnInteractiv);
                    host.Command(LogonDisplay.MP.LogOff);
                    Answer(host, 0, "Log off");
                    // With no default user, nobody is logged on afterwards. The info page stays
                    // open without "Close" and with empty log-on labels.
                    Assert.Null(Host.Manager.CurrentUser);
                    Assert.Equal(Page.LogonInfo, host.ShownPage);
                    Assert.Equal("", host.SoftKeys[6]);
                    Assert.Equal("Nobody is logged on.", host.Find<Label>("labelUser").Text);
                    Assert.Equal("", host.Find<Label>("labelLogonTime").Text);
                });
            });
        }

        [Fact]
        public void LockTheSystem()
        {
            Host.Run(() => With(Host.ShortLease, host =>
            {
                Host.LogOn("expert", "secret");
                // Host.ShortLease gives the log-on a lease of one second, which the timed-out
                // check below relies on.
                host.Command(LogonDisplay.MP.LockSystem);
                Assert.True(Host.Manager.IsLocked);
                Assert.Equal(Page.LogonInfo, host.ShownPage);
                Assert.StartsWith(Locked, host.Find<Label>("labelInfo").Text);
                // While locked, "Close" is blank and the frame switches to MinimalTitle.
                Assert.Equal(new[] { "Default user", "", "", "", "", "Log on", "" }, host.SoftKeys);
                Assert.Equal(DisplayStyleFlags.MinimalTitle, host.Window.DisplayStyle);

                // A second state change while locked must not lose the saved style.
                Host.Manager.ResetLease();
                // 1300 ms is more than the one-second lease, and Pump calls DoEvents every 5 ms so
                // that the lease timer can fire.
                Host.Pump(1300);
                Assert.True((Host.Manager.State & AuthenticationManager.LogOnStates.AuthenticatorTimedOut) != 0);

                // Slot 0 unlocks by logging on the default user. The frame style is restored and
                // the display closes.
                host.PressSoftKey(0);
                Assert.False(Host.Manager.IsLocked);
                Assert.Equal(DisplayStyleFlags.Standard, host.Window.DisplayStyle);
                Assert.Null(host.ShownPage);

                // A locked user unlocks by logging on again with the own password.
                Host.LogOn("expert", "secret");
                host.Command(LogonDisplay.MP.LockSystem);
                Assert.True(host.Sent("stateSystemLocked"));
                // From the locked info page, "Log on" leads to the list. The locked expert picks
                // himself and enters his own password.
                host.PressSoftKey(5);
                Select(host, 1);
                host.PressSoftKey(5);
                Accept(host, null, "textBoxPassword", "secret");
                Assert.False(Host.Manager.IsLocked);
                Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                // The lock state message is withdrawn from the list once the lock is lifted.
                Assert.False(host.Sent("stateSystemLocked"));
            }));
        }

        [Fact]
        public void CancelClosesOnlyWhenLoggedOnAndUnlocked()
        {
            Host.Run(() =>
            {
                With(Host.Users, host =>
                {
                    host.Command(LogonDisplay.MP.LogOnInteractiv);
                    Select(host, 1);
                    host.PressSoftKey(1);
                    // Cancel on the change-password page goes back to the user list. A second
                    // cancel closes the display.
                    host.Hmi(5002);
                    Assert.Equal(Page.UserList, host.ShownPage);
                    host.Hmi(5002);
                    Assert.Null(host.ShownPage);

                    Host.Manager.LogOff();
                    Assert.Equal(Page.UserList, Open(host));
                    host.Hmi(5002);
                    // After a log-off, cancel still closes the display, because the default
                    // operator is logged on.
                    Assert.Equal("operator", Host.Manager.CurrentUser.Name);
                    Assert.Null(host.ShownPage);

                    host.Command(LogonDisplay.MP.LockSystem);
                    // While the controller is locked, cancel leaves the display open on the info
                    // page.
                    host.Hmi(5002);
                    Assert.True(Host.Manager.IsLocked);
                    Assert.Equal(Page.LogonInfo, host.ShownPage);
                });
                With(NoDefault, host =>
                {
                    Open(host);
                    // With no default user and nobody logged on, cancel keeps the list page open.
                    host.Hmi(5002);
                    Assert.Null(Host.Manager.CurrentUser);
                    Assert.Equal(Page.UserList, host.ShownPage);
                });
            });
        }

        [Fact]
        public void StateChangesRefreshOnlyTheOpenDisplay()
        {
            Host.Run(() => With(Host.Users, host =>
            {
                Host.LogOn("expert", "secret");
                Open(host);
                Assert.Equal("Close", host.SoftKeys[6]);
                Host.Manager.LogOff();
                Host.Pump();
                // A log-off while the display is open refreshes its keys at once, and "Close"
                // becomes blank.
                Assert.Equal(new[] { "Default user", "", "", "", "", "Log on", "" }, host.SoftKeys);

                host.Hmi(5002);
                Assert.Null(host.ShownPage);
                Host.Manager.LogOff();
                // Once the display is closed, a further log-off is expected to leave slot 6 of the
                // page's bar still holding a button from before, so no refresh happened.
                Assert.NotNull(host.Display.CurrentPage.SoftKeyBar.Buttons[6]);
            }));
        }

        [Fact]
        public void DisplayNamesAreTranslated()
        {
            Host.Run(() => With(Renamed, host =>
            {
                // The service translates names too; without it only the display does.
                host.Window.UnloadPlugIn(host.Service);
                host.Command(LogonDisplay.MP.LogOnInteractiv);
                ListBox list = host.Find<ListBox>("listBoxRoles");
                // Row 1 of the list is the expert, whose DBName translates to the lock text.
                Assert.Equal(Locked, list.GetItemText(list.Items[1]));

                Host.LogOn("expert", "secret");
                Open(host);
                Assert.Equal(Locked + " is logged on.", host.Find<Label>("labelUser").Text);
            }));
        }

        [Fact]
        public void SecurityErrorsBecomeMessages()
        {
            Host.Run(() => With(Renamed, host =>
            {
                // Entry 1 of the list is the expert from the Renamed XML, with DBName
                // "LogonDisplay#LockInfo" and ExternalID 4660.
                UserInformation expert = Host.Manager.WellKnownUserList[1];
                // Each type maps to a text. Texts about the display name show it translated
                // (Locked), UserNameUnknown uses the log-on name "expert", and ExternalIDUnknown
                // uses 4660.
                var expected = new[]
                {
                    Tuple.Create(KrcSecurityException.ExceptionTypes.NoAnnouncedUser, "No user has been announced."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.NoCurrentUser, "The controller cannot be locked: nobody is logged on."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.NoDefaultUser, "There is no default user."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.ExternalIDUnknown, "The external user ID 4660 is unknown."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.UserNameUnknown, "The user expert is unknown."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.LoggedOnOffConflict, Locked + " is already logged on."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.UserPasswordUnmatched, "Unknown user name or wrong password."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.ChangePasswordFailed, "The password of " + Locked + " could not be changed."),
                    Tuple.Create(KrcSecurityException.ExceptionTypes.InvalidUserPassword, "The log-on failed."),
                };
                foreach (var error in expected)
                {
                    host.Display.SendKrcSecurityError(new KrcSecurityException(expert, error.Item1));
                    Assert.Equal(error.Item2, host.Messages.Last().Text);
                }
            }));
        }

        /// <summary>
        /// A new Host per call reloads the manager's users and loads both plug-ins. Dispose unloads
        /// them before the next configuration.
        /// </summary>
        private static void With(string users, Action<Host> test)
        {
            using (Host host = new Host(users))
            {
                test(host);
            }
        }

        /// <summary>
        /// Proc 5000 opens the display. The result is null when it is not visible afterwards.
        /// </summary>
        private static Page? Open(Host host)
        {
            host.Hmi(5000);
            return host.ShownPage;
        }

        private static void Select(Host host, int index)
        {
            // Find throws when no list box by this name exists on the page or in the window. The
            // pump lets the display react to the selection before the next check.
            host.Find<ListBox>("listBoxRoles").SelectedIndex = index;
            Host.Pump();
        }

        /// <summary>
        /// Fills the text boxes (name, text, ...), presses the Log on/OK key (slot 5) and checks
        /// the message it sends (null: none).
        /// </summary>
        private static void Accept(Host host, string message, params string[] fields)
        {
            // Fields must come in name and text pairs: an odd count makes fields[i + 1] run past
            // the end.
            for (int i = 0; i < fields.Length; i += 2)
            {
                host.Find<TextBox>(fields[i]).Text = fields[i + 1];
            }
            // Only messages whose key starts with "err" are counted. Info, state and dialog
            // messages sent by the key press don't affect the check.
            int count = host.Messages.Count(m => m.Key.StartsWith("err"));
            host.PressSoftKey(5);
            MessageData[] errors = host.Messages.Where(m => m.Key.StartsWith("err")).ToArray();
            // Exactly one new error when a key is expected, none otherwise. For example, 2 errors
            // before and "errWrongPassword" expected requires 3 after, the last with that key.
            Assert.Equal(message == null ? count : count + 1, errors.Length);
            if (message != null)
            {
                Assert.Equal(message, errors.Last().Key);
            }
        }

        private static void Change(Host host, string message, string old, string password, string confirm)
        {
            Accept(host, message, "textBoxOldPassword", old, "textBoxNewPassword", password, "textBoxConfirmNewPassword", confirm);
        }

        private static void Answer(Host host, int answer, string text)
        {
            // Dialog answers appear as buttons named "answer" plus their index. Find looks on the
            // page first, then in the whole window.
            Button button = host.Find<Button>("answer" + answer);
            Assert.Equal(text, button.Text);
            button.PerformClick();
            Host.Pump();
        }

        private static string Lines(params string[] lines)
        {
            // Labels with several lines are compared against lines joined with the platform
            // newline.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
