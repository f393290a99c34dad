using System;
using System.Windows.Forms;
using BelneVel.KRCModel.Commands;
using BelneVel.KrcSecurity;
using BelneVel.KrcSecurity.AuthenticationManager;
using BelneVel.PlugIn;

namespace BelneVel.LogOn.Display
{
	/// <summary>
	/// Basis class for log on pages.
	/// </summary>
	public class LogOnPageBase : PlugInPage, ILogOnPage
	{
		private Page keyOfPage;

		/// <summary/>
		public LogOnPageBase()
		{}

		/// <summary/>
		public LogOnPageBase( Page keyOfPage, LogonDisplay parent )
			: base( parent )
		{
			// Stays at its default value when the parameterless constructor is used.
			this.keyOfPage = keyOfPage;
		}

		/// <summary>
		/// Returns the parent PlugIn as <see cref="LogonDisplay"/>.
		/// </summary>
		protected LogonDisplay TheLogOnPlugIn
		{
			// The "as" cast gives null when the parent is not a LogonDisplay.
			get{ return pagedPlugIn as LogonDisplay; }
		}

		/// <summary>
		/// Returns the parent PlugIn as <see cref="IPlugIn"/>.
		/// </summary>
		protected IPlugIn TheIPlugIn
		{
			get{ return this.pagedPlugIn as IPlugIn; }
		}

		#region Sabve state changers

		/// <summary>
		/// Use this method for saving the changes made
		/// on this page. (e.g. user information has changed.)
		/// </summary>
		/// <returns>
		/// True if the execution was successfull.
		/// False otherwise.
		/// </returns>
		public virtual bool Apply()
		{
			return true;
		}

		/// <summary>
		/// Call this method after the "Close" softkey was pressed.
		/// But there was no forwarding to the next page. (like in "new login"-mode)
		/// </summary>
		/// <returns>
		/// True if the execution was successfull.
		/// False otherwise.
		/// </returns>
		public virtual bool Cancel()
		{
			return true;
		}

		#endregion

		#region ILogOnPage Members

		/// <summary>
		/// Returns the enums constant that defines
		/// this page type.
		/// </summary>
		public Page KeyOfPage
		{
			get{ return this.keyOfPage; }
		}

		/// <summary>
		/// The parent PlugIn govenes the adjustment of this page.
		/// </summary>
		public virtual void AdjustForState()
		{
			// Language texts are set before the softkey bar is rebuilt. Each page's
			// CreateSoftKeyBar ends by calling ShowSystemInfo, so the help lines are built again
			// for the new bar.
			OnNewLanguage();
			CreateSoftKeyBar();
		}

		/// <summary>
		/// Recreates the soft keys bar.
		/// </summary>
		protected virtual void CreateSoftKeyBar()
		{}

		#endregion

		/// <summary>
		/// Creates a KSS related soft key.
		/// </summary>
		/// <param name="mp"></param>
		/// <param name="userMode"></param>
		/// <returns></returns>
		protected SoftKeyButton CreateSK( LogonDisplay.MP mp, short userMode )
		{
			// The key is "<ModuleName>#sk<enum member name>". For a module named LogonDisplay,
			// MP.LogOnAnnouncedUser gives "LogonDisplay#skLogOnAnnouncedUser".
			string buttonText = string.Format( "{0}#sk{1}", this.TheIPlugIn.ModuleName, mp );
			// The MP value becomes the command key, and the plugin name becomes this plugin's
			// Name. CreateSKInfo relies on both to choose a help text.
			return new SoftKeyButton( buttonText, (short)mp, "", this.TheIPlugIn.Name, userMode );
		}

		/// <summary>
		/// Creates a HMI specific soft key.
		/// </summary>
		/// <param name="mp"></param>
		/// <param name="userMode"></param>
		/// <returns></returns>
		protected SoftKeyButton CreateSK( LogonDisplay.HmiMP mp, short userMode )
		{
			// The button text must match the "SoftKeyBar#..." cases in CreateSKInfo, or the button
			// gets no help line.
			string buttonText = string.Format( "SoftKeyBar#{0}", mp );
			short procID = 0;
			// OK and Continue share one proc id, and Close and Cancel share another, so the HMI
			// handles each pair alike.
			switch( mp )
			{
				// SoftKeyBar.
				case LogonDisplay.HmiMP.OK:
				case LogonDisplay.HmiMP.Continue:
					procID = 5001;
					break;

				case LogonDisplay.HmiMP.Close:
				case LogonDisplay.HmiMP.Cancel:
					procID = 5002;
					break;
				
				case LogonDisplay.HmiMP.Apply:
					procID = 5003;
					break;

				default:
					// Any other HmiMP member throws, so a new member needs its own case here.
					throw new ArgumentOutOfRangeException( "mp", mp, "Undefined ProcId" );
			}
			return new SoftKeyButton( buttonText, procID, "", "HMI", userMode );
		}

		/// <summary>
		/// Creates a soft key for a HMI button with a renamed call text.
		/// </summary>
		/// <param name="mp"></param>
		/// <param name="userMode"></param>
		/// <returns></returns>
		protected SoftKeyButton CreateSK( LogonDisplay.RenamedHmiMP mp, short userMode )
		{
			string buttonText = string.Format( "{0}#sk{1}", this.TheIPlugIn.ModuleName, mp );
			// The plugin name is "HMI", so CreateSKInfo matches this button by its full text and
			// not by its key.
			return new SoftKeyButton( buttonText, (short)mp, "", "HMI", userMode );
		}

		/// <summary>
		/// Create the info text of a soft key.
		/// </summary>
		/// <param name="sk"></param>
		/// <returns></returns>
		protected string CreateSKInfo( SoftKeyButton sk )
		{
			// Empty slots give an empty string, which callers treat as "no help line".
			if( sk == null ) return string.Empty;

			if( sk.Command.PlugInName == this.TheIPlugIn.Name )
			{
				// The key is compared as a short because CreateSK stored (short)mp.
				switch( (short)sk.Command.Key )
				{
					case (short)LogonDisplay.MP.LogOnAnnouncedUser:
						return Resource.GetString( ResourceKey.CmdInfoLogOnAnnouncedUser, this.TranslateButtonText( sk ) );

					case (short)LogonDisplay.MP.ChangePassword:
						return Resource.GetString( ResourceKey.CmdInfoChangePassword, this.TranslateButtonText( sk ) );

					case (short)LogonDisplay.MP.LogOnDefaultUser:
						return Resource.GetString( ResourceKey.CmdInfoLogOnDefaultUser, this.TranslateButtonText( sk ) );

					case (short)LogonDisplay.MP.LockSystem:
						return Resource.GetString( ResourceKey.CmdInfoLockSystem, this.TranslateButtonText( sk ) );

					case (short)LogonDisplay.MP.LogOff:
						return Resource.GetString( ResourceKey.CmdInfoLogOff, this.TranslateButtonText( sk ) );

					// MP keys without a case here, such as LogOnInteractiv, produce no help
					// line.
					default:
						break;
				}
			}
			else if( sk.Command.PlugInName == "HMI" )
			{
				// HMI buttons are matched only by the exact button text, with case sensitivity.
				switch( sk.ButtonText )
				{
					case "SoftKeyBar#OK":
						return Resource.GetString( ResourceKey.CmdInfoOK, this.TranslateButtonText( sk ) );
					case "SoftKeyBar#Continue":
						return Resource.GetString( ResourceKey.CmdInfoContinue, this.TranslateButtonText( sk ) );
					case "SoftKeyBar#Close":
						return Resource.GetString( ResourceKey.CmdInfoClose, this.TranslateButtonText( sk ) );
					case "SoftKeyBar#Cancel":
						return Resource.GetString( ResourceKey.CmdInfoCancel, this.TranslateButtonText( sk ) );
					case "SoftKeyBar#Apply":
						return Resource.GetString( ResourceKey.CmdInfoApply, this.TranslateButtonText( sk ) );
					case "LogonDisplay#skLogOn":
						return Resource.GetString( ResourceKey.CmdInfoLogOn, this.TranslateButtonText( sk ) );
					default:
						break;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Translate the text shown in a softkey.
		/// </summary>
		/// <param name="sk"></param>
		/// <returns></returns>
		private string TranslateButtonText( SoftKeyButton sk )
		{
			// The text is split at the first '#' only. "A#b#c" becomes "A" and "b#c".
			string[] buttonKey = sk.ButtonText.Split( new char[] { '#' }, 2 );
			if( buttonKey.Length == 2 )
			{
				// Both parts are trimmed. The first part is passed as the module and the second as
				// the key.
				return PlugInPage.KRCModel.Language.GetLanguageString( buttonKey[ 0 ].Trim(), buttonKey[ 1 ].Trim() );
			}
			// Text without '#' is shown untranslated.
			return sk.ButtonText;
		}

		/// <summary>
		/// Sets selected user as active robot controller user.
		/// </summary>
		/// <param name="name">
		/// The direct user name as string.
		/// </param>
		/// <param name="password">
		/// The password as string.
		/// </param>
		protected void LogonUser( string name, string password )
		{
			// The local machine name is used as the domain, so this logs on a local account.
			LogonUser( name, password, System.Environment.MachineName );
		}

		/// <summary>
		/// Sets selected user as active robot controller user.
		/// </summary>
		/// <param name="name">
		/// The direct user name as string.
		/// </param>
		/// <param name="password">
		/// The password as string.
		/// </param>
		/// <param name="domain">
		/// The domain as string.
		/// </param>
		protected void LogonUser( string name, string password, string domain )
		{
			AuthenticationManager.Instance.LogonUser( true, name, password, domain );
		}

		/// <summary>
		/// Sets selected user as active robot controller user.
		/// </summary>
		/// <param name="ui">
		/// The user information object of the user.
		/// </param>
		protected void LogonUser( UserInformation ui )
		{
			AuthenticationManager.Instance.LogonWellKnownUser( true, ui );
		}
	}
}
