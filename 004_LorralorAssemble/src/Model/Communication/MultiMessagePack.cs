using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Message pack for messages that are sent again and again (connection errors and the like):
    /// the same message of the same block is taken in only once per MessageRepeatInterval.
    /// </summary>
    [Serializable]
    public class MultiMessagePack : MessagePack
    {
        /// <summary>
        /// Seconds before the same message is taken in again.
        /// </summary>
        public uint MessageRepeatInterval;

        private readonly Dictionary<string, long> _lastTicks = new Dictionary<string, long>();

        protected override void EnqueueInternal(MessageItem value)
        {
            string key = value.MessageID + "|" + value.FBGuid + "|" + value.FBAddress + "|" + value.ConnectorID
                + "|" + (value.MessageText == null ? string.Empty : string.Join("|", value.MessageText));
            long now = DateTime.Now.Ticks;
            long last;
            if (_lastTicks.TryGetValue(key, out last) && now - last < MessageRepeatInterval * TimeSpan.TicksPerSecond)
                return;
            _lastTicks[key] = now;
            base.EnqueueInternal(value);
        }
    }
}
