/*
 * Describes one item in an OPC XML-DA read request, serialized with XmlSerializer. The item name,
 * path, requested type, client handle and maximum age are each written as an XML attribute.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

namespace Lorralor.Assemble.Model.Communication.OpcXml {
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ReadRequestItem {
        
        private string itemPathField;
        
        /// <summary>
        /// Written as an attribute holding a qualified name.
        /// </summary>
        private System.Xml.XmlQualifiedName reqTypeField;
        
        private string itemNameField;
        
        private string clientItemHandleField;
        
        /// <summary>
        /// Sent only when maxAgeFieldSpecified is true.
        /// </summary>
        private int maxAgeField;
        
        private bool maxAgeFieldSpecified;
        
        public ReadRequestItem() {
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemPath {
            get {
                return this.itemPathField;
            }
            set {
                this.itemPathField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.Xml.XmlQualifiedName ReqType {
            get {
                return this.reqTypeField;
            }
            set {
                this.reqTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemName {
            get {
                return this.itemNameField;
            }
            set {
                this.itemNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ClientItemHandle {
            get {
                return this.clientItemHandleField;
            }
            set {
                this.clientItemHandleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int MaxAge {
            get {
                return this.maxAgeField;
            }
            set {
                this.maxAgeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MaxAgeSpecified {
            // XmlSerializer's Specified convention: MaxAge is written only while this is true, and
            // this property itself is never serialized.
            get {
                return this.maxAgeFieldSpecified;
            }
            set {
                this.maxAgeFieldSpecified = value;
            }
        }
    }
}
