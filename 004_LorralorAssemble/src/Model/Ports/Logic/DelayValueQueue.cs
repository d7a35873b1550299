using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Values of a DelayPortMfc waiting for their out-time, oldest first. Each entry keeps Min and
    /// Max of itself and all later entries, so the head holds those of the whole window.
    /// </summary>
    public class DelayValueQueue : IDisposable
    {
        private DelayPortMfc _port;
        private List<DelayValue> _values = new List<DelayValue>();

        public long DelayTicks = 1L;

        public DelayValueQueue(DelayPortMfc port)
        {
            _port = port;
        }

        public int Count
        {
            get { return _values.Count; }
        }

        /// <summary>
        /// Share of queued entries with a value, 0..100.
        /// </summary>
        public DoubleN Quality
        {
            get
            {
                if (_values.Count == 0)
                    return 0.0;
                int valid = 0;
                foreach (DelayValue dv in _values)
                {
                    if (dv.Value.HasValue)
                        valid++;
                }
                return Math.Round(100.0 * valid / _values.Count);
            }
        }

        public void Enqueue(DelayValue delayValue)
        {
            _values.Add(delayValue);
            if (delayValue.Value.HasValue)
            {
                double v = delayValue.Value.Value;
                foreach (DelayValue dv in _values)
                {
                    if (v < dv.Min) dv.Min = v;
                    if (v > dv.Max) dv.Max = v;
                }
            }
        }

        public DelayValue Peek()
        {
            return _values.Count > 0 ? _values[0] : null;
        }

        public DelayValue Dequeue()
        {
            DelayValue head = Peek();
            if (head != null)
                _values.RemoveAt(0);
            return head;
        }

        /// <summary>
        /// Drops the newest entry; returns the out-time of the entry now last, or long.MinValue
        /// when the queue is empty.
        /// </summary>
        public long RemoveLast()
        {
            if (_values.Count > 0)
                _values.RemoveAt(_values.Count - 1);
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = _values.Count - 1; i >= 0; i--)
            {
                DelayValue dv = _values[i];
                if (dv.Value.HasValue)
                {
                    min = Math.Min(min, dv.Value.Value);
                    max = Math.Max(max, dv.Value.Value);
                }
                dv.Min = min;
                dv.Max = max;
            }
            return _values.Count > 0 ? _values[_values.Count - 1].TicksOut : long.MinValue;
        }

        /// <summary>
        /// Time-weighted average of the queued values: each value counts for the time until the
        /// next one came in, the newest until now. NoValue when no entry has a value.
        /// </summary>
        public DoubleN ComputeAvg(byte decimalPlaces)
        {
            double sum = 0.0;
            double weight = 0.0;
            double plainSum = 0.0;
            int plainCount = 0;
            long now = DateTime.Now.Ticks;
            for (int i = 0; i < _values.Count; i++)
            {
                DelayValue dv = _values[i];
                if (!dv.Value.HasValue)
                    continue;
                long end = i + 1 < _values.Count ? _values[i + 1].TicksIn : now;
                dv.AvgTicks = Math.Max(0L, end - dv.TicksIn);
                dv.AvgWeight = dv.AvgTicks;
                sum += dv.Value.Value * dv.AvgWeight;
                weight += dv.AvgWeight;
                plainSum += dv.Value.Value;
                plainCount++;
            }
            if (plainCount == 0)
                return NullReasons.NoValue;
            double avg = weight > 0.0 ? sum / weight : plainSum / plainCount;
            return MathMfc.Round(avg, decimalPlaces);
        }

        /// <summary>
        /// Moves the last average towards the newest value by the share factor (0..1).
        /// </summary>
        public DoubleN ComputeAvgDamp(byte decimalPlaces, double factor, DoubleN lastAvg)
        {
            DelayValue newest = null;
            for (int i = _values.Count - 1; i >= 0 && newest == null; i--)
            {
                if (_values[i].Value.HasValue)
                    newest = _values[i];
            }
            if (newest == null)
                return lastAvg;
            if (!lastAvg.HasValue || double.IsNaN(lastAvg.Value))
                return MathMfc.Round(newest.Value.Value, decimalPlaces);
            return MathMfc.Round(lastAvg.Value + factor * (newest.Value.Value - lastAvg.Value), decimalPlaces);
        }

        public void Reset()
        {
            _values.Clear();
        }

        public void Dispose()
        {
            _values.Clear();
            _port = null;
        }
    }
}
