using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.LogOn.Display;
using BelneVel.LogOn.Service;
using BelneVel.PlugIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneVel.LogOn.Tests
{
    /// <summary>
    /// The stand-in HMI window shown, with the users of an XML loaded and LogonService and
    /// LogonDisplay loaded as the example loads them. Use it inside Host.Run only.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// A default user without password, two users with passwords (one with an external ID),
        /// every kind of log-on allowed, auto-lock in test and automatic mode.
        /// </summary>
        public const string Users =
            "<KrcSecurity UserListName='Standard' ListLogon='true' FreeLogon='true' DefaultLogon='true' InteractivLogon='true' CanLockSystem='true' AutoLock='WhenTestMode, WhenAutomaticMode' LeaseSeconds='60'>" +
            "<User Name='operator' DBName='Operator' Level='10' Default='true' />" +
            "<User Name='expert' DBName='Expert' Level='20' Password='secret' ExternalID='4660' />" +
            "<User Name='admin' DBName='Administrator' Level='30' Password='admin' DefaultUserAfterDeviceRemoved='true' />" +
            "</KrcSecurity>";

        /// <summary>
        /// Users with a lease of one second.
        /// </summary>
        public static readonly string ShortLease = Users.Replace("LeaseSeconds='60'", "LeaseSeconds='1'");

        private static readonly BlockingCollection<Action> work = StartUiThread();

        public readonly HmiWindow Window = new HmiWindow();
        public readonly LogonService Service = new LogonService();
        public readonly LogonDisplay Display = new LogonDisplay();

        public Host(string users = Users, SimulatedRobot robot = null)
        {
            Manager.Load(users);
            if (robot != null)
            {
                Window.Robot = robot;
            }
            Window.Show();
            Window.LoadPlugIn(Service);
            Window.LoadPlugIn(Display);
            Pump();
        }

        public static AuthenticationManager Manager
        {
            get { return AuthenticationManager.Instance; }
        }

        public IList<MessageData> Messages
        {
            get { return Window.Messages.Listed; }
        }

        public Page? ShownPage
        {
            get { return Display.IsPlugInVisible && Display.ThePage != null ? Display.ThePage.KeyOfPage : (Page?)null; }
        }

        /// <summary>
        /// Runs the test on the one UI thread that every window and timer of the tests lives on.
        /// </summary>
        public static void Run(Action test)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { test(); }
                    catch (Exception ex) { failure = ex; }
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null)
            {
                throw new Exception(failure.Message, failure);
            }
        }

        /// <summary>
        /// Gives the message loop (and its timers) the time in milliseconds.
        /// </summary>
        public static void Pump(int milliseconds = 0)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while (DateTime.Now < end);
        }

        public static void LogOn(string name, string password)
        {
            Manager.LogonUser(true, name, password, Environment.MachineName);
        }

        public void Invoke(string module, short key, object parameter = null)
        {
            Window.Commands.Invoke(new ModulProcIdentifyer(module, key, parameter));
            Pump();
        }

        public void Command(LogonDisplay.MP command)
        {
            Invoke("LogonDisplay", (short)command);
        }

        /// <summary>
        /// HMI procs: 5000 opens the display, 5001 accept, 5002 cancel, 5003 apply.
        /// </summary>
        public void Hmi(short proc)
        {
            Invoke("HMI", proc, "LogonDisplay");
        }

        public void PressSoftKey(int slot)
        {
            Window.PressSoftKey(slot);
            Pump();
        }

        /// <summary>
        /// A control of the current page, else of the window.
        /// </summary>
        public T Find<T>(string name) where T : Control
        {
            Control[] found = Display.CurrentPage == null ? new Control[0] : Display.CurrentPage.Controls.Find(name, true);
            return (T)(found.Length > 0 ? found[0] : Window.Controls.Find(name, true)[0]);
        }

        /// <summary>
        /// The texts of the soft keys in slots 0..6 ("" for an empty slot).
        /// </summary>
        public string[] SoftKeys
        {
            get { return Enumerable.Range(0, 7).Select(slot => Find<Control>("softKey" + slot).Text).ToArray(); }
        }

        public bool Sent(string key)
        {
            return Messages.Any(m => m.Key == key);
        }

        public void Dispose()
        {
            Window.UnloadPlugIn(Display);
            Window.UnloadPlugIn(Service);
            Window.Dispose();
            Pump();
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }
    }
}
