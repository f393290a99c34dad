/*
 * Provides the log-on page where the user picks a role from a list and, if that role needs a
 * password, enters it in a panel that appears when asked for. OnStartEvents binds the list to
 * AuthenticationManager.Instance.WellKnownUserList, selects the current user and hides the panel.
 * Each change of selection updates the plug-in's selected user, the soft keys and the info text.
 * Apply is a two-step action for password roles: the first call reveals the panel and returns
 * false, and the next call logs on. Cancel first closes an open panel before it lets the page go.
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
	public class UserListPage : LogOnPageBase
	{
        /// <summary>
        /// Docked at the bottom; ShowSystemInfo rewrites its text with hints and soft-key
        /// descriptions.
        /// </summary>
        private System.Windows.Forms.Label labelInfo;
        private TextBox textBoxPassword;
        private Label labelPassword;
        private Label labelUserAction;
        private ListBox listBoxRoles;
        /// <summary>
        /// Holds the password label and box; hidden except between the two Apply steps for a
        /// password role.
        /// </summary>
        private Panel panelPassword;

		private System.ComponentModel.Container components = null;

        public UserListPage()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        internal UserListPage( Page keyOfPage, LogonDisplay parent )
            : base( keyOfPage, parent )
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Binds the roles list to the well-known users; only the active page binds, so an inactive
        /// page keeps its current items.
        /// </summary>
        private void InitUserList()
        {
            if( DesignMode )
                return;

            if( this.IsActivePage )
            {
                // Once bound, with no ValueMember set, SelectedValue returns the selected
                // UserInformation itself, which the rest of the page casts with "as".
                this.listBoxRoles.DataSource = AuthenticationManager.Instance.WellKnownUserList;
                this.listBoxRoles.DisplayMember = "DisplayName";
            }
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
            this.labelInfo = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.labelUserAction = new System.Windows.Forms.Label();
            this.listBoxRoles = new System.Windows.Forms.ListBox();
            this.panelPassword = new System.Windows.Forms.Panel();
            this.panelPassword.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelInfo.Location = new System.Drawing.Point(0, 192);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
            this.labelInfo.Size = new System.Drawing.Size(472, 128);
            this.labelInfo.TabIndex = 25;
            this.labelInfo.Text = "Info";
            this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelInfo.Click += new System.EventHandler(this.panelPassword_Click);
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxPassword.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.textBoxPassword.Location = new System.Drawing.Point(0, 20);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(440, 20);
            this.textBoxPassword.TabIndex = 3;
            this.textBoxPassword.Leave += new System.EventHandler(this.textBoxPassword_Leave);
            // 
            // labelPassword
            // 
            this.labelPassword.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelPassword.Location = new System.Drawing.Point(0, 0);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(440, 16);
            this.labelPassword.TabIndex = 23;
            this.labelPassword.Text = "Password:";
            this.labelPassword.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.labelPassword.Click += new System.EventHandler(this.panelPassword_Click);
            // 
            // labelUserAction
            // 
            this.labelUserAction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelUserAction.Location = new System.Drawing.Point(16, 8);
            this.labelUserAction.Name = "labelUserAction";
            this.labelUserAction.Size = new System.Drawing.Size(440, 16);
            this.labelUserAction.TabIndex = 17;
            this.labelUserAction.Text = "Select new role:";
            this.labelUserAction.Click += new System.EventHandler(this.panelPassword_Click);
            // 
            // listBoxRoles
            // 
            this.listBoxRoles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxRoles.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listBoxRoles.Items.AddRange( new object[] {
            "Operator",
            "Programmer",
            "Expert Programmer",
            "Maintenance",
            "SafetyMaintenance",
            "KrcAdministrator"} );
            this.listBoxRoles.Location = new System.Drawing.Point(16, 32);
            this.listBoxRoles.Name = "listBoxRoles";
            this.listBoxRoles.ScrollAlwaysVisible = true;
            this.listBoxRoles.Size = new System.Drawing.Size(440, 93);
            this.listBoxRoles.TabIndex = 1;
            this.listBoxRoles.SelectedIndexChanged += new System.EventHandler(this.listBoxRoles_SelectedIndexChanged);
            // 
            // panelPassword
            // 
            this.panelPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelPassword.Controls.Add(this.textBoxPassword);
            this.panelPassword.Controls.Add(this.labelPassword);
            this.panelPassword.Location = new System.Drawing.Point(16, 136);
            this.panelPassword.Name = "panelPassword";
            this.panelPassword.Size = new System.Drawing.Size(440, 40);
            this.panelPassword.TabIndex = 2;
            this.panelPassword.Click += new System.EventHandler(this.panelPassword_Click);
            // 
            // UserListPage
            // 
            this.Controls.Add(this.panelPassword);
            this.Controls.Add(this.listBoxRoles);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.labelUserAction);
            this.Name = "UserListPage";
            this.Size = new System.Drawing.Size(472, 320);
            this.panelPassword.ResumeLayout(false);
            this.panelPassword.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Neuen Text auf das Formular setzen 
        /// </summary>
        protected override void OnNewLanguage()
        {
            base.OnNewLanguage();

            //Form
            pagedPlugIn.Text = Resource.GetString( ResourceKey.LogonBySelectionTitel );
            // Relabels the controls for the current language, then rebinds the list and rebuilds
            // the info text so both match.
            labelUserAction.Text = Resource.GetString( ResourceKey.SelectUserLabel );
            labelPassword.Text = Resource.GetString( ResourceKey.PasswordLabel );

            InitUserList();
            ShowSystemInfo();
        }

        protected override void CreateSoftKeyBar()
        {
            if( !Visible )
                return;

            // The ChangePassword key is left out when the selected role signs in with its password
            // automatically.
            UserInformation selectedUser = listBoxRoles.SelectedValue as UserInformation;

            //We keep the old module name
            SoftKeyBar sb = new SoftKeyBar( pagedPlugIn.ModuleName, "" );

            if( AuthenticationManager.Instance.IsDefaultLogonAllowed )
            {
                // Slot 0 appears only while default log-on is allowed; the slot stays empty
                // otherwise.
                sb.SetButton( 0, this.CreateSK( LogonDisplay.MP.LogOnDefaultUser, 0 ) );
            }
            if( selectedUser == null || selectedUser.UsePasswordAutomaticaly == false )
            {
                sb.SetButton( 1, this.CreateSK( LogonDisplay.MP.ChangePassword, 0 ) );//1:ChangePassword
            }

            sb.SetButton( 5, CreateSK( LogonDisplay.RenamedHmiMP.LogOn, 0 ) ); //5:LogOn
            sb.SetButton( 6, CreateSK( LogonDisplay.HmiMP.Cancel, 0 ) ); //6:Cancel

            // Now set softkeys to PlugIn's SoftKeyBar.
            SetSoftKeyBar( sb );

            // Rebuilt after SetSoftKeyBar so the info text lists the keys that are now set.
            ShowSystemInfo();
        }

        /// <summary>
        /// Builds the info text in a fixed order. The password and Caps Lock notes come first, and
        /// only for a role that needs a password. The lock notice follows, then the hint that
        /// logging on changes the user. Each non-empty soft-key description comes last, each on a
        /// new line. Example: locked, with an automatic-password role that is not the current user,
        /// gives LockInfo, newline, ChangeLogonHint, newline.
        /// </summary>
        private void ShowSystemInfo()
        {
            if( !Visible )
                return;

            StringBuilder infoString = new StringBuilder();

            UserInformation selectedUser = listBoxRoles.SelectedValue as UserInformation;

            if( selectedUser != null && selectedUser.UsePasswordAutomaticaly == false )
            {
                infoString.Append( Resource.GetString( ResourceKey.PasswordRequiredInfo ) );
                infoString.Append( Resource.GetString( ResourceKey.CapsLockWarning ) );
                infoString.Append( Environment.NewLine );
            }
            if( AuthenticationManager.Instance.IsLocked )
            {
                infoString.Append( Resource.GetString( ResourceKey.LockInfo ) );
                infoString.Append( Environment.NewLine );
            }
            if( selectedUser != null )
            {
                if( AuthenticationManager.Instance.IsCurrentUser( selectedUser ) == false )
                {
                    infoString.Append( Resource.GetString( ResourceKey.ChangeLogonHint ) );
                    infoString.Append( Environment.NewLine );
                }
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
        /// Matches list entries to the current user by Name only. There is no break, so if two
        /// entries share a name the last one is selected. If nothing matches, the first entry is
        /// selected.
        /// </summary>
        private void SelectCurrentUser()
        {
            UserInformation curUser = AuthenticationManager.Instance.CurrentUser;

            if( curUser != null )
            {
                for( int i = 0; i < listBoxRoles.Items.Count; i++ )
                {
                    UserInformation cbUser = (listBoxRoles.Items[i] as UserInformation);
                    if( cbUser != null && curUser.Name == cbUser.Name )
                    {
                        listBoxRoles.SelectedIndex = i;
                    }
                }
            }

            if( listBoxRoles.SelectedIndex == -1 )
                listBoxRoles.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true only when the page may close. A null role returns true without logging on.
        /// An automatic-password role logs on at once. For a password role, a hidden panel is first
        /// shown and false is returned; with the panel showing, the typed password is used.
        /// </summary>
        public override bool Apply()
        {
            UserInformation role = listBoxRoles.SelectedValue as UserInformation;
            try
            {
                try
                {
                    if( role != null )
                    {
                        if( role.UsePasswordAutomaticaly )
                        {
                            LogonUser( role );
                        }
                        else
                        {
                            if( panelPassword.Visible )
                            {
                                LogonUser( role.Name, this.textBoxPassword.Text );

                                // Reached only if LogonUser did not throw, so a failed log-on
                                // leaves the panel open for another try.
                                panelPassword.Visible = false;
                                listBoxRoles.Select();
                            }
                            else
                            {
                                textBoxPassword.Text = string.Empty;

                                panelPassword.Visible = true;
                                panelPassword.Select();
                                textBoxPassword.Select();
                                ShowSystemInfo();
                                // The finally block still runs and clears the box again before the
                                // caller sees false.
                                return false;
                            }
                        }
                    }
                }
                catch( KrcSecurityException ex )
                {
                    // A wrong password is reported as a plain info message. Any other security
                    // error goes to the plug-in's general error reporting.
                    if( ex.ExceptionType == KrcSecurityException.ExceptionTypes.InvalidUserPassword )
                    {
                        TheLogOnPlugIn.LogOnDisplayMessageHelper.SendInfo( Errors.errWrongPassword );
                    }
                    else
                        TheLogOnPlugIn.SendKrcSecurityError( ex );
                    return false;
                }
            }
            finally
            {
                // Clears the password on every exit: success, failure or the first step.
                textBoxPassword.Text = string.Empty;
            }
            return true;
        }

        /// <summary>
        /// Returns false while the password panel is open, so the first Cancel only closes the
        /// panel and returns to the list; the next Cancel returns true.
        /// </summary>
        public override bool Cancel()
        {
            if( panelPassword.Visible )
            {
                panelPassword.Visible = false;
                listBoxRoles.Select();

                return false;
            }
            return true;
        }

        #region Event connection
        /// <summary>
        /// Resets the page for each start: binds the list, selects the current user, and clears and
        /// hides the password panel.
        /// </summary>
        protected override void OnStartEvents()
        {
            InitUserList();
            SelectCurrentUser();
            this.textBoxPassword.Text = string.Empty;
            this.panelPassword.Visible = false;

            AdjustForState();
        }

        protected override void OnStopEvents()
        {
            // Clears the typed password when the page stops.
            this.textBoxPassword.Text = string.Empty;
        }

        private void listBoxRoles_SelectedIndexChanged( object sender, System.EventArgs e )
        {
            UserInformation selectedUser = listBoxRoles.SelectedValue as UserInformation;

            if( selectedUser != null )
            {
                ShowSystemInfo();
            }
            // The plug-in is told of every selection, even null. The soft keys are rebuilt because
            // the ChangePassword key depends on the role.
            this.TheLogOnPlugIn.CurrentlySelectedUser = selectedUser;
            this.CreateSoftKeyBar();
        }

        /// <summary>
        /// Shared click handler for the labels and the panel. It moves focus from the password box
        /// to the page itself.
        /// </summary>
        private void panelPassword_Click( object sender, EventArgs e )
        {
            this.Focus();
        }

        /// <summary>
        /// Closes the panel only when focus stays inside this page, as when the user clicks another
        /// control on the page; if focus leaves the page, the panel stays open.
        /// </summary>
        private void textBoxPassword_Leave( object sender, System.EventArgs e)
        {
            if( ContainsFocus )
            {
                panelPassword.Visible = false;
                listBoxRoles.Select();
            }
        }
        #endregion
	}
}
