/*
 * Builds a request body for one named web method, posts it over HTTP, and returns the first child
 * of a matching response element as standalone XML text. The constructor fixes the method name and
 * derives three pieces of text from it once: the opening tag start, the trailing closing text, and
 * an action header value. It also creates one Parameter slot per given parameter name and per
 * given attribute name. Callers fill slots by index through StringParameter, SerializeParameter,
 * SerializeAttribute or ValueParameter, then call InvokeService or BeginInvokeService.
 * InvokeService holds m_Lock for the whole round trip because it reuses the shared StringBuilder
 * and both XmlDocuments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    public class OpcWebServiceClient : IDisposable
    {
        /// <summary>
        /// Turns on the debug log lines at each stage of InvokeService.
        /// </summary>
        private bool m_Trace = false;
        private string m_Soap_ServicePrefix;
        private string m_Soap_ResponseStart;
        private string m_Soap_ContentType;
        /// <summary>
        /// Copied into request.Timeout on every call, in milliseconds. The read/write timeout is
        /// separately fixed at 1000 ms.
        /// </summary>
        public int Timeout;
        /// <summary>
        /// Scratch buffer shared by the constructor and IncludeSOAP. It is cleared before each use,
        /// so building request text must not overlap between threads; InvokeService ensures this by
        /// calling IncludeSOAP under m_Lock.
        /// </summary>
        private StringBuilder m_String;
        /// <summary>
        /// Static namespace set passed to every XmlSerializer call, so all instances share it. The
        /// static constructor builds it once.
        /// </summary>
        private static XmlSerializerNamespaces m_ns2;
        public const string OpcNamespace = "http://opcfoundation.org/webservices/XMLDA/1.0/";
        private static char[] m_AngleBraces;
        private string m_Url;
        private string m_WebMethod;
        private CredentialCache m_Credentials;
        private bool m_PreAuthenticate;
        /// <summary>
        /// Slot order matches the constructor's parameters array, so the id argument of the setters
        /// is an index into it.
        /// </summary>
        private List<Parameter> m_Parameters;
        /// <summary>
        /// Filled only by SerializeAttribute and ValueParameter. Each value is written into the
        /// opening tag by IncludeSOAP.
        /// </summary>
        private List<Parameter> m_Attributes;
        private Lorralor.Assemble.Model.Compatibility.TraceLockObject m_Lock = new Lorralor.Assemble.Model.Compatibility.TraceLockObject(EncodedStrings.Decode(1204859435));
        private XmlDocument m_ResponseDocument = new XmlDocument();
        /// <summary>
        /// After a successful call, holds only the extracted result node, not the request.
        /// </summary>
        private XmlDocument m_RequestDocument = new XmlDocument();

        /// <summary>
        /// Starts the namespace set with the empty qualified name, then adds two prefix/namespace
        /// pairs that the serializers will emit.
        /// </summary>
        static OpcWebServiceClient()
        {
            m_ns2 = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });
            m_AngleBraces = new char[] { '>', '<' };
            m_ns2 = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });
            m_ns2.Add(EncodedStrings.Decode(1204859486), EncodedStrings.Decode(1204859476));
            m_ns2.Add(EncodedStrings.Decode(1204859492), EncodedStrings.Decode(1204859410));
        }
        /// <summary>
        /// Pairs an element or attribute name with ready-to-emit text. Value stays null until set,
        /// and StringBuilder.Append(null) appends nothing, so unset slots add no text.
        /// </summary>
        public class Parameter
        {
            private string m_Name;
            private string m_Value;

            public Parameter()
            {
            }
            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }
            public string Value
            {
                get { return m_Value; }
                set { m_Value = value; }
            }
        }

        /// <summary>
        /// Both arrays must be non-null because their Length is read. The opening text ends with
        /// "&lt;" + WebMethod + " ", so for webMethod "Read" it ends in "&lt;Read " and IncludeSOAP
        /// can append attributes before its '&gt;'. The action value wraps decoded text plus the
        /// method name in double quotes.
        /// </summary>
        public OpcWebServiceClient(string url, System.Net.CredentialCache credentials, bool preAuthenticate,
            string webMethod, string[] parameters, string[] attributes)
        {
            Set_Url(url);
            this.m_Credentials = credentials;
            this.m_PreAuthenticate = preAuthenticate;
            Set_WebMethod(webMethod);
            this.m_String = new StringBuilder(EncodedStrings.Decode(1204859857));
            m_String.Append('<');
            m_String.Append(WebMethod);
            m_String.Append(' ');
            m_Soap_ResponseStart = m_String.ToString();
            m_String.Clear();
            m_String.Append(EncodedStrings.Decode(1204830940));
            m_String.Append(WebMethod);
            m_String.Append('>');
            m_String.Append(EncodedStrings.Decode(1204859708));
            m_Soap_ServicePrefix = m_String.ToString();
            m_String.Clear();
            m_String.Append('"');
            m_String.Append(EncodedStrings.Decode(1204859089));
            m_String.Append(WebMethod);
            m_String.Append('"');
            m_Soap_ContentType = m_String.ToString();
            m_String.Clear();
            m_Parameters = new List<Parameter>(parameters.Length);
            for (int index = 0; index < parameters.Length; index++)
                m_Parameters.Add(new Parameter() { Name = parameters[index] });
            m_Attributes = new List<Parameter>(attributes.Length);
            for (int index = 0; index < attributes.Length; index++)
                m_Attributes.Add(new Parameter() { Name = attributes[index] });

        }

        public bool Trace
        {
            get { return m_Trace; }
            set { m_Trace = value; }
        }
        public string Url
        {
            get { return m_Url; }
        }
        private void Set_Url(string value) { m_Url = value; }
        public string WebMethod
        {
            get { return m_WebMethod; }
        }
        private void Set_WebMethod(string value) { m_WebMethod = value; }
        /// <summary>
        /// The null check on the response document makes a second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_ResponseDocument != null)
            {
                m_ResponseDocument.RemoveAll();
                m_RequestDocument.RemoveAll();
                m_ResponseDocument = null;
                m_RequestDocument = null;
            }
        }
        /// <summary>
        /// Emits the opening text, then each attribute as name, separator, value and quote text,
        /// then '&gt;'. Next come every parameter's text in slot order, then the closing text. With
        /// one attribute and two parameters, the result is: start, attribute, '&gt;', parameter 0,
        /// parameter 1, closing text.
        /// </summary>
        private string IncludeSOAP()
        {
            m_String.Clear();
            m_String.Append(m_Soap_ResponseStart);
            foreach (Parameter attribute in m_Attributes)
            {
                m_String.Append(attribute.Name);
                m_String.Append(EncodedStrings.Decode(1204859035));
                m_String.Append(attribute.Value);
                m_String.Append(EncodedStrings.Decode(1204859026));
            }
            m_String.Append('>');
            foreach (Parameter item in m_Parameters)
            {
                m_String.Append(item.Value);
            }
            m_String.Append(m_Soap_ServicePrefix);
            return m_String.ToString();
        }
        /// <summary>
        /// Wraps value in an element named after slot id. For slot "ItemName" and value "x", the
        /// result is "&lt;ItemName&gt;x" plus the closing text and "ItemName&gt;". The value is not
        /// escaped, so it must already be valid XML content.
        /// </summary>
        public void StringParameter(string value, int id)
        {
            StringBuilder str = new StringBuilder();
            Parameter parameter = m_Parameters[id];
            StringParameter(value, str, parameter);
            parameter.Value = str.ToString();
            str.Clear();
        }
        /// <summary>
        /// Each array item becomes its own same-named element, and all are concatenated into one
        /// slot value. An empty array sets the value to an empty string.
        /// </summary>
        public void StringParameter(string[] values, int id)
        {
            StringBuilder str = new StringBuilder();
            Parameter parameter = m_Parameters[id];
            foreach (string value in values)
                StringParameter(value, str, parameter);
            parameter.Value = str.ToString();
            str.Clear();
        }
        private static void StringParameter(string value, StringBuilder str, Parameter parameter)
        {
            str.Append('<');
            str.Append(parameter.Name);
            str.Append('>');
            str.Append(value);
            str.Append(EncodedStrings.Decode(1204830940));
            str.Append(parameter.Name);
            str.Append('>');
        }
        /// <summary>
        /// Serializes element with the shared namespace set, trims it through
        /// RemoveRedundantSerializedElements, and stores the result in parameter slot id. An
        /// invalid id throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public void SerializeParameter(object element, int id, XmlSerializer xs)
        {
            StringBuilder str = new StringBuilder();
            using (StringWriter writer = new StringWriter(str))
            {
                xs.Serialize(writer, element, m_ns2);
                m_Parameters[id].Value = RemoveRedundantSerializedElements(str);
            }
            str.Clear();
        }
        /// <summary>
        /// First removes every occurrence of one decoded marker. Then it cuts two characters past
        /// the start of a second marker and, if a third marker occurs after position 0, cuts again
        /// from there. IndexOf returns -1 when the second marker is missing, giving index 1. The
        /// marker at position 0 gives index 2. Both fail the &gt; 2 test and leave the text whole;
        /// a marker at 5 gives 7, and the cut starts there.
        /// </summary>
        private string RemoveRedundantSerializedElements(StringBuilder str)
        {
            string className = str.ToString().Replace(EncodedStrings.Decode(1204859017), string.Empty);
            int index = className.IndexOf(EncodedStrings.Decode(1204858976)) + 2;
            if (index > (00002))
            {
                className = className.Substring(index);
                index = className.IndexOf(EncodedStrings.Decode(1204831542));
                if (index > (00000))
                {
                    className = className.Substring(index);
                }
            }
            return className;
        }
        /// <summary>
        /// Keeps only the inner text of the serialized element. Splitting "&lt;X&gt;v&lt;/X&gt;" on
        /// both angle braces yields "", "X", "v", "/X", "", so piece 2 is "v". Text with fewer than
        /// three pieces throws IndexOutOfRangeException.
        /// </summary>
        public void SerializeAttribute(object element, int id, XmlSerializer xs)
        {
            StringBuilder str = new StringBuilder();
            using (StringWriter writer = new StringWriter(str))
            {
                xs.Serialize(writer, element, m_ns2);
                string[] node = RemoveRedundantSerializedElements(str).Split(m_AngleBraces);
                m_Attributes[id].Value = node[00002];
            }
            str.Clear();
        }
        public delegate string DelegateInvokeService();
        /// <summary>
        /// Runs InvokeService through the delegate's asynchronous BeginInvoke with no state object.
        /// InvokeCompleted receives the IAsyncResult when it finishes.
        /// </summary>
        public void BeginInvokeService(AsyncCallback InvokeCompleted)
        {
            DelegateInvokeService service = InvokeService;
            service.BeginInvoke(InvokeCompleted, null);
        }
        public string InvokeService()
        {
            // The lock covers request building, sending, parsing and extraction, because every
            // step reuses instance buffers and documents.
            Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter(m_Lock);
            try
            {
                // Clears any leftover response before this call loads a new one.
                m_ResponseDocument.RemoveAll();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.Url);
                request.Headers.Add(EncodedStrings.Decode(1204834211), m_Soap_ContentType);
                request.Headers.Add(EncodedStrings.Decode(1204858911), this.Url);
                request.ContentType = EncodedStrings.Decode(1204858902);
                request.Accept = EncodedStrings.Decode(1204834096);
                request.Method = EncodedStrings.Decode(1204834081);
                if (this.m_Credentials != null)
                {
                    request.Credentials = m_Credentials;
                }
                request.PreAuthenticate = this.m_PreAuthenticate;
                // The connection is closed after each call instead of being reused.
                request.KeepAlive = false;
                request.Timeout = this.Timeout;
                request.ReadWriteTimeout = 1000;
                string request_document = IncludeSOAP();
                if (this.Trace)
                {
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204858935) + request_document);
                }
                // The body must be fully written and the stream disposed before GetResponse is
                // called.
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(request_document);
                    writer.Flush();
                    writer.Close();
                }
                if (this.Trace)
                {
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204859337));
                }
                // GetResponse throws WebException for error statuses or timeouts. The outer catch
                // logs it and rethrows.
                using (HttpWebResponse httpResopnse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream resopnseStream = httpResopnse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(resopnseStream))
                        {
                            if (this.Trace)
                            {
                                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204859288));
                            }
                            // Parses the whole stream. Malformed XML throws XmlException, which
                            // reaches the outer catch.
                            m_ResponseDocument.Load(reader);
                            reader.Close();
                        }
                        resopnseStream.Close();
                    }
                    httpResopnse.Close();
                }
                // step rises after each cleanup call that succeeds, so the logged number shows
                // which call failed: 1 for Abort, 2 for Headers, 3 for certificates, 4 for
                // Credentials. Cleanup failures are only logged, so the loaded response is still
                // processed.
                int step = 00001;
                try
                {
                    try
                    {
                        request.Abort();
                        step++;
                        request.Headers.Clear();
                        step++;
                        request.ClientCertificates.Clear();
                        step++;
                        request.Credentials = null;
                    }
                    catch (Exception ex)
                    {
                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204859319) + step.ToString() + EncodedStrings.Decode(1204831710) + ex.Message);

                    }
                }
                finally
                {
                    request = null;
                }
                if (this.Trace)
                {
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204859204));
                }
                // Matches by local name and namespace URI, whatever prefix the response uses.
                XmlNodeList response = m_ResponseDocument.GetElementsByTagName(EncodedStrings.Decode(1204859161), EncodedStrings.Decode(1204859158));
                // With several matches, the count is logged and the first one is still used. With
                // none, MissingMemberException is thrown and then logged and rethrown by the outer
                // catch.
                if (response.Count > (00001))
                {
                    if (response.Count > (00001))
                    {
                        Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204859174) + response.Count.ToString());
                    }
                }
                else
                    if (response.Count < (00001))
                    {
                        throw new MissingMemberException (EncodedStrings.Decode(1204862697));
                    }
                XmlNode node = response.Item(00000).FirstChild;
                // Copies root attributes with the decoded name prefix onto the result node,
                // skipping two excluded values. This lets them travel with the node into the
                // separate document. Clone is needed because an attribute can belong to only one
                // element.
                for (int index = 00000; index < m_ResponseDocument.DocumentElement.Attributes.Count; index++)
                {
                    XmlAttribute attribute = m_ResponseDocument.DocumentElement.Attributes[index];
                    if (attribute.Name.StartsWith(EncodedStrings.Decode(1204862594)))
                    {
                        string value = attribute.Value;
                        if (value != EncodedStrings.Decode(1204859158) &&
                            value != EncodedStrings.Decode(1204862654))
                        {
                            node.Attributes.Append((XmlAttribute)attribute.Clone());
                        }
                    }
                }
                // ImportNode with deep=true copies the node and its subtree. The response is then
                // cleared so the full response is not kept between calls.
                m_RequestDocument.RemoveAll();
                m_RequestDocument.AppendChild(m_RequestDocument.ImportNode(node, true));
                m_ResponseDocument.RemoveAll();
                if (this.Trace)
                {
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug(EncodedStrings.Decode(1204862542));
                }
                request_document = m_RequestDocument.OuterXml;
                return request_document;
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace.
                Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc(EncodedStrings.Decode(1204862560), ex);
                throw;
            }
            finally
            {
                // Releasing in finally means a failed call cannot leave the lock held.
                Monitor.Exit(m_Lock);
            }
        }
        /// <summary>
        /// Recursively clears prefix from every matching element and attribute. On attributes with
        /// one decoded name, it also removes prefix plus the decoded separator from the start of
        /// the value, leaving the rest of the value.
        /// </summary>
        private void RemovePrefix(XmlNode node, string prefix)
        {
            if (node.Prefix == prefix)
                node.Prefix = string.Empty;
            if (node.Attributes != null && node.Attributes.Count > 00000)
            {
                string prefix2 = prefix + EncodedStrings.Decode(1204837359);
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    if (attribute.Prefix == prefix)
                        attribute.Prefix = string.Empty;
                    else if (attribute.Name == EncodedStrings.Decode(1204862520) && attribute.Value.StartsWith(prefix2))
                        attribute.Value = attribute.Value.Substring(prefix2.Length);
                }
            }
            if (node.ChildNodes != null && node.ChildNodes.Count > 00000)
            {
                foreach (XmlNode child in node.ChildNodes)
                    RemovePrefix(child, prefix);
            }

        }
        /// <summary>
        /// Stores "true" or "false" in lower case in attribute slot id, not in a parameter slot.
        /// </summary>
        internal void ValueParameter(bool value, int id)
        {
            m_Attributes[id].Value = value.ToString().ToLower();
        }
        internal void ValueParameter(int value, int id)
        {
            m_Attributes[id].Value = value.ToString();
        }
        internal void ValueParameter(string value, int id)
        {
            m_Attributes[id].Value = value;
        }
    }
}
