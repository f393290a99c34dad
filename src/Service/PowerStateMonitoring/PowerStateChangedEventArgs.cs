/*
 * Carries a PowerStates value with a power-state change event; handlers can read it and also
 * overwrite it through the setter.
 */
using System;

namespace BelneVel.LogOn.Service.PowerStateMonitoring
{
    public class PowerStateChangedEventArgs : EventArgs
    {
        private PowerStates powerState;

        public PowerStateChangedEventArgs(PowerStates powerState)
        {
            this.powerState = powerState;
        }

        public PowerStates PowerState
        {
            get { return powerState; }
            set { powerState = value; }
        }
    }
}
