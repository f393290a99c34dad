using System;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.LogOn.Display;
using BelneVel.LogOn.Service;
using BelneVel.PlugIn;

namespace BelneVel.LogOn.Example
{
    /// <summary>
    /// The start: the stand-in HMI window with a menu entry for each LogonDisplay command, and
    /// the log-on plug-ins loaded.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            HmiWindow window = new HmiWindow();
            foreach (LogonDisplay.MP command in Enum.GetValues(typeof(LogonDisplay.MP)))
            {
                window.AddCommand(command.ToString(), new ModulProcIdentifyer("LogonDisplay", (short)command, null));
            }
            window.LoadPlugIn(new LogonService());
            window.LoadPlugIn(new LogonDisplay());
            Application.Run(window);
        }
    }
}
