// Stand-in for the licence web service that LicenseKey.IsValid asks (through MonoServer.LicenseKey.WebService):
// a small SOAP/HTTP server on 127.0.0.1 that answers every request to every method with a refusal
// (<MethodResult>false</MethodResult>). It holds no keys and accepts none.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class LicenseService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public int Requests;

        public string LastRequest;

        public LicenseService(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    LastRequest = reader.ReadToEnd();
                }
                Interlocked.Increment(ref Requests);
                string action = (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"');
                string method = action.Substring(action.LastIndexOfAny(new[] { '#', '/' }) + 1);
                string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                    + method + "Response><" + method + "Result>false</" + method + "Result></" + method + "Response></soap:Body></soap:Envelope>";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
