/*
 * Shows a form for changing a Windows account password. OnStartEvents fills in the user name from
 * the selected or current user, sets the domain to the machine name and clears the password boxes.
 * It then calls AdjustForState, which refreshes the label texts and soft keys. Apply checks the
 * new password and calls WindowsUserAccess.ChangePassword, and KrcSecurityException failures are
 * passed back to the plugin. Apply and OnStopEvents both empty the password boxes, so typed
 * passwords do not stay on the page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.KrcSecurity;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.PlugIn;

namespace BelneVel.LogOn.Display
{
	/// <summary>
	/// Summary description for ChangePasswordPage.
	/// </summary>
	public class ChangePasswordPage : LogOnPageBase
	{
		private EasySelectTextBox textBoxDomain;
		private System.Windows.Forms.Label labelDomain;
		private System.Windows.Forms.Label labelUser;
		private EasySelectTextBox textBoxOldPassword;
		private System.Windows.Forms.Label labelOldPassword;
		private EasySelectTextBox textBoxUserName;
		private EasySelectTextBox textBoxNewPassword;
		private System.Windows.Forms.Label labelNewPassword;
		private EasySelectTextBox textBoxConfirmNewPassword;
		private System.Windows.Forms.Label labelConfirmNewPassword;
		/// <summary>
		/// Filled by ShowSystemInfo with the caps lock warning plus one help line per soft key.
		/// </summary>
		private System.Windows.Forms.Label labelInfo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// For mapping inside designer only.
		/// </summary>
		public ChangePasswordPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// For real use.
		/// </summary>
		internal ChangePasswordPage( Page keyOfPage, LogonDisplay parent )
			: base( keyOfPage, parent )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			this.textBoxDomain = new EasySelectTextBox();
			this.labelDomain = new System.Windows.Forms.Label();
			this.textBoxOldPassword = new EasySelectTextBox();
			this.labelOldPassword = new System.Windows.Forms.Label();
			this.textBoxUserName = new EasySelectTextBox();
			this.labelUser = new System.Windows.Forms.Label();
			this.textBoxNewPassword = new EasySelectTextBox();
			this.labelNewPassword = new System.Windows.Forms.Label();
			this.textBoxConfirmNewPassword = new EasySelectTextBox();
			this.labelConfirmNewPassword = new System.Windows.Forms.Label();
			this.labelInfo = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// textBoxDomain
			// 
			this.textBoxDomain.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.textBoxDomain.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxDomain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxDomain.Location = new System.Drawing.Point(16, 64);
			this.textBoxDomain.Name = "textBoxDomain";
			this.textBoxDomain.Selectable = true;
			this.textBoxDomain.Size = new System.Drawing.Size(456, 20);
			this.textBoxDomain.TabIndex = 2;
			// 
			// labelDomain
			// 
			this.labelDomain.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.labelDomain.Location = new System.Drawing.Point(16, 48);
			this.labelDomain.Name = "labelDomain";
			this.labelDomain.Size = new System.Drawing.Size(456, 16);
			this.labelDomain.TabIndex = 15;
			this.labelDomain.Text = "Logon to:";
			this.labelDomain.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// textBoxOldPassword
			// 
			this.textBoxOldPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.textBoxOldPassword.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxOldPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxOldPassword.Location = new System.Drawing.Point(16, 104);
			this.textBoxOldPassword.Name = "textBoxOldPassword";
			this.textBoxOldPassword.PasswordChar = '*';
			this.textBoxOldPassword.Selectable = true;
			this.textBoxOldPassword.Size = new System.Drawing.Size(456, 20);
			this.textBoxOldPassword.TabIndex = 3;
			// 
			// labelOldPassword
			// 
			this.labelOldPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.labelOldPassword.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.labelOldPassword.Location = new System.Drawing.Point(16, 88);
			this.labelOldPassword.Name = "labelOldPassword";
			this.labelOldPassword.Size = new System.Drawing.Size(456, 16);
			this.labelOldPassword.TabIndex = 14;
			this.labelOldPassword.Text = "Old Password:";
			this.labelOldPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBoxUserName
			// 
			this.textBoxUserName.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.textBoxUserName.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxUserName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxUserName.Location = new System.Drawing.Point(16, 24);
			this.textBoxUserName.Name = "textBoxUserName";
			this.textBoxUserName.Selectable = true;
			this.textBoxUserName.Size = new System.Drawing.Size(456, 20);
			this.textBoxUserName.TabIndex = 1;
			// 
			// labelUser
			// 
			this.labelUser.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.labelUser.Location = new System.Drawing.Point(16, 8);
			this.labelUser.Name = "labelUser";
			this.labelUser.Size = new System.Drawing.Size(456, 16);
			this.labelUser.TabIndex = 12;
			this.labelUser.Text = "User Name:";
			this.labelUser.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// textBoxNewPassword
			// 
			this.textBoxNewPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.textBoxNewPassword.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxNewPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxNewPassword.Location = new System.Drawing.Point(16, 144);
			this.textBoxNewPassword.Name = "textBoxNewPassword";
			this.textBoxNewPassword.PasswordChar = '*';
			this.textBoxNewPassword.Selectable = true;
			this.textBoxNewPassword.Size = new System.Drawing.Size(456, 20);
			this.textBoxNewPassword.TabIndex = 4;
			// 
			// labelNewPassword
			// 
			this.labelNewPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.labelNewPassword.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.labelNewPassword.Location = new System.Drawing.Point(16, 128);
			this.labelNewPassword.Name = "labelNewPassword";
			this.labelNewPassword.Size = new System.Drawing.Size(456, 16);
			this.labelNewPassword.TabIndex = 17;
			this.labelNewPassword.Text = "New Password:";
			this.labelNewPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBoxConfirmNewPassword
			// 
			this.textBoxConfirmNewPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.textBoxConfirmNewPassword.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxConfirmNewPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.textBoxConfirmNewPassword.Location = new System.Drawing.Point(16, 184);
			this.textBoxConfirmNewPassword.Name = "textBoxConfirmNewPassword";
			this.textBoxConfirmNewPassword.PasswordChar = '*';
			this.textBoxConfirmNewPassword.Selectable = true;
			this.textBoxConfirmNewPassword.Size = new System.Drawing.Size(456, 20);
			this.textBoxConfirmNewPassword.TabIndex = 5;
			// 
			// labelConfirmNewPassword
			// 
			this.labelConfirmNewPassword.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.labelConfirmNewPassword.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.labelConfirmNewPassword.Location = new System.Drawing.Point(16, 168);
			this.labelConfirmNewPassword.Name = "labelConfirmNewPassword";
			this.labelConfirmNewPassword.Size = new System.Drawing.Size(456, 16);
			this.labelConfirmNewPassword.TabIndex = 19;
			this.labelConfirmNewPassword.Text = "Confirm new Password:";
			this.labelConfirmNewPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelInfo
			// 
			this.labelInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.labelInfo.Location = new System.Drawing.Point(0, 216);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Padding = new System.Windows.Forms.Padding(16, 8, 16, 8);
			this.labelInfo.Size = new System.Drawing.Size(488, 88);
			this.labelInfo.TabIndex = 26;
			this.labelInfo.Text = "Info";
			this.labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ChangePasswordPage
			// 
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.textBoxConfirmNewPassword);
			this.Controls.Add(this.labelConfirmNewPassword);
			this.Controls.Add(this.textBoxNewPassword);
			this.Controls.Add(this.labelNewPassword);
			this.Controls.Add(this.textBoxDomain);
			this.Controls.Add(this.labelDomain);
			this.Controls.Add(this.textBoxOldPassword);
			this.Controls.Add(this.labelOldPassword);
			this.Controls.Add(this.textBoxUserName);
			this.Controls.Add(this.labelUser);
			this.Name = "ChangePasswordPage";
			this.Size = new System.Drawing.Size(488, 304);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region IKrl2Page Member

		/// <summary>
		/// Called when the applications language was changed.
		/// </summary>
		protected override void OnNewLanguage()
		{
			base.OnNewLanguage();
			// Sets the window title of the hosting plugin, not a control on this page.
			this.pagedPlugIn.Text = Resource.GetString( ResourceKey.ChangePasswordTitel );
			this.labelUser			.Text = Resource.GetString( ResourceKey.UserNameLabel );
			this.labelDomain		.Text = Resource.GetString( ResourceKey.DomainLabel );
			this.labelOldPassword	.Text = Resource.GetString( ResourceKey.OldPasswordLabel );
			this.labelNewPassword	.Text = Resource.GetString( ResourceKey.NewPasswordLabel );
			this.labelConfirmNewPassword.Text = Resource.GetString( ResourceKey.ConfirmNewPasswordLabel );
			// ShowSystemInfo returns at once while the page is invisible, so the info text is only
			// rebuilt for a shown page.
			this.ShowSystemInfo();
		}

		#endregion

		#region IPlugInPage Member

		/// <summary>
		/// Initializes all control variables for showing the page.
		/// </summary>
		protected override void OnStartEvents()
		{
			// A user chosen elsewhere in the plugin takes priority; if there is none, the
			// currently logged-on user is used and the name stays editable.
			UserInformation ui = this.TheLogOnPlugIn.CurrentlySelectedUser;
			if( ui == null )
			{
				ui				= AuthenticationManager.Instance.CurrentUser;
				this.textBoxUserName.Selectable = true;
			}
			else
			{
				// A preselected user name is locked, and focus moves forward in tab order past the
				// name box.
				this.textBoxUserName.Selectable = false;
				this.SelectNextControl( this.textBoxUserName, true, true, true, true );
			}
			// ui can still be null when nobody is logged on, which leaves the name box empty.
			if( ui != null )
			{
				this.textBoxUserName	.Text = ui.Name;
			}
			else
				this.textBoxUserName	.Text = string.Empty;

			this.textBoxOldPassword	.Text = string.Empty;
			this.textBoxNewPassword	.Text = string.Empty;
			this.textBoxConfirmNewPassword	.Text = string.Empty;
			// Defaults to the local machine name, but the box stays editable, so Apply uses
			// whatever is typed there.
			this.textBoxDomain		.Text = System.Environment.MachineName;
			// AdjustForState runs OnNewLanguage and then CreateSoftKeyBar, so texts and soft keys
			// are refreshed every time the page starts.
			this.AdjustForState();
		}

		/// <summary>
		/// Uninitializes all controls variables for page sensible data.
		/// </summary>
		protected override void OnStopEvents()
		{
			// Only the password boxes are cleared; the user name and domain are left as they are.
			this.textBoxOldPassword	.Text = string.Empty;
			this.textBoxNewPassword	.Text = string.Empty;
			this.textBoxConfirmNewPassword	.Text = string.Empty;
		}

		/// <summary>
		/// Initializes the info window on this page.
		/// </summary>
		private void ShowSystemInfo()
		{
			// No changes to an invisible page.
			if( !base.Visible ) return;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append( Resource.GetString( ResourceKey.CapsLockWarning ) );
			sb.Append( Environment.NewLine );

			// Help lines are listed only for a dynamic bar, and keys for which CreateSKInfo
			// returns an empty string are skipped.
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

		/// <summary>
		/// Recreates the soft keys bar.
		/// </summary>
		protected override void CreateSoftKeyBar()
		{
			// No changes to an invisible page.
			if( !base.Visible ) return;

			// Slot 5 gets OK (procID 5001) and slot 6 gets Cancel (procID 5002), as mapped by
			// CreateSK for HMI keys.
			SoftKeyBar sk = new SoftKeyBar( this.pagedPlugIn.ModuleName, string.Empty );

			// Change password.
			sk.SetButton( 5, this.CreateSK( LogonDisplay.HmiMP.OK, 0 ) );

			sk.SetButton( 6, this.CreateSK( LogonDisplay.HmiMP.Cancel,	0));

			base.SetSoftKeyBar( sk );
			this.ShowSystemInfo();
		}

		#endregion

		#region ILogOnPage Members

		/// <summary>
		/// Use this method for saving the changes made
		/// on this page. (e.g. user information has changed.)
		/// </summary>
		/// <returns>
		/// True if the execution was successfull.
		/// False otherwise.
		/// </returns>
		public override bool Apply()
		{
			// The outer finally runs on every exit, including the early returns and exceptions, so
			// the password boxes are always emptied.
			try
			{
				try
				{
					// String comparison is case-sensitive, so "Abc" against "abc" returns false
					// without calling ChangePassword.
					if( this.textBoxNewPassword.Text != this.textBoxConfirmNewPassword.Text )
					{
						this.TheLogOnPlugIn.LogOnDisplayMessageHelper.SendInfo( Errors.errNewPasswordDifferent );
						return false;
					}

					// This one fixed value is reported as a failed change for the typed user name.
					if( this.textBoxNewPassword.Text == "<default-password>" )
					{
						this.TheLogOnPlugIn.LogOnDisplayMessageHelper.SendInfo( Errors.errChangePasswordFailed, this.textBoxUserName.Text );
						return false;
					}

					// Returns true only if ChangePassword returns normally; exceptions other than
					// KrcSecurityException leave Apply.
					WindowsUserAccess.ChangePassword( this.textBoxUserName.Text, this.textBoxOldPassword.Text, this.textBoxDomain.Text, this.textBoxNewPassword.Text );
					return true;
				}
				catch( KrcSecurityException krcSecurityException )
				{
					// Sets up additional information to the user.
					UserInformation ui = this.TheLogOnPlugIn.CurrentlySelectedUser;
					// Without a selected user, the typed name is used for both name arguments and
					// 0 for the third.
					if( ui == null ) ui = new UserInformation( this.textBoxUserName.Text, this.textBoxUserName.Text, 0 );

					// Sends a controlled KrcSecurityException.
					this.TheLogOnPlugIn.SendKrcSecurityError(
						new KrcSecurityException(
						ui,
						krcSecurityException.ExceptionType ) );

					// Only the ExceptionType of the caught exception is kept in the exception that
					// is re-sent.
					return false;
				}
			}
			finally
			{
				// Clean all protected/sensible data.
				this.textBoxOldPassword	.Text = string.Empty;
				this.textBoxNewPassword	.Text = string.Empty;
				this.textBoxConfirmNewPassword	.Text = string.Empty;
			}
		}

		/// <summary>
		/// Call this method after the "Close" softkey was pressed.
		/// But there was no forwarding to the next page. (like in "new login"-mode)
		/// </summary>
		/// <returns>
		/// True if the execution was successfull.
		/// False otherwise.
		/// </returns>
		public override bool Cancel()
		{
			// Nothing needs undoing here, because OnStopEvents clears the password boxes.
			return true;
		}
		#endregion
	}
}
