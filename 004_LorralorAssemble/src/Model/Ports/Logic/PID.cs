using System;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// PID step for ValvePortMfc: one Compute per call, the sample time (s) given by the caller.
    /// The derivative acts on the input, the integral is kept within the output limits, and
    /// OutputHubMaximum (if above 0) limits the change of Output per step.
    /// </summary>
    public class PID
    {
        public enum MovementDirection { Direct, Reverse }

        public double Input;
        public double Output;
        public double Setpoint;
        public double OutputHubMaximum;
        public MovementDirection Direction;

        private double _kp, _ki, _kd;
        private double _sampleTime = 1.0;
        private double _outMin = 0.0, _outMax = 100.0;
        private double _iTerm;
        private double _lastInput;

        public PID(double input, double output, double setpoint, double kp, double ki, double kd, MovementDirection direction)
        {
            Input = input;
            Output = output;
            Setpoint = setpoint;
            Direction = direction;
            SetTunings(kp, ki, kd);
            Initialize(output);
        }

        public void SetTunings(double kp, double ki, double kd)
        {
            _kp = kp;
            _ki = ki;
            _kd = kd;
        }

        /// <summary>
        /// Seconds between two Compute calls; below 1 s counts as 1 s.
        /// </summary>
        public void SetSampleTime(int seconds)
        {
            _sampleTime = seconds < 1 ? 1.0 : seconds;
        }

        public void SetOutputLimits(double min, double max)
        {
            if (min >= max)
                return;
            _outMin = min;
            _outMax = max;
            _iTerm = Clamp(_iTerm);
        }

        /// <summary>
        /// Bumpless start from the given output at the present Input.
        /// </summary>
        public void Initialize(double output)
        {
            Output = output;
            _iTerm = Clamp(output);
            _lastInput = Input;
        }

        public void Compute(bool trace)
        {
            double sign = Direction == MovementDirection.Reverse ? -1.0 : 1.0;
            double error = sign * (Setpoint - Input);
            double dInput = sign * (Input - _lastInput);
            _iTerm = Clamp(_iTerm + _ki * _sampleTime * error);
            double output = Clamp(_kp * error + _iTerm - (_kd / _sampleTime) * dInput);
            if (OutputHubMaximum > 0 && !double.IsNaN(Output))
            {
                output = Math.Max(Output - OutputHubMaximum, Math.Min(Output + OutputHubMaximum, output));
            }
            if (trace)
            {
                LogMfc.Debug("PID e=" + error + " I=" + _iTerm + " dIn=" + dInput + " out=" + output);
            }
            Output = output;
            _lastInput = Input;
        }

        private double Clamp(double value)
        {
            return Math.Max(_outMin, Math.Min(_outMax, value));
        }
    }
}
