/*
 * Describes the list of items in an OPC XML-DA read request, serialized with XmlSerializer under
 * an ItemList root element. It holds the ReadRequestItem entries and list-level path, type and
 * maximum age attributes.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

namespace Lorralor.Assemble.Model.Communication.OpcXml {
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("ItemList")]
    public class ReadRequestItemList {
        
        /// <summary>
        /// Serialized as repeated Items elements with no wrapping element.
        /// </summary>
        private ReadRequestItem[] itemsField;
        
        private string itemPathField;
        
        private System.Xml.XmlQualifiedName reqTypeField;
        
        private int maxAgeField;
        
        private bool maxAgeFieldSpecified;
        
        public ReadRequestItemList() {
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public ReadRequestItem[] Items {
            // A null array leaves out every Items element.
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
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
            // MaxAge is written only while this is true, following XmlSerializer's Specified
            // convention; the flag itself is never serialized.
            get {
                return this.maxAgeFieldSpecified;
            }
            set {
                this.maxAgeFieldSpecified = value;
            }
        }
    }
}
