/*
 * Provides the log-on page with free entry of user name, password and domain. The domain defaults
 * to the machine name, and the user box is prefilled with the current user's name. Apply logs on
 * with the three boxes, reports security errors through the plug-in, and clears the password on
 * every exit. The ChangePassword key is always offered here. EasySelectTextBox is the text box
 * used for the three fields.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.KrcSecurity;
using BelneVel.KrcSecurity.AuthenticationManager;

namespace BelneVel.LogOn.Display
{
	public class UserPasswordPage : LogOnPageBase
	{
		/// <summary>
		/// Set to Environment.MachineName only by the constructor that takes a page key; the
		/// designer constructor leaves it empty.
		/// </summary>
		private EasySelectTextBox textBoxDomain;
		private System.Windows.Forms.Label labelDomain;
		private EasySelectTextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private EasySelectTextBox textBoxUser;
		private System.Windows.Forms.Label labelUser;
		private System.Windows.Forms.Label labelInfo;
		private System.ComponentModel.Container components = null;

		public UserPasswordPage()
		{
			// This call is required by the Windows.Forms Designer.
			this.InitializeComponent();
		}

        internal UserPasswordPage( Page keyOfPage, LogonDisplay parent )
            : base( keyOfPage, parent )
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
            // Runs after InitializeComponent, which created the box.
            textBoxDomain.Text = System.Environment.MachineName;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
        protected override void Dispose( bool disposing )
        {
			if( disposing )
			{
                if( components != null )
				{
					components.Dispose();
				}
			}
            base.Dispose( disposing );
		}

		#region Code erzeugt vom Windows-Formular-Designer
        private void InitializeComponent()
		{
            this.textBoxDomain = new EasySelectTextBox();
            this.labelDomain = new System.Windows.Forms.Label();
            this.textBoxPassword = new EasySelectTextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxUser = new EasySelectTextBox();
            this.labelUser = new System.Windows.Forms.Label();
            this.labelInfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBoxDomain
            // 
            this.textBoxDomain.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDomain.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxDomain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxDomain.Location = new System.Drawing.Point(16, 120);
            this.textBoxDomain.Name = "textBoxDomain";
            this.textBoxDomain.Selectable = true;
            this.textBoxDomain.Size = new System.Drawing.Size(496, 20);
            this.textBoxDomain.TabIndex = 3;
            // 
            // labelDomain
            // 
            this.labelDomain.Location = new System.Drawing.Point(16, 104);
            this.labelDomain.Name = "labelDomain";
            this.labelDomain.Size = new System.Drawing.Size(100, 16);
            this.labelDomain.TabIndex = 15;
            this.labelDomain.Text = "Domain:";
            this.labelDomain.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.labelDomain.Click += new System.EventHandler(this.labelUserAction_Click);
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxPassword.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxPassword.Location = new System.Drawing.Point(16, 72);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Selectable = true;
            this.textBoxPassword.Size = new System.Drawing.Size(496, 20);
            this.textBoxPassword.TabIndex = 2;
            // 
            // labelPassword
            // 
            this.labelPassword.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.labelPassword.Location = new System.Drawing.Point(16, 56);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(100, 16);
            this.labelPassword.TabIndex = 14;
            this.labelPassword.Text = "Password:";
            this.labelPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelPassword.Click += new System.EventHandler(this.labelUserAction_Click);
            // 
            // textBoxUser
            // 
            this.textBoxUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxUser.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxUser.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxUser.Location = new System.Drawing.Point(16, 24);
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.Selectable = true;
            this.textBoxUser.Size = new System.Drawing.Size(496, 20);
            this.textBoxUser.TabIndex = 1;
            // 
            // labelUser
            // 
            this.labelUser.Location = new System.Drawing.Point(16, 8);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(100, 16);
            this.labelUser.TabIndex = 12;
            this.labelUser.Text = "User:";
            this.labelUser.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.labelUser.Click += new System.EventHandler(this.labelUserAction_Click);
            // 
            // labelInfo
            // 
            this.labelInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelInfo.Location = new System.Drawing.Point(0, 152);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
            this.labelInfo.Size = new System.Drawing.Size(528, 152);
            this.labelInfo.TabIndex = 16;
            this.labelInfo.Text = "Info";
            this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelInfo.Click += new System.EventHandler(this.labelUserAction_Click);
            // 
            // UserPasswordPage
            // 
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.textBoxDomain);
            this.Controls.Add(this.labelDomain);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxUser);
            this.Controls.Add(this.labelUser);
            this.Name = "UserPasswordPage";
            this.Size = new System.Drawing.Size(528, 304);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        /// <summary>
        /// Neuen Text auf das Formular setzen 
        /// </summary>
        protected override void OnNewLanguage()
        {
            base.OnNewLanguage();

            //Form
            pagedPlugIn.Text = Resource.GetString( ResourceKey.LogonTitel );

            labelUser.Text = Resource.GetString( ResourceKey.UserNameLabel );
            labelDomain.Text = Resource.GetString( ResourceKey.DomainLabel );
            labelPassword.Text = Resource.GetString( ResourceKey.PasswordLabel );

            ShowSystemInfo();
        }

        /// <summary>
        /// Start der Seite: Text auf das Formular setzen 
        /// </summary>
        protected override void OnStartEvents()
        {
            // Prefills the current user's name and selects all of it, so typing replaces it; with
            // no current user the box is emptied.
            UserInformation user = AuthenticationManager.Instance.CurrentUser;
            if( user != null )
            {
                this.textBoxUser.Text = user.Name;
                this.textBoxUser.SelectAll();
            }
            else
            {
                this.textBoxUser.Text = string.Empty;
            }
            Password = string.Empty;

            AdjustForState();
        }

        /// <summary>
        /// Ende der Seite: Passwort loeschen 
        /// </summary>
        protected override void OnStopEvents()
        {
            Password = string.Empty;
        }

        /// <summary>
        /// Reads and writes the password box text; setting it to empty is how the page discards the
        /// password.
        /// </summary>
        private string Password
        {
            get { return textBoxPassword.Text; }
            set { textBoxPassword.Text = value; }
        }

        protected override void CreateSoftKeyBar()
        {
            if( !Visible )
                return;

            //We keep the old module name
            SoftKeyBar sb = new SoftKeyBar( pagedPlugIn.ModuleName, "" );

            if( AuthenticationManager.Instance.IsDefaultLogonAllowed )
            {
                sb.SetButton( 0, this.CreateSK( LogonDisplay.MP.LogOnDefaultUser, 0 ) );
            }

            // Unlike the role list, this page adds ChangePassword whatever user is typed.
            sb.SetButton( 1, this.CreateSK( LogonDisplay.MP.ChangePassword, 0 ) );//1:ChangePassword

            sb.SetButton( 5, CreateSK( LogonDisplay.RenamedHmiMP.LogOn, 0 ) ); //5:LogOn
            sb.SetButton( 6, CreateSK( LogonDisplay.HmiMP.Cancel, 0 ) ); //6:Cancel

            // Now set softkeys to PlugIn's SoftKeyBar.
            SetSoftKeyBar( sb );

            ShowSystemInfo();
        }

        /// <summary>
        /// Always starts with the Caps Lock warning. The lock notice follows, then the change hint
        /// when the typed user name is not the current user. Soft-key descriptions come last. The
        /// typed name is read only when this runs, on a language change or a soft-key rebuild; no
        /// handler here reruns it while the user types.
        /// </summary>
        private void ShowSystemInfo()
        {
            if( !Visible )
                return;

            StringBuilder infoString = new StringBuilder();
            infoString.Append( Resource.GetString( ResourceKey.CapsLockWarning ) );
            infoString.Append( Environment.NewLine );
            if( AuthenticationManager.Instance.IsLocked )
            {
                infoString.Append( Resource.GetString( ResourceKey.LockInfo ) );
                infoString.Append( Environment.NewLine );
            }
            if( !AuthenticationManager.Instance.IsCurrentUser( this.textBoxUser.Text ) )
            {
                infoString.Append( Resource.GetString( ResourceKey.ChangeLogonHint ) );
                infoString.Append( Environment.NewLine );
            }

            if( SoftKeyBar != null && SoftKeyBar.IsDynamic )
            {
                foreach( SoftKeyButton sk in SoftKeyBar.Buttons )
                {
                    if( sk != null )
                    {
                        string info = this.CreateSKInfo( sk );
                        if( info != string.Empty )
                        {
                            infoString.Append( Environment.NewLine );
                            infoString.Append( info );
                        }
                    }
                }
            }

            this.labelInfo.Text = infoString.ToString();
        }

        /// <summary>
        /// Returns true only when LogonUser does not throw. A KrcSecurityException is reported and
        /// gives false, so the page stays open.
        /// </summary>
        public override bool Apply()
        {
            try
            {
                LogonUser( this.textBoxUser.Text, Password, this.textBoxDomain.Text );
                return true;
            }
            catch( KrcSecurityException ex )
            {
                TheLogOnPlugIn.SendKrcSecurityError( ex );
                return false;
            }
            finally
            {
                // Clears the password on success and on failure.
                Password = string.Empty;
            }
        }

        public override bool Cancel()
        {
            return true;
        }

        #region Event connection
        /// <summary>
        /// Shared click handler for the labels; focusing the page takes focus away from the text
        /// boxes.
        /// </summary>
        private void labelUserAction_Click( object sender, EventArgs e )
        {
            Focus();
        }
        #endregion
	}

    /// <summary>
    /// Text box used for the three fields: Up and Down are not handled as input, and one property
    /// switches it between editable and read-only.
    /// </summary>
    internal class EasySelectTextBox : TextBox
    {
        protected override bool IsInputKey( Keys keyData )
        {
            // Only plain Up and Down are refused, so the containing controls handle them as dialog
            // keys; with a modifier, such as Shift+Up, the key still goes to the base check.
            if( keyData == Keys.Up || keyData == Keys.Down )
                return false;
            return base.IsInputKey( keyData );
        }

        /// <summary>
        /// Reads the Selectable control style. Setting it also keeps ReadOnly, back colour and
        /// TabStop in step: editable, window colour and tab stop when true; read-only, control
        /// colour and no tab stop when false.
        /// </summary>
        public bool Selectable
        {
            get { return GetStyle( ControlStyles.Selectable ); }
            set
            {
                SetStyle( ControlStyles.Selectable, value );
                if( value )
                {
                    this.ReadOnly = false;
                    this.BackColor = SystemColors.Window;
                    this.TabStop = true;
                }
                else
                {
                    this.ReadOnly = true;
                    this.BackColor = SystemColors.Control;
                    this.TabStop = false;
                }
            }
        }
    }
}
