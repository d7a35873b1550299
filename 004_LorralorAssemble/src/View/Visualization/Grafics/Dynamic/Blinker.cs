using Lorralor.Assemble.Visualization.UI.GtkSharp.Link;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Blinker of an IBlinkControl: while the value equals BlinkValue, BlinkProperty alternates
    /// every Interval seconds between BlinkColor and the colour shown before; WakeUpDisplay raises
    /// an alarm wake-up while it blinks.
    /// </summary>
    internal class Blinker
    {
        private readonly IBlinkControl _control;
        private readonly object _lock = new object();
        private System.Timers.Timer _timer;
        private SVGBrushes _restColor;
        private bool _blinkOn;
        private bool _wakeUp;

        public Blinker(IBlinkControl control)
        {
            _control = control;
        }

        public void SetValue(double? value)
        {
            if (value.HasValue && _control.BlinkValue.HasValue && value.Value == _control.BlinkValue.Value)
                Start();
            else
                Stop();
        }

        public bool IsBlinking()
        {
            return _timer != null;
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_timer == null)
                    return;
                _timer.Dispose();
                _timer = null;
                if (_wakeUp)
                    AlarmWakeUp.RemoveAlarm();
                _wakeUp = false;
            }
        }

        private void Start()
        {
            lock (_lock)
            {
                if (_timer != null)
                    return;
                _restColor = _control.BlinkProperty;
                _blinkOn = true;
                _control.BlinkProperty = _control.BlinkColor;
                _wakeUp = _control.WakeUpDisplay;
                if (_wakeUp)
                    AlarmWakeUp.AddAlarm();
                _timer = new System.Timers.Timer(_control.Interval * 1000);
                _timer.Elapsed += Toggle;
                _timer.Start();
            }
        }

        private void Toggle(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_lock)
            {
                if (_timer == null)
                    return;
                _blinkOn = !_blinkOn;
                _control.BlinkProperty = _blinkOn ? _control.BlinkColor : _restColor;
            }
        }
    }
}
