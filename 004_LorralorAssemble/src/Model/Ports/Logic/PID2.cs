using System;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Self-timed PID for PIDPortMfc: while enabled it computes ComputeHz times per second from
    /// the process value and setpoint read through the delegates and writes the output back.
    /// The error is scaled from the process range (PVMin..PVMax) to the output range
    /// (OutMin..OutMax); the integral stays within the output range.
    /// </summary>
    public class PID2
    {
        public double PGain;
        public double IGain;
        public double DGain;
        public double PVMin;
        public double PVMax;
        public double OutMin;
        public double OutMax;
        public double ComputeHz = 0.5;
        public bool Trace;
        public bool StartAtDownPosition = true;

        private Func<double> _getCurrent;
        private Func<double> _getTarget;
        private Func<double> _getVentil;
        private Action<double> _setOutput;
        private Timer _timer;
        private object _lock = new object();
        private double _iTerm;
        private double _lastPv = double.NaN;
        private long _lastTicks;

        public PID2(double pGain, double iGain, double dGain, double pvMax, double pvMin, double outMax, double outMin,
            Func<double> getCurrent, Func<double> getTarget, Func<double> getVentil, Action<double> setOutput)
        {
            PGain = pGain;
            IGain = iGain;
            DGain = dGain;
            PVMax = pvMax;
            PVMin = pvMin;
            OutMax = outMax;
            OutMin = outMin;
            _getCurrent = getCurrent;
            _getTarget = getTarget;
            _getVentil = getVentil;
            _setOutput = setOutput;
        }

        public bool PIDOK
        {
            get { return _timer != null; }
        }

        /// <summary>
        /// Starts the computation; with StartAtDownPosition the output starts at the valve
        /// position (DownPos while the valve has none), else at OutMin.
        /// </summary>
        public void Enable()
        {
            lock (_lock)
            {
                if (_timer != null)
                    return;
                double start = StartAtDownPosition ? _getVentil() : OutMin;
                _iTerm = Clamp(double.IsNaN(start) ? OutMin : start);
                _lastPv = double.NaN;
                _lastTicks = DateTime.Now.Ticks;
                int period = (int)(1000.0 / (ComputeHz > 0 ? ComputeHz : 0.5));
                _timer = new Timer(OnTimer, null, period, period);
            }
        }

        public void Disable()
        {
            lock (_lock)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _iTerm = OutMin;
                _lastPv = double.NaN;
                _lastTicks = DateTime.Now.Ticks;
            }
        }

        private void OnTimer(object state)
        {
            try
            {
                Compute();
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("PID2.Compute", ex);
            }
        }

        private void Compute()
        {
            double output;
            lock (_lock)
            {
                if (_timer == null)
                    return;
                double pv = _getCurrent();
                double sp = _getTarget();
                if (double.IsNaN(pv) || double.IsNaN(sp))
                    return;
                long now = DateTime.Now.Ticks;
                double dt = (now - _lastTicks) / (double)TimeSpan.TicksPerSecond;
                _lastTicks = now;
                if (dt <= 0)
                    return;
                pv = Math.Max(PVMin, Math.Min(PVMax, pv));
                double scale = PVMax > PVMin ? (OutMax - OutMin) / (PVMax - PVMin) : 1.0;
                double error = (sp - pv) * scale;
                _iTerm = Clamp(_iTerm + IGain * error * dt);
                double d = double.IsNaN(_lastPv) ? 0.0 : DGain * (pv - _lastPv) * scale / dt;
                _lastPv = pv;
                output = Clamp(PGain * error + _iTerm - d);
                if (Trace)
                    LogMfc.Debug("PID2 pv=" + pv + " sp=" + sp + " e=" + error + " I=" + _iTerm + " out=" + output);
            }
            _setOutput(output);
        }

        private double Clamp(double value)
        {
            return Math.Max(OutMin, Math.Min(OutMax, value));
        }
    }
}
