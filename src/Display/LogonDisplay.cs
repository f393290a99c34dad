/*
 * Runs a paged log-on display that handles log-on, password change, log-off and locking through
 * AuthenticationManager.Instance. Numeric MP command codes are mapped to handlers, and the
 * handlers switch between the four pages registered on connection. Accepting applies the current
 * page and then goes through the cancel logic. That logic closes the display only when a user is
 * usable and no password change is pending; otherwise it picks the page for the current state.
 * While visible, the display follows authentication state events to adjust its title style and
 * page. LogOnMessageHelper turns enum ids into info or state messages and log entries in the KRC
 * model.
 */
namespace BelneVel.LogOn.Display
{
	using BelneVel.KRCModel;
	using BelneVel.KrcSecurity.AuthenticationManager;
	using BelneVel.KRCModel.Commands;
	using BelneVel.KRCModel.Messages;
	using BelneVel.KrcSecurity;
	using BelneVel.PlugIn;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;

	[PlugInQuality(PlugInRole.Services, CanUnLoad = true, LoadingType = PlugInLoadingType.OnStart)]
	public class LogonDisplay : PagedPlugInBase
	{
		/// <summary>
		/// Set by every constructor call, so it holds the most recently constructed instance;
		/// LogOnPlugIn exposes it.
		/// </summary>
		static LogonDisplay _logOnDisplay = null;

		/// <summary>
		/// May be null; it is created on first use by LogOnDisplayMessageHelper, so read it through
		/// that property.
		/// </summary>
		private LogOnMessageHelper messageHelper;

		private UserInformation currentlySelectedUser;
		internal UserInformation CurrentlySelectedUser
		{
			get
			{
				return this.currentlySelectedUser;
			}
			set
			{
				this.currentlySelectedUser = value;
			}
		}

		/// <summary>
		/// Non-null while a password change is in progress. OnCancel keeps the display open while
		/// it is set, and SetPageForState returns to it and clears it.
		/// </summary>
		private ILogOnPage beforePasswordChangePage;
		private ILogOnPage BeforePasswordChangePage
		{
			get
			{
				return this.beforePasswordChangePage;
			}
			set
			{
				this.beforePasswordChangePage = value;
			}
		}

		#region Constructor
		public LogonDisplay()
			: this(DispMode.Pages, CmdBarMode.Standard)
		{
		}

		public LogonDisplay(DispMode dispMode, CmdBarMode commandBarMode) : base(dispMode, commandBarMode)
		{
			_logOnDisplay = this;
			this.InitializeComponent();
			// Binds each MP value, cast to short, to its handler, so senders must use these exact
			// numbers to reach a command.
			this.SetCommandMap(new CommandItem[] { new CommandItem((short)MP.ChangePassword, this.ChangePassword)
													, new CommandItem((short)MP.LogOnInteractiv, this.LogOnInteractiv)

													, new CommandItem((short)MP.LogOnDefaultUser, this.LogOnDefaultUser)
													, new CommandItem((short)MP.LogOnAnnouncedUser, this.LogOnAnnouncedUser)

													, new CommandItem((short)MP.LogOff, this.LogOff)
													, new CommandItem((short)MP.LockSystem, this.LockSystem)
													});
			this.SetSoftKeyBar("STANDARD", "sklOKCANCEL");
		}


		#endregion

		#region Methods

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// childPanel
			// 
			this.childPanel.Size = new Size(248, 296);
			this.ResumeLayout(false);
		}
		#endregion

		public enum HmiMP : short
		{
			OK = 0, Continue, Close, Cancel, Apply
		}

		/// <summary>
		/// Command codes registered in the constructor's command map.
		/// </summary>
		public enum MP : short
		{
			ChangePassword = 10
			, LogOnInteractiv = 20

			, LogOnDefaultUser = 100
			, LogOnAnnouncedUser = 101

			, LogOff = 120
			, LockSystem = 130
		}

		public enum RenamedHmiMP : short
		{
			LogOn = 5001
		}

		internal LogOnMessageHelper LogOnDisplayMessageHelper
		{
			get
			{
				// Created once on first access with source "LON" and the krcModel reference at
				// that moment, then reused.
				if (this.messageHelper == null)
				{
					this.messageHelper = new LogOnMessageHelper("LON", this, this.krcModel);
				}
				return this.messageHelper;
			}
		}

		internal static IPlugIn LogOnPlugIn
		{
			get
			{
				// Null until a LogonDisplay has been constructed.
				return _logOnDisplay;
			}
		}


		#region Commands

		/// <summary>
		/// set the page to change the password
		/// </summary>
		/// <param name="parameter"></param>
		private void ChangePassword(object[] parameter)
		{
			// Saved before switching so cancel can return to this page; it is stored as null when
			// the current page is not an ILogOnPage, and then no return happens.
			this.BeforePasswordChangePage = this.CurrentPage as ILogOnPage;
			this.SetPage(Page.ChangePassword);
		}

		/// <summary>
		/// set the page to logon interactively according to the supported logon types
		/// </summary>
		/// <param name="parameter"></param>
		private void LogOnInteractiv(object[] parameter)
		{
			// List log-on takes priority over free log-on. When neither is allowed, only the info
			// page is shown and no credentials can be entered here.
			if (AuthenticationManager.Instance.IsListLogonAllowed)
			{
				this.SetPage(Page.UserList);
			}
			else
			{
				if (AuthenticationManager.Instance.IsFreeLogonAllowed)
				{
					this.SetPage(Page.UserPassword);
				}
				else
				{
					this.SetPage(Page.LogonInfo);
				}
			}
		}

		internal ILogOnPage ThePage
		{
			get
			{
				return (this.CurrentPage as ILogOnPage);
			}
		}

		internal void LogOnDefaultUser(object[] parameter)
		{
			// Does nothing without a default user; after log-on, OnCancel decides whether to close
			// or which page to show.
			if (AuthenticationManager.Instance.DefaultUser != null)
			{
				AuthenticationManager.Instance.LogonDefaultUser();
				this.OnCancel();
			}
		}

		private void LogOnAnnouncedUser(object[] parameter)
		{
			// Same pattern as LogOnDefaultUser, for the announced user.
			if (AuthenticationManager.Instance.AnnouncedUser != null)
			{
				AuthenticationManager.Instance.LogonAnnouncedUser(true);
				this.OnCancel();
			}
		}

		private DialogData logOffDialog;
		private void LogOff(object[] parameter)
		{
			// Only asks for confirmation. The log-off itself happens in OnDialogAnswer when the
			// answer key is skLogOffAnswer. The field lets that handler recognise this dialog.
			this.logOffDialog = this.LogOnDisplayMessageHelper.ShowDialog(Dialogs.dlgAreYouSureToLogoff
																	, new string[] { this.thisPlugIn.ModuleName
																	+ "#skLogOffAnswer","SoftKeyBar#No"}
																);
			this.logOffDialog.Answered += new MessageEventHandler(this.OnDialogAnswer);
		}

		private void LockSystem(object[] parameter)
		{
			AuthenticationManager.Instance.LockSystem();
			this.SetPage(Page.LogonInfo);
		}
		#endregion

		#region Overrides of PlugIn
		/// <summary>
		/// Saved style to restore on unlock; MinimalTitle here means nothing has been saved yet.
		/// </summary>
		private DisplayStyleFlags defaultStyle = DisplayStyleFlags.MinimalTitle;

		protected override void OnConnection()
		{
			base.OnConnection();

			Resource.lr = new LanguageResources(this);

			// The event is static, so the handler is removed again in OnDisconnection; removing
			// with a new delegate works because delegates compare equal by target and method.
			UserInformation.TranslateDisplayName += new TranslateDisplayNameEventHandler(this.OnTranslateDisplayName);

			// Pages are keyed by the Page value that SetPage uses, and each one gets a reference
			// back to this display.
			this.pages.Add(Page.UserPassword, new UserPasswordPage(Page.UserPassword, this));
			this.pages.Add(Page.UserList, new UserListPage(Page.UserList, this));
			this.pages.Add(Page.ChangePassword, new ChangePasswordPage(Page.ChangePassword, this));
			this.pages.Add(Page.LogonInfo, new LogonInfoPage(Page.LogonInfo, this));
		}

		protected override void OnDisconnection()
		{
			UserInformation.TranslateDisplayName -= new TranslateDisplayNameEventHandler(this.OnTranslateDisplayName);
			base.OnDisconnection();
		}


		protected override void OnAccept()
		{
			try
			{
				// Pages that are not ILogOnPage count as applied; a false Apply keeps the display
				// as it is.
				ILogOnPage page = this.CurrentPage as ILogOnPage;
				bool isPageOkay = true;
				if (page != null)
				{
					isPageOkay = page.Apply();
				}
				if (isPageOkay)
				{
					this.OnCancel();
				}
			}
			catch (KrcSecurityException ex)
			{
				// Security errors are traced only when the switch is at Info or Verbose, the
				// others whenever it is at least Error. Both kinds become user messages and are
				// not rethrown; any other exception is rethrown.
				if (TraceSwitches.General.TraceInfo) Trace.Fail("LogonDisplay OnAccept", ex.Message);
				this.SendKrcSecurityError(ex);
			}
			catch (KRCException ex)
			{
				if (TraceSwitches.General.TraceError) Trace.Fail("LogonDisplay OnAccept", ex.Message);
				this.LogOnDisplayMessageHelper.SendError(ex);
			}
			catch (Exception ex)
			{
				if (TraceSwitches.General.TraceError) Trace.Fail("LogonDisplay OnAccept", ex.Message);
				throw;
			}
		}

		protected override void OnApply()
		{
		}

		protected override void OnCancel()
		{
			// only if user or default user is logged on the display closes
			bool keepOpen = true;
			ILogOnPage page = this.CurrentPage as ILogOnPage;
			// True only when a log-on page exists and its Cancel returned false; then nothing else
			// happens.
			bool pageIsNotOkay = !(page == null || page.Cancel());
			if (pageIsNotOkay)
			{
				return;
			}
			try
			{
				// State is a flag set, so LoggedOn is tested by mask. Example: locked with
				// LoggedOn set fails this test, and the next branch needs LoggedOn clear, so
				// keepOpen stays true and the info page is shown.
				if (!AuthenticationManager.Instance.IsLocked && (AuthenticationManager.Instance.State & AuthenticationManager.LogOnStates.LoggedOn) == AuthenticationManager.LogOnStates.LoggedOn)
				{
					// A pending password change keeps the display open so SetPageForState can
					// return to the saved page.
					if(this.BeforePasswordChangePage == null)
					{
						keepOpen = false;
					}
				}
				else if ((AuthenticationManager.Instance.State & AuthenticationManager.LogOnStates.LoggedOn) != AuthenticationManager.LogOnStates.LoggedOn && AuthenticationManager.Instance.DefaultUser != null)
				{
					// If this log-on throws, keepOpen stays true. The error is reported and the
					// display stays on a state page.
					AuthenticationManager.Instance.LogonDefaultUser();
					if (this.BeforePasswordChangePage == null)
					{
						keepOpen = false;
					}
				}
			}
			catch (KrcSecurityException ex)
			{
				if (TraceSwitches.General.TraceInfo) Trace.Fail("LogonDisplay OnCancel", ex.Message);
				this.SendKrcSecurityError(ex);
			}
			catch (KRCException ex)
			{
				if (TraceSwitches.General.TraceError) Trace.Fail("LogonDisplay OnCancel", ex.Message);
				this.LogOnDisplayMessageHelper.SendError(ex);
			}
			catch (Exception ex)
			{
				if (TraceSwitches.General.TraceError) Trace.Fail("LogonDisplay OnCancel", ex.Message);
				throw;
			}
			// A display that stays open shows the page for the current state.
			if (!keepOpen)
			{
				base.OnCancel();
			}
			else
			{
				// Clears a saved password-change page, so a later cancel in a logged-on state can
				// close the display.
				this.SetPageForState();
			}
		}

		public override void Show(object[] parameter)
		{
			base.Show(parameter);
			// Picks the page only after the base has shown the display.
			this.SetPageForState();
		}

		protected override void OnIsPlugInVisibleChanged() 
		{
			base.OnIsPlugInVisibleChanged();
			if (this.IsPlugInVisible)
			{
				// Catches up on changes made while hidden before subscribing; both events share
				// one handler.
				this.AdjustForState();
				AuthenticationManager.Instance.StateChanged += new EventHandler(this.OnStateChanged);
				AuthenticationManager.Instance.AuthenticationTypeChanged += new EventHandler(this.OnStateChanged);
			}
			else
			{
				AuthenticationManager.Instance.StateChanged -= new EventHandler(this.OnStateChanged);
				AuthenticationManager.Instance.AuthenticationTypeChanged -= new EventHandler(this.OnStateChanged); 
			}
		}

		#endregion

		private void OnDialogAnswer(object sender, MessageEventArgs ea)
		{
			DialogData dlg = ea.MsgData as DialogData;
			if (dlg != null && dlg.IsAnswered)
			{
				// Answers have the form "module#key"; splitting into at most two parts keeps
				// further '#' in the key, and an answer without '#' is used whole. Example:
				// "SoftKeyBar#No" gives "No".
				string[] answer = dlg.Answers[(int)dlg.Answer].Split(new char[] { '#' }, 2);
				string skKey = answer.Length == 2 ? answer[1] : answer[0];
				if (dlg == this.logOffDialog)
				{
					// The dialog is removed and forgotten before acting, so a second answer event
					// for it is ignored.
					this.logOffDialog.Remove();
					this.logOffDialog = null;
					switch (skKey)
					{
						case "skLogOffAnswer":
							AuthenticationManager.Instance.LogOff();
							// After log-off, a configured default user is logged on and OnCancel
							// decides about closing; otherwise the info page is shown.
							if (AuthenticationManager.Instance.DefaultUser != null)
							{
								AuthenticationManager.Instance.LogonDefaultUser();
								this.OnCancel();
							}
							else
							{
								this.SetPage(Page.LogonInfo);
							}
							break;
						case "No":
							break;
						default:
							break;
					}
				}
			}
		}

		private void OnTranslateDisplayName(object sender, TranslateDisplayNameEventArgs ea)
		{
			// "Module#Key" is looked up in that module's language resources; a name without '#' is
			// looked up in "KrcSecurity". Both parts are trimmed, and the translated text replaces
			// the event's DisplayName.
			string[] splittedName = ea.DisplayName.Split(new char[] { '#' }, 2);
			if (splittedName.Length == 2)
			{
				LanguageResources lr = new LanguageResources(splittedName[0].Trim());
				ea.DisplayName = lr.GetString(splittedName[1].Trim());
			}
			else
			{
				LanguageResources lr = new LanguageResources("KrcSecurity");
				ea.DisplayName = lr.GetString(splittedName[0].Trim());
			}
		}

		internal void SetPageForState()
		{
			// A saved password-change page wins over the state check and is used once.
			if (this.BeforePasswordChangePage != null)
			{
				this.SetPage(this.BeforePasswordChangePage.KeyOfPage);
				this.BeforePasswordChangePage = null;
			}
			else
			{
				// With LoggedOn clear, LogOnInteractiv picks the page from the allowed log-on
				// types.
				if ((AuthenticationManager.Instance.State & AuthenticationManager.LogOnStates.LoggedOn) == 0)
				{
					this.LogOnInteractiv(null);
				}
				else
				{
					this.SetPage(Page.LogonInfo);
				}
			}
		}

		internal void SendKrcSecurityError(KrcSecurityException ex)
		{
			// Maps each exception type to an info message; unlisted types fall back to
			// errLogOnFailed. Some cases put the user's external id, name or DBName in as a
			// parameter, and two of them pass true in translateParams for that parameter.
			switch (ex.ExceptionType)
			{
				case KrcSecurityException.ExceptionTypes.NoAnnouncedUser:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errNoAnnouncedUser);
					break;
				case KrcSecurityException.ExceptionTypes.NoCurrentUser:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errSystemLockErrorNoCurrentUser);
					break;
				case KrcSecurityException.ExceptionTypes.NoDefaultUser:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errNoDefaultUser);
					break;
				case KrcSecurityException.ExceptionTypes.ExternalIDUnknown:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errUnknownExternalID, new string[] { ex.UserInfo.ExternalID });
					break;
				case KrcSecurityException.ExceptionTypes.UserNameUnknown:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errUnknownUser, new string[] {ex.UserInfo.Name});
					break;
				case KrcSecurityException.ExceptionTypes.LoggedOnOffConflict:
                    this.LogOnDisplayMessageHelper.SendInfo(Errors.errCurrentlyLoggedOn, new string[] {ex.UserInfo.DBName}, new bool[]{true});
					break;
				case KrcSecurityException.ExceptionTypes.UserPasswordUnmatched:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errUnknownUserOrPassword);
					break;
				case KrcSecurityException.ExceptionTypes.ChangePasswordFailed:
                    this.LogOnDisplayMessageHelper.SendInfo(Errors.errChangePasswordFailed, new string[] { ex.UserInfo.DBName }, new bool[] { true });
					break;
				default:
					this.LogOnDisplayMessageHelper.SendInfo(Errors.errLogOnFailed);
					break;
			}
		}
		
		private void OnStateChanged(object sender, EventArgs ea)
		{
			this.AdjustForState();
		}

		private void AdjustForState()
		{
			if (AuthenticationManager.Instance.IsLocked)
			{
				// Saves the style only when it is not already minimal, so repeated lock events
				// cannot overwrite the saved style with MinimalTitle.
				if (this.thisPlugInDisplay.DisplayStyle != DisplayStyleFlags.MinimalTitle)
				{
					this.defaultStyle = this.thisPlugInDisplay.DisplayStyle;
					this.thisPlugInDisplay.DisplayStyle = DisplayStyleFlags.MinimalTitle;
				}
			}
			else
			{
				// defaultStyle is not reset after restoring, so every later unlock event reapplies
				// it.
				if (this.defaultStyle != DisplayStyleFlags.MinimalTitle)
				{
					this.thisPlugInDisplay.DisplayStyle = this.defaultStyle;
				}
			}
			// Style is adjusted first, then the current log-on page adapts to the state.
			ILogOnPage page = this.CurrentPage as ILogOnPage;
			if (page != null)
			{
				page.AdjustForState();
			}
		}
	}

	/// <summary>
	/// Builds messages and log entries in the KRC model, using the enum id both as the numeric id
	/// (through unboxing) and by name as the text key.
	/// </summary>
	internal class LogOnMessageHelper : MessageHelper
	{
		KRCModel.IKRCModel krcModel = null;

		public LogOnMessageHelper(String source, IPlugIn plugin, KRCModel.IKRCModel krcModel) : base(source, plugin)
		{
			this.krcModel = krcModel;
		}

		public LogOnMessageHelper(string source, string moduleName, KRCModel.IKRCModel krcModel) : base(source, moduleName)
		{
			this.krcModel = krcModel;
		}

		public MessageData CreateInfo(Enum id, string[] parameter, bool[] translateParams)
		{
			return this.krcModel.Messages.CreateMessage(MessageData.MessageTypes.Info, this.source, (int)(object)id, this.moduleName, id.ToString(), parameter, translateParams, DateTime.Now);
		}

		protected KRCModel.LogBook.LogData CreateLog(Enum id, string[] parameter, bool[] translateParams)
		{
			// The short text key is the id's name with "Short" appended.
			return this.krcModel.LogBook.CreateLog(KRCModel.LogBook.LogData.LogClasses.Info, KRCModel.LogBook.LogData.LogTypes.Event, this.source, (uint)(object)id, this.moduleName, id.ToString(), id.ToString() + "Short", parameter, translateParams, string.Empty, string.Empty, DateTime.Now);
		}

		public MessageData CreateState(Enum id, string[] parameter, bool[] translateParams)
		{
			return this.krcModel.Messages.CreateMessage(MessageData.MessageTypes.State, this.source, (int)(object)id, this.moduleName, id.ToString(), parameter, translateParams, DateTime.Now);
		}

		/// <summary>
		/// Sends info
		/// </summary>
		/// <param name="id"></param>
		/// <param name="parameter"></param>
		public void SendInfo(Enum id, string[] parameter, bool[] translateParams)
		{
			this.krcModel.Messages.Add(this.CreateInfo(id, parameter, translateParams));
		}

		/// <summary>
		/// Sends state
		/// </summary>
		/// <param name="id"></param>
		/// <param name="parameter"></param>
		public MessageData SendState(Enum id, string[] parameter, bool[] translateParams)
		{
			// Unlike SendInfo, this returns what Messages.Add returns.
			return this.krcModel.Messages.Add(this.CreateState(id, parameter, translateParams));
		}

		/// <summary>
		/// Writes log
		/// </summary>
		/// <param name="id"></param>
		/// <param name="parameter"></param>
		public void WriteLog(Enum id, string[] parameter, bool[] translateParams)
		{
			this.krcModel.LogBook.Add(this.CreateLog(id, parameter, translateParams));
		}
	}
}
