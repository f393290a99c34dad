using System;
using System.Windows.Forms;

namespace BelneVel.LogOn.Service.PowerStateMonitoring
{
    /// <summary>
    /// Window that receives power broadcast messages and turns each one into a
    /// PowerStateChangedEvent.
    /// </summary>
    public class PowerStateMonitor : NativeWindow, IDisposable
    {
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WM_POWERBROADCAST = 0x0218;

        private IntPtr handle;
        private bool disposed;

        #region Event delegators
        /// <summary>
        /// The PowerStateChangedEvent occures on receiving the corresponding message
        /// in the message loop.
        /// </summary>
        public event PowerStateChangedEventHandler PowerStateChangedEvent;
        #endregion

        #region Constructors and a destructor

        /// <summary>
        /// Creates the NativeWindow that receives the power messages.
        /// </summary>
        public PowerStateMonitor()
        {
            CreateParams createParams = new CreateParams();
            // Tool window plus popup style without WS_VISIBLE: the window exists for messages only
            // and is never shown or listed in the taskbar.
            createParams.ExStyle = WS_EX_TOOLWINDOW;
            createParams.Style = WS_POPUP;
            createParams.Caption = string.Empty;
            // In this path the handle field stays zero.
            CreateHandle( createParams );

            disposed = false;
        }

        /// <summary>
        /// The constructor accepts a valid window handle.
        /// </summary>
        /// <param name="handle">A valid window handle.</param>
        /// <exception cref="NullReferenceException">Invalid handle!</exception>
        public PowerStateMonitor(IntPtr handle)
        {
            // Subclasses an existing window: its messages pass through WndProc here before the
            // event is raised. A zero handle is rejected.
            if( handle != IntPtr.Zero )
            {
                this.handle = handle;
                AssignHandle( this.handle );

                disposed = false;
            }
            else
                throw new NullReferenceException( "Invalid handle!" );
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Raises the PowerStateChangedEvent asynchronously and informs who ever listen.
        /// </summary>
        private void RaisePowerStateChanged(PowerStates powerState)
        {
            PowerStateChangedEventArgs e = new PowerStateChangedEventArgs( powerState );
            // BeginInvoke runs each handler on a thread-pool thread, not the window thread; it
            // takes one target only, so every handler is invoked on its own.
            // Handlers must marshal any UI work themselves.
            if( PowerStateChangedEvent != null )
                foreach( PowerStateChangedEventHandler handler in PowerStateChangedEvent.GetInvocationList() )
                    handler.BeginInvoke( this, e, null, null );
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Processes the window messages and raises the PowerStateChangedEvent
        /// on a power broadcast message.
        /// </summary>
        /// <param name="message">A message from the message loop of the window.</param>
        protected override void WndProc(ref Message message)
        {
            // Default processing runs first. WParam holds the power event code, cast unchanged to
            // PowerStates.
            base.WndProc( ref message );
            if( message.Msg == WM_POWERBROADCAST )
            {
                PowerStates powerState = ( PowerStates )message.WParam.ToInt32();
                this.RaisePowerStateChanged( powerState );
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposing of the instanciated PowerStateMonitor object. This method
        /// will call the internal Dispose() method and supress finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// This internal version of dispose is called when the object passes the destructor
        /// or is explicitly disposed.
        /// </summary>
        /// <param name="disposing">False if the call comes from the destructor,
        /// true if it comes from Dispose().</param>
        protected virtual void Dispose(bool disposing)
        {
            // Releases only a handle assigned through the handle constructor. The disposed flag
            // turns repeated calls into no-ops.
            if( !disposed )
            {
                if( handle != IntPtr.Zero )
                    ReleaseHandle();
            }
            disposed = true;
        }

        #endregion

        /// <summary>
        /// Destructor of the PowerStateMonitor object.
        /// </summary>
        ~PowerStateMonitor()
        {
            Dispose( false );
        }
    }
}
