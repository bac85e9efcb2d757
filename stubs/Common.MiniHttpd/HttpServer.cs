// Stand-in for the small embedded web server (Common.MiniHttpd) that NetFlixWebServer is built on,
// written from NetFlixWebServer's calls alone. The socket work is handed on to HttpListener.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Common.MiniHttpd
{
    public class HttpServer : IDisposable
    {
        public delegate void RequestEventHandler(object sender, RequestEventArgs e);

        /// <summary>
        /// Raised on a pool thread for each request. A handler that throws HttpRequestException
        /// answers with that status; any other exception answers 500.
        /// </summary>
        public event RequestEventHandler ValidRequestReceived;

        private readonly HttpListener listener = new HttpListener();

        public HttpServer(int port)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => Serve(context));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpRequest request = new HttpRequest(context);
            try
            {
                if (ValidRequestReceived != null)
                {
                    ValidRequestReceived(this, new RequestEventArgs(request));
                }
                if (!request.Response.HeadersSent)
                {
                    // No handler answered this address.
                    throw new HttpRequestException("404");
                }
                request.Response.OnSentResponse();
            }
            catch (Exception e)
            {
                if (!request.Response.HeadersSent)
                {
                    HttpRequestException status = e as HttpRequestException;
                    context.Response.StatusCode = e is FileSystem.MovedException ? 301 : status != null ? Convert.ToInt32(status.Message) : 500;
                    context.Response.ContentLength64 = 0;
                }
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
                request.Client.OnDisconnected();
            }
        }
    }

    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(HttpRequest request)
        {
            Request = request;
        }

        public HttpRequest Request { get; private set; }
    }

    public class ResponseEventArgs : EventArgs
    {
    }

    public class HttpRequest
    {
        private readonly HttpListenerContext context;

        internal HttpRequest(HttpListenerContext context)
        {
            this.context = context;
            Response = new HttpResponse(this, context.Response);
            Client = new HttpClient();
        }

        public Uri Uri { get { return context.Request.Url; } }

        /// <summary>
        /// The path and query as the client sent them.
        /// </summary>
        public string RequestUri { get { return context.Request.RawUrl; } }

        public string Method { get { return context.Request.HttpMethod; } }

        public string Username { get { return context.User == null ? null : context.User.Identity.Name; } }

        public HttpResponse Response { get; private set; }

        public HttpClient Client { get; private set; }

        public void Disconnect()
        {
            context.Response.Abort();
        }
    }

    public class HttpResponse
    {
        private readonly HttpListenerResponse response;

        public delegate void ResponseEventHandler(object sender, ResponseEventArgs e);

        /// <summary>
        /// Raised once the request handler has returned, for writing the body.
        /// </summary>
        public event ResponseEventHandler SentResponse;

        internal HttpResponse(HttpRequest request, HttpListenerResponse response)
        {
            Request = request;
            this.response = response;
        }

        public HttpRequest Request { get; private set; }

        public long ContentLength { get; set; }

        public string ContentType
        {
            set { response.ContentType = value; }
        }

        public Stream ResponseContent { get { return response.OutputStream; } }

        internal bool HeadersSent { get; private set; }

        public void SetHeader(string name, string value)
        {
            response.Headers[name] = value;
        }

        /// <summary>
        /// Sends the status line and headers now; the body follows on ResponseContent.
        /// </summary>
        public void BeginImmediateResponse()
        {
            response.StatusCode = 200;
            response.ContentLength64 = ContentLength;
            HeadersSent = true;
            response.OutputStream.Write(new byte[0], 0, 0);
        }

        internal void OnSentResponse()
        {
            if (SentResponse != null)
            {
                SentResponse(this, new ResponseEventArgs());
            }
        }
    }

    public class HttpClient
    {
        /// <summary>
        /// Raised when the exchange with the client has ended.
        /// </summary>
        public event EventHandler Disconnected;

        internal void OnDisconnected()
        {
            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }
        }
    }

    public class HttpRequestException : Exception
    {
        /// <summary>
        /// The status code to answer with, e.g. "404".
        /// </summary>
        public HttpRequestException(string statusCode) : base(statusCode)
        {
        }
    }

    public static class UrlEncoding
    {
        public static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }
}
