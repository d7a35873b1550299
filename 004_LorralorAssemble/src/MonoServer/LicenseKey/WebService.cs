namespace MonoServer.LicenseKey
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Web;

  /// <summary>
  /// Posts a SOAP request built from Params to Url and keeps the raw response text in ResultString.
  /// </summary>
  public class WebService
    {
        /// <summary>
        /// Base url of the web service api
        /// </summary>
        private string _url;
    
        /// <summary>
        /// Method to be invoked
        /// </summary>
        private string _method;
    
        /// <summary>
        /// Parameters of the web service method
        /// </summary>
        public Dictionary<string, string> Params = new Dictionary<string, string>();

        /// <summary>
        /// This property will contain the method invoke result
        /// </summary>
        public string ResultString = string.Empty;

        /// <summary>
        /// Instantiates a new instance of the WebSErvice class
        /// </summary>
        public WebService()
        {
            this.SetUrl(string.Empty);
            this.SetMethod(string.Empty);
        }

        /// <summary>
        /// Instantiates a new instance of the WebSErvice class
        /// with default base url
        /// </summary>
        /// <param name="baseUrl">Web Service base url</param>
        public WebService(string baseUrl)
        {
            this.SetUrl(baseUrl);
            this.SetMethod(string.Empty);
        }

        /// <summary>
        /// Instantiates a new instance of the WebSErvice class
        /// with default base url and default method
        /// </summary>
        /// <param name="baseUrl">Web Service base url</param>
        public WebService(string baseUrl, string methodName)
        {
            this.SetUrl(baseUrl);
            this.SetMethod(methodName);        
        }
        
        /// <summary>
        /// Accesor to the web service base url
        /// </summary>
        public string Url
        {
            get { return this._url; }
        }
      
        /// <summary>
        /// Private setter to the web service base url
        /// </summary>
        /// <param name="url">Base url</param>
        private void SetUrl(string url) 
        {
            this._url = url;
        }
    
        /// <summary>
        /// Accesor to the web service method
        /// </summary>
        public string Method
        {
            get { return _method; }
        }
      
        /// <summary>
        ///  Private setter to the web service method
        /// </summary>
        /// <param name="method"></param>
        private void SetMethod(string method)
        {
            _method = method;
        }
      
        /// <summary>
        /// Adds a new parameter to the web method
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="value">Parameter value</param>
        public void AddParameter(string name, string value)
        {
            // Dictionary.Add throws ArgumentException if the name was already added.
            Params.Add(name, value);
        }
      
        /// <summary>
        /// Invokes a web service using the setted props
        /// </summary>
        public void Invoke()
        {
          // Uses the method name given at construction.
          WSInvoke(Method, true);
        }
      
        /// <summary>
        /// Invokes a web service using the setted props
        /// </summary>
        /// <param name="methodName">Web Service method name</param>
        public void Invoke(string methodName)
        {
          WSInvoke(methodName, true);
        }
      
        /// <summary>
        /// This method perform a cleanup before a the next web service call
        /// </summary>
        public void CleanLastInvoke()
        {
          // The URL is kept, so the same instance can call another method.
          this.SetMethod(string.Empty);
          this.ResultString = string.Empty;
          Params = new Dictionary<string, string>();
        }
      
        #region Auxiliar Methods

        /// <summary>
        /// Method to check if all the variable 
        /// for the web service invoke are setted
        /// </summary>
        /// <param name="methodName">Method name to be invoked</param>
        private void IsValidForInvoke(string methodName)
        {
          const string message = "You must enter a valid {0} for the Web Service";
      
          // An empty URL, or both method names empty, throws ArgumentNullException before any
          // request is made.
          if (this.Url == string.Empty)
            throw new ArgumentNullException(string.Format(message, "url"));
        
          if (methodName == string.Empty && this.Method == string.Empty)
            throw new ArgumentNullException(string.Format(message, "method name"));
        }
        #endregion

        /// <summary>
        /// Method that invokes the web service
        /// </summary>
        /// <param name="methodName">Method to invoke</param>
        /// <param name="useSoap">Flag indicating method usage</param>
        private void WSInvoke(string methodName, bool useSoap)
        {
            IsValidForInvoke(methodName);

            string message = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0}>{1}</{0}></soap:Body></soap:Envelope>";
        
          // Each call creates a new request. The SOAPAction header carries the quoted form
          // "urn:#name".
          HttpWebRequest wsRequest = (HttpWebRequest)WebRequest.Create(Url);
          wsRequest.Headers.Add("SOAPAction", string.Format("\"urn:#{0}\"", methodName));
          wsRequest.ContentType = "text/xml;charset=\"utf-8\"";
          wsRequest.Accept = "text/xml";
          wsRequest.Method = "POST";

            using (Stream reqStr = wsRequest.GetRequestStream())
          {
            string strParams = string.Empty;

            foreach (KeyValuePair<string, string> parameter in Params)
            {
              if (useSoap)
              {
                // Names and values are HTML-encoded so characters such as < and & cannot break the
                // XML.
                strParams += string.Format("<{0}>{1}</{0}>", 
                  HttpUtility.HtmlEncode(parameter.Key), 
                  HttpUtility.HtmlEncode(parameter.Value));
              }
              else
              {
                strParams += string.Format("<{0}>{1}</{0}>", parameter.Key, parameter.Value);
              }
            }

            message = String.Format(message, methodName, strParams);
              
            // Disposing the writer closes the request stream, which has to happen before
            // GetResponse is called.
            using (StreamWriter mensaje = new StreamWriter(reqStr))
            {
              mensaje.Write(message);
            }
          }

            // GetResponse throws WebException on an error status, and ResultString then keeps its
            // earlier value.
            using (WebResponse wsResponse = wsRequest.GetResponse())
          {
            using (Stream stream = wsResponse.GetResponseStream())
            {
              StreamReader strReader = new StreamReader(stream);
              string resultText = strReader.ReadToEnd();
              // The response is stored as raw text, without parsing.
              this.ResultString = resultText;
              strReader.Close();
            }
          }
        }

    /// <summary>
    /// Disposes the object
    /// </summary>
    internal void Dispose()
    {
      this.CleanLastInvoke();
    }
  }
}
