// Stand-in for the robot of the host's model (BelneVel.KRCModel.Robot): KRL variables and the
// operation mode, set from the device side. See ../shared/HOST.md.
using System;
using System.Collections.Generic;
using BelneVel.KRCModel.Robot.Variables;

namespace BelneVel.KRCModel.Robot
{
    public enum OperationModes { T1andAUT_EXT = 1, AUTandCOLLAB = 2 }

    public class ModeOperationChangedEventArgs : EventArgs
    {
        public ModeOperationChangedEventArgs(OperationModes newModeOp)
        {
            NewModeOp = newModeOp;
        }

        public OperationModes NewModeOp { get; private set; }
    }

    public interface IRobot
    {
        VariableList KRLVariables { get; }
        event EventHandler<ModeOperationChangedEventArgs> ModeOperationChanged;
    }

    /// <summary>
    /// Holds ExtUserID and ExtUserIDWatchDog unless made with other names.
    /// </summary>
    public class SimulatedRobot : IRobot
    {
        private OperationModes modeOperation;

        public SimulatedRobot() : this("ExtUserID", "ExtUserIDWatchDog")
        {
        }

        public SimulatedRobot(params string[] variableNames)
        {
            KRLVariables = new VariableList(variableNames);
        }

        public VariableList KRLVariables { get; private set; }

        public event EventHandler<ModeOperationChangedEventArgs> ModeOperationChanged;

        /// <summary>
        /// Device side: setting the mode raises ModeOperationChanged.
        /// </summary>
        public OperationModes ModeOperation
        {
            get { return modeOperation; }
            set
            {
                modeOperation = value;
                if (ModeOperationChanged != null)
                {
                    ModeOperationChanged(this, new ModeOperationChangedEventArgs(value));
                }
            }
        }
    }
}

namespace BelneVel.KRCModel.Robot.Variables
{
    public class VariableList
    {
        private readonly Dictionary<string, VariableInfo> variables = new Dictionary<string, VariableInfo>();

        internal VariableList(string[] names)
        {
            foreach (string name in names)
            {
                variables[name] = new VariableInfo();
            }
        }

        /// <summary>
        /// An unknown name throws KRCException.
        /// </summary>
        public VariableInfo this[string name]
        {
            get
            {
                VariableInfo variable;
                if (!variables.TryGetValue(name, out variable))
                {
                    throw new KRCException("Unknown KRL variable " + name);
                }
                return variable;
            }
        }
    }

    public class VariableInfo
    {
        private string value = "0";

        public event EventHandler Changed;

        /// <summary>
        /// Device side: setting the value raises Changed.
        /// </summary>
        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                if (Changed != null)
                {
                    Changed(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Reads the value as hex.
        /// </summary>
        public int ConvertToInt32(bool reread)
        {
            return Convert.ToInt32(value, 16);
        }
    }
}
