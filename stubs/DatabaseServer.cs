// Stand-in for the database server of the database ports (Ports/Database). The ports queue their
// records as remote data of their function block; the runtime's online client (CommClientMfc through
// ProcessDataOnline) sends them to Schema.ClientHostname:ClientPort as message 30 and polls for
// configuration (2 -> 3). This TCP server on 127.0.0.1 speaks that framing and encryption, keeps
// every record it gets and answers a card check (CardCheckPortData) from the cards a test gives it:
// CardIsValid of the port is set through the next configuration answer. The link itself is the
// monitoring server stand-in's (MonitoringServer.cs).
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports.Database;
using Lorralor.Assemble.Model.Serializer;

namespace Stubs
{
    public sealed class DatabaseServer : MonitoringServer
    {
        /// <summary>Every record received, in order.</summary>
        public List<DataItem> Records
        {
            get { return RemoteData; }
        }

        /// <summary>Card numbers the card check accepts.</summary>
        public readonly HashSet<string> ValidCards = new HashSet<string>();

        protected override void Keep(MessageType type, DataItem item)
        {
            base.Keep(type, item);
            if (type == MessageType.RemoteData && item.Property == ConfigProperties.CardCheck)
            {
                CardCheckPortData card = new CardCheckPortData();
                serializer.DeSerialize(item.Value, card);
                DoubleN valid = (DoubleN)(ValidCards.Contains(card.CardNumber) ? 1.0 : 0.0);
                Answers.Enqueue(new ConfigItem(0, ConfigProperties.Value, valid.Serialize(serializer), item.FBGuid, item.FBAddress,
                    (byte)CardCheckPortMfc.Connectors.CardIsValid));
            }
        }
    }
}
