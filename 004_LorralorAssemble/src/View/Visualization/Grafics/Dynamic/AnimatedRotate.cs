using System;
using System.Collections.Generic;
using Lorralor.Assemble.ViewModel.Serializer;

namespace Lorralor.Assemble.View.Visualization.Grafics.Dynamic
{
    /// <summary>
    /// Rotation state of an animated control; the renderer turns the symbol while IsRotating.
    /// Its settings (rotate, endless, angle, duration, delay, delay in, delay out) are kept on the
    /// control.
    /// </summary>
    public class AnimatedRotate : IDisposable
    {
        private IAnimatedControl _control;

        public AnimatedRotate(IAnimatedControl control)
        {
            _control = control;
        }

        public bool IsRotating { get; private set; }

        public void AniRotate()
        {
            IsRotating = _control != null && _control.IsRotateAnimated;
        }

        public void Stop()
        {
            IsRotating = false;
        }

        /// <summary>
        /// Reads the seven animation settings from the head of the list; fewer entries leave the
        /// control's defaults.
        /// </summary>
        public void DeserializeObjects(List<byte[]> bytes)
        {
            if (bytes == null || bytes.Count < 7)
                return;
            _control.IsRotateAnimated = (bool)SerializeSilverlight.Deserialize(true, typeof(bool), bytes[0]);
            _control.IsEndless = (bool)SerializeSilverlight.Deserialize(true, typeof(bool), bytes[1]);
            _control.Angle = (double)SerializeSilverlight.Deserialize(true, typeof(double), bytes[2]);
            _control.Duration = (double)SerializeSilverlight.Deserialize(true, typeof(double), bytes[3]);
            _control.IsDelayAnimated = (bool)SerializeSilverlight.Deserialize(true, typeof(bool), bytes[4]);
            _control.DelayIn = (double)SerializeSilverlight.Deserialize(true, typeof(double), bytes[5]);
            _control.DelayOut = (double)SerializeSilverlight.Deserialize(true, typeof(double), bytes[6]);
        }

        public void Dispose()
        {
            Stop();
            _control = null;
        }
    }
}
