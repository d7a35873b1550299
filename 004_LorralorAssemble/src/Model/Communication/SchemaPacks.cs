/*
 * Bundles the outgoing packs a schema or function block uses: three message packs and four data
 * packs, all built in the constructor and configured from the schema. Visualization, history and
 * remote data items are routed into packs according to the schema's flags (SendVisual2Offline,
 * IsOnline, SendHistory2Online, HasRemoteData), so one call can enqueue into zero, one or two
 * packs. SetControlSystemGuid and SetFBGuid push identifiers onto the packs after construction.
 * Clear empties all seven packs, and Dispose clears them and then drops every reference.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Pakete, die für Transfer von Schema-Daten verwendet werden
    /// </summary>
    public class SchemaPacks : IDisposable
    {
        #region Variablen

        /// <summary>
        /// Nachrichten, die im Offline-Modus gesendet werden sollen
        /// </summary>
        public MessagePack OfflineMessagePack;

        /// <summary>
        /// Nachrichten, die im Online-Modus gesendet werden sollen
        /// </summary>
        public MessagePack OnlineMessagePack;

        /// <summary>
        /// Nachrichten, die im Online-Modus mehrfach gesendet werden 
        /// </summary>
        public MultiMessagePack OnlineMultiMessagePack;

        /// <summary>
        /// Visualisierungseinträge, die im Offline-Modus gesendet werden sollen
        /// </summary>
        public DataPack OfflineVisualizationPack;

        /// <summary>
        /// Visualisierungseinträge, die im Online-Modus gesendet werden sollen
        /// </summary>
        public DataPack OnlineVisualizationPack;

        /// <summary>
        /// Proceesdaten (History) die im Online-Modus gesendet werden sollen
        /// </summary>
        public DataPack OnlineHistoryPack;

        /// <summary>
        /// Verwendung lokal und über CommunicationServer hinweg
        /// </summary>
        public DataPack RemoteDataPack;

        /// <summary>
        /// Schema whose flags are read on each Send call and whose interval and control system guid
        /// set up the packs; null after Dispose.
        /// </summary>
        private SchemaMfc _schema;

        /// <summary>
        /// Null when built from a schema alone; in that case the visualization packs are created
        /// without the control system and function block guids.
        /// </summary>
        private FunctionBlockMfc _fb;

        #endregion

        #region Konstruktor

        /// <summary>
        /// Takes the schema from the function block, so fb must not be null; the visualization
        /// packs then carry the block's guid.
        /// </summary>
        public SchemaPacks(FunctionBlockMfc fb) : this(fb.Schema, fb)
        {
            _fb = fb;
        }


        /// <summary>
        /// Visualization packs get no guids here; SetFBGuid and SetControlSystemGuid can assign
        /// them later.
        /// </summary>
        public SchemaPacks(SchemaMfc schema) : this(schema, null)
        {
        }

        private SchemaPacks(SchemaMfc schema, FunctionBlockMfc fb)
        {
            _schema = schema;
            _fb = fb;
            OfflineMessagePack = new MessagePack();
            // The OR adds TRACE to whatever item types a new MessagePack starts with, instead of
            // replacing them.
            OfflineMessagePack.MessageItemTypes |= ResultTypes.TRACE;

            // The online pack gets exactly these five types, which replace its defaults; TRACE is
            // not among them.
            OnlineMessagePack = new MessagePack()
                                {
                                    MessageItemTypes = ResultTypes.INFO |
                                                       ResultTypes.WARNING |
                                                       ResultTypes.ERROR |
                                                       ResultTypes.ALARM |
                                                       ResultTypes.PORTMESSAGE
                                };

            OnlineMultiMessagePack = new MultiMessagePack();
            // The multi pack takes its repeat interval from the schema and the same five item
            // types as the online pack.
            OnlineMultiMessagePack.MessageRepeatInterval = _schema.MessageRepeatInterval;
            OnlineMultiMessagePack.MessageItemTypes = ResultTypes.INFO |
                                                      ResultTypes.WARNING |
                                                      ResultTypes.ERROR |
                                                      ResultTypes.ALARM |
                                                      ResultTypes.PORTMESSAGE;

            if (_fb != null)
            {
                // With a function block, both visualization packs receive the schema's control
                // system guid and the block's guid.
                OfflineVisualizationPack = new DataPack(true, 20, _schema.ControlSystemGuid, _fb.Guid);
                OnlineVisualizationPack = new DataPack(true, 20, _schema.ControlSystemGuid, _fb.Guid);
            }
            else
            {
                OfflineVisualizationPack = new DataPack(true);
                OnlineVisualizationPack = new DataPack(true);
            }
            // The history pack is the only one of the four data packs constructed with false.
            OnlineHistoryPack = new DataPack(false);
            RemoteDataPack = new DataPack(true);

            // All three message packs have Trace switched on after their item types are set.
            OnlineMessagePack.Trace = true;
            OnlineMultiMessagePack.Trace = true;
            OfflineMessagePack.Trace = true;
        }

        #endregion
        #region API

        /// <summary>
        /// Pakete löschen (IsOnline und SendVisual2Offline darf nicht geändert werden!)
        /// </summary>
        public void Clear()
        {
            // If one Clear throws, the packs after it stay filled; the exception is reported
            // through MsgMfc against the schema and not rethrown.
            try
            {
                OnlineMessagePack.Clear();
                OnlineMultiMessagePack.Clear();

                OfflineMessagePack.Clear();

                OnlineVisualizationPack.Clear();
                OfflineVisualizationPack.Clear();

                OnlineHistoryPack.Clear();
                RemoteDataPack.Clear();
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, ResultTypes.ERROR, ex);
            }
        }

        /// <summary>
        /// Guid des ControlSystem setzen, dass Pakete versendet
        /// </summary>
        /// <param name="sControlSystemGuid"></param>
        public void SetControlSystemGuid(string sControlSystemGuid)
        {
            // Overwrites the guid on all seven packs, including the value given to the
            // visualization packs in the constructor.
            OnlineMessagePack.ControlSystemGuid = sControlSystemGuid;
            OnlineMultiMessagePack.ControlSystemGuid = sControlSystemGuid;
            OfflineMessagePack.ControlSystemGuid = sControlSystemGuid;
            OnlineVisualizationPack.ControlSystemGuid = sControlSystemGuid;
            OfflineVisualizationPack.ControlSystemGuid = sControlSystemGuid;
            OnlineHistoryPack.ControlSystemGuid = sControlSystemGuid;
            RemoteDataPack.ControlSystemGuid = sControlSystemGuid;
        }

        /// <summary>
        /// Guid des FunctionBlock setzen (wichtig für Visualisierung)
        /// </summary>
        /// <param name="_guid"></param>
        public void SetFBGuid(String _guid)
        {
            // Replaces FBGuids with a one-element array on the two visualization packs only.
            OnlineVisualizationPack.FBGuids = new[] {_guid};
            OfflineVisualizationPack.FBGuids = new[] {_guid};
        }
    #endregion

        #region Visualization


        public void SendVisualOffline(DataItem item)
        {
            // With force false, the item is enqueued only when the schema's SendVisual2Offline is
            // set.
            SendVisualOffline(item, false);
        }

        public void SendVisualOffline(DataItem item, bool force)
        {
            // The | on two bools gives the same result as ||; force true bypasses the schema flag.
            if (_schema.SendVisual2Offline | force)
            {
                OfflineVisualizationPack.Enqueue(item);
            }
        }

        public void SendVisualOnline(DataItem item)
        {
            // When the schema is offline, the item is dropped without notice.
            if (_schema.IsOnline)
            {
                OnlineVisualizationPack.Enqueue(item);
            }
        }

        /// <summary>
        /// Routing follows two flags: both set fills both packs, only SendVisual2Offline fills the
        /// offline pack, only IsOnline fills the online pack, and neither drops the item.
        /// </summary>
        public void SendVisual(DataItem item, long lTicks)
        {
            //Für Offline Clients, die auch auf Dongles zugreifen!
            if (_schema.SendVisual2Offline && _schema.IsOnline)
            {
                // Gives the online pack its own DataItem built from the same fields, while the
                // original object goes to the offline pack.
                DataItem dataitem = new DataItem(item.Property, item.Value, item.FBGuid, item.FBAddress, item.ConnectorID, item.ConnectionID, item.Modus);
                OfflineVisualizationPack.Enqueue(item, lTicks, false);
                OnlineVisualizationPack.Enqueue(dataitem, lTicks, false);
            }
            else
            {
                if (_schema.SendVisual2Offline)
                {
                    OfflineVisualizationPack.Enqueue(item, lTicks, false);
                }
                else if (_schema.IsOnline)
                {
                    OnlineVisualizationPack.Enqueue(item, lTicks, false);
                }
            }
        }

        public void SendHistory(DataItem item, long lTicks)
        {
            // Without SendHistory2Online, history items are dropped.
            if (_schema.SendHistory2Online)
            {
                OnlineHistoryPack.Enqueue(item, lTicks, false);
            }
        }

        public void SendRemoteData(DataItem item, long lTicks)
        {
            // The remote pack also fills when history is enabled, even if HasRemoteData is false.
            if (_schema.SendHistory2Online || _schema.HasRemoteData)
            {
                RemoteDataPack.Enqueue(item, lTicks, false);
            }
        }
        #endregion

        #region IDisposable 

        public void Dispose()
        {
            // A null _schema marks an instance that is already disposed, so a second Dispose does
            // nothing.
            if (_schema != null)
            {
                // The packs are emptied before their references are dropped.
                Clear();
                OfflineMessagePack = null;
                OnlineMessagePack = null;
                OnlineMultiMessagePack = null;
                OfflineVisualizationPack = null;
                OnlineVisualizationPack = null;
                OnlineHistoryPack = null;
                RemoteDataPack = null;
                _schema = null;
                _fb = null;
            }
        }
        #endregion
    }
}
