// Stand-in for the host's key handling library (BelneVel.KCPKeyHandling): a message filter that
// reports every key press in the program. See ../shared/HOST.md.
using System;
using System.Windows.Forms;

namespace BelneVel.KCPKeyHandling
{
    public class KCPFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private static KCPFilter instance;

        public static KCPFilter Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new KCPFilter();
                    Application.AddMessageFilter(instance);
                }
                return instance;
            }
        }

        public event EventHandler UserActivityDetected;

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN) && UserActivityDetected != null)
            {
                UserActivityDetected(this, EventArgs.Empty);
            }
            return false;
        }
    }
}
