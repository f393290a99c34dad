// Stand-in for the host program's plug-in library (BelneVel.PlugIn): only what the plug-ins in
// src/ call, written from those callers. See ../shared/HOST.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;

namespace BelneVel.PlugIn
{
    public interface IPlugIn
    {
        string Name { get; }
        string ModuleName { get; }
    }

    public enum PlugInRole { Service, Services }

    public enum PlugInLoadingType { OnStart, Automatic }

    public enum DispMode { Pages }

    public enum CmdBarMode { Standard }

    /// <summary>
    /// While the frame's style is MinimalTitle the host hides its menu.
    /// </summary>
    public enum DisplayStyleFlags { Standard, MinimalTitle }

    [AttributeUsage(AttributeTargets.Class)]
    public class PlugInQualityAttribute : Attribute
    {
        public PlugInQualityAttribute(PlugInRole role)
        {
        }

        public bool CanUnLoad { get; set; }
        public PlugInLoadingType LoadingType { get; set; }
    }

    public delegate void CommandHandler(object[] parameter);

    public class CommandItem
    {
        internal readonly short Key;
        internal readonly CommandHandler Handler;

        public CommandItem(short key, CommandHandler handler)
        {
            Key = key;
            Handler = handler;
        }
    }

    public static class TraceSwitches
    {
        public static readonly TraceSwitch General = new TraceSwitch("General", "Plug-in tracing");
    }

    /// <summary>
    /// A plug-in without a display. The host sets krcModel and then calls OnConnection.
    /// </summary>
    public class PlugInService : IPlugIn
    {
        protected internal IKRCModel krcModel;

        public string Name
        {
            get { return GetType().Name; }
        }

        public string ModuleName
        {
            get { return GetType().Name; }
        }

        protected internal virtual void OnConnection()
        {
        }

        protected internal virtual void OnDisconnection()
        {
        }
    }

    /// <summary>
    /// A plug-in display made of pages; childPanel holds the current page.
    /// </summary>
    public class PagedPlugInBase : UserControl, IPlugIn
    {
        protected Panel childPanel;
        protected internal IKRCModel krcModel;
        protected Dictionary<object, PlugInPage> pages = new Dictionary<object, PlugInPage>();
        internal HmiWindow host;
        private readonly Dictionary<short, CommandHandler> commands = new Dictionary<short, CommandHandler>();
        private SoftKeyBar softKeyBar;
        private bool isPlugInVisible;

        public PagedPlugInBase(DispMode dispMode, CmdBarMode commandBarMode)
        {
            Name = GetType().Name;
            childPanel = new Panel();
            childPanel.Dock = DockStyle.Fill;
            Controls.Add(childPanel);
        }

        public string ModuleName
        {
            get { return GetType().Name; }
        }

        protected IPlugIn thisPlugIn
        {
            get { return this; }
        }

        /// <summary>
        /// The frame around the plug-in: the host window.
        /// </summary>
        protected HmiWindow thisPlugInDisplay
        {
            get { return host; }
        }

        public PlugInPage CurrentPage { get; private set; }

        /// <summary>
        /// The bar of the current page, or the plug-in's own while the page sets none.
        /// </summary>
        internal SoftKeyBar ShownSoftKeyBar
        {
            get { return CurrentPage != null && CurrentPage.SoftKeyBar != null ? CurrentPage.SoftKeyBar : softKeyBar; }
        }

        public bool IsPlugInVisible
        {
            get { return isPlugInVisible; }
            internal set
            {
                isPlugInVisible = value;
                OnIsPlugInVisibleChanged();
            }
        }

        protected void SetCommandMap(CommandItem[] items)
        {
            foreach (CommandItem item in items)
            {
                commands[item.Key] = item.Handler;
            }
        }

        protected void SetSoftKeyBar(string module, string name)
        {
            softKeyBar = new SoftKeyBar(module, name);
        }

        internal void RunCommand(short key, object parameter)
        {
            CommandHandler handler;
            if (!commands.TryGetValue(key, out handler))
            {
                throw new KRCException(string.Format("{0} has no command {1}", Name, key));
            }
            handler(new object[] { parameter });
        }

        /// <summary>
        /// Stops and hides the current page, then shows the page of that key and starts it.
        /// </summary>
        public void SetPage(object key)
        {
            PlugInPage page = pages[key];
            if (CurrentPage != null)
            {
                CurrentPage.OnStopEvents();
                CurrentPage.Hide();
            }
            CurrentPage = page;
            if (page.Parent != childPanel)
            {
                page.Dock = DockStyle.Fill;
                childPanel.Controls.Add(page);
            }
            page.Show();
            page.OnStartEvents();
            if (host != null)
            {
                host.RefreshSoftKeys();
            }
        }

        /// <summary>
        /// Opens the plug-in in the host window.
        /// </summary>
        public virtual void Show(object[] parameter)
        {
            host.ShowPlugIn(this);
        }

        protected internal virtual void OnIsPlugInVisibleChanged()
        {
        }

        protected internal virtual void OnConnection()
        {
        }

        protected internal virtual void OnDisconnection()
        {
        }

        protected internal virtual void OnAccept()
        {
        }

        protected internal virtual void OnApply()
        {
        }

        /// <summary>
        /// Closes the plug-in.
        /// </summary>
        protected internal virtual void OnCancel()
        {
            host.ClosePlugIn(this);
        }
    }

    public class PlugInPage : UserControl
    {
        protected PagedPlugInBase pagedPlugIn;

        public PlugInPage()
        {
        }

        public PlugInPage(PagedPlugInBase pagedPlugIn)
        {
            this.pagedPlugIn = pagedPlugIn;
        }

        /// <summary>
        /// The one model of the host.
        /// </summary>
        public static IKRCModel KRCModel { get; internal set; }

        public bool IsActivePage
        {
            get { return pagedPlugIn != null && pagedPlugIn.CurrentPage == this; }
        }

        public SoftKeyBar SoftKeyBar { get; private set; }

        /// <summary>
        /// The host shows the bar of the current page.
        /// </summary>
        protected void SetSoftKeyBar(SoftKeyBar softKeyBar)
        {
            SoftKeyBar = softKeyBar;
            if (IsActivePage && pagedPlugIn.host != null)
            {
                pagedPlugIn.host.RefreshSoftKeys();
            }
        }

        protected virtual void OnNewLanguage()
        {
        }

        protected internal virtual void OnStartEvents()
        {
        }

        protected internal virtual void OnStopEvents()
        {
        }
    }

    /// <summary>
    /// Texts of a module, read from Languages/&lt;module&gt;.txt beside the program: lines
    /// key=text with {0}.. placeholders. A key with no text gives the key itself.
    /// </summary>
    public class LanguageResources
    {
        private static readonly Dictionary<string, Dictionary<string, string>> modules = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string> texts;

        public LanguageResources(IPlugIn plugIn) : this(plugIn.ModuleName)
        {
        }

        public LanguageResources(string module)
        {
            lock (modules)
            {
                if (!modules.TryGetValue(module, out texts))
                {
                    texts = new Dictionary<string, string>();
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", module + ".txt");
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path))
                        {
                            int separator = line.IndexOf('=');
                            if (separator > 0)
                            {
                                texts[line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
                            }
                        }
                    }
                    modules[module] = texts;
                }
            }
        }

        public string GetString(string key)
        {
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }

        public string GetString(string key, params string[] parameter)
        {
            return parameter == null ? GetString(key) : string.Format(GetString(key), parameter);
        }

        /// <summary>
        /// A flagged parameter is itself looked up: "Module#key", else in this module.
        /// </summary>
        public string GetString(string key, string[] parameter, bool[] translate)
        {
            if (parameter != null && translate != null)
            {
                parameter = (string[])parameter.Clone();
                for (int i = 0; i < parameter.Length && i < translate.Length; i++)
                {
                    if (translate[i])
                    {
                        parameter[i] = Translate(parameter[i], this);
                    }
                }
            }
            return GetString(key, parameter);
        }

        /// <summary>
        /// Looks up a text "Module#key"; a text without '#' is looked up in the fallback module,
        /// or given back as it is without one.
        /// </summary>
        internal static string Translate(string text, LanguageResources fallback)
        {
            string[] parts = text.Split(new char[] { '#' }, 2);
            if (parts.Length == 2)
            {
                return new LanguageResources(parts[0].Trim()).GetString(parts[1].Trim());
            }
            return fallback == null ? text : fallback.GetString(text);
        }
    }

    /// <summary>
    /// Sends a plug-in's messages to the host: the key is the enum member's name, the number its
    /// value.
    /// </summary>
    public class MessageHelper
    {
        protected string source;
        protected string moduleName;

        public MessageHelper(string source, IPlugIn plugIn) : this(source, plugIn.ModuleName)
        {
        }

        public MessageHelper(string source, string moduleName)
        {
            this.source = source;
            this.moduleName = moduleName;
        }

        private static MessageCenter Center
        {
            get { return PlugInPage.KRCModel.Messages; }
        }

        public void SendInfo(Enum id, params string[] parameter)
        {
            Send(MessageData.MessageTypes.Info, id, parameter);
        }

        public MessageData SendState(Enum id, params string[] parameter)
        {
            return Send(MessageData.MessageTypes.State, id, parameter);
        }

        public void SendError(KRCException ex)
        {
            Center.Add(Center.CreateMessage(MessageData.MessageTypes.Error, source, 0, moduleName, ex.Message, null, null, DateTime.Now));
        }

        public DialogData ShowDialog(Enum id, string[] answers)
        {
            return (DialogData)Center.Add(new DialogData(moduleName, id.ToString(), answers));
        }

        private MessageData Send(MessageData.MessageTypes type, Enum id, string[] parameter)
        {
            return Center.Add(Center.CreateMessage(type, source, Convert.ToInt32(id), moduleName, id.ToString(), parameter, null, DateTime.Now));
        }
    }
}
