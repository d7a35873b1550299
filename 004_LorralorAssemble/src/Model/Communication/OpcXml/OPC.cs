/*
 * Connects to an OPC XML-DA web service. Service builds one OpcWebServiceClient per operation
 * (GetStatus, Write, Read, Subscribe, SubscriptionPolledRefresh, SubscriptionCancel), all for the
 * same URL and credentials. Each public method stages its arguments on the matching client,
 * invokes it, and turns the returned XML text into a response object with a serializer built once
 * per instance. After that, item values that arrived as raw XmlNode arrays are rewritten in place
 * into a string or string array by the static nodesToArray overloads. Subscribe and
 * SubscriptionPolledRefresh also have asynchronous forms, whose completion callbacks parse the
 * reply and raise SubscribeCompleted or SubscriptionPolledRefreshCompleted.
 */
using System.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
namespace Lorralor.Assemble.Model.Communication.OpcXml
{
	/// <summary>
	/// Item list carried by Read and Write replies, bound to the OPC XML-DA namespace; the Service
	/// methods rewrite the values inside Items in place after deserialization.
	/// </summary>
	[DebuggerStepThrough , System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0") , XmlType(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/") , Serializable]
	public class ReplyItemList
	{
		private ItemValue[] itemsField;
		private string reservedField;
		/// <summary>
		/// With XmlElement on an array, each entry is its own repeated Items element, with no
		/// wrapping element around the list.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("Items")]
		public ItemValue[] Items
		{
			get
			{
				return this.itemsField;
			}
			set
			{
				this.itemsField = value;
			}
		}
		[XmlAttribute]
		public string Reserved
		{
			get
			{
				return this.reservedField;
			}
			set
			{
				this.reservedField = value;
			}
		}
	}
	/// <summary>
	/// Per-request options sent under the element name Options, with every value written as an XML
	/// attribute.
	/// </summary>
	[DebuggerStepThrough , XmlRoot("Options") , Serializable]
	public class RequestOptions
	{
		private bool returnErrorTextField;
		private bool returnDiagnosticInfoField;
		private bool returnItemTimeField;
		private bool returnItemPathField;
		private bool returnItemNameField;
		private DateTime requestDeadlineField;
		/// <summary>
		/// Starts false, so no deadline is sent until both RequestDeadline and this flag are set.
		/// </summary>
		private bool requestDeadlineFieldSpecified;
		private string clientRequestHandleField;
		private string localeIDField;
		/// <summary>
		/// These starting values equal the DefaultValue attributes below. XmlSerializer leaves out
		/// a value that equals its DefaultValue, so a fresh instance writes none of these five
		/// attributes.
		/// </summary>
		public RequestOptions()
		{
			this.returnErrorTextField = true;
			this.returnDiagnosticInfoField = false;
			this.returnItemTimeField = false;
			this.returnItemPathField = false;
			this.returnItemNameField = false;
		}
		[XmlAttribute, DefaultValue(true)]
		public bool ReturnErrorText
		{
			get
			{
				return this.returnErrorTextField;
			}
			set
			{
				this.returnErrorTextField = value;
			}
		}
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnDiagnosticInfo
		{
			get
			{
				return this.returnDiagnosticInfoField;
			}
			set
			{
				this.returnDiagnosticInfoField = value;
			}
		}
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnItemTime
		{
			get
			{
				return this.returnItemTimeField;
			}
			set
			{
				this.returnItemTimeField = value;
			}
		}
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnItemPath
		{
			get
			{
				return this.returnItemPathField;
			}
			set
			{
				this.returnItemPathField = value;
			}
		}
		[XmlAttribute, DefaultValue(false)]
		public bool ReturnItemName
		{
			get
			{
				return this.returnItemNameField;
			}
			set
			{
				this.returnItemNameField = value;
			}
		}
		/// <summary>
		/// A DateTime always holds a value, so XmlSerializer writes it only while
		/// RequestDeadlineSpecified is true; the two are paired by the Specified suffix.
		/// </summary>
		[XmlAttribute]
		public DateTime RequestDeadline
		{
			get
			{
				return this.requestDeadlineField;
			}
			set
			{
				this.requestDeadlineField = value;
			}
		}
		/// <summary>
		/// XmlIgnore keeps the flag itself out of the XML; set it to true whenever RequestDeadline
		/// should be sent.
		/// </summary>
		[XmlIgnore]
		public bool RequestDeadlineSpecified
		{
			get
			{
				return this.requestDeadlineFieldSpecified;
			}
			set
			{
				this.requestDeadlineFieldSpecified = value;
			}
		}
		[XmlAttribute]
		public string ClientRequestHandle
		{
			get
			{
				return this.clientRequestHandleField;
			}
			set
			{
				this.clientRequestHandleField = value;
			}
		}
		[XmlAttribute]
		public string LocaleID
		{
			get
			{
				return this.localeIDField;
			}
			set
			{
				this.localeIDField = value;
			}
		}
	}
	/// <summary>
	/// Server status handed back by GetStatus. The text fields are child elements, and StartTime
	/// and ProductVersion are attributes of the status element.
	/// </summary>
	[DebuggerStepThrough , System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "0.0.0.0") , XmlType(Namespace="http://opcfoundation.org/webservices/XMLDA/1.0/") , Serializable]
	public class ServerStatus
	{
		private string statusInfoField;
		private string vendorInfoField;
		private string[] supportedLocaleIDsField;
		private interfaceVersion[] supportedInterfaceVersionsField;
		private DateTime startTimeField;
		private string productVersionField;
		public string StatusInfo
		{
			get
			{
				return this.statusInfoField;
			}
			set
			{
				this.statusInfoField = value;
			}
		}
		public string VendorInfo
		{
			get
			{
				return this.vendorInfoField;
			}
			set
			{
				this.vendorInfoField = value;
			}
		}
		/// <summary>
		/// Each locale ID becomes its own repeated SupportedLocaleIDs element, with no wrapper.
		/// </summary>
		[XmlElement("SupportedLocaleIDs")]
		public string[] SupportedLocaleIDs
		{
			get
			{
				return this.supportedLocaleIDsField;
			}
			set
			{
				this.supportedLocaleIDsField = value;
			}
		}
		[System.Xml.Serialization.XmlElementAttribute("SupportedInterfaceVersions")]
		public interfaceVersion[] SupportedInterfaceVersions
		{
			get
			{
				return this.supportedInterfaceVersionsField;
			}
			set
			{
				this.supportedInterfaceVersionsField = value;
			}
		}
		[XmlAttribute]
		public DateTime StartTime
		{
			get
			{
				return this.startTimeField;
			}
			set
			{
				this.startTimeField = value;
			}
		}
		[XmlAttribute]
		public string ProductVersion
		{
			get
			{
				return this.productVersionField;
			}
			set
			{
				this.productVersionField = value;
			}
		}
	}
	/// <summary>
	/// Holds six per-operation clients and their serializers. Create one per server URL, call the
	/// operations, then Dispose it. Arguments are staged on the operation's client object before
	/// InvokeService is called with no arguments, so each client carries one request at a time.
	/// </summary>
	public class Service : IDisposable
	{
		private bool traceField;
		public int Timeout;
		private string urlField;
		/// <summary>
		/// Delegates bound in the constructor to the two completion methods; Dispose detaches them.
		/// </summary>
		private SendOrPostCallback subscribeOperationCompleted;
		private SendOrPostCallback subscriptionPolledRefreshOperationCompleted;
		private OpcWebServiceClient getStatusOpClient;
		private OpcWebServiceClient writeOpClient;
		private OpcWebServiceClient readOpClient;
		private OpcWebServiceClient subscribeOpClient;
		private OpcWebServiceClient subscriptionPolledRefreshOpClient;
		private OpcWebServiceClient subscriptionCancelOpClient;
		/// <summary>
		/// Send time of the latest SubscriptionPolledRefreshAsync call, read by its completion for
		/// the early-response check. Because it is one field, overlapping async refreshes share it.
		/// </summary>
		private DateTime subscriptionPolledRefreshStart;
		/// <summary>
		/// Scratch list reused by the instance nodesToArray, which clears it on each call and
		/// copies it out with ToArray.
		/// </summary>
		private List<string> nodes;
		/// <summary>
		/// All serializers are built once per instance and reused on every call. The response
		/// serializers take the OPC XML-DA namespace as their default so the reply elements match;
		/// the request-side serializers are created without a namespace.
		/// </summary>
		private XmlSerializer getStatusOpResultSerializer = new XmlSerializer(typeof(GetStatusResponse) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		private XmlSerializer optionsSerializer = new XmlSerializer(typeof(RequestOptions));
		private XmlSerializer writeOpItemListSerializer = new XmlSerializer(typeof(WriteRequestItemList));
		private XmlSerializer writeOpResultSerializer = new XmlSerializer(typeof(WriteResponse) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		private XmlSerializer readOpItemListSerializer = new XmlSerializer(typeof(ReadRequestItemList));
		private XmlSerializer readOpResultSerializer = new XmlSerializer(typeof(ReadResponse) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		private XmlSerializer subscribeOpItemListSerializer = new XmlSerializer(typeof(object[]) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		private XmlSerializer subscribeOpItemsSerializer = new XmlSerializer(typeof(SubscribeRequestItemList));
		private XmlSerializer subscribeOpResultSerializer = new XmlSerializer(typeof(SubscribeResponse) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		private XmlSerializer dateSerializer = new XmlSerializer(typeof(DateTime));
		private XmlSerializer subscriptionPolledRefreshResultSerializer = new XmlSerializer(typeof(SubscriptionPolledRefreshResponse) , "http://opcfoundation.org/webservices/XMLDA/1.0/");
		/// <summary>
		/// Shared empty arrays returned when a reply has no Errors or InvalidServerSubHandles, so
		/// callers always get a non-null array. The string one is also passed as an empty list to
		/// some client constructors.
		/// </summary>
		private static OPCError[] noErrors = new OPCError[0];
		private static string[] noInvalidServerSubHandles = new string[0];
		public bool Trace
		{
			get
			{
				return this.traceField;
			}
			// Setting the flag also copies it to all six operation clients, so client-side tracing
			// follows the same switch as the debug lines this class logs.
			set
			{
				this.traceField = value;
				this.getStatusOpClient.Trace = value;
				this.writeOpClient.Trace = value;
				this.readOpClient.Trace = value;
				this.subscribeOpClient.Trace = value;
				this.subscriptionPolledRefreshOpClient.Trace = value;
				this.subscriptionCancelOpClient.Trace = value;
			}
		}
		/// <summary>
		/// Set once by the constructor through seturl; it has no public setter.
		/// </summary>
		public string Url
		{
			get
			{
				return this.urlField;
			}
		}
		/// <summary>
		/// Creates one client per operation. Each gets the same URL, credentials and
		/// pre-authentication flag, a SOAP action under the OPC XML-DA namespace, and two string
		/// lists passed through to the client.
		/// </summary>
		public Service(string serviceUrl, CredentialCache credentials, bool preAuthenticate)
		{
			this.seturl(serviceUrl);
			this.getStatusOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/GetStatus", new string[]
			{
				"GetStatus",
				"ClientRequestHandle"
			}, noInvalidServerSubHandles);
			this.writeOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/Write", new string[]
			{
				"Read",
				"ReadResponse"
			}, new string[]
			{
				"VarOut"
			});
			this.readOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/Read", new string[]
			{
				"Read",
				"ReadResponse"
			}, noInvalidServerSubHandles);
			this.subscribeOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/Subscribe", new string[]
			{
				"Read",
				"ReadResponse"
			}, new string[]
			{
				"VarOut",
				"anyItems"
			});
			this.subscriptionPolledRefreshOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/SubscriptionPolledRefresh", new string[]
			{
				"Read",
				"DoubleValue"
			}, new string[]
			{
				"ItemName",
				"Value",
				"ValueSingle",
				"ValueDouble"
			});
			this.subscriptionCancelOpClient = new OpcWebServiceClient(serviceUrl, credentials, preAuthenticate, "http://opcfoundation.org/webservices/XMLDA/1.0/SubscriptionCancel", noInvalidServerSubHandles, new string[]
			{
				"RequestDeadline",
				"ClientRequestHandle"
			});
			// These delegate fields are used only so that Dispose can detach them; the async calls
			// build their own AsyncCallback to the same methods.
			this.subscribeOperationCompleted = new SendOrPostCallback(this.Onsubscribe);
			this.subscriptionPolledRefreshOperationCompleted = new SendOrPostCallback(this.OnsubscriptionPolledRefresh);
			this.nodes = new List<string>();
		}
		private void seturl(string url)
		{
			this.urlField = url;
		}
		/// <summary>
		/// Disposes the operation clients and clears their fields. After this, the operation
		/// methods and the Trace setter would use cleared client fields, so the instance must not
		/// be used again.
		/// </summary>
		public void Dispose()
		{
			this.subscribeOperationCompleted -= new SendOrPostCallback(this.Onsubscribe);
			this.subscriptionPolledRefreshOperationCompleted -= new SendOrPostCallback(this.OnsubscriptionPolledRefresh);
			this.getStatusOpClient.Dispose();
			this.writeOpClient.Dispose();
			this.readOpClient.Dispose();
			this.subscribeOpClient.Dispose();
			this.subscriptionPolledRefreshOpClient.Dispose();
			this.subscriptionCancelOpClient.Dispose();
			this.getStatusOpClient.Dispose();
			this.writeOpClient = null;
			this.readOpClient = null;
			this.subscribeOpClient = null;
			this.subscriptionPolledRefreshOpClient = null;
			this.subscriptionCancelOpClient = null;
		}
		/// <summary>
		/// Backing delegate for SubscribeCompleted; Onsubscribe raises the event only while this is
		/// non-null.
		/// </summary>
		private SubscribeCompletedEventHandler SubscribeOpCompleted;
		public event SubscribeCompletedEventHandler SubscribeCompleted
		{
			add
			{
				// Lock-free add: combine with the current delegate and publish it with
				// CompareExchange. If another thread changed the field in between, the loop
				// retries, so concurrent subscribers are not lost.
				SubscribeCompletedEventHandler d = this.SubscribeOpCompleted;
				SubscribeCompletedEventHandler d2;
				do
				{
					d2 = d;
					SubscribeCompletedEventHandler value2 = (SubscribeCompletedEventHandler)Delegate.Combine(d2, value);
					d = Interlocked.CompareExchange<SubscribeCompletedEventHandler>(ref this.SubscribeOpCompleted, value2, d2);
				}
				while (d != d2);
			}
			remove
			{
				// Lock-free remove with the same compare-and-swap retry, so a concurrent add or
				// remove is not overwritten.
				SubscribeCompletedEventHandler d = this.SubscribeOpCompleted;
				SubscribeCompletedEventHandler d2;
				do
				{
					d2 = d;
					SubscribeCompletedEventHandler value2 = (SubscribeCompletedEventHandler)Delegate.Remove(d2, value);
					d = Interlocked.CompareExchange<SubscribeCompletedEventHandler>(ref this.SubscribeOpCompleted, value2, d2);
				}
				while (d != d2);
			}
		}
		/// <summary>
		/// Backing delegate for SubscriptionPolledRefreshCompleted, guarded the same way by
		/// OnsubscriptionPolledRefresh.
		/// </summary>
		private SubscriptionPolledRefreshCompletedEventHandler SubscriptionPolledRefreshOpCompleted;
		public event SubscriptionPolledRefreshCompletedEventHandler SubscriptionPolledRefreshCompleted
		{
			add
			{
				// Same compare-and-swap retry loop as SubscribeCompleted.
				SubscriptionPolledRefreshCompletedEventHandler d = this.SubscriptionPolledRefreshOpCompleted;
				SubscriptionPolledRefreshCompletedEventHandler d2;
				do
				{
					d2 = d;
					SubscriptionPolledRefreshCompletedEventHandler value2 = (SubscriptionPolledRefreshCompletedEventHandler)Delegate.Combine(d2, value);
					d = Interlocked.CompareExchange<SubscriptionPolledRefreshCompletedEventHandler>(ref this.SubscriptionPolledRefreshOpCompleted, value2, d2);
				}
				while (d != d2);
			}
			remove
			{
				SubscriptionPolledRefreshCompletedEventHandler d = this.SubscriptionPolledRefreshOpCompleted;
				SubscriptionPolledRefreshCompletedEventHandler d2;
				do
				{
					d2 = d;
					SubscriptionPolledRefreshCompletedEventHandler value2 = (SubscriptionPolledRefreshCompletedEventHandler)Delegate.Remove(d2, value);
					d = Interlocked.CompareExchange<SubscriptionPolledRefreshCompletedEventHandler>(ref this.SubscriptionPolledRefreshOpCompleted, value2, d2);
				}
				while (d != d2);
			}
		}
		/// <summary>
		/// Collects the Value of each direct child whose local name equals name and whose namespace
		/// is OPC XML-DA, in document order. Every child must be an XmlElement, because foreach
		/// casts each child node to that type.
		/// </summary>
		private string[] nodesToArray(XmlElement nodes, string name)
		{
			this.nodes.Clear();
			foreach(XmlElement xmlElement in nodes.ChildNodes)
			{
				if (xmlElement.LocalName == name && xmlElement.NamespaceURI == "http://opcfoundation.org/webservices/XMLDA/1.0/")
				{
					this.nodes.Add(xmlElement.Value);
				}
			}
			return this.nodes.ToArray();
		}
		/// <summary>
		/// Stages localeID and clientRequestHandle as string parameters 0 and 1, then invokes the
		/// call with the given timeout. The reply is parsed into a GetStatusResponse, whose Result
		/// is returned and whose Status is handed back. Any failure is logged with the timeout and
		/// rethrown.
		/// </summary>
		public ReplyBase GetStatus(string localeID, string clientRequestHandle, int timeout, out ServerStatus outStatus)
		{
			ReplyBase result;
			try
			{
				this.getStatusOpClient.StringParameter(localeID, 0);
				this.getStatusOpClient.StringParameter(clientRequestHandle, 1);
				this.getStatusOpClient.Timeout = timeout;
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("getStatusOpClient.InvokeService()");
				}
				// The reply comes back as XML text and is read through a StringReader by the
				// namespace-bound response serializer.
				string inputXml = this.getStatusOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("new StringReader");
				}
				GetStatusResponse getStatusResponse;
				using (StringReader stringReader = new StringReader(inputXml))
				{
					getStatusResponse = (GetStatusResponse)this.getStatusOpResultSerializer.Deserialize(stringReader);
					stringReader.Close();
				}
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("after serialize");
				}
				outStatus = getStatusResponse.Status;
				result = getStatusResponse.Result;
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("GetStatus(" + timeout.ToString() + ")...",e);
				throw;
			}
			return result;
		}
		/// <summary>
		/// Stages Options and ItemList as serialized parameters 0 and 1, and ReturnValuesOnReply as
		/// value parameter 0; serialized and value parameters are numbered separately. Errors is
		/// never null on return. Failures are logged and rethrown.
		/// </summary>
		public ReplyBase Write(RequestOptions Options, WriteRequestItemList ItemList, bool ReturnValuesOnReply, int timeout, out ReplyItemList RItemList, out OPCError[] Errors)
		{
			ReplyBase result;
			try
			{
				this.writeOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.writeOpClient.SerializeParameter(ItemList, 1, this.writeOpItemListSerializer);
				this.writeOpClient.ValueParameter(ReturnValuesOnReply, 0);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("writeOpClient.InvokeService()");
				}
				this.writeOpClient.Timeout = timeout;
				string inputXml = this.writeOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("new StringReader");
				}
				WriteResponse writeResponse;
				using (StringReader stringReader = new StringReader(inputXml))
				{
					writeResponse = (WriteResponse)this.writeOpResultSerializer.Deserialize(stringReader);
					// The item list is optional in a Write reply, so flattening runs only when it
					// is present; XmlNode values become strings before RItemList is handed out.
					if (writeResponse.RItemList != null)
					{
						nodesToArray(writeResponse.RItemList.Items);
					}
					stringReader.Close();
				}
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("after serialize");
				}
				RItemList = writeResponse.RItemList;
				if (writeResponse.Errors == null)
				{
					Errors = Service.noErrors;
				}
				else
				{
					Errors = writeResponse.Errors;
				}
				result = writeResponse.Result;
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Write(...)...", e);
				throw;
			}
			return result;
		}
		/// <summary>
		/// Same staging, invoke and parse sequence as Write, without ReturnValuesOnReply. Errors is
		/// never null on return, and failures are logged and rethrown.
		/// </summary>
		public ReplyBase Read(RequestOptions Options, ReadRequestItemList ItemList, int timeout, out ReplyItemList RItemList, out OPCError[] Errors)
		{
			ReplyBase result;
			try
			{
				this.readOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.readOpClient.SerializeParameter(ItemList, 1, this.readOpItemListSerializer);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("readOpClient.InvokeService()");
				}
				this.readOpClient.Timeout = timeout;
				string inputXml = this.readOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("new StringReader");
				}
				ReadResponse readResponse;
				using (StringReader stringReader = new StringReader(inputXml))
				{
					readResponse = (ReadResponse)this.readOpResultSerializer.Deserialize(stringReader);
					nodesToArray(readResponse.RItemList.Items);
					stringReader.Close();
				}
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("after serialize");
				}
				RItemList = readResponse.RItemList;
				if (readResponse.Errors == null)
				{
					Errors = Service.noErrors;
				}
				else
				{
					Errors = readResponse.Errors;
				}
				result = readResponse.Result;
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Read(...)...", e);
				throw;
			}
			return result;
		}
		/// <summary>
		/// Stages Options, ItemList, ReturnValuesOnReply and SubscriptionPingRate, then blocks for
		/// the reply. ServerSubHandle from the reply is the handle that SubscriptionPolledRefresh
		/// takes in its ServerSubHandles list and SubscriptionCancel takes as its first argument.
		/// </summary>
		public ReplyBase Subscribe(RequestOptions Options, SubscribeRequestItemList ItemList, bool ReturnValuesOnReply, int SubscriptionPingRate, out SubscribeReplyItemList RItemList, out OPCError[] Errors, out string ServerSubHandle)
		{
			ReplyBase result;
			try
			{
				this.subscribeOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.subscribeOpClient.SerializeParameter(ItemList, 1, this.subscribeOpItemsSerializer);
				this.subscribeOpClient.ValueParameter(ReturnValuesOnReply, 0);
				this.subscribeOpClient.ValueParameter(SubscriptionPingRate, 1);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("subscribeOpClient.InvokeService()");
				}
				// The timeout is derived from the ping rate rather than passed in: a rate of 5000
				// gives 10000, in whatever units the client's Timeout uses.
				this.subscribeOpClient.Timeout = SubscriptionPingRate * 2;
				string inputXml = this.subscribeOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("new StringReader");
				}
				SubscribeResponse subscribeResponse;
				using (StringReader stringReader = new StringReader(inputXml))
				{
					subscribeResponse = (SubscribeResponse)this.subscribeOpResultSerializer.Deserialize(stringReader);
					nodesToArray(subscribeResponse.RItemList.Items);
					stringReader.Close();
				}
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("after serialize");
				}
				RItemList = subscribeResponse.RItemList;
				if (subscribeResponse.Errors == null)
				{
					Errors = Service.noErrors;
				}
				else
				{
					Errors = subscribeResponse.Errors;
				}
				ServerSubHandle = subscribeResponse.ServerSubHandle;
				result = subscribeResponse.Result;
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Subscribe(...)...", e);
				throw;
			}
			return result;
		}
		/// <summary>
		/// Stages the same parameters as Subscribe and starts the call without waiting; the result
		/// arrives through Onsubscribe as a SubscribeCompleted event. Errors while staging or
		/// starting are logged and swallowed, and no event is raised for them.
		/// </summary>
		public void SubscribeAsync(RequestOptions Options, SubscribeRequestItemList ItemList, bool ReturnValuesOnReply, int SubscriptionPingRate)
		{
			try
			{
				this.subscribeOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.subscribeOpClient.SerializeParameter(ItemList, 1, this.subscribeOpItemsSerializer);
				this.subscribeOpClient.ValueParameter(ReturnValuesOnReply, 0);
				this.subscribeOpClient.ValueParameter(SubscriptionPingRate, 1);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("subscribeOpClient.InvokeService()");
				}
				this.subscribeOpClient.BeginInvokeService(new AsyncCallback(this.Onsubscribe));
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("SubscribeAsync(...)...", e);
			}
		}
		/// <summary>
		/// Completion callback for SubscribeAsync. Nothing is raised unless a handler is attached
		/// and the argument is a remoting AsyncResult. A reply exception, or an exception while
		/// reading or parsing the reply, reaches handlers as the error in the event args. A null
		/// reply message, or a return value that is null or not an XmlDocument, ends with trace
		/// output only.
		/// </summary>
		private void Onsubscribe(object arg)
		{
			if (this.Trace)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Onsubscribe(IAsyncResult)");
			}
			if (this.SubscribeOpCompleted != null)
			{
				if (arg is AsyncResult)
				{
					AsyncResult asyncResult = (AsyncResult)arg;
					if (this.Trace)
					{
                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Call GetReplyMessage()");
					}
					try
					{
						// The cast is inside the try, so a reply message of another type reaches
						// handlers as an InvalidCastException.
						ReturnMessage returnMessage = (ReturnMessage)asyncResult.GetReplyMessage();
						if (returnMessage == null)
						{
							if (this.Trace)
							{
                                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("GetReplyMessage() == null");
							}
						}
						else
						{
							if (returnMessage.Exception != null)
							{
								if (this.Trace)
								{
                                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("SubscribeOpCompleted.Invoke(Exception)");
								}
								this.SubscribeOpCompleted(this, new SubscribeCompletedEventArgs(null, returnMessage.Exception, false, null));
							}
							else
							{
								if (returnMessage.ReturnValue == null)
								{
									if (this.Trace)
									{
                                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("ReturnValue == null");
									}
								}
								else
								{
									if (returnMessage.ReturnValue is XmlDocument)
									{
										if (this.Trace)
										{
                                            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("ReturnValue is XmlDocument");
										}
										SubscribeResponse subscribeResponse;
										// The document is reparsed from its outer XML by the same
										// serializer the blocking Subscribe uses, and item values
										// are flattened before handlers see them.
										using (StringReader stringReader = new StringReader(((XmlDocument)returnMessage.ReturnValue).OuterXml))
										{
											subscribeResponse = (SubscribeResponse)this.subscribeOpResultSerializer.Deserialize(stringReader);
											nodesToArray(subscribeResponse.RItemList.Items);
											stringReader.Close();
										}
										// A missing Errors array is replaced by the shared empty
										// one, so handlers can iterate it without a null check.
										if (subscribeResponse.Errors == null)
										{
											subscribeResponse.Errors = Service.noErrors;
										}
										if (this.Trace)
										{
                                            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("SubscribeOpCompleted.Invoke, N#" + subscribeResponse.RItemList.Items.Length.ToString());
										}
										this.SubscribeOpCompleted(this, new SubscribeCompletedEventArgs(subscribeResponse, null, false, null));
									}
								}
							}
						}
					}
					catch (Exception e)
					{
                        // Handlers are called at 714 inside the try, so an exception thrown by a
                        // handler lands here and the handlers are called a second time with that
                        // exception as the error.
                        Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Exception caught read of asyncResult", e);
						this.SubscribeOpCompleted(this, new SubscribeCompletedEventArgs(null, e, false, null));
					}
				}
                else if (Trace) Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("AsynCallback not AsyncResult, " + arg.ToString());
			}
            else if (Trace) Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("OnsubscribeOperationCompleted == null");
		}
		/// <summary>
		/// Flattens the ItemValue inside each subscribe entry whose value was deserialized as a raw
		/// XmlNode array; other values stay as they are.
		/// </summary>
		private static void nodesToArray(SubscribeItemValue[] Items)
		{
			foreach(SubscribeItemValue subscribeItemValue in Items)
			{
				if (subscribeItemValue.ItemValue.Value is XmlNode[])
				{
					Service.nodesToArray(subscribeItemValue.ItemValue);
				}
			}
		}
		/// <summary>
		/// Same as the overload above for plain ItemValue entries. Items itself must not be null,
		/// since foreach dereferences it.
		/// </summary>
		private static void nodesToArray(ItemValue[] Items)
		{
			foreach(ItemValue itemValue in Items)
			{
				if (itemValue.Value is XmlNode[])
				{
					Service.nodesToArray(itemValue);
				}
			}
		}
		/// <summary>
		/// Rewrites item.Value in place when the first node is named Item. Element nodes become
		/// their InnerText, text nodes their Value, and other node kinds leave null. Example:
		/// [Item, &lt;v&gt;1&lt;/v&gt;, &lt;v&gt;2&lt;/v&gt;] gives {"1","2"}; [Item, text "5"]
		/// gives the string "5"; [Item] alone gives an empty string array.
		/// </summary>
		private static void nodesToArray(ItemValue item)
		{
			XmlNode[] array = (XmlNode[])item.Value;
			if (array[0].Name == "Item")
			{
				// Node i lands at i - 1, because node 0 is the Item marker and is skipped.
				string[] array2 = new string[array.Length - 1];
				for (int i = 1; i < array.Length; i++)
				{
					if (array[i] is XmlElement)
					{
						array2[i - 1] = array[i].InnerText;
					}
					else
					{
						if (array[i] is XmlText)
						{
							array2[i - 1] = array[i].Value;
						}
					}
				}
				// A single remaining node is unwrapped to a plain string instead of a one-element
				// array.
				if (array2.Length == 1)
				{
					item.Value = array2[0];
					return;
				}
				item.Value = array2;
				return;
			}
            // For any other first node, item.Value stays the original node array; only a debug
            // line is written.
            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("removed complex data type");
		}
		/// <summary>
		/// Polls subscriptions by server handle. Options is serialized parameter 0, the handle list
		/// is string parameter 1, HoldTime is serialized attribute 0, and HoldTimeSpecified,
		/// WaitTime and ReturnAllItems are value parameters 1 to 3. The timeout is twice pingRate.
		/// Errors and InvalidServerSubHandles are never null on return, but RItemList may be.
		/// Failures are logged and rethrown.
		/// </summary>
		public ReplyBase SubscriptionPolledRefresh(RequestOptions Options, string[] ServerSubHandles, DateTime HoldTime, bool HoldTimeSpecified, int WaitTime, int pingRate, bool ReturnAllItems, out string[] InvalidServerSubHandles, out SubscribePolledRefreshReplyItemList RItemList, out OPCError[] Errors, out bool DataBufferOverflow)
		{
			ReplyBase result;
			try
			{
				this.subscriptionPolledRefreshOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.subscriptionPolledRefreshOpClient.StringParameter(ServerSubHandles, 1);
				this.subscriptionPolledRefreshOpClient.SerializeAttribute(HoldTime, 0, this.dateSerializer);
				this.subscriptionPolledRefreshOpClient.ValueParameter(HoldTimeSpecified, 1);
				this.subscriptionPolledRefreshOpClient.ValueParameter(WaitTime, 2);
				this.subscriptionPolledRefreshOpClient.ValueParameter(ReturnAllItems, 3);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("subscriptionPolledRefreshOpClient.InvokeService()");
				}
				// Taken just before the call, so the early-response check below can tell how long
				// the round trip took.
				DateTime now = DateTime.Now;
				this.subscriptionPolledRefreshOpClient.Timeout = pingRate * 2;
				string inputXml = this.subscriptionPolledRefreshOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("new StringReader");
				}
				// The explicit try/finally with Dispose gives the same cleanup as the using blocks
				// in the other methods.
				StringReader stringReader = new StringReader(inputXml);
				SubscriptionPolledRefreshResponse subscriptionPolledRefreshResponse;
				try
				{
					subscriptionPolledRefreshResponse = (SubscriptionPolledRefreshResponse)this.subscriptionPolledRefreshResultSerializer.Deserialize(stringReader);
					if (subscriptionPolledRefreshResponse.RItemList != null)
					{
						nodesToArray(subscriptionPolledRefreshResponse.RItemList.Items);
					}
					stringReader.Close();
				}
				finally
				{
					if (stringReader != null)
					{
						stringReader.Dispose();
					}
				}
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("HasGetSubTime");
				}
				RItemList = subscriptionPolledRefreshResponse.RItemList;
				if (subscriptionPolledRefreshResponse.Errors == null)
				{
					Errors = Service.noErrors;
				}
				else
				{
					Errors = subscriptionPolledRefreshResponse.Errors;
				}
				if (subscriptionPolledRefreshResponse.InvalidServerSubHandles == null)
				{
					InvalidServerSubHandles = Service.noInvalidServerSubHandles;
				}
				else
				{
					InvalidServerSubHandles = subscriptionPolledRefreshResponse.InvalidServerSubHandles;
				}
				// A reply that names no invalid handles and carries no item list, arriving less
				// than one second after sending, is treated as a communication fault: the call
				// sleeps one second and sets ServerState to commFault. Example: such a reply after
				// 200 ms makes the call return after about 1.2 s with commFault; the same reply
				// after 1.5 s is passed through unchanged.
				if (InvalidServerSubHandles.Length < 1 && subscriptionPolledRefreshResponse.RItemList == null && DateTime.Now < now.AddSeconds(1.0))
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("SubscriptionPolledRefresh: Early Response, delaying 1 sec");
					Thread.Sleep(1000);
					subscriptionPolledRefreshResponse.Result.ServerState = serverState.commFault;
				}
				DataBufferOverflow = subscriptionPolledRefreshResponse.DataBufferOverflow;
				result = subscriptionPolledRefreshResponse.Result;
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("SubscriptionPolledRefresh(...)...", e);
				throw;
			}
			return result;
		}
		/// <summary>
		/// Stages the same parameters as SubscriptionPolledRefresh, without a ping rate, and starts
		/// the call without waiting; the reply arrives through OnsubscriptionPolledRefresh as a
		/// SubscriptionPolledRefreshCompleted event.
		/// </summary>
		public void SubscriptionPolledRefreshAsync(RequestOptions Options, string[] ServerSubHandles, DateTime HoldTime, bool HoldTimeSpecified, int WaitTime, bool ReturnAllItems)
		{
			try
			{
				this.subscriptionPolledRefreshOpClient.SerializeParameter(Options, 0, this.optionsSerializer);
				this.subscriptionPolledRefreshOpClient.StringParameter(ServerSubHandles, 1);
				this.subscriptionPolledRefreshOpClient.SerializeAttribute(HoldTime, 0, this.dateSerializer);
				this.subscriptionPolledRefreshOpClient.ValueParameter(HoldTimeSpecified, 1);
				this.subscriptionPolledRefreshOpClient.ValueParameter(WaitTime, 2);
				this.subscriptionPolledRefreshOpClient.ValueParameter(ReturnAllItems, 3);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("subscriptionPolledRefreshOpClient.InvokeService()");
				}
				// As with SubscribeAsync, no timeout is set here, and failures before the call
				// starts are only logged, so SubscriptionPolledRefreshCompleted is not raised for
				// them.
				// Taken before the request is sent so the completion's early-response check can
				// measure the full round trip.
				this.subscriptionPolledRefreshStart = DateTime.Now;
				this.subscriptionPolledRefreshOpClient.BeginInvokeService(new AsyncCallback(this.OnsubscriptionPolledRefresh));
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("SubscriptionPolledRefreshAsync(...)...", e);
			}
		}
		/// <summary>
		/// Completion callback for SubscriptionPolledRefreshAsync, with the same guards as
		/// Onsubscribe. No handler or a non-AsyncResult argument only traces. A reply exception is
		/// logged and passed to handlers. A null or non-XmlDocument return value raises nothing.
		/// </summary>
		private void OnsubscriptionPolledRefresh(object arg)
		{
			if (this.Trace)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Onsubscribe(IAsyncResult)");
			}
			if (this.SubscriptionPolledRefreshOpCompleted != null)
			{
				if (arg is AsyncResult)
				{
					AsyncResult asyncResult = (AsyncResult)arg;
					if (this.Trace)
					{
                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Call GetReplyMessage()");
					}
					try
					{
						ReturnMessage returnMessage = (ReturnMessage)asyncResult.GetReplyMessage();
						if (returnMessage == null)
						{
							if (this.Trace)
							{
                                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("GetReplyMessage() == null");
							}
						}
						else
						{
							if (returnMessage.Exception != null)
							{
                                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("returnMessage.Exception", returnMessage.Exception);
								this.SubscriptionPolledRefreshOpCompleted(this, new SubscriptionPolledRefreshCompletedEventArgs(null, returnMessage.Exception, false, null));
							}
							else
							{
								if (returnMessage.ReturnValue == null)
								{
									if (this.Trace)
									{
                                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("ReturnValue == null");
									}
								}
								else
								{
									if (returnMessage.ReturnValue is XmlDocument)
									{
										XmlDocument xmlDocument = (XmlDocument)returnMessage.ReturnValue;
										if (this.Trace)
										{
                                            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("ReturnValue is XmlDocument");
										}
										SubscriptionPolledRefreshResponse subscriptionPolledRefreshResponse;
										using (StringReader stringReader = new StringReader(xmlDocument.OuterXml))
										{
											subscriptionPolledRefreshResponse = (SubscriptionPolledRefreshResponse)this.subscriptionPolledRefreshResultSerializer.Deserialize(stringReader);
											if (subscriptionPolledRefreshResponse.RItemList != null)
											{
												nodesToArray(subscriptionPolledRefreshResponse.RItemList.Items);
											}
											stringReader.Close();
										}
										// Clears the reply document's children and attributes once
										// the response object is built; nothing later reads it.
										xmlDocument.RemoveAll();
										if (subscriptionPolledRefreshResponse.Errors == null)
										{
											subscriptionPolledRefreshResponse.Errors = Service.noErrors;
										}
										// Both arrays are normalized before the early-response
										// check below, which reads InvalidServerSubHandles.Length.
										if (subscriptionPolledRefreshResponse.InvalidServerSubHandles == null)
										{
											subscriptionPolledRefreshResponse.InvalidServerSubHandles = Service.noInvalidServerSubHandles;
										}
										// Same early-response guard as the blocking call: a
										// reply with no invalid handles and no item list that
										// arrived within one second of sending sleeps one second
										// on the callback thread and is marked commFault before
										// the event is raised.
										if (subscriptionPolledRefreshResponse.InvalidServerSubHandles.Length < 1 && subscriptionPolledRefreshResponse.RItemList == null && DateTime.Now < this.subscriptionPolledRefreshStart.AddSeconds(1.0))
										{
                                            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("SubscriptionPolledRefresh: Early Response, delaying 1 sec");
											Thread.Sleep(1000);
											subscriptionPolledRefreshResponse.Result.ServerState = serverState.commFault;
										}
										if (this.Trace)
										{
                                            Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Invoke OnSubscriptionPolledRefresh");
										}
										this.SubscriptionPolledRefreshOpCompleted(this, new SubscriptionPolledRefreshCompletedEventArgs(subscriptionPolledRefreshResponse, null, false, null));
									}
								}
							}
						}
					}
					catch (Exception e)
					{
                        // As in Onsubscribe, a handler that throws at 968 is caught here, and the
                        // handlers are then called again with that exception as the error.
                        Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Exception caught read of asyncResult", e);
						this.SubscriptionPolledRefreshOpCompleted(this, new SubscriptionPolledRefreshCompletedEventArgs(null, e, false, null));
					}
				}
                else if (Trace) Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("AsynCallback not AsyncResult, " + arg.ToString());
			}
            else if (Trace) Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("OnSubscriptionPolledRefreshOperationCompleted == null");
		}
		/// <summary>
		/// Ends a subscription by its server handle, passing ClientRequestHandle as value parameter
		/// 1. The reply text is not read, and ClientRequestHandle is left unchanged even though it
		/// is passed by ref. Unlike the other blocking calls, failures are logged and not rethrown,
		/// so callers cannot tell from this method whether the cancel succeeded.
		/// </summary>
		public void SubscriptionCancel(string ServerSubHandle, int timeout, ref string ClientRequestHandle)
		{
			try
			{
				this.subscriptionCancelOpClient.ValueParameter(ServerSubHandle, 0);
				this.subscriptionCancelOpClient.ValueParameter(ClientRequestHandle, 1);
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("subscriptionCancelOpClient.InvokeService()");
				}
				this.subscriptionCancelOpClient.Timeout = timeout;
				this.subscriptionCancelOpClient.InvokeService();
				if (this.Trace)
				{
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("after InvokeService()");
				}
			}
			catch (Exception e)
			{
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("SubscriptionCancel(...)...", e);
			}
		}
	}
}
