// Stand-in for the host program's model library (BelneVel.KRCModel): commands, soft keys,
// messages, logbook and language, only what the plug-ins in src/ call. See ../shared/HOST.md.
using System;
using System.Collections.Generic;
using System.Linq;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.LogBook;
using BelneVel.KRCModel.Messages;
using BelneVel.PlugIn;

namespace BelneVel.KRCModel
{
    /// <summary>
    /// The host's model; GetService(typeof(IRobot)) gives the robot.
    /// </summary>
    public interface IKRCModel : IServiceProvider
    {
        MessageCenter Messages { get; }
        LogBookList LogBook { get; }
        CommandDispatcher Commands { get; }
        LanguageService Language { get; }
        short UserMode { get; set; }
    }

    public class KRCException : Exception
    {
        public KRCException(string message) : base(message)
        {
        }
    }

    public class LanguageService
    {
        public string GetLanguageString(string module, string key)
        {
            return new LanguageResources(module).GetString(key);
        }
    }
}

namespace BelneVel.KRCModel.Commands
{
    public class ModulProcIdentifyer
    {
        public ModulProcIdentifyer(string module, short procId, object parameter)
        {
            PlugInName = module;
            Key = procId;
            Parameter = parameter;
        }

        public string PlugInName { get; private set; }
        public short Key { get; private set; }
        public object Parameter { get; private set; }
    }

    /// <summary>
    /// Pressing the button invokes its command; it is enabled only while the model's UserMode is
    /// at least userMode.
    /// </summary>
    public class SoftKeyButton
    {
        public SoftKeyButton(string buttonText, short key, string parameter, string plugInName, short userMode)
        {
            ButtonText = buttonText;
            Command = new ModulProcIdentifyer(plugInName, key, parameter);
            UserMode = userMode;
        }

        public string ButtonText { get; private set; }
        public ModulProcIdentifyer Command { get; private set; }
        public short UserMode { get; private set; }
    }

    /// <summary>
    /// Seven slots; a bar without a name is built by the plug-in itself (dynamic).
    /// </summary>
    public class SoftKeyBar
    {
        public SoftKeyBar(string module, string name)
        {
            IsDynamic = string.IsNullOrEmpty(name);
            Buttons = new SoftKeyButton[7];
        }

        public bool IsDynamic { get; private set; }
        public SoftKeyButton[] Buttons { get; private set; }

        public void SetButton(int slot, SoftKeyButton button)
        {
            Buttons[slot] = button;
        }
    }

    /// <summary>
    /// Routes commands: module "HMI" 5000 opens the plug-in named by the parameter, 5001, 5002
    /// and 5003 accept, cancel and apply the shown plug-in. Any other module is a plug-in's name:
    /// it runs its command of that key, opened first if it is a closed display.
    /// </summary>
    public class CommandDispatcher
    {
        private readonly HmiWindow host;

        internal CommandDispatcher(HmiWindow host)
        {
            this.host = host;
        }

        public void Invoke(ModulProcIdentifyer command)
        {
            if (command.PlugInName == "HMI")
            {
                PagedPlugInBase shown = host.ShownPlugIn;
                switch (command.Key)
                {
                    case 5000:
                        ((PagedPlugInBase)Find(command.Parameter as string)).Show(new object[0]);
                        return;
                    case 5001:
                        if (shown != null) shown.OnAccept();
                        return;
                    case 5002:
                        if (shown != null) shown.OnCancel();
                        return;
                    case 5003:
                        if (shown != null) shown.OnApply();
                        return;
                    default:
                        throw new KRCException("HMI has no command " + command.Key);
                }
            }
            PagedPlugInBase display = (PagedPlugInBase)Find(command.PlugInName);
            if (!display.IsPlugInVisible)
            {
                display.Show(new object[0]);
            }
            display.RunCommand(command.Key, command.Parameter);
        }

        private IPlugIn Find(string name)
        {
            IPlugIn plugIn = host.PlugIns.FirstOrDefault(p => p.Name == name);
            if (!(plugIn is PagedPlugInBase))
            {
                throw new KRCException("No display plug-in " + name);
            }
            return plugIn;
        }
    }
}

namespace BelneVel.KRCModel.Messages
{
    public delegate void MessageEventHandler(object sender, MessageEventArgs ea);

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(MessageData msgData)
        {
            MsgData = msgData;
        }

        public MessageData MsgData { get; private set; }
    }

    /// <summary>
    /// A message; its text is the module's text of its key with the parameters filled in.
    /// </summary>
    public class MessageData
    {
        public enum MessageTypes { Info, State, Error, Dialog }

        internal MessageCenter owner;

        internal MessageData(MessageTypes type, string key, string text)
        {
            MessageType = type;
            Key = key;
            Text = text;
        }

        public MessageTypes MessageType { get; private set; }
        public string Key { get; private set; }
        public string Text { get; private set; }

        /// <summary>
        /// Takes the message off the list.
        /// </summary>
        public void Remove()
        {
            if (owner != null)
            {
                owner.Remove(this);
            }
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1}", MessageType, Text);
        }
    }

    /// <summary>
    /// A message with answers ("Module#key"); clicking an answer button answers it.
    /// </summary>
    public class DialogData : MessageData
    {
        internal DialogData(string module, string key, string[] answers)
            : base(MessageTypes.Dialog, key, new LanguageResources(module).GetString(key))
        {
            Answers = answers;
            Answer = -1;
        }

        public string[] Answers { get; private set; }
        public int Answer { get; private set; }
        public bool IsAnswered { get; private set; }
        public event MessageEventHandler Answered;

        internal void SetAnswer(int answer)
        {
            Answer = answer;
            IsAnswered = true;
            if (Answered != null)
            {
                Answered(this, new MessageEventArgs(this));
            }
        }
    }

    /// <summary>
    /// The listed messages. Each one added or removed is also written to standard output.
    /// </summary>
    public class MessageCenter
    {
        private readonly List<MessageData> listed = new List<MessageData>();

        internal event EventHandler Changed;

        public IList<MessageData> Listed
        {
            get { return listed.AsReadOnly(); }
        }

        public MessageData CreateMessage(MessageData.MessageTypes type, string source, int id, string module, string key, string[] parameter, bool[] translate, DateTime time)
        {
            return new MessageData(type, key, new LanguageResources(module).GetString(key, parameter, translate));
        }

        public MessageData Add(MessageData message)
        {
            message.owner = this;
            listed.Add(message);
            Console.WriteLine(message);
            OnChanged();
            return message;
        }

        internal void Remove(MessageData message)
        {
            if (listed.Remove(message))
            {
                Console.WriteLine("[Removed] " + message.Text);
                OnChanged();
            }
        }

        private void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }
}

namespace BelneVel.KRCModel.LogBook
{
    public class LogData
    {
        public enum LogClasses { Info }

        public enum LogTypes { Event }

        internal LogData(string shortText, string text)
        {
            ShortText = shortText;
            Text = text;
        }

        public string ShortText { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// The logbook. Each entry is also written to standard output.
    /// </summary>
    public class LogBookList
    {
        private readonly List<LogData> entries = new List<LogData>();

        public IList<LogData> Entries
        {
            get { return entries.AsReadOnly(); }
        }

        public LogData CreateLog(LogData.LogClasses logClass, LogData.LogTypes logType, string source, uint id, string module, string key, string shortKey, string[] parameter, bool[] translate, string text1, string text2, DateTime time)
        {
            LanguageResources texts = new LanguageResources(module);
            return new LogData(texts.GetString(shortKey, parameter, translate), texts.GetString(key, parameter, translate));
        }

        public void Add(LogData log)
        {
            entries.Add(log);
            Console.WriteLine("[Log] {0}: {1}", log.ShortText, log.Text);
        }
    }
}
