// Stand-in for the host program (the HMI window) that loads the plug-ins in src/ and routes their
// commands. Not the real operator program: see ../shared/HOST.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.LogBook;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;

namespace BelneVel.PlugIn
{
    /// <summary>
    /// The window shows the opened plug-in with its title, a row of soft keys (slots 0..6), the
    /// message list, the answer buttons of open dialogs and a menu of commands. It is also the
    /// model that the plug-ins are given.
    /// </summary>
    public class HmiWindow : Form, IKRCModel
    {
        private readonly MenuStrip menu = new MenuStrip();
        private readonly ToolStripMenuItem commandMenu = new ToolStripMenuItem("Commands");
        private readonly Label title = new Label();
        private readonly Panel display = new Panel();
        private readonly TableLayoutPanel softKeyRow = new TableLayoutPanel();
        private readonly FlowLayoutPanel answers = new FlowLayoutPanel();
        private readonly ListBox messageList = new ListBox();
        private readonly List<IPlugIn> plugIns = new List<IPlugIn>();
        private PagedPlugInBase shown;
        private short userMode;
        private DisplayStyleFlags displayStyle = DisplayStyleFlags.Standard;

        public HmiWindow()
        {
            Text = "HMI";
            ClientSize = new Size(640, 640);
            Messages = new MessageCenter();
            LogBook = new LogBookList();
            Commands = new CommandDispatcher(this);
            Language = new LanguageService();
            Robot = new SimulatedRobot();
            PlugInPage.KRCModel = this;

            display.Dock = DockStyle.Fill;
            title.Dock = DockStyle.Top;
            title.Name = "title";
            title.Font = new Font(Font, FontStyle.Bold);
            softKeyRow.Dock = DockStyle.Bottom;
            softKeyRow.Height = 40;
            softKeyRow.ColumnCount = 7;
            for (int slot = 0; slot < 7; slot++)
            {
                softKeyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
                int key = slot;
                SoftKey softKey = new SoftKey();
                softKey.Name = "softKey" + slot;
                softKey.Dock = DockStyle.Fill;
                softKey.Click += delegate { PressSoftKey(key); };
                softKeyRow.Controls.Add(softKey, slot, 0);
            }
            answers.Dock = DockStyle.Bottom;
            answers.AutoSize = true;
            messageList.Dock = DockStyle.Bottom;
            messageList.Name = "messages";
            messageList.Height = 120;
            Controls.AddRange(new Control[] { display, title, softKeyRow, answers, messageList, menu });
            menu.Items.Add(commandMenu);
            MainMenuStrip = menu;
            Messages.Changed += delegate { ShowMessages(); };
            RefreshSoftKeys();
        }

        public MessageCenter Messages { get; private set; }
        public LogBookList LogBook { get; private set; }
        public CommandDispatcher Commands { get; private set; }
        public LanguageService Language { get; private set; }

        /// <summary>
        /// Device side: the robot that GetService gives; set it before loading the plug-ins.
        /// </summary>
        public SimulatedRobot Robot { get; set; }

        public short UserMode
        {
            get { return userMode; }
            set
            {
                userMode = value;
                RefreshSoftKeys();
            }
        }

        /// <summary>
        /// The style of the frame around the plug-in; while MinimalTitle the menu is hidden.
        /// </summary>
        public DisplayStyleFlags DisplayStyle
        {
            get { return displayStyle; }
            set
            {
                displayStyle = value;
                menu.Visible = value != DisplayStyleFlags.MinimalTitle;
            }
        }

        public PagedPlugInBase ShownPlugIn
        {
            get { return shown; }
        }

        internal IList<IPlugIn> PlugIns
        {
            get { return plugIns; }
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            return serviceType == typeof(IRobot) ? Robot : null;
        }

        /// <summary>
        /// Sets the plug-in's model and connects it.
        /// </summary>
        public void LoadPlugIn(IPlugIn plugIn)
        {
            plugIns.Add(plugIn);
            PagedPlugInBase paged = plugIn as PagedPlugInBase;
            if (paged != null)
            {
                paged.host = this;
                paged.krcModel = this;
                paged.OnConnection();
            }
            else
            {
                ((PlugInService)plugIn).krcModel = this;
                ((PlugInService)plugIn).OnConnection();
            }
        }

        /// <summary>
        /// Closes and disconnects the plug-in.
        /// </summary>
        public void UnloadPlugIn(IPlugIn plugIn)
        {
            plugIns.Remove(plugIn);
            PagedPlugInBase paged = plugIn as PagedPlugInBase;
            if (paged != null)
            {
                ClosePlugIn(paged);
                paged.OnDisconnection();
            }
            else
            {
                ((PlugInService)plugIn).OnDisconnection();
            }
        }

        public void AddCommand(string text, ModulProcIdentifyer command)
        {
            commandMenu.DropDownItems.Add(text, null, delegate { RunSafely(command); });
        }

        internal void ShowPlugIn(PagedPlugInBase plugIn)
        {
            if (shown == plugIn)
            {
                return;
            }
            if (shown != null)
            {
                ClosePlugIn(shown);
            }
            shown = plugIn;
            plugIn.Dock = DockStyle.Fill;
            display.Controls.Add(plugIn);
            plugIn.TextChanged += OnTitleChanged;
            title.Text = plugIn.Text;
            plugIn.IsPlugInVisible = true;
            RefreshSoftKeys();
        }

        internal void ClosePlugIn(PagedPlugInBase plugIn)
        {
            if (shown != plugIn)
            {
                return;
            }
            shown = null;
            display.Controls.Remove(plugIn);
            plugIn.TextChanged -= OnTitleChanged;
            title.Text = string.Empty;
            plugIn.IsPlugInVisible = false;
            RefreshSoftKeys();
        }

        /// <summary>
        /// Shows the soft keys of the shown plug-in: the text translated, enabled while UserMode
        /// reaches the key's user mode.
        /// </summary>
        internal void RefreshSoftKeys()
        {
            SoftKeyBar bar = shown == null ? null : shown.ShownSoftKeyBar;
            for (int slot = 0; slot < 7; slot++)
            {
                SoftKeyButton button = bar == null ? null : bar.Buttons[slot];
                Control softKey = softKeyRow.Controls[slot];
                softKey.Tag = button;
                softKey.Text = button == null ? string.Empty : LanguageResources.Translate(button.ButtonText, null);
                softKey.Enabled = button != null && userMode >= button.UserMode;
            }
        }

        /// <summary>
        /// Invokes the command of the soft key in that slot while it is enabled.
        /// </summary>
        public void PressSoftKey(int slot)
        {
            Control softKey = softKeyRow.Controls[slot];
            if (softKey.Enabled)
            {
                RunSafely(((SoftKeyButton)softKey.Tag).Command);
            }
        }

        private void OnTitleChanged(object sender, EventArgs e)
        {
            title.Text = shown.Text;
        }

        private void ShowMessages()
        {
            messageList.Items.Clear();
            answers.Controls.Clear();
            foreach (MessageData message in Messages.Listed)
            {
                messageList.Items.Add(message);
                DialogData dialog = message as DialogData;
                for (int i = 0; dialog != null && i < dialog.Answers.Length; i++)
                {
                    int answer = i;
                    Button button = new Button();
                    button.Name = "answer" + i;
                    button.AutoSize = true;
                    button.Text = LanguageResources.Translate(dialog.Answers[i], null);
                    button.Click += delegate { dialog.SetAnswer(answer); };
                    answers.Controls.Add(button);
                }
            }
        }

        /// <summary>
        /// A command that fails with a KRCException is listed as an error message.
        /// </summary>
        private void RunSafely(ModulProcIdentifyer command)
        {
            try
            {
                Commands.Invoke(command);
            }
            catch (KRCException ex)
            {
                Messages.Add(Messages.CreateMessage(MessageData.MessageTypes.Error, "HMI", 0, "HMI", ex.Message, null, null, DateTime.Now));
            }
        }
    }

    /// <summary>
    /// A soft key takes no focus, so pressing it leaves the page's focus where it is.
    /// </summary>
    internal class SoftKey : Button
    {
        public SoftKey()
        {
            SetStyle(ControlStyles.Selectable, false);
        }
    }
}
