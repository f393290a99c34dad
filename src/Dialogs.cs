/*
 * Groups numeric codes into five enums: a dialog, errors, log entries, messages and states. The
 * explicit values leave gaps between ranges, such as errors 1–3, 10–11, 20–23 and 50–51.
 */
using System.Windows.Forms;

using BelneVel.PlugIn;

#region Localization

namespace BelneVel.LogOn
{
  internal enum Dialogs
  {
    dlgAreYouSureToLogoff = 200
  }

  internal enum Errors
  {
    errLogOnFailed = 1,
    errUnknownUserOrPassword = 2,
    errWrongPassword = 3,
    errUnknownExternalID = 10,
    errUnknownUser = 11,
    errNoAnnouncedUser = 20,
    errSystemLockErrorNoCurrentUser = 21,
    errNoDefaultUser = 22,
    errCurrentlyLoggedOn = 23,
    errChangePasswordFailed = 50,
    errNewPasswordDifferent = 51
  }

  /// <summary>
  /// Uses uint as its underlying type, unlike the other enums here, which are int.
  /// </summary>
  internal enum Logging : uint
  {
    logLogonUser = 100,
    logLogonChanged = 110,
    logLogoffUser = 120
  }

  internal enum Messages
  {
    msgLogOnSucceeded = 100,
    msgLogOffSucceeded = 110,
    msgLogOnChanged = 120
  }

  internal enum States
  {
    stateUserAnnounced = 50,
    stateSystemLocked = 51
  }
}
#endregion
