using System;
using System.Xml.Serialization;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
	/// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute("ReplyBase", Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/")]
	public class ReplyBase
	{
		private System.DateTime rcvTimeField;
		private System.DateTime replyTimeField;
		private string clientRequestHandleField;
		private string revisedLocaleIDField;
		private serverState serverStateField;

        /// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public System.DateTime RcvTime
		{
			get { return this.rcvTimeField; }
			set { this.rcvTimeField = value; }
		}
        /// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public System.DateTime ReplyTime
		{
			get { return this.replyTimeField; }
			set { this.replyTimeField = value; }
		}
        /// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string ClientRequestHandle
		{
			get { return this.clientRequestHandleField; }
			set { this.clientRequestHandleField = value; }
		}
        /// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string RevisedLocaleID
		{
			get { return this.revisedLocaleIDField; }
			set { this.revisedLocaleIDField = value; }
		}
        /// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public serverState ServerState
		{
			get { return this.serverStateField; }
			set { this.serverStateField = value; }
		}
	}
}
