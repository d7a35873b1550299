using System;
using System.Xml;
using System.Xml.Serialization;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    // Data types of the OPC XML-DA 1.0 schema that the Service reads and writes.

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class ItemValue
    {
        public string DiagnosticInfo;

        public object Value;

        public OPCQuality Quality;

        [XmlAttribute]
        public XmlQualifiedName ValueTypeQualifier;

        [XmlAttribute]
        public string ItemPath { get; set; }

        [XmlAttribute]
        public string ItemName { get; set; }

        [XmlAttribute]
        public string ClientItemHandle { get; set; }

        [XmlAttribute]
        public DateTime Timestamp;

        [XmlIgnore]
        public bool TimestampSpecified;

        [XmlAttribute]
        public XmlQualifiedName ResultID;
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class OPCQuality
    {
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(qualityBits.good)]
        public qualityBits QualityField = qualityBits.good;

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(limitBits.none)]
        public limitBits LimitField = limitBits.none;

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(typeof(byte), "0")]
        public byte VendorField;
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public enum limitBits
    {
        none,
        low,
        high,
        constant,
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public enum interfaceVersion
    {
        XML_DA_Version_1_0,
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class OPCError
    {
        public string Text;

        [XmlAttribute]
        public XmlQualifiedName ID;
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class GetStatusResponse
    {
        [XmlElement("GetStatusResult")]
        public ReplyBase Result;

        public ServerStatus Status;
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class WriteResponse
    {
        [XmlElement("WriteResult")]
        public ReplyBase Result;

        public ReplyItemList RItemList;

        [XmlElement("Errors")]
        public OPCError[] Errors;
    }

    [Serializable]
    [XmlType(Namespace = "http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class SubscribePolledRefreshReplyItemList
    {
        [XmlElement("Items")]
        public ItemValue[] Items { get; set; }

        [XmlAttribute]
        public string SubscriptionHandle;
    }

    public class SubscriptionCancelCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal SubscriptionCancelCompletedEventArgs(Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
        }
    }
}
