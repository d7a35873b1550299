/*
 * Keeps the connector entries of one port in a growable array with a separate count, rejecting
 * duplicates by port and connector ID. Add numbers each new entry one past the last entry's order.
 * Remove shifts later entries down and, for free connectors, also asks the linked function-block
 * port to drop the same connector. CreateFBArray rebuilds a list from two fixed connectors
 * followed by every free connector of a set of ports. The file also holds PortConnectorValues,
 * which ties min, max and decimal places to a value type, and PortConnectorValuesList, an array
 * resized by copying.
 */
using System;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

using System.IO;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorList:IDisposable
	{
    /// <summary>
    /// Only the first count slots hold entries; the slots after them are null.
    /// </summary>
    PortConnectorEntry[] entries = null;

    int count = 0;

    PortBaseMfc port = null;

    public PortConnectorList(PortBaseMfc port)
    {
      this.port = port;
      // Starts with room for ten entries; Add grows the array only when it is completely full.
      entries = new PortConnectorEntry[10];
    }

    #region Public Access methods

    public int Count
    {
      get
      {
        return count;
      }
    }

    /// <summary>
    /// Returns the whole backing array, including null slots past Count, so callers must stop at
    /// Count.
    /// </summary>
    public PortConnectorEntry[] Values
    {
      get
      {
        return entries;
      }
    }

    public bool HasFreeConnectors
    {
      get
      {
        for (int i = 0; i < count; i++) {
          PortConnectorEntry pce = entries[i];
          if (pce.IsFBInput || pce.IsFBOutput)
            return true;
        }
        return false;
      }
    }

    public bool HasConnection
    {
      get
      {
        for (int i = 0; i < count; i++) {
          if (entries[i].Connector.IsConnected)
            return true;
        }
        return false;
      }
    }

    public PortConnectorEntry Get(int iOrder)
    {
      // Only the upper bound is checked. iOrder is an array position, which matches the entry's
      // Order only until an entry is removed.
      if (iOrder < count)
        return entries[iOrder];
      else
        throw new IndexOutOfRangeException("PortConnectorList indexing failed for entry : " + iOrder.ToString());
    }

    private void Create(byte i,PortConnector pcon)
    {
      entries[i] = new PortConnectorEntry(port,i,pcon,false,false);
    }

    private void Create(byte i,PortConnector pcon,bool hideInput,bool hideOutput)
    {
      entries[i] = new PortConnectorEntry(port,i,pcon,hideInput,hideOutput);
    }
    
    
    /// <summary>
    /// Two connectors count as the same when they have the same port and the same ConID, even if
    /// they are distinct objects.
    /// </summary>
    private bool IsConnectorEqual(PortConnector pc1,PortConnector pc2)
    {
      if (pc1.Port == pc2.Port && 
        pc1.ConID == pc2.ConID)
        return true;      
      return false;
    }

    public bool Add(PortConnector pcon)
    {
      return Add(pcon,false,false);
    }

    public bool Add(PortConnector pcon,bool hideInput,bool hideOutput)
    {
      // A connector already present by port and ConID is not added again, and false is returned.
      for (int i = 0; i < count; i++) {
        if (IsConnectorEqual(entries[i].Connector,pcon))
          return false;
      }

      // Order continues from the last entry, not from count. With orders 0 and 2 left after a
      // removal, the next entry gets 3.
      byte order = 0;
      if (count > 0) {
        order = (byte)(entries[count - 1].Order + 1);
      }

      // When full, the array grows by exactly one slot. The eleventh entry creates an array of 11,
      // and the twelfth an array of 12.
      if (count == entries.Length) {
        PortConnectorEntry[] newArray = new PortConnectorEntry[count + 1];
        for (int i = 0; i < count; i++) {
          newArray[i] = entries[i];
          entries[i] = null;
        }
        entries = newArray;
      }


      entries[count] = new PortConnectorEntry(port,order,pcon,hideInput,hideOutput);
      ++count;


      return true;
    }

    public bool Remove(PortConnector pcon)
    {
      if (count < 1)
        return false;

      int i = 0;
      while (i < count && !IsConnectorEqual(entries[i].Connector,pcon))
        i++;

      // The search loop may end without a match, so equality is tested again before anything is
      // removed.
      if (i < count && IsConnectorEqual(entries[i].Connector,pcon)) {

        
        PortConnectorEntry pce = entries[i];
        // For a free connector linked to a function-block port, that port's list is asked to
        // remove the same connector, and the link is cleared.
        if (pce.FbPort != null) {
          if (pce.IsFBInput || pce.IsFBOutput) {
             pce.FbPort.ConnectorList.Remove(pcon);
            pce.FbPort = null;
          }
        }

        // Shifts later entries one slot left. With count 4 and a match at 1, entries 2 and 3 move
        // to 1 and 2, slot 3 is nulled and count becomes 3. Orders are not renumbered.
        int j = i;
        ++i;
        while (i < count) {
          entries[j] = entries[i];
          ++j;
          ++i;
        }
        --count;
        entries[count] = null;
      }
      else
        return false;

      return true;
    }

    public PortConnector FindConnectorByConID(ushort iConID)
    {
      for (int i = 0; i < count; i++) {
        // Matches only connectors belonging to this list's own port, so connectors copied from
        // other ports by CreateFBArray are never found here.
        if (port == entries[i].Connector.Port && entries[i].Connector.ConID == iConID)
          return entries[i].Connector;
      }
      return null;
    }

    public PortConnectorEntry FindConnectorEntryByConID(ushort iConID)
    {
      for (int i = 0; i < count; i++) {
        if (port == entries[i].Connector.Port && entries[i].Connector.ConID == iConID)
          return entries[i];
      }
      return null;
    }

    public void Dispose()
    {
      RemoveAllConnectors();
      port = null;
    }
    


    /// <summary>
    /// Drops the entries and the array without calling each entry's Dispose, so no free-connector
    /// notifications are sent.
    /// </summary>
    public void RemoveAllConnectors()
    {
      if (entries != null) {
        for (int i = 0; i < count; i++) {
          if (entries[i] != null) {
            entries[i] = null;
          }
        }
        entries = null;
        count = 0;
      }
    }

    /// <summary>
    /// Rebuilds this list from scratch; the previous entries are discarded rather than removed one
    /// by one.
    /// </summary>
    public void CreateFBArray(PortConnector FreigabeInt,PortConnector Current, PortBaseMfcList PortListMfc, PortBaseMfc fbPort)
    {

      // The first pass only counts free connectors so the array can be sized exactly. The second
      // pass uses the same test, so the indexes fit.
      int arrayCount = 0;
      for (int i = 0, c = PortListMfc.Count; i < c; i++) {
        PortBaseMfc pd = PortListMfc.Values[i];
        for (int j = 0,jc = pd.ConnectorList.Count; j < jc; j++) {
          PortConnectorEntry pce = pd.ConnectorList.entries[j];
          if (pce.IsFBInput || pce.IsFBOutput)
            arrayCount++;
        }
      }

      // Example: three ports with 1, 0 and 2 free connectors give 5 slots. Indexes 0 and 1 hold
      // the fixed connectors and 2 to 4 the free ones, and each index also becomes the entry's
      // Order.
      count = arrayCount + 2;
      entries = new PortConnectorEntry[count];
      byte index = 0;

      Create(index,FreigabeInt); // first connector in server param list is order 0 and the 2nd order 1
      index++;
      Create(index,Current); // first connector in server param list is order 0 and the 2nd order 1
      // if there is a param there will be order 2

      for (int i = 0,c = PortListMfc.Count; i < c; i++) {

        PortBaseMfc pd = PortListMfc.Values[i];

        for (int j = 0,jc = pd.ConnectorList.Count; j < jc; j++) {
          // Reads the other port's private array directly, which C# allows between instances of
          // the same class.
          PortConnectorEntry pce = pd.ConnectorList.entries[j];
          if (pce.IsFBInput  || pce.IsFBOutput) {
            ++index;

            if (pce.FbPort == null) {
              pce.FbPort = fbPort;
            }else {
              pce.FbPort = fbPort;
            }

            // The new entry shares the connector but hides the side that is not free. A connector
            // that is only a free input gets hideOutput true, so UseOutput and UseParameter are
            // false for it.
            Create(index,pce.Connector,!pce.IsFBInput,!pce.IsFBOutput);
          }
        }
      }
    }
    public void RefreshInputValues()
    {
      for (int i = 0; i < count; i++) {
        // Copies ConnValue into Value for each input connector; outputs keep their value.
        PortConnector pc = entries[i].Connector;
        if (pc.IsInput)
          pc.Value = pc.ConnValue;
      }
    }
    
    #endregion
  }

  /// <summary>
  /// Plain holder pairing a values list with a mode object; it has no behaviour of its own.
  /// </summary>
  public class PortConnectorModeClient
  {
     public PortConnectorValuesList ClientList = null;   
    
     public Lorralor.Assemble.Model.Common.IModeObject ClientObject = null;
  }

  /// <summary>
  /// Value, limits and decimal places of a connector. Some value types force fixed ranges and block
  /// later limit changes.
  /// </summary>
  public class PortConnectorValues:ICloneable,ISerializeMfc
  {
    public bool IsModeActive = false;

    public bool CanChangeLimits = true;

    public bool CanChangeValueType = true;

    public Lorralor.Assemble.Model.Common.DoubleN Value;

    public double Min;

    public double Max;

    public byte DecimalPlaces;

    private const byte SerializeVersion = 2;

    PortConnectorValueTypes currentValueType;
    
    public PortConnectorValues():this(PortConnectorValueTypes.Number)
    {
    }

    public PortConnectorValues(PortConnectorValueTypes valueType)
    {  
      // Limits are set before the type field is stored, so this does not go through the ValueType
      // setter.
      SetInitialLimits(valueType);
      currentValueType = valueType;
    }

    public PortConnectorValues(PortConnectorValueTypes valueType,double min,
      double max)
      :this(valueType)
    {
      // Custom limits are ignored for locked types: a String value created with 0 and 500 keeps 0
      // to 200.
      if (CanChangeCurrentTypeLimits())
      {
        Min = min;
        Max = max;
      }
    }

    public PortConnectorValues(PortConnectorValueTypes valueType,byte decimalPlaces):
      this(valueType)
    {
      if (CanChangeCurrentTypeLimits())
      {
        DecimalPlaces = decimalPlaces;
      }

    }

    public PortConnectorValues(PortConnectorValueTypes valueType,
      byte decimalPlaces,double min,double max)
      :this(valueType)
    {
      if (CanChangeCurrentTypeLimits())
      {
        DecimalPlaces = decimalPlaces;
        Min = min;
        Max = max;
      }
    }
    
    /// <summary>
    /// The type is copied into the field directly, so the setter cannot replace the copied limits
    /// with fixed ones.
    /// </summary>
    public PortConnectorValues(PortConnectorValues old)
    {
      DecimalPlaces = old.DecimalPlaces;
      Min = old.Min;
      Max = old.Max;
      IsModeActive = old.IsModeActive;
      CanChangeLimits = old.CanChangeLimits;
      CanChangeValueType = old.CanChangeValueType;
      Value = old.Value;
      currentValueType = old.ValueType;
    }

    /// <summary>
    /// TimeRange converts only to and from TimeRange; every other pair counts as convertible.
    /// Number to Byte gives true, and Number to TimeRange gives false.
    /// </summary>
    public static bool CanConvert(PortConnectorValueTypes vtSource,PortConnectorValueTypes vtSink)
    {
      if (vtSource == vtSink)
        return true;

      if (vtSource == PortConnectorValueTypes.TimeRange && vtSink != PortConnectorValueTypes.TimeRange)
        return false;

      if (vtSink == PortConnectorValueTypes.TimeRange && vtSource != PortConnectorValueTypes.TimeRange)
        return false;
      return true;
    }
    
    
    public void SetInitialLimits(PortConnectorValueTypes valueType)
    {

      // Number has no case in SetFixedLimits, so only here does it get three decimals and the full
      // int range.
      if (valueType == PortConnectorValueTypes.Number) {
        DecimalPlaces = 3;
        Min = int.MinValue;
        Max = int.MaxValue;
      }else
         SetFixedLimits(valueType);      
    }

    /// <summary>
    /// Types not listed, such as Number, leave the current limits as they are. Int, BoolMax, Signal and Byte are
    /// on/off values to their users (Min is off, Max or above 0 is on), so their limits start at 0.
    /// </summary>
    public void SetFixedLimits(PortConnectorValueTypes valueType)
    {
      switch (valueType)
      {
        case PortConnectorValueTypes.Boolean:
        case PortConnectorValueTypes.BoolMax:
        case PortConnectorValueTypes.Signal:
          DecimalPlaces = 0;
          Min = 0;
          Max = 100;
          break;
        case PortConnectorValueTypes.Byte:
          DecimalPlaces = 0;
          Min = 0;
          Max = byte.MaxValue;
          break;
        case PortConnectorValueTypes.Int:
          DecimalPlaces = 0;
          Min = 0;
          Max = int.MaxValue;
          break;
        case PortConnectorValueTypes.TimeRange:
          DecimalPlaces = 0;
          Min = 100000000;
          Max = 823592359;
          break;
        case PortConnectorValueTypes.String:
          DecimalPlaces = 0;
          Min = 0;
          Max = 200;
          break;
      }
    }

    public PortConnectorValueTypes ValueType
    {
      get
      {
        return currentValueType;
      }
      set
      {
        // Only the fixed limits of the new type are applied. Types without a case keep the old
        // limits, so Byte (0 to 255) switched to Number stays 0 to 255.
        if (value != currentValueType) {
          SetFixedLimits(value);
          currentValueType = value;
        }
      }
    }

    public bool CanChangeCurrentTypeLimits()
    {
      // Boolean, LinkOnly, String and TimeRange are locked whatever CanChangeLimits says; all
      // other types follow that flag, which starts true.
      if (ValueType == PortConnectorValueTypes.Boolean || ValueType == PortConnectorValueTypes.LinkOnly ||
        ValueType == PortConnectorValueTypes.String || ValueType == PortConnectorValueTypes.TimeRange)
        return false;
      return CanChangeLimits;
    }

    #region ISerializeMfc Member

    public void Serialize(SerializeMfc serializer,Stream stream)
    {
       // Version 2 layout is type, value, min, max, decimal places, then the CanChangeLimits,
       // CanChangeValueType and IsModeActive flags.
       stream.WriteByte(SerializeVersion); 

       serializer.Serialize(stream, ValueType);
       
       Value.Serialize(serializer, stream);
       stream.Write(serializer.SerializeDouble(Min));
       stream.Write(serializer.SerializeDouble(Max));
       
       stream.WriteByte(DecimalPlaces);
       stream.WriteByte(serializer.SerializeBoolToByte(CanChangeLimits));
       stream.WriteByte(serializer.SerializeBoolToByte(CanChangeValueType));
       stream.WriteByte(serializer.SerializeBoolToByte(IsModeActive));
    }

    private void DeSerializeV1(SerializeMfc serializer,Stream stream)
    {
      byte iValueType = (byte)stream.ReadByte();

       if (iValueType == 2) // old Number to new
         ValueType = PortConnectorValueTypes.Number;
       else
         ValueType = (PortConnectorValueTypes)iValueType;

       Value.DeSerialize(serializer, stream);
       // Setting ValueType above applied the fixed limits of the stored type, but the Min and Max
       // read here overwrite them, so the stored limits win.
       Min = serializer.DeSerializeDouble(stream);
       Max = serializer.DeSerializeDouble(stream);

       DecimalPlaces = (byte)stream.ReadByte();
       CanChangeLimits = serializer.DeSerializeBool(stream);
       CanChangeValueType = serializer.DeSerializeBool(stream);
    }

    public void DeSerialize(SerializeMfc serializer,Stream stream)
    {
      try
      {
       byte version = (byte)stream.ReadByte();
       
          // Version 1 data has no IsModeActive byte, so that flag keeps its current value; version
          // 2 reads the same fields plus that flag.
          switch (version)
          {
            case 1:
              DeSerializeV1(serializer,stream);
              break;
            case 2:
              DeSerializeV1(serializer, stream);
              IsModeActive = serializer.DeSerializeBool(stream);
              break;
           default :throw new NotSupportedException("unbekannte Version : "+version.ToString());
          
          }
      }
      catch (Exception ex) {
        throw ex;
      }
    }
    #endregion

    public bool ForceDirectMove(PortConnectorValues pcvNew)
    {
      // True when the type is unchanged and the new range encloses the current one. With current 0
      // to 100, a new range of 0 to 255 gives true and 10 to 100 gives false.
      return (pcvNew.ValueType == currentValueType && pcvNew.Min <= Min && pcvNew.Max >= Max);
    }

    public object Clone()
    {
      return new PortConnectorValues(this);
    }
  }

  /// <summary>
  /// Every resize builds a new array and replaces Values, so references to the old array no longer
  /// see changes.
  /// </summary>
  public class PortConnectorValuesList:ISerializableList,IDisposable
  {
    public PortConnectorValues[] Values;

    public PortConnectorValuesList()
    {
       Values = new PortConnectorValues[0];
    }
    #region ISerializableList Member

    public Array Array
    {
      get
      {
        return Values;
      }
    }

    public void Create(int iCount)
    {
      AdjustCountNew(iCount);
    }
    #endregion
    
    public void AdjustCountNew(int iLengthNew)
    {
      // Equal length does nothing. Shrinking drops the tail, and growing keeps existing elements
      // and pads with new Number values.
      if (iLengthNew == Values.Length)
        return;      
      PortConnectorValues[] valuesNew = new PortConnectorValues[iLengthNew];
      
      for (int i = 0; i < iLengthNew; i++) {
        if (i < Values.Length)
          valuesNew[i] = Values[i];
        else
          valuesNew[i] = new PortConnectorValues();               
      }
      Values = valuesNew;
    }
    
    public void AdjustCountClone(int iLengthNew,PortConnectorValues pcv,int iCurrent)
    {
      if (iLengthNew == Values.Length)
        return;            
      PortConnectorValues[] valuesNew = new PortConnectorValues[iLengthNew];
      
      // The slot at iCurrent gets pcv itself and other new slots get clones. Growing from 2 to 5
      // with iCurrent 3 puts clones in 2 and 4 and pcv in 3. If iCurrent is below the old length,
      // pcv is not stored.
      for (int i = 0; i < iLengthNew; i++) {
        if (i < Values.Length)
          valuesNew[i] = Values[i];
        else if (i == iCurrent)
          valuesNew[i] = pcv;
        else
          valuesNew[i] = (PortConnectorValues)pcv.Clone();
      }
      Values = valuesNew;
    }
    
    public void RemoveAt(int iRemove)
    {
      // Out-of-range indexes are ignored. Removing index 1 of 4 copies element 0, then elements 2
      // and 3 into slots 1 and 2 of a 3-slot array.
      if (iRemove >= Values.Length || iRemove < 0)
        return ;      
      PortConnectorValues[] valuesNew = new PortConnectorValues[Values.Length-1];
      
      for (int i = 0; i < iRemove; i++) {
        valuesNew[i] = Values[i];
      }

      int iniLength = valuesNew.Length;
      for (int i = iRemove; i < iniLength; i++) {
        valuesNew[i] = Values[i+1];
      }
      Values = valuesNew;
    }


    public void Dispose()
    {
      // Nulls each element but keeps the array and its length.
      for (int i = 0; i < Values.Length; i++)
      {
        Values[i] = null;
      }
    }
  }
}
