using System;
using System.Collections;
using System.IO;
using Common.MiniHttpd;
using System.Net;
using System.Text.RegularExpressions;
using Common.MiniHttpd.FileSystem;
using System.Runtime.InteropServices;
using System.Text;

namespace vmcNetFlix
{
    public class NetFlixWebServer
    {
        public static readonly char[] InvalidFileChars = new char[] { '?', '"', '\\', '<', '>', '*', '|', ':' };
        public delegate void RequestHandler(HttpRequest request, HttpResponse response);
        private HttpServer m_server;
        private Hashtable m_urls;
        private static DownloadSync m_downloadSync = new DownloadSync();
        public class DownloadSync
        {
            public string lastURL;
            public long contentLength;
            public HttpWebResponse lastResponse;

            public DownloadSync() { lastURL = null; contentLength = 0; lastResponse = null; }
        }

        private const int CSIDL_COMMON_VIDEO = 0x0037; // My Videos folder
        private const int CSIDL_COMMON_MUSIC = 0x0035; // My Music folder
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        public NetFlixWebServer(int port)
        {
            m_server = new HttpServer(port);
            m_server.ValidRequestReceived += new HttpServer.RequestEventHandler(server_ValidRequestReceived);
            m_urls = new Hashtable();
            this.AddUrlHandler("/movies/", new RequestHandler(this.server_ItemHandler));
            this.AddUrlHandler("/lcdn.nflximg.com/content/", new RequestHandler(this.server_ItemHandler));
            this.AddUrlHandler("/downloads/", new RequestHandler(this.server_DownloadHandler));
        }

        ~NetFlixWebServer()
        {
            m_server.Dispose();
        }

        public void AddUrlHandler(string url, RequestHandler handler)
        {
            if (m_urls.ContainsKey(url))
            {
                throw new ArgumentException("Url '" + url + "' is already handled.");
            }
            m_urls.Add(url, handler);
        }

        public void Start()
        {
            m_server.Start();
        }

        public void Stop()
        {
            m_server.Stop();
        }

        public static bool IsValidFilename(string filename)
        {
            if ((filename.IndexOfAny(NetFlixWebServer.InvalidFileChars) >= 0) ||
                (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)    ||
                (filename.IndexOf("..")) >= 0)
            {
                return false;
            }
            return true;
        }

        private void server_ValidRequestReceived(object sender, RequestEventArgs e)
        {
            string AbsolutePath = e.Request.Uri.AbsolutePath;
            if (AbsolutePath.IndexOfAny(new Char[] { '*', '?' }) >= 0)
            {
                throw new HttpRequestException("401");
            }

            string path = PathOnly(e.Request.Uri.AbsolutePath);
            string name = "";
            if (e.Request.Uri.Segments.Length > 2)
            {
                name = "/" + e.Request.Uri.Segments[1];
            }

            // Find the request handler (if any) associated with this url.
            NetFlixWebServer.RequestHandler requestHandler = null;

            if (m_urls.ContainsKey(e.Request.Uri.AbsolutePath))
            {
                requestHandler = (NetFlixWebServer.RequestHandler)m_urls[e.Request.Uri.AbsolutePath];
            }
            else if (m_urls.ContainsKey(path))
            {
                requestHandler = (NetFlixWebServer.RequestHandler)m_urls[path];
            }
            else if (m_urls.ContainsKey(name))
            {
                requestHandler = (NetFlixWebServer.RequestHandler)m_urls[name];
            }

            // Call the request handler (if any) associated with this url.
            if (requestHandler != null)
                requestHandler(e.Request, e.Request.Response);
        }

        public static string PathOnly(string uriPath)
        {
            // strip any url-style paremters
            int lastDot = LastIndexOf(uriPath, '.');
            int lastQuestion = LastIndexOf(uriPath, '?');
            int lastSlash = LastIndexOf(uriPath, '/');

            if (lastDot != -1 && (lastDot < lastQuestion || lastQuestion == -1))
            {
                if (lastSlash != -1)
                    return uriPath.Substring(0, lastSlash + 1);
                return uriPath;
            }
            if (lastQuestion != -1)
                return uriPath.Substring(0, lastQuestion);
            return uriPath;
        }

        private static int LastIndexOf(string s, char c)
        {
            return LastIndexOf(s, c, s.Length - 1);
        }

        private static int LastIndexOf(string s, char c, int startPos)
        {
            for (int i = startPos; i >= 0; i--)
            {
                if (s[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string[] GetUriPathNodes(string absolutePath)
        {
            //URI#path include trailing slash.

            ArrayList listPath = new ArrayList();

            string url = absolutePath.Replace('\\', '/');
            if (url.Length <= 1)
                return new string[] { UrlEncoding.Decode(url) };

            int iStart = 0;
            for (int i = 0; i < url.Length; i++)
            {
                if (url[i] == '/')
                {
                    while ((i < url.Length) && (url[i] == '/'))
                        i++;

                    //URL decode.
                    listPath.Add(UrlEncoding.Decode(url.Substring(iStart, i - iStart)));

                    iStart = i;
                }
            }

            if (iStart != url.Length)
            {
                //URL decode.
                listPath.Add(UrlEncoding.Decode(url.Substring(iStart, url.Length - iStart)));
            }

            return listPath.ToArray(typeof(string)) as string[];
        }

        private void server_ItemHandler(HttpRequest request, HttpResponse response)
        {
            HttpClient client = request.Client;

            response.ContentLength = 0;
            try
            {
                response.ContentLength = DownloadMovieHandler(request, true);
                response.ContentType = "video/x-ms-wmv";
                response.BeginImmediateResponse();
                if (request.Method == "HEAD")
                {
                    response.ResponseContent.Close();
                    return;
                }

                if (response.ContentLength > 0)
                  response.SentResponse += new HttpResponse.ResponseEventHandler(this.event_SendData);

                client.Disconnected += new System.EventHandler(this.event_DownloadCancelled);
 
            }
            catch (System.IO.IOException)
            {
                //Send an internal error
                throw new HttpRequestException("500");
            }
        }

        private void event_DownloadCancelled(object obj, EventArgs args)
        {
        }
        
        private void server_ItemProgressCallback(object sender, System.ComponentModel.ProgressChangedEventArgs args)
        {
            DownloadWorker<DownloadItem> worker = (DownloadWorker<DownloadItem>)sender;
            DownloadItem downloadItem = worker.Args;
        }

        private void server_ItemCompletedCallback(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            DownloadWorker<DownloadItem> worker = (DownloadWorker<DownloadItem>)sender;
            DownloadItem downloadItem = worker.Args;
            downloadItem.Argument = false;

            // Clean up the object.
            downloadItem.FS.Flush();
            downloadItem.FS.Close();
            if (args.Cancelled)
            {
            }
            else if ((args.Error != null) || ((bool)args.Result == false))
            {
                if (args.Error != null)
                {
                }
            }
            else
            {
                downloadItem.Argument = true;
            }
        }

        private void event_SendData(object sender, ResponseEventArgs e)
        {
            HttpResponse response = (HttpResponse)sender;
            DownloadMovieHandler(response.Request, false);
        }

        private long DownloadMovieHandler(HttpRequest request, bool lengthOnly)
        {
            string url = "";
            if (request.Uri.Segments.Length > 2 && m_urls.ContainsKey("/" + request.Uri.Segments[1]))
            {
                url = string.Format("http://{0}", request.RequestUri.Replace("/" + request.Uri.Segments[1], ""));
            }
            else
            {
                url = string.Format("http:/{0}", request.RequestUri);
            }

            lock (m_downloadSync)
            {
                if (lengthOnly)
                {
                    if (m_downloadSync.lastResponse != null)
                        m_downloadSync.lastResponse.Close();

                    if (m_downloadSync.lastURL != null && m_downloadSync.lastURL.Equals(request.RequestUri))
                    {
                        return m_downloadSync.contentLength;
                    }
                }
            }

            HttpResponse response = request.Response;
            string userAgent = "WmpHostInternetConnection";
            int chunkSize = 99999999;
            int chunkBufferSize = 4096;
            byte[] chunkBuffer = new byte[chunkBufferSize];
            long position = 0;
            long total = (response.ContentLength == 0) ? chunkSize : response.ContentLength - 1;

            try
            {
                DownloadItem downloadItem = new DownloadItem(request.Username, new Uri(url), null, response.ResponseContent, userAgent, 0, 0);
                do
                {
                    try
                    {
                        // Build request the wap object.
                        long start = position;
                        long end = position + chunkSize;
                        if (end > total)
                            end = total;

                        HttpWebRequest webRequest = null;
                        HttpWebResponse webResponse = null;

                        webRequest = (HttpWebRequest)WebRequest.Create(downloadItem.Source);
                        webRequest.Method = "GET";
                        webRequest.UserAgent = downloadItem.UserAgent;
                        webRequest.CookieContainer = new CookieContainer();

                        WebHeaderCollection headers = webRequest.Headers;
                        Type type = headers.GetType();

                        //method has internal access
                        System.Reflection.MethodInfo method = type.GetMethod("SetAddVerified", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy);
                        if (method != null)
                        {
                            //the real underlying method I want to call
                            method.Invoke(headers, new object[] { "Range", string.Format("bytes={0}-{1}", start, end) });
                        }

                        // Fetch the wap.
                        try
                        {
                            webResponse = (HttpWebResponse)webRequest.GetResponse();

                            Match m = Regex.Match(webResponse.Headers["Content-Range"], @"bytes (?<To>[0-9]+)-(?<From>[0-9]+)/(?<Total>[0-9]+)");
                            total = Convert.ToInt64(m.Groups["Total"].Value);

                            lock (m_downloadSync)
                            {
                                m_downloadSync.lastResponse = webResponse;
                                m_downloadSync.lastURL = request.RequestUri;
                                m_downloadSync.contentLength = total;
                            }

                            if (lengthOnly)
                            {
                                webResponse.Close();
                                position = total;
                                break;
                            }

                            // Start downloading the wap data.
                            BufferedStream sourceStream = new BufferedStream(webResponse.GetResponseStream());
                            long sourcePos = 0;
                            while (sourcePos < webResponse.ContentLength)
                            {
                                //
                                // Update download
                                //
                                int chunkBytes = (int)(webResponse.ContentLength - sourcePos);
                                if (chunkBytes > chunkBufferSize)
                                    chunkBytes = chunkBufferSize;
                                int readBytes = sourceStream.Read(chunkBuffer, 0, chunkBytes);
                                if (readBytes > 0)
                                {
                                    response.ResponseContent.Write(chunkBuffer, 0, readBytes);
                                    response.ResponseContent.Flush();
                                    sourcePos += readBytes;
                                    position += readBytes;
                                }
                            }
                            webResponse.Close();
                        }
                        catch (System.IO.IOException) 
                        {
                            if (webResponse != null)
                            {
                                webResponse.Close();
                            }
                            if (!lengthOnly)
                            {
                                request.Disconnect();
                            }
                            position = 0;
                            break;
                        }

                    }
                    catch (System.Exception)
                    {
                        if (!lengthOnly)
                        {
                            request.Disconnect();
                        }
                        position = 0;
                        break;
                    }
                } while (position < total);
            }
            finally
            {
                lock (m_downloadSync)
                {
                    m_downloadSync.lastResponse = null;
                }
            }

            return position;
        }

        private void server_DownloadHandler(HttpRequest request, HttpResponse response)
        {
            try
            {
                IDirectory driveRoot = new DriveDirectory(GetPath(CSIDL_COMMON_VIDEO) + "\\NetFlix");
                IFile file = driveRoot.GetFile(Path.GetFileName(request.RequestUri));
                
                StreamDownloadFile(request, file);
            }
            catch (MovedException e)
            {
                request.Response.SetHeader("Location", e.NewPath);
                throw;
            }
        }

        protected virtual void StreamDownloadFile(HttpRequest request, IResource resource)
        {
            if (resource is IFile)
            {
                try
                {
                    IFile file = resource as IFile;
                    request.Response.ContentType = file.ContentType;
                    file.OnFileRequested(request, file.Parent);
                }
                catch (FileNotFoundException)
                {
                    throw new HttpRequestException("404");
                }
                catch (DirectoryNotFoundException)
                {
                    throw new HttpRequestException("404");
                }
                catch (System.Security.SecurityException)
                {
                    throw new HttpRequestException("403");
                }
                catch (PathTooLongException)
                {
                    throw new HttpRequestException("414");
                }
            }
            else
                throw new HttpRequestException("404");
        }

        private static string GetPath(int folderCSIDL)
        {
            StringBuilder szFolderPath = new StringBuilder(255);
            SHGetSpecialFolderPath(IntPtr.Zero, szFolderPath, folderCSIDL, false);
            return szFolderPath.ToString();
        }
    }
}
