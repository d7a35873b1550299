/*
 * Blinks the camera flash on a background thread while a static count of pending alarms stays
 * above zero. AddAlarm raises the count and starts a worker only when the count goes from 0 to 1.
 * RemoveAlarm lowers the count unless IgnoreRemove has set the skip flag, which the next AddAlarm
 * or Stop clears, and Stop sets the count to zero. The worker toggles the flash every 500 ms,
 * opens the camera on first use, and once it sees the count at zero turns the flash off and
 * releases the camera.
 */
using System;
using Android.Hardware;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android;

namespace Lorralor.Assemble.View.Visualization.Grafics
{
    public class AlarmWakeUp
    {
        /// <summary>
        /// Number of outstanding alarms; the worker keeps looping while it is above zero. AddAlarm,
        /// RemoveAlarm and Stop change it only inside the synkIteration lock.
        /// </summary>
        private static Int32 countAlarm = 0;
        /// <summary>
        /// While true, RemoveAlarm leaves the count alone; AddAlarm and Stop reset it to false.
        /// </summary>
        private static bool ignoreIteration = false;
        private static object synkIteration = new Object();

        public static event EventHandler WakeUpRaised;

        private Camera mCam;

        private static void OnWakeUpRaised()
        {
            if (WakeUpRaised != null)
            {
                WakeUpRaised.Invoke(null, new EventArgs());
            }
        }

        /// <summary>
        /// Add new Thread
        /// </summary>
        public static void AddAlarm()
        {
            lock (synkIteration)
            {
                ignoreIteration = false;

                countAlarm++;

                // Starts a thread only when this call moved the count from 0 to 1. Two AddAlarm
                // calls give a count of 2 but a single worker.
                if (
                    (countAlarm - 1) == 0
                    )
                {
                    new Thread(new AlarmWakeUp().DoWork).Start();
                }
            }
        }

        public static void IgnoreRemove()
        {
            lock (synkIteration)
            {
                ignoreIteration = true;
            }
        }

        /// <summary>
        /// Remove Thread
        /// </summary>
        public static void RemoveAlarm()
        {
            lock (synkIteration)
            {
                // The guard keeps the count from going negative, so a remove with no alarms
                // pending does nothing.
                if (!ignoreIteration && countAlarm > 0)
                {
                    countAlarm--;
                }
            }
        }

        public static void Stop()
        {
            lock (synkIteration)
            {
                ignoreIteration = false;
                // With the count at zero, the worker's loop test fails at its next check and it
                // runs the shutdown block below.
                countAlarm = 0;
            }
        }

        private void DoWork()
        {
            Boolean Switch = false;
            while (countAlarm > 0)
            {
                try
                {
                    // Alternates on each 500 ms pass: one pass lights the flash and the next turns
                    // it off, so one full blink takes one second.
                    Switch = !Switch;

                    if (mCam == null)
                    {
                        mCam = Camera.Open();
                    }

                    Camera.Parameters p = mCam.GetParameters();
                    if (Switch)
                    {
                        // Prefers torch mode and falls back to FlashModeOn; if neither is listed,
                        // the parameters are applied unchanged.
                        if (p.SupportedFlashModes.Contains(Android.Hardware.Camera.Parameters.FlashModeTorch))
                        {
                            p.FlashMode = Android.Hardware.Camera.Parameters.FlashModeTorch;
                        }
                        else if (p.SupportedFlashModes.Contains(Android.Hardware.Camera.Parameters.FlashModeOn))
                        {
                            p.FlashMode = Android.Hardware.Camera.Parameters.FlashModeOn;
                        }
                        // do flash
                        mCam.SetParameters(p);
                        mCam.StartPreview();
                    }
                    else
                    {
                        // don't flash
                        p.FlashMode = Android.Hardware.Camera.Parameters.FlashModeOff;
                        mCam.SetParameters(p);
                        mCam.StopPreview();
                    }

                    Thread.Sleep(500);
                }
                catch (System.Exception)
                {
                    // Any camera error is swallowed, including a failed Open that leaves mCam
                    // null. After the same delay the loop tries again while the count stays
                    // positive.
                    Thread.Sleep(500);
                }
            }
            // Stop the flash
            try
            {
            // Shutdown turns the flash off, stops the preview and releases the camera, then clears
            // mCam; errors during this step are ignored.
            if (mCam != null)
            {
                var p = mCam.GetParameters();
                p.FlashMode = Android.Hardware.Camera.Parameters.FlashModeOff;
                mCam.SetParameters(p);
                mCam.StopPreview();
                mCam.Release();
                mCam.Dispose();
                mCam = null;
            }
            }
            catch (System.Exception)
            {

            }
        }
    }
}
