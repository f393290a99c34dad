using System;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.KrcSecurity;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.PlugIn;

namespace BelneVel.LogOn.Display
{
	/// <summary>
	/// Summary description for LogonInfoPage.
	/// </summary>
	public class LogonInfoPage : LogOnPageBase
	{
		private UserInfoControl userInfoControl1;
		private System.Windows.Forms.Label labelInfo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// For mapping inside designer only.
		/// </summary>
		public LogonInfoPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// For real use.
		/// </summary>
		public LogonInfoPage( Page keyOfPage, LogonDisplay parent )
			: base( keyOfPage, parent )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The parent is set at run time only.
			if( !DesignMode )
			{
				this.userInfoControl1.ParentPlugin	= parent;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.userInfoControl1 = new UserInfoControl();
			this.labelInfo = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// userInfoControl1
			// 
			this.userInfoControl1.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.userInfoControl1.Location = new System.Drawing.Point(16, 8);
			this.userInfoControl1.Name = "userInfoControl1";
			this.userInfoControl1.ParentPlugin = null;
			this.userInfoControl1.Size = new System.Drawing.Size(504, 88);
			this.userInfoControl1.TabIndex = 2;
			this.userInfoControl1.TabStop = false;
			this.userInfoControl1.Click += new System.EventHandler(this.labelInfo_Click);
			// 
			// labelInfo
			// 
			this.labelInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.labelInfo.Location = new System.Drawing.Point(0, 104);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
			this.labelInfo.Size = new System.Drawing.Size(536, 184);
			this.labelInfo.TabIndex = 26;
			this.labelInfo.Text = "Info";
			this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.labelInfo.Click += new System.EventHandler(this.labelInfo_Click);
			// 
			// LogonInfoPage
			// 
			this.Controls.Add( labelInfo );
			this.Controls.Add( this.userInfoControl1 );
			this.Name = "LogonInfoPage";
			this.Size = new System.Drawing.Size(536, 288);
			this.ResumeLayout(false);

		}
		#endregion

		#region IKrl2Page Member

		/// <summary>
		/// Called when the applications language was changed.
		/// </summary>
		protected override void OnNewLanguage()
		{
			base.OnNewLanguage();
			this.pagedPlugIn.Text		= Resource.GetString( ResourceKey.LogonTitel );
			// Which logon info text is shown depends on whether list logon is allowed.
			this.userInfoControl1.ShowLogonInfoText( AuthenticationManager.Instance.IsListLogonAllowed );
			this.ShowSystemInfo();
		}

		#endregion

		#region IPlugInPage Member

		/// <summary>
		/// Recreates the soft keys bar.
		/// </summary>
		protected override void CreateSoftKeyBar()
		{
			SoftKeyBar sk = new SoftKeyBar( this.pagedPlugIn.ModuleName, string.Empty );

			// Without a logged-on user, only the default logon (slot 0), the logon page (slot 3)
			// and problem solving (slot 5) can be offered.
			if( AuthenticationManager.Instance.CurrentUser == null )
			{
				if( AuthenticationManager.Instance.IsDefaultLogonAllowed )
				{
					sk.SetButton( 0, CreateSK( LogonDisplay.MP.LogOnDefaultUser,	0) );
				}

				if( AuthenticationManager.Instance.AnnouncedUser != null )
				{
					sk.SetButton( 3, this.CreateSK( LogonDisplay.MP.LogOnAnnouncedUser, 0) );
				}

				if( AuthenticationManager.Instance.IsInteractivLogonAllowed )
				{
					sk.SetButton( 5, CreateSK( LogonDisplay.MP.LogOnInteractiv, 0 ) );
				}
			}
			else
			{
				if( AuthenticationManager.Instance.IsDefaultLogonAllowed )
				{
					// Slot 0 is left empty when the default user is already logged on.
					if( !AuthenticationManager.Instance.IsDefaultUser( AuthenticationManager.Instance.CurrentUser ) )
					{
						sk.SetButton( 0, CreateSK( LogonDisplay.MP.LogOnDefaultUser, 0 ) );
					}
				}
				else
				{
					// When default logon is not allowed, slot 0 logs on the default user directly,
					// using user mode 10 and not 0.
					sk.SetButton( 0, CreateSK( LogonDisplay.MP.LogOnDefaultUser, 10 ) );
				}

				// Close (slot 6) and LogOff (slot 2) appear only while the controller is
				// unlocked. LogOff is never offered to the default user.
				if( !AuthenticationManager.Instance.IsLocked )
				{
					if( AuthenticationManager.Instance.CurrentUser != null )
					{
						sk.SetButton( 6, CreateSK( LogonDisplay.HmiMP.Close, 0 ) );

						if( !AuthenticationManager.Instance.IsDefaultUser( AuthenticationManager.Instance.CurrentUser ) )
						{
							sk.SetButton( 2, CreateSK( LogonDisplay.MP.LogOff, 0 ) );
						}
					}
				}

				if( AuthenticationManager.Instance.AnnouncedUser != null )
				{
					sk.SetButton( 3, this.CreateSK( LogonDisplay.MP.LogOnAnnouncedUser, 0 ) );
				}

				if( AuthenticationManager.Instance.IsInteractivLogonAllowed )
				{
					sk.SetButton( 5, CreateSK( LogonDisplay.MP.LogOnInteractiv, 0 ) );
				}
			}

			// The bar is set before ShowSystemInfo, because the help lines are read from
			// this.SoftKeyBar.
			base.SetSoftKeyBar( sk );
			this.ShowSystemInfo();
		}

		/// <summary>
		/// Initializes the info window on this page.
		/// </summary>
		private void ShowSystemInfo()
		{
			// No info to an invisible page.
			if( !base.Visible ) return;

			System.Text.StringBuilder sb;
			// The first line is the lock notice while locked, and otherwise the hint on changing
			// the logon.
			if( AuthenticationManager.Instance.IsLocked )
				sb = new System.Text.StringBuilder( Resource.GetString( ResourceKey.LockInfo ) );
			else 
				sb = new System.Text.StringBuilder( Resource.GetString( ResourceKey.ChangeLogonHint ) );

			sb.Append( Environment.NewLine );

			if( this.SoftKeyBar != null && this.SoftKeyBar.IsDynamic )
			{
				foreach( SoftKeyButton sk in this.SoftKeyBar.Buttons )
				{
					if( sk != null )
					{
						string skInfo = this.CreateSKInfo( sk );
						if( skInfo != string.Empty )
						{
							sb.Append( Environment.NewLine );
							sb.Append( skInfo );
						}
					}
				}
			}

			this.labelInfo.Text = sb.ToString();
		}
		#endregion

		#region ILogOnPage Members

		/// <summary>
		/// Apply this page.
		/// </summary>
		/// <returns></returns>
		public override bool Apply()
		{
			return true;
		}

		/// <summary>
		/// Cancels this page.
		/// </summary>
		/// <returns></returns>
		public override bool Cancel()
		{
			return true;
		}

		#endregion

		private void labelInfo_Click(object sender, System.EventArgs e)
		{
			// Clicks on the info label or the user info control move focus to the page itself.
			this.Focus();
		}

		protected override void OnStartEvents()
		{
			// Each start rebuilds the texts and the softkey bar from the current logon state.
			this.AdjustForState();
		}
	}
}
