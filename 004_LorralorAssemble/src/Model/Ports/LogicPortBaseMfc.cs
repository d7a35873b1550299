/*
 * Base for logic ports that writes one format version byte ahead of the PortBaseMfc data and
 * refuses to read any other version. Derived ports such as the counter and the valve reach this
 * Serialize and DeSerialize through base, so their streams carry their own version byte before
 * this one.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports
{
    public abstract class LogicPortBaseMfc:PortBaseMfc,ISerializeMfc
    {
        public LogicPortBaseMfc(FunctionBlockMfc fb,ushort iFBAddress,PortTypes portType)
         :base(fb,iFBAddress,portType)
        {
        }
        #region ISerializeMfc
        private byte _version=1;
        
        public void Serialize(SerializeMfc serializer,Stream stream)
        {
            stream.WriteByte(this._version);
            base.Serialize(serializer,stream);
        }

        public void DeSerialize(SerializeMfc serializer,Stream stream)
        {
            byte version=(byte)stream.ReadByte();
            if(version==this._version)
            {
                base.DeSerialize(serializer,stream);
            }
            else
            {
                throw new NotSupportedException("Version conflict:"+version.ToString());
            }
        }
        #endregion
    }
}
