/*
 * Holds a points record (ID, count, name, CID, activation flag and firmware string). It can fill
 * that record from the local Pool, report it to a web service, and write or read it in a versioned
 * binary layout. The version byte decides the layout: version 1 holds only ID and Points, while
 * later versions add CID, IsActivated and FirmwareVersion. Name is never serialized.
 */
using System;
using System.IO;

using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Points
{
  public class PointsInformation : ISerializeMfc
  {
    private int _points;
    private string _id;
    private string _name;
    private string _cid;
    private bool _isactivated;
    private string _firmware;

    /// <summary>
    /// Serialize writes the short layout only for 1. Any value above 1, such as 3, writes the same
    /// fields as 2 under its own version byte.
    /// </summary>
    private byte _version = 2; //1-> Ohne NAchkauf, 2-> PlusPaket (mit CID Support)

    public PointsInformation()
      : this(false)
    {
    }

    /// <summary>
    /// With getLocal set, Points, Name and ID come from a new Pool, and ID is the Base64 text of
    /// the pool's hash. FirmwareVersion is copied from the static SchemaMfc value in either case.
    /// </summary>
    public PointsInformation(bool getLocal)
    {
      if (getLocal == true)
      {
        Pool dp = new Pool();

        this.Points = dp.GetPoints();
        this.Name = dp.Name;
        this.ID = Convert.ToBase64String(dp.GetHash());
      }

      this.FirmwareVersion = SchemaMfc.FirmwareVersion;
    }

    public void SendInformation()
    {
      // Nothing is sent for a zero or negative count. Only ID, Name and Points are sent.
      // Exceptions from Invoke are logged at debug level and swallowed, so callers get no sign of
      // failure.
      if (this.Points > 0)
      {
        WebService service = new WebService("pointswebservice.pointswebservice", "Points/PointsWebService/Points.asmx");

        service.AddParameter("uniquepointsserialnumber", this.ID);
        service.AddParameter("name", this.Name);
        service.AddParameter("totalpoints", this.Points.ToString());

        try
        {
          service.Invoke();
        }
        catch (Exception ex)
        {
          LogMfc.Debug(ex.Message);
        }
      }
    }

    public int Points
    {
      get { return this._points; }
      set { this._points = value; }
    }

    public string ID
    {
      get { return this._id; }
      set { this._id = value; }
    }

    public string Name
    {
      get { return this._name; }
      set { this._name = value; }
    }

    public string CID
    {
      get { return _cid; }
      set { _cid = value; }
    }

    public bool IsActivated
    {
      get { return _isactivated; }
      set { _isactivated = value; }
    }

    public string FirmwareVersion
    {
      get { return _firmware; }
      set { _firmware = value; }
    }

    /// <summary>
    /// Affects only Serialize; DeSerialize takes the version from the stream.
    /// </summary>
    public void SetVersion(byte number)
    {
      this._version = number;
    }

    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      // The field order here must match the read order in DeSerialize.
      stream.Write(serializer.SerializeByte(this._version));

      stream.Write(serializer.SerializeString(this.ID));

      stream.Write(serializer.SerializeInt(this.Points));

      if (this._version > 1)
      {
        stream.Write(serializer.SerializeString(this.CID));

        stream.Write(serializer.SerializeBool(this.IsActivated));

        stream.Write(serializer.SerializeString(this.FirmwareVersion));
      }
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      // ReadByte returns -1 at the end of the stream; the cast turns that into 255, which the
      // default case rejects.
      byte value = (byte)stream.ReadByte();

      switch (value)
      {
        case 3:
        case 2:
        case 1:
          {
            this.ID = serializer.DeSerializeString(stream);

            this.Points = serializer.DeSerializeInt(stream);

            if (value > 1)
            {
              this.CID = serializer.DeSerializeString(stream);

              this.IsActivated = serializer.DeSerializeBool(stream);

              try
              {
                // FirmwareVersion is read only when at least three bytes remain. Example: Position
                // 10 with Length 13 reads it, but Length 12 does not. A short stream or a failed
                // read leaves it empty rather than throwing.
                if ((stream.Position + 2) < stream.Length)
                {
                  this.FirmwareVersion = serializer.DeSerializeString(stream);
                }
                else
                {
                  this.FirmwareVersion = String.Empty;
                }
              }
              catch (Exception)
              {
                this.FirmwareVersion = String.Empty;
              }
            }
          }
          break;
        default:
          // Version bytes other than 1, 2 and 3 throw before any field is read.
          throw new NotSupportedException("thepointsinformationversionmembernumberisnotsu" + value.ToString());
      }
    }
  }
}
