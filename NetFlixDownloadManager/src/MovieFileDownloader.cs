using System;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;

namespace vmcNetFlix
{
    public class MovieFileDownloader
    {
        private DownloadWorker<DownloadItem> movieDownloadWorker;
        public MovieFileDownloader()
        {
            InitDownloader(null, null, null);
        }

        public MovieFileDownloader(DownloadItem downloadItem)
        {
            InitDownloader(downloadItem, null, null);
        }

        public MovieFileDownloader(DownloadItem downloadItem,
                                              ProgressChangedEventHandler progressChanged,
                                              RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            InitDownloader(downloadItem, progressChanged, runWorkerCompleted);
        }

        ~MovieFileDownloader()
        {
            if (movieDownloadWorker.IsBusy)
                CancelDownload(false);    // async

            movieDownloadWorker.Dispose();
        }

        private void InitDownloader(DownloadItem downloadItem, ProgressChangedEventHandler progressChanged, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            
            movieDownloadWorker = new DownloadWorker<DownloadItem>();

            if (movieDownloadWorker != null)
            {

                movieDownloadWorker.DoWork += new DoWorkEventHandler(DownloadMovieHandler);
                movieDownloadWorker.WorkerSupportsCancellation = true;

                if (progressChanged != null)
                {
                    movieDownloadWorker.WorkerReportsProgress = true;
                    movieDownloadWorker.ProgressChanged += new ProgressChangedEventHandler(progressChanged);
                }

                if (runWorkerCompleted != null)
                {
                    movieDownloadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(runWorkerCompleted);
                }

                if (downloadItem != null)
                {
                    movieDownloadWorker.RunWorkerAsync(downloadItem);
                }
            }
            else
            {
                throw new System.Exception("movieDownloadWorker cannot be null");
            }
        }

        public bool RunWorker(DownloadItem downloadItem)
        {
            if (downloadItem != null)
            {
                if (movieDownloadWorker.IsBusy)
                {
                    if (downloadItem.Source.Equals(movieDownloadWorker.Args.Source) && downloadItem.Destination.Equals(movieDownloadWorker.Args.Destination))
                    {
                        return true;
                    }
                    CancelDownload(true);    // wait for existing download to end
                }
                movieDownloadWorker.RunWorkerAsync(downloadItem);
                return true;
            }
            return false;
        }

        public DownloadItem Args
        {
            get { return movieDownloadWorker.Args; }
        }

        public bool IsActive
        {
            get { return movieDownloadWorker.IsBusy; }
        }

        public bool IsIdle
        {
            get { return !movieDownloadWorker.IsBusy; }
        }

        public void WaitForComplete()
        {
            while (movieDownloadWorker.IsBusy)
            {
                Thread.Sleep(500);
            }
        }

        public void CancelDownload(bool wait)
        {
            movieDownloadWorker.CancelAsync();
            if (wait)
            {
                Thread.Sleep(5000); //sleep 5 second
                if (movieDownloadWorker.IsBusy)
                {
                    WaitForComplete();
                }
            }
        }

        public bool CancellationPending
        {
            get { return movieDownloadWorker.CancellationPending; }
        }
        
        private void DownloadMovieHandler(object sender, DoWorkEventArgs args)
        {
            DownloadWorker<DownloadItem> worker = (DownloadWorker<DownloadItem>)sender;
            DownloadItem downloadItem = (DownloadItem)args.Argument;
            args.Result = false;

            if (downloadItem.ItemCancel)
            {
                args.Cancel = true;
                return;
            }

            int chunkSize = 99999999;       // 99999999 ~ 100MB
            int chunkBufferSize = 32768;    // 32KB download buffer
            int percent = 0;

            Stream fs = downloadItem.FS;

            if (fs == null)
            {
                fs = new FileStream(downloadItem.Destination, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            }
            try
            {
                byte[] chunkBuffer = new byte[chunkBufferSize];
                long position = 0;
                long total = 0;

                if (fs.CanSeek)
                {
                    // Resume previous download
                    position = fs.Length;
                    fs.Seek(position, SeekOrigin.Begin);
                }
                do
                {
                    try
                    {
                        // Build request the wap object.
                        long start = position;
                        long end = position + chunkSize;

                        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(downloadItem.Source);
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


                        // Fetch response and chunk to temporary file.
                        HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                        Match m = Regex.Match(webResponse.Headers["Content-Range"], @"bytes (?<To>[0-9]+)-(?<From>[0-9]+)/(?<Total>[0-9]+)");
                        total = Convert.ToInt64(m.Groups["Total"].Value);

                        // Start downloading the wap data.
                        BufferedStream sourceStream = new BufferedStream(webResponse.GetResponseStream());
                        long sourcePos = 0;
                        while (sourcePos < webResponse.ContentLength)
                        {
                            //
                            // Pause?
                            //
                            if (worker.CancellationPending)
                            {
                                args.Cancel = true;
                                break;
                            }
                            //
                            // Update download
                            //
                            int chunkBytes = (int)(webResponse.ContentLength - sourcePos);
                            if (chunkBytes > chunkBufferSize)
                                chunkBytes = chunkBufferSize;
                            int readBytes = sourceStream.Read(chunkBuffer, 0, chunkBufferSize);
                            if (readBytes > 0)
                            {
                                fs.Write(chunkBuffer, 0, readBytes);
                                fs.Flush();
                                sourcePos += readBytes;
                                position += readBytes;
                            }
                            // Report % complete change.
                            if (worker.WorkerReportsProgress)
                            {
                                int newpercent = (int)((position * 100) / total);
                                if (newpercent > percent)
                                {
                                    percent = newpercent;
                                    worker.ReportProgress(newpercent, new CallbackData(downloadItem.ExperienceId, downloadItem.ItemId, 0));
                                }
                            }
                        }
                        webResponse.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                } while (position < total && !args.Cancel);
                args.Result = true;
            }
            finally
            {
                if (downloadItem.FS == null)
                {
                    fs.Close();
                }
            }
        }
    }
}
