/*
 * Shows who is logged on, since when, and whether logon is external, in three labels inside a
 * docked group box. Assigning a non-null ParentPlugin calls ShowLogonInfoText(false), which reads
 * AuthenticationManager.Instance.CurrentUser and fills the labels from Resource strings keyed by
 * ResourceKey. Calling it again with shortForm true shows only the display name. The same file
 * also declares the ILogOnPage contract and the Page enum of page keys.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using BelneVel.KrcSecurity.AuthenticationManager;

using BelneVel.PlugIn;

#region Localization

namespace BelneVel.LogOn
{
  internal enum ResourceKey
  {
    LogonBySelectionTitel,
    LogonTitel,
    ChangePasswordTitel,
    PasswordLabel,
    OldPasswordLabel,
    NewPasswordLabel,
    ConfirmNewPasswordLabel,
    UserNameLabel,
    DomainLabel,
    LogonInformationLabel,
    SelectUserLabel,
    CurrentUserInfo,
    CurrentUserInfoShort,
    DefaultUserInfo,
    CapsLockWarning,
    ExternalLogonInfo,
    NoCurrentUserInfo,
    LogonTimeInfo,
    LockInfo,
    ChangeLogonHint,
    PasswordRequiredInfo,
    
    // State Info
    CmdInfoChangePassword,
    CmdInfoLogOnInteractiv,
    CmdInfoLogOnDefaultUser,
    CmdInfoLogOnAnnouncedUser,
    CmdInfoLogOff,
    CmdInfoLockSystem,
    CmdInfoLogOn,

    // Command Info
    CmdInfoOK,
    CmdInfoContinue,
    CmdInfoClose,
    CmdInfoCancel,
    CmdInfoApply
  }
}

#endregion

namespace BelneVel.LogOn.Display
{
	public interface ILogOnPage
	{
		// Abstract properties
		Page KeyOfPage
		{ get; }
		
		// Abstract methodes
		bool Apply();
		bool Cancel();
		void AdjustForState();
	}

  public enum Page
  {
    UserPassword,
    UserList,
    ChangePassword,
    LogonInfo
  }

  public class UserInfoControl : System.Windows.Forms.UserControl
  {
    private System.Windows.Forms.GroupBox groupBoxLogonInfo;
    private System.Windows.Forms.Label labelUser;
    private System.Windows.Forms.Label labelLogonTime;
    private System.Windows.Forms.Label labelExternalLogon;

    #region Members

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    /// <summary>
    /// Null until ParentPlugin is set; while it is null, ShowLogonInfoText returns without touching
    /// the labels.
    /// </summary>
    IPlugIn plugin = null;

    #endregion

    #region Constructor

    public UserInfoControl()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    public IPlugIn ParentPlugin
    {
      get
      {
        return plugin;
      }

      set
      {
        // A non-null plugin refreshes the labels at once in the long form; assigning null leaves
        // the current texts as they are.
        plugin = value;
        if(plugin!=null)
          ShowLogonInfoText(false);
      }
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if(disposing)
        if(components != null)
        {
          components.Dispose();
        }
      base.Dispose( disposing );
    }

    #endregion

    #region Generated Designer Code

    private void InitializeComponent()
    {
      this.groupBoxLogonInfo = new System.Windows.Forms.GroupBox();
      this.labelExternalLogon = new System.Windows.Forms.Label();
      this.labelUser = new System.Windows.Forms.Label();
      this.labelLogonTime = new System.Windows.Forms.Label();
      this.groupBoxLogonInfo.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupBoxLogonInfo
      // 
      this.groupBoxLogonInfo.Controls.Add(this.labelExternalLogon);
      this.groupBoxLogonInfo.Controls.Add(this.labelUser);
      this.groupBoxLogonInfo.Controls.Add(this.labelLogonTime);
      this.groupBoxLogonInfo.Dock = System.Windows.Forms.DockStyle.Fill;
      this.groupBoxLogonInfo.Location = new System.Drawing.Point(0, 0);
      this.groupBoxLogonInfo.Name = "groupBoxLogonInfo";
      this.groupBoxLogonInfo.Size = new System.Drawing.Size(488, 88);
      this.groupBoxLogonInfo.TabIndex = 3;
      this.groupBoxLogonInfo.TabStop = false;
      this.groupBoxLogonInfo.Text = "Logon Information";
      // 
      // labelExternalLogon
      // 
      this.labelExternalLogon.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.labelExternalLogon.Location = new System.Drawing.Point(304, 56);
      this.labelExternalLogon.Name = "labelExternalLogon";
      this.labelExternalLogon.Size = new System.Drawing.Size(172, 24);
      this.labelExternalLogon.TabIndex = 3;
      this.labelExternalLogon.Text = "External log on is active.";
      this.labelExternalLogon.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // labelUser
      // 
      this.labelUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
      this.labelUser.Location = new System.Drawing.Point(16, 24);
      this.labelUser.Name = "labelUser";
      this.labelUser.Size = new System.Drawing.Size(460, 24);
      this.labelUser.TabIndex = 2;
      this.labelUser.Text = "{0} is logged on as {1}!";
      // 
      // labelLogonTime
      // 
      this.labelLogonTime.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
      this.labelLogonTime.Location = new System.Drawing.Point(16, 56);
      this.labelLogonTime.Name = "labelLogonTime";
      this.labelLogonTime.Size = new System.Drawing.Size(280, 24);
      this.labelLogonTime.TabIndex = 2;
      this.labelLogonTime.Text = "Logon Time: {0} {1}";
      // 
      // UserInfoControl
      // 
      this.Controls.Add(this.groupBoxLogonInfo);
      this.Name = "UserInfoControl";
      this.Size = new System.Drawing.Size(488, 88);
      this.groupBoxLogonInfo.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    #endregion

    #region Private Functions

    /// <summary>
    /// Fills the control with logon information.
    /// See language resource 'LogonInformationLabel'.
    /// </summary>
    public void ShowLogonInfoText(bool shortForm)
    {
      // Skipped in the designer and while hidden, so a control that is invisible at that moment
      // keeps its placeholder text, such as "{0} is logged on as {1}!", until this is called
      // again.
      if(DesignMode || !Visible)
        return;

      if(plugin == null)
        return;

      UserInformation currentUser;
      // Any exception while reading the current user ends the update silently and leaves the
      // previous label texts in place.
      try
      {
        currentUser = AuthenticationManager.Instance.CurrentUser;
      }
      catch
      {
        return;
      }

      groupBoxLogonInfo.Text = Resource.GetString(ResourceKey.LogonInformationLabel);

      // With no user, all three labels are reset so that stale user data does not remain.
      if(null == currentUser)
      {
        labelUser.Text = Resource.GetString(ResourceKey.NoCurrentUserInfo);
        labelLogonTime.Text = string.Empty;
        labelExternalLogon.Text = string.Empty;
        return;
      }

      // The default user gets its own text whatever shortForm is.
      if(currentUser != null && AuthenticationManager.Instance.IsDefaultUser(currentUser))
      {
        labelUser.Text = Resource.GetString(ResourceKey.DefaultUserInfo, currentUser.DisplayName);
      }
      else
      {
        // A user whose password is applied automatically always gets the short text with only the
        // display name; otherwise the long text adds the account name as a second argument.
        if(shortForm || currentUser.UsePasswordAutomaticaly)
          labelUser.Text = Resource.GetString(ResourceKey.CurrentUserInfoShort, currentUser.DisplayName);
        else 
          labelUser.Text = Resource.GetString(ResourceKey.CurrentUserInfo, currentUser.DisplayName, currentUser.Name);
      }
      // Date and time are formatted separately with the current culture's short patterns and
      // passed as the two format arguments.
      labelLogonTime.Text = Resource.GetString(ResourceKey.LogonTimeInfo, currentUser.LogonTime.ToShortDateString(), currentUser.LogonTime.ToShortTimeString());

      // In case of external logon we give the user information about that
      if(AuthenticationTypes.External == AuthenticationManager.Instance.AuthenticationType)
      {
        // Only the External authentication type shows a note; any other type clears it.
        labelExternalLogon.Text = Resource.GetString(ResourceKey.ExternalLogonInfo);
      }
      else
      {
        labelExternalLogon.Text = string.Empty;
      }
    }

    #endregion
  }
}
