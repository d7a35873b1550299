/*
 * Wraps one port connector with per-port flags: whether it is exposed as a free input or output of
 * the port's function block, and whether its input or output side is hidden. Changing either free
 * flag notifies the port's function block once per actual change, so the block's set of free
 * connectors stays in step with the flags. The Use properties combine the connector's own
 * direction with the hide flags. The four flags are written and read as a versioned byte record.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports;
namespace Lorralor.Assemble.Model.Connect
{


  public class PortConnectorEntry : ISerializeMfc, IDisposable
  {
    private const byte SerializeVersion = 2;
    private byte order;
    private PortConnector connector;
    private PortBaseMfc port;
    private bool isFBInput;
    private bool isFBOutput;
    private PortBaseMfc fbPort;
    private bool hideInput;
    private bool hideOutput;
    public PortConnectorEntry(PortBaseMfc port, byte order,
    PortConnector connector, bool hideInput, bool hideOutput)
    {
      this.port = port;
      this.order = order;
      this.connector = connector;
      // Setting the property while the field is still false raises no notification, so
      // construction never calls the function block.
      IsFBInput = false;
      IsFBOutput = false;
      this.hideInput = hideInput;
      this.hideOutput = hideOutput;
    }
    public byte Order { get { return order; } }
    public PortConnector Connector { get { return connector; } }
    public bool IsFBInput
    {
      get { return isFBInput; }
      set
      {
        // Assigning the same value again does nothing, so the function block is told about each
        // change only once.
        if (isFBInput != value) {
          isFBInput = value;
          if (isFBInput == true) port.FunctionBlock.OnFreeConnectorAdded(connector);
          else port.FunctionBlock.OnFreeConnectorRemoved(new PortConnector[] { connector });
        }
      }
    }
    public bool IsFBOutput
    {
      get { return isFBOutput; }
      set
      {
        if (isFBOutput != value) {
          isFBOutput = value;
          if (isFBOutput) port.FunctionBlock.OnFreeConnectorAdded(connector);
          else port.FunctionBlock.OnFreeConnectorRemoved(new PortConnector[] { connector });
        }
      }
    }
    public PortBaseMfc FbPort { get { return fbPort; } set { fbPort = value; } }
    public bool UseParameter
    {
      // A parameter is usable only when neither side is hidden; hiding either side removes it.
      get { return connector.IsParameter && !hideInput && !hideOutput; }
    }

    public bool UseInput
    {
      get { return connector.IsInput && !hideInput; }
    }

    public bool UseOutput
    {
      get { return connector.IsOutput && !hideOutput; }
    }
    #region ISerializeMfc Member

    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(SerializeVersion);
      stream.WriteByte(serializer.SerializeBoolToByte(IsFBInput));
      stream.WriteByte(serializer.SerializeBoolToByte(IsFBOutput));
      stream.WriteByte(serializer.SerializeBoolToByte(hideInput));
      stream.WriteByte(serializer.SerializeBoolToByte(hideOutput));
    }

    /// <summary>
    /// Record layout is the version byte followed by IsFBInput, IsFBOutput, hideInput and
    /// hideOutput, in the order Serialize writes them; any version other than 2 throws.
    /// </summary>
    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      byte version = (byte)stream.ReadByte();
      if (version == 2) {
        // The free flags go through their properties, so a stored true notifies the function
        // block, while the hide flags are assigned directly.
        IsFBInput = serializer.DeSerializeBool(stream);
        IsFBOutput = serializer.DeSerializeBool(stream);
        hideInput = serializer.DeSerializeBool(stream);
        hideOutput = serializer.DeSerializeBool(stream);
      } else throw new NotSupportedException("unbekannte Version : " + version.ToString());
    }
    #endregion
    #region IDisposable Member

    public void Dispose()
    {
      // Clearing the free flags before port is nulled lets the removal notification reach the
      // function block; once port is null the setter could no longer reach it.
      IsFBInput = false;
      IsFBOutput = false;
      port = null;
      FbPort = null;

      if (connector != null) {
        connector = null;
      }
    }
    #endregion
    public void RefreshConnectorBrush()
    {
    }
  }
}
