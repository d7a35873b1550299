#define TRACE
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Types;

namespace Lorralor.Assemble.Model.Communication
{
  public class ProcessDataClientBase : CommBaseResponse
  {
    private bool appDataOnly;
    private string myId = string.Empty;
    protected SerializeMfc _serializer = new SerializeMfc(true);
    public bool AppDataOnly
    {
      get
      {
        return appDataOnly;
      }

      set
      {
        appDataOnly = value;
      }
    }

    public string MyId
    {
      get
      {
        return myId;
      }

      set
      {
        myId = value;
      }
    }

    public bool IsFirstVisualizationRequest;
    public SchemaMfc Schema;
    protected IProcessDataClient PDC;

    public ProcessDataClientBase()
    {
    }

    protected void SendMessageData(MessagePack.BeforeCommitFunctionDelegate mpMCF)
    {
      MessagePack m = Schema.Packs.OfflineMessagePack;
      AppendMessagePacks(m, Schema.FunctionBlock);
      m.SendToDataClient(_serializer, PDC, string.Empty, mpMCF);
    }

    private void AppendMessagePacks(BasePack pack, FunctionBlockMfc functionBlock)
    {
      pack.Append(functionBlock.Packs.OfflineMessagePack);
      ThreadManager.Wait4Single();
      int cnt = functionBlock.FunctionBlockList.Count;
      for (int i = 0; i < cnt; i++)
      {
        FunctionBlockMfc fbm = functionBlock.FunctionBlockList.Values[i];
        AppendMessagePacks(pack, fbm);
        ThreadManager.Wait4Single();
      }
    }

    protected void SendOfflineVisualizationData(DataPack.BeforeCommitFunctionDelegate bcf, bool appOnly)
    {
      DataPack dp = Schema.Packs.OfflineVisualizationPack;
      AppendVisualizationPacks(dp, Schema.FunctionBlock, appOnly);
      dp.SendToDataClient(MessageType.VisualizationData, _serializer, PDC, string.Empty, bcf);
    }

    private void AppendVisualizationPacks(BasePack pack, FunctionBlockMfc functionBlock, bool appOnly)
    {
      functionBlock.GetVisualOffline(appOnly);
      pack.Append(functionBlock.Packs.OfflineVisualizationPack);
      ThreadManager.Wait4Single();
      int cnt = functionBlock.FunctionBlockList.Count;
      for (int i = 0; i < cnt; i++)
      {
        FunctionBlockMfc fbm = functionBlock.FunctionBlockList.Values[i];
        AppendVisualizationPacks(pack, fbm, appOnly);
        ThreadManager.Wait4Single();
      }
    }

    public virtual bool SendData(MessageType type, byte[] dataBytes)
    {
      return false;
    }

    public virtual void SendDisconnect()
    {
    }

    public void GetResponseTypeAndValue(byte[] buffer)
    {
      ThreadManager.Wait4Single();
      DecodeResponse(buffer);
      if (Trace)
      {
#if TRACE
        MsgMfc.SendTraceMessage(Schema, MyId + @", received: " + ResponseType.ToString() + @" (extra data length: " + ResponseValue.Length.ToString() + @")");
#endif
      }
    }

    protected void ProcessResponseNetSnd()
    {
      NetSndItem netSndR = new NetSndItem();
      using (MemoryStream ms = new MemoryStream(ResponseValue))
        netSndR.DeSerialize(_serializer, ms);

      if (Schema == null || !Schema.IsRunning)
      {
        if (Trace || netSndR.Trace)
          MsgMfc.SendTraceMessage(Schema, myId + @", processing-data-ERROR: Schema is NOT loaded.");
        SendData(MessageType.DataReceivedFailed, new byte[0]);
        return;
      }

      if (Trace)
        MsgMfc.SendTraceMessage(Schema, myId + @", processing-data");
      bool found = false;
      ReceivePort portNetRcv = netSndR.NetRcvPort;
      PortBaseMfc pb = Schema.NetRcvPorts.FindNameHinted(portNetRcv.Name, ref portNetRcv.Hint, ref found);
      bool trace = false;
      if (pb != null)
      {
        pb.Current.Value = netSndR.Value;
        trace = pb.Trace;
      }

      if ((Trace || netSndR.Trace) | trace)
        MsgMfc.SendTraceMessage(Schema, myId + @", pb.Value=" + netSndR.Value.ToString() + @" of pb.Name=" + portNetRcv.Name + @" of pb.Hint=" + portNetRcv.Hint.ToString());
      if (found)
      {
        if ((Trace || netSndR.Trace) | trace)
          MsgMfc.SendTraceMessage(Schema, myId + @", NET-SEND found");
        using (MemoryStream msNS = new MemoryStream())
        {
          netSndR.Serialize(_serializer, msNS);
          SendData(MessageType.NetResult, msNS.ToArray());
        }
      }
      else
      {
        if ((Trace || netSndR.Trace) | trace)
          MsgMfc.SendTraceMessage(Schema, myId + @", NET-SEND NOT found");
        SendData(MessageType.DataReceivedOk, new byte[0]);
      }
    }

    protected bool ProcessResponseComVersionRequest()
    {
      if (Trace)
        MsgMfc.SendTraceMessage(Schema, myId + @", processing-ComVersion");

      using (MemoryStream ms = new MemoryStream(ResponseValue))
      {
        uint version = _serializer.DeSerializeCount(ms);
        if (!SetUseVersion(version))
        {
          MsgMfc.SendMessage(Schema, SystemMessageId.InvalidVersionReceived, new string[] { version.ToString() });
          SendData(MessageType.ComVersionResponse, new byte[0]);
          return false;
        }

        ms.Position = 0;

        _serializer.SerializeCount(ms, UseVersion);

        if (Trace)
          MsgMfc.SendTraceMessage(Schema, myId + @", processing-ComVersion sending " + UseVersion.ToString());

        SendData(MessageType.ComVersionResponse, ms.ToArray());
        return true;
      }
    }

    protected virtual void SendConfigResult(bool success)
    {
      if (success)
        SendData(MessageType.ConfigurationLoaded, new byte[1] { 1 });
      else
        SendData(MessageType.ConfigurationLoaded, new byte[1]);
    }

    public virtual void SendLoadAnswer(bool success)
    {
      if (success)
        SendData(MessageType.SchemaLoaded, new byte[1] { 1 });
      else
        SendData(MessageType.SchemaLoaded, new byte[1]);
    }
  }
}
