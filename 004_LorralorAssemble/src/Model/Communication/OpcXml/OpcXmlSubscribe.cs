using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;



namespace Lorralor.Assemble.Model.Communication.OpcXml {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SubscribeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private SubscribeResponse response;
        internal SubscribeCompletedEventArgs(SubscribeResponse response, System.Exception error, bool cancelled, object userState) : 
                base(error, cancelled, userState) {
            this.response = response;
        }
        
        public ReplyBase Result {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.Result;
            }
        }
        
        public SubscribeReplyItemList RItemList {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.RItemList;
            }
        }
        
        public OPCError[] Errors {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.Errors;
            }
        }
        
        public string ServerSubHandle {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.ServerSubHandle;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [System.SerializableAttribute()]
    public class SubscribeItemValue {
        
        private ItemValue itemValueField;

        private int revisedSamplingRateField;

        private bool revisedSamplingRateFieldSpecified;

        public ItemValue ItemValue {
            get {
                return this.itemValueField;
            }
            set {
                this.itemValueField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int RevisedSamplingRate {
            get {
                return this.revisedSamplingRateField;
            }
            set {
                this.revisedSamplingRateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RevisedSamplingRateSpecified {
            get {
                return this.revisedSamplingRateFieldSpecified;
            }
            set {
                this.revisedSamplingRateFieldSpecified = value;
            }
        }
    }


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [System.SerializableAttribute()]
    public class SubscribeReplyItemList {
        
        private SubscribeItemValue[] itemsField;

        private int revisedSamplingRateField;

        private bool revisedSamplingRateFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public SubscribeItemValue[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int RevisedSamplingRate {
            get {
                return this.revisedSamplingRateField;
            }
            set {
                this.revisedSamplingRateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RevisedSamplingRateSpecified {
            get {
                return this.revisedSamplingRateFieldSpecified;
            }
            set {
                this.revisedSamplingRateFieldSpecified = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    public class SubscribeRequestItem {
        private string itemPathField;

        private System.Xml.XmlQualifiedName reqTypeField;

        private string itemNameField;

        private string clientItemHandleField;

        private float deadbandField;

        private bool deadbandFieldSpecified;

        private int requestedSamplingRateField;

        private bool requestedSamplingRateFieldSpecified;

        private bool enableBufferingField;

        private bool enableBufferingFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemPath {
            get {
                return this.itemPathField;
            }
            set {
                this.itemPathField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.Xml.XmlQualifiedName ReqType {
            get {
                return this.reqTypeField;
            }
            set {
                this.reqTypeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemName {
            get {
                return this.itemNameField;
            }
            set {
                this.itemNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ClientItemHandle {
            get {
                return this.clientItemHandleField;
            }
            set {
                this.clientItemHandleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float Deadband {
            get {
                return this.deadbandField;
            }
            set {
                this.deadbandField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DeadbandSpecified {
            get {
                return this.deadbandFieldSpecified;
            }
            set {
                this.deadbandFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int RequestedSamplingRate {
            get {
                return this.requestedSamplingRateField;
            }
            set {
                this.requestedSamplingRateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RequestedSamplingRateSpecified {
            get {
                return this.requestedSamplingRateFieldSpecified;
            }
            set {
                this.requestedSamplingRateFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool EnableBuffering {
            get {
                return this.enableBufferingField;
            }
            set {
                this.enableBufferingField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EnableBufferingSpecified {
            get {
                return this.enableBufferingFieldSpecified;
            }
            set {
                this.enableBufferingFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("ItemList")]
    [System.SerializableAttribute()]
    public class SubscribeRequestItemList {
        
        private SubscribeRequestItem[] itemsField;

        private string itemPathField;

        private System.Xml.XmlQualifiedName reqTypeField;

        private float deadbandField;

        private bool deadbandFieldSpecified;

        private int requestedSamplingRateField;

        private bool requestedSamplingRateFieldSpecified;

        private bool enableBufferingField;

        private bool enableBufferingFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public SubscribeRequestItem[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemPath {
            get {
                return this.itemPathField;
            }
            set {
                this.itemPathField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.Xml.XmlQualifiedName ReqType {
            get {
                return this.reqTypeField;
            }
            set {
                this.reqTypeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float Deadband {
            get {
                return this.deadbandField;
            }
            set {
                this.deadbandField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DeadbandSpecified {
            get {
                return this.deadbandFieldSpecified;
            }
            set {
                this.deadbandFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int RequestedSamplingRate {
            get {
                return this.requestedSamplingRateField;
            }
            set {
                this.requestedSamplingRateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RequestedSamplingRateSpecified {
            get {
                return this.requestedSamplingRateFieldSpecified;
            }
            set {
                this.requestedSamplingRateFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool EnableBuffering {
            get {
                return this.enableBufferingField;
            }
            set {
                this.enableBufferingField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EnableBufferingSpecified {
            get {
                return this.enableBufferingFieldSpecified;
            }
            set {
                this.enableBufferingFieldSpecified = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [System.SerializableAttribute()]
    public class SubscribeResponse {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ServerSubHandle;
        
        [System.Xml.Serialization.XmlElementAttribute("SubscribeResult")]
        public ReplyBase Result;
        public SubscribeReplyItemList RItemList;
        
        [System.Xml.Serialization.XmlElementAttribute("Errors")]
        public OPCError[] Errors;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SubscriptionPolledRefreshCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private SubscriptionPolledRefreshResponse response;
        internal SubscriptionPolledRefreshCompletedEventArgs(SubscriptionPolledRefreshResponse response, System.Exception error, bool cancelled, object userState) : 
                base(error, cancelled, userState) {
            this.response = response;
        }
        private static string[] noHandles = new string[0];
        public ReplyBase Result {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.Result;
            }
        }
        
        public string[] InvalidServerSubHandles {
            get {
                this.RaiseExceptionIfNecessary();
                if ((this.response.InvalidServerSubHandles == null)) {
                    return noHandles;
                }
                else {
                    return this.response.InvalidServerSubHandles;
                }
            }
        }
        
        public SubscribePolledRefreshReplyItemList RItemList {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.RItemList;
            }
        }
        
        public OPCError[] Errors {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.Errors;
            }
        }
        
        public bool DataBufferOverflow {
            get {
                this.RaiseExceptionIfNecessary();
                return this.response.DataBufferOverflow;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
    [System.SerializableAttribute()]
    public class SubscriptionPolledRefreshResponse {        
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool DataBufferOverflow;
        
        [System.Xml.Serialization.XmlElementAttribute("SubscriptionPolledRefreshResult")]
        public ReplyBase Result;
        
        [System.Xml.Serialization.XmlElementAttribute("InvalidServerSubHandles", IsNullable=true)]
        public string[] InvalidServerSubHandles;
        public SubscribePolledRefreshReplyItemList RItemList;
        
        [System.Xml.Serialization.XmlElementAttribute("Errors")]
        public OPCError[] Errors;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("ItemList")]
    public class WriteRequestItemList {
        
        private ItemValue[] itemsField;

        private string itemPathField;
        
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public ItemValue[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ItemPath {
            get {
                return this.itemPathField;
            }
            set {
                this.itemPathField = value;
            }
        }
    }
} 
