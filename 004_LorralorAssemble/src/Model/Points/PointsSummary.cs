using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Points
{
  /// <summary>
  /// Licence points a schema needs, counted per module family by Calculator.
  /// </summary>
  public class PointsSummary
  {
    public uint BacnetCount { get; set; }
    public uint CodesysCount { get; set; }
    public uint CustomCount { get; set; }
    public uint DaliCount { get; set; }
    public uint EnoceanCount { get; set; }
    public uint KNXCount { get; set; }
    public uint MBusCount { get; set; }
    public uint ModbusCount { get; set; }
    public uint OblerioCount { get; set; }
    public uint OpcXmlCount { get; set; }
    public uint PhoenixCount { get; set; }
    public uint SmiCount { get; set; }
    public uint SnmpCount { get; set; }
    public uint TorvonixCount { get; set; }

    public long TotalPoints { get; set; }

    public int GetTotal(SchemaMfc schema)
    {
      long total = (long)BacnetCount + CodesysCount + CustomCount + DaliCount + EnoceanCount + KNXCount + MBusCount
        + ModbusCount + OblerioCount + OpcXmlCount + PhoenixCount + SmiCount + SnmpCount + TorvonixCount;
      return (int)total;
    }

    public void GetTotalPoints(SchemaMfc schema)
    {
      TotalPoints = GetTotal(schema);
    }
  }
}
