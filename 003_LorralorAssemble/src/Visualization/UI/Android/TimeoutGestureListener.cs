using System;
using Android.Views;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    /// <summary>
    /// Gesture listener that calls its handlers for taps and right swipes. A gesture within timeout
    /// milliseconds of the last handled one is ignored.
    /// </summary>
    public class TimeoutGestureListener : GestureDetector.SimpleOnGestureListener
    {
        private const int SwipeMinDistance = 120;

        private readonly int timeout;
        private DateTime lastGesture = DateTime.MinValue;
        private Action rightSwipeHandler;
        private Action tapHandler;

        public TimeoutGestureListener(int timeout)
        {
            this.timeout = timeout;
        }

        public void AddRightSwipeHandler(Action handler)
        {
            rightSwipeHandler += handler;
        }

        public void AddTapHandler(Action handler)
        {
            tapHandler += handler;
        }

        public override bool OnDown(MotionEvent e)
        {
            return true;
        }

        public override bool OnSingleTapUp(MotionEvent e)
        {
            return Raise(tapHandler);
        }

        public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            return velocityX > SwipeMinDistance && Raise(rightSwipeHandler);
        }

        private bool Raise(Action handler)
        {
            if (handler == null || (DateTime.Now - lastGesture).TotalMilliseconds < timeout)
                return false;

            lastGesture = DateTime.Now;
            handler();
            return true;
        }
    }
}
