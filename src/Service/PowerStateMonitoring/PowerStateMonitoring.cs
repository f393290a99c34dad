/*
 * Declares an event-handler delegate that carries PowerStateChangedEventArgs, and an enum of power
 * states valued 0x00–0x0b and 0x12.
 */
using System.Windows.Forms;

namespace BelneVel.LogOn.Service.PowerStateMonitoring
{
  public delegate void PowerStateChangedEventHandler(object sender, PowerStateChangedEventArgs ea);

  public enum PowerStates
  {
    PermissionRequestSuspended =	0x00,
    PermissionRequestStandby =	0x01,
    SuspensionRequestDenied =	0x02,
    StandbyRequestDenied =	0x03,
    SystemSuspending =	0x04,
    SystemStandingBy =	0x05,
    ResumingAfterCriticalSuspension =	0x06,
    ResumingAfterSuspension =	0x07,
    ResumingAfterStandby =	0x08,
    LowBatteryPower =	0x09,
    PowerStatusChanged =	0x0a,	// Power status has changed.
    OEMEventOccurred =	0x0b,
    /// <summary>
    /// The jump from 0x0b to 0x12 leaves a gap, so range checks cannot assume the values are
    /// contiguous.
    /// </summary>
    ResumingAutomatically =	0x12
  }
}
