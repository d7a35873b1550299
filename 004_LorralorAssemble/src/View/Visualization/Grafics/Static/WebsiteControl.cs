/*
 * Holds a link and a delay, and serializes them as version, link and delay byte arrays. Setting
 * Link runs the parameterless clockTimer_Elapsed. When the delay is positive and the timer is
 * idle, that method starts the shared timer with an interval derived from the delay. When the
 * delay is zero or less, it stops a running timer, with isRunning recording which of these
 * happened last.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using Lorralor.Assemble.ViewModel.Serializer;

namespace Lorralor.Assemble.View.Visualization.Grafics.Static
{
    /// <summary>
    /// Class for Website user control
    /// </summary>
    public class WebsiteControl : VisualizationControl, ICustomObjects
    {
        private bool isRunning;
        private string link;
        private Timer clockTimer = new Timer();
        /// <summary>
        /// The whole part counts minutes, and the fractional part, times 100, counts seconds.
        /// </summary>
        private double delayTimer = 1;
        private int serializeVersion = 1;

        #region ---------- Constructors ----------

        /// <summary>
        /// Initializes a new instance of the WebsiteControl 
        /// </summary>
        public WebsiteControl()
            : base(TextKeyNA)
        {
            // delayTimer is already 1 and isRunning false here, so this assignment starts the
            // timer; the lines below then set AutoReset, the handler and the interval on the
            // running timer.
            Link = "http://www.vendor.example/";
            clockTimer.AutoReset = true;
            clockTimer.Elapsed += new ElapsedEventHandler(clockTimer_Elapsed);
            clockTimer.Interval = (60 * 1000 * (int)delayTimer);
        }

        #endregion

        #region ---------- Private Methods ----------

        private void clockTimer_Elapsed()
        {
            if (this.delayTimer > 0)
            {
                // Once the timer is running, a later call leaves the interval unchanged even if
                // the delay has changed.
                if (!this.isRunning)
                {
                    this.isRunning = true;
                    // Example: delay 1.5 gives 0.5 * 100 = 50 seconds, and the interval becomes 60
                    // * 1 * 1000 + 50 * 1000 = 110000 ms.
                    int seconds = (int)(this.delayTimer % 1 * 100);
                    clockTimer.Interval = (60 * ((int)this.delayTimer) * 1000) + (seconds * 1000);
                    this.clockTimer.Start();
                    return;
                }
            }
            else
            {
                if (this.isRunning)
                {
                    this.clockTimer.Stop();
                    this.isRunning = false;
                }
            }
        }

        private void clockTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        #endregion

        #region ---------- Public Properties ----------

        public string Link
        {
            get { return link; }
            set
            {
                link = value;
                try
                {
                    clockTimer_Elapsed();
                }
                catch (UriFormatException)
                {
                    return;
                }
                OnPropertyChanged("link");
            }
        }

        #endregion

        #region ---------- Public Methods ----------

        public void SetSerializeCompatiblity(Model.Connect.SerializeVersion version)
        {
        }

        /// <summary>
        /// The order is version, link, delay, matching indices 0, 1 and 2 read by
        /// DeserializeObjects.
        /// </summary>
        public List<byte[]> SerializedObjects()
        {
            List<byte[]> data = new List<byte[]>();
            byte[] a = SerializeSilverlight.Serialize(link);
            byte[] b = SerializeSilverlight.Serialize(delayTimer);
            data.Add(SerializeSilverlight.Serialize(serializeVersion));
            data.Add(a);
            data.Add(b);
            return data;
        }

        public void DeserializeObjects(bool isVersion3, List<byte[]> bytes)
        {
            DeserializeVersion(ref isVersion3, bytes[0]);

            // Link is set before delayTimer, so the start or stop decision in its setter uses the
            // delay held before this load.
            Link = (string)SerializeSilverlight.Deserialize(isVersion3, typeof(string), bytes[1]);
            delayTimer = (double)SerializeSilverlight.Deserialize(isVersion3, typeof(double), bytes[2]);
        }

        #endregion
        public void Dispose()
        {
            if (this.isRunning)
            {
                this.clockTimer.Stop();
            }
            clockTimer.Dispose();
            clockTimer = null;
        }
    }
}
