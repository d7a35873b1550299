using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
namespace Lorralor.Assemble.Model.Points
{
    /// <summary>
    /// Basic Webservice class wich call an standard ASP.NET webservice 
    /// * The method must use a SOAP header Request
    /// * the input and output is only a string
    /// * the content/request must be up to 1MB of length
    /// </summary>
    public class WebService
    {

        /// <summary>
        /// Will be loaded from the url passed at the constructor
        /// </summary>
        public string Url { get; private set; }
        /// <summary>
        /// Will be loaded from the url passed at the constructor
        /// </summary>
        public string Method { get; private set; }
        /// <summary>
        /// Will be filled with the Method.Invoke()
        /// </summary>
        public string ResultString = string.Empty;

        /// <summary>
        /// Parameters to call the webservice with
        /// </summary>
        public Dictionary<string, string> Params = new Dictionary<string, string>();

        /// <summary>
        /// An newly created object dont know wich WebService shall be called
        /// </summary>
        public WebService()
        {
            this.Url = string.Empty;
            this.Method = string.Empty;
        }
        /// <summary>
        /// An newly created object with knowledge about the url but not about the method
        /// </summary>
        /// <param name="baseUrl">Url to the Webservice</param>
        public WebService(string baseUrl)
        {
            this.Url = baseUrl;
            this.Method = string.Empty;
        }
        /// <summary>
        /// An object with knowledge about the url and with Knowledge about the method
        /// </summary>
        /// <param name="baseUrl">Webservice URL</param>
        /// <param name="methodName">Name of the webservice method to call</param>
        public WebService(string baseUrl, string methodName)
        {
            this.Url = baseUrl;
            this.Method = methodName;
        }
        /// <summary>
        /// Add an value
        /// All values are of type string
        /// </summary>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">give an valid value for all parameters!</param>
        public void AddParameter(string name, string value) { Params.Add(name, value); }

        /// <summary>
        /// Call the method declared in the constructor, Exception if an funcion should be called where non was given before throws an error
        /// </summary>
        public void Invoke()
        {
            // Both public overloads pass true, so parameter names and values are always
            // HTML-encoded.
            Invoke(this.Method, true);
        }

        /// <summary>
        /// Call the Webservice method
        /// </summary>
        /// <param name="methodName"></param>
        public void Invoke(string methodName)
        {
            Invoke(methodName, true);
        }
        /// <summary>
        /// Cleane the parameter Information and resultstrings
        /// </summary>
        public void CleanLastInvoke()
        {
            // Method is cleared as well, so a later Invoke() without a method name fails
            // validation.
            Method = ResultString = string.Empty;
            Params = new Dictionary<string, string>();
        }

        /// <summary>
        /// Validate Input values
        /// </summary>
        /// <param name="methodName"></param>
        private void Validate(string methodName)
        {
            if (Url == string.Empty) throw new ArgumentNullException("WebService:Url is necessary for an Webservice call");
            if (methodName == string.Empty && Method == string.Empty) throw new ArgumentNullException("WebService::Method or methodName is necessary for an Webservice call");
        }
        /// <summary>
        /// Invoke the Webservice
        /// </summary>
        /// <param name="methodName">Which method of the webservice should be called?</param>
        private void Invoke(string methodName, bool HttpEncodeParam)
        {
            Validate(methodName);
            //SOAP case sensitiv! 
            String XMLSTRING = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
            HttpWebRequest HttpWReq = (HttpWebRequest)HttpWebRequest.Create(Url);
            HttpWReq.Headers.Add("SOAPAction", "\"http://tempuri.org/"+methodName+"\"");
            HttpWReq.ContentType = "text/xml; charset=utf-8";
            HttpWReq.Accept = "text/xml";
            HttpWReq.Method = "POST";

            using (Stream stm = HttpWReq.GetRequestStream())
            {
                string parameters = string.Empty;
                // AddParameter throws on a duplicate name, so each element appears once.
                foreach (KeyValuePair<string, string> param in Params)
                {
                    // Encoding escapes <, > and & so values cannot break the XML. Names are
                    // encoded too, so they must already be valid element names.
                    if (HttpEncodeParam) //wenn man bestimmte http-befehle encoden möchte 
                        parameters += String.Format("<{0}>{1}</{0}>", HttpUtility.HtmlEncode(param.Key), HttpUtility.HtmlEncode(param.Value));
                    else
                        parameters += String.Format("<{0}>{1}</{0}>",param.Key, param.Value);
                }
                // The template holds no other braces, so string.Format fills only {0}. The method
                // name goes in unencoded.
                XMLSTRING = string.Format(XMLSTRING,"<"+methodName+">" + parameters + "</" + methodName + ">");
                
                // Disposing the writer flushes and closes the request stream. This must happen
                // before GetResponse.
                using (StreamWriter stmw = new StreamWriter(stm))
                {
                    stmw.Write(XMLSTRING);
                }
            }


            // GetResponse throws WebException on an HTTP error status, and ResultString then keeps
            // the previous result.
            using (WebResponse response = HttpWReq.GetResponse())
            {
                using(Stream responseStream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(responseStream))
                {
                    // This is the whole SOAP reply envelope, not just the return value.
                    ResultString = sr.ReadToEnd();
                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Reset the last invoke
        /// </summary>
        internal void Reset()
        {
            CleanLastInvoke();
        }

        internal void Release()
        {
        }
    }
}
