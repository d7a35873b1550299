using System;
using System.Xml.Serialization;
using System.Xml;

namespace Lorralor.Assemble.Model.Communication.OpcXml {
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
    public class ReadResponse {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ReadResult")]
        public ReplyBase Result;
        
        /// <remarks/>
        public ServerStatus Status;
        
        /// <remarks/>
        public ReplyItemList RItemList;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Errors")]
        public OPCError[] Errors;
    }
}
