using System;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Marks a configuration class that the designer serializes (FilePortConfig).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializeClass : Attribute
    {
    }

    /// <summary>
    /// Marks a member of such a class and which of its parts are serialized.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializeProperty : Attribute
    {
        public enum SerializeType : byte { All }

        public SerializeType Type;

        public SerializeProperty(SerializeType type)
        {
            Type = type;
        }
    }
}
