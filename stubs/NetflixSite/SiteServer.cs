// Stand-in for the movie-rental website, which cannot be reached here: a small HTTP server on
// this machine that serves, from site.json, every page, feed, JSON reply and stream file that
// NetFlixSession requests, in the shapes its regexes and JSON types read. The one account's
// sign-in and queues are kept in memory, so queue edits change what the feeds then return.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace NetflixSite
{
    public class SiteServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string address;
        private readonly string dataFile;

        public SiteData Data;
        public bool SignedIn;

        public SiteServer(string address, string dataFile)
        {
            this.address = address;
            this.dataFile = dataFile;
            listener.Prefixes.Add(address);
            Reset();
        }

        /// <summary>
        /// Reloads the data file and signs the account out.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                Data = JsonConvert.DeserializeObject<SiteData>(File.ReadAllText(dataFile));
                SignedIn = false;
            }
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

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                if (path.StartsWith("/streams/"))
                {
                    SendStream(request, response, path);
                    return;
                }

                NameValueCollection query = request.QueryString;
                if (request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream))
                    {
                        query = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    }
                }

                string body;
                lock (this)
                {
                    body = Page(path, request.QueryString, query, response);
                }
                if (body == null)
                {
                    response.StatusCode = 404;
                    body = "<html><body>Not found</body></html>";
                }
                byte[] data = Encoding.UTF8.GetBytes(body);
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception) { }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private string Page(string path, NameValueCollection query, NameValueCollection form, HttpListenerResponse response)
        {
            string memberFeed = Regex.Match(path, "^/(Queue|QueueED|AtHome|Recommendations|Tracking)RSS$").Groups[1].Value;
            if (memberFeed != "")
            {
                return query["id"] == Data.Account.RssId ? MemberFeed(memberFeed) : Rss(new string[0]);
            }

            switch (path)
            {
                case "/":
                    return Html("Welcome to the movie site. " + Data.Notice);

                case "/Login":
                    if (form["email"] == null)
                    {
                        return Html("<form method=\"post\" action=\"https://www.netflix.com/Login\">Sign in</form>");
                    }
                    SignedIn = form["email"] == Data.Account.Email && form["password1"] == Data.Account.Password;
                    if (SignedIn)
                    {
                        response.Headers.Add("Set-Cookie", "NetflixId=" + Guid.NewGuid().ToString("N") + "; path=/");
                    }
                    return Html(SignedIn ? "Signed in." : "The email or password is incorrect.");

                case "/MemberHome":
                    return Html(SignedIn ? "<a href=\"https://www.netflix.com/YourAccount\">Your Account</a>" : "Please sign in.");

                case "/RSSFeeds":
                    return Html(SignedIn ? "<a href=\"http://rss.netflix.com/QueueRSS?id=" + Data.Account.RssId + "\">Queue</a>" : "Please sign in.");

                case "/LogoutPage":
                    SignedIn = false;
                    return Html("Signed out.");

                case "/NewReleasesRSS":
                    return Rss(Titles(List("NewReleases")).Select(t => Item(t.Title, t)));

                case "/Top100RSS":
                    return Rss(Titles(List("Top100")).Select(t => Item(t.Title, t)));

                case "/Top25RSS":
                    return Rss(Titles(List("Top25_" + query["gid"])).Select(t => Item(t.Title, t)));

                case "/JSON/BobData":
                    return Details(Convert.ToInt64(query["movieid"]));

                case "/WiPlayer":
                    return Player(Convert.ToInt64(query["movieid"]));

                case "/AllGenres":
                    return Html(string.Concat(Data.Genres.Select(g => g.Parent == 0
                        ? "<a href='http://www.netflix.com/Genre/" + g.Text + "/" + g.Id + "'>" + g.Name + "</a>\n"
                        : "<a href='http://www.netflix.com/SubGenre/" + Genre(g.Parent).Text + "/" + g.Parent + "/" + g.Text + "/" + g.Id + "?gpgid=" + g.Parent + "'>" + g.Name + "</a>\n")));

                case "/Search":
                case "/WiSearch":
                    return Search(path == "/WiSearch", query["v1"] ?? "", Convert.ToInt32(query["row"]));

                case "/WiGenre":
                    return Paged(Sorted(Data.Titles.Where(t => t.Instant && InGenre(t, Convert.ToInt32(query["genreId"]))), query), true, query,
                        "http://www.netflix.com/WiGenre?genreId=" + query["genreId"] + "&pn={0}&vt=tl");

                case "/WiContentPage":
                    return Paged(Sorted(Titles(List("Starz")), query), true, query, "http://www.netflix.com/WiContentPage?vt=tl&pn={0}&csid=1");

                case "/WiTopPicks":
                    return Html(string.Concat(Titles(List("TopPicks")).Select(t => Link(t, true))));

                case "/JSON/MovieList/Merch":
                    return Merch(query["movieList"].Split(','));

                case "/AddToQueue":
                    if (SignedIn)
                    {
                        List<long> queue = query["bet"] == "elec" ? Data.InstantQueue : Data.Queue;
                        long movieId = Convert.ToInt64(query["movieid"]);
                        if (!queue.Contains(movieId))
                        {
                            queue.Add(movieId);
                        }
                    }
                    return Html("Added to your queue.");

                case "/QueueReorder":
                    {
                        long movieId = Convert.ToInt64(query["movieid"]);
                        int position = Convert.ToInt32(query["pos"]);
                        bool result = SignedIn && Data.Queue.Contains(movieId) && position >= 1 && position <= Data.Queue.Count;
                        if (result)
                        {
                            Data.Queue.Remove(movieId);
                            Data.Queue.Insert(position - 1, movieId);
                        }
                        return JsonConvert.SerializeObject(new { result = result });
                    }

                case "/Queue":
                    if (SignedIn)
                    {
                        List<long> queue = query["inqt"] == "ELECTRONIC" ? Data.InstantQueue : Data.Queue;
                        foreach (string key in form.AllKeys.Where(k => k != null && k.StartsWith("R") && form[k] == "on"))
                        {
                            queue.Remove(Convert.ToInt64(key.Substring(1)));
                        }
                    }
                    return Html("Your queue has been updated.");
            }

            Match genrePage = Regex.Match(path, @"^/Genre/(?<text>[^/]+)/(?<id>\d+)$");
            if (genrePage.Success)
            {
                return Paged(Sorted(Data.Titles.Where(t => t.Dvd && InGenre(t, Convert.ToInt32(genrePage.Groups["id"].Value))), query), false, query,
                    "http://www.netflix.com/Genre/" + genrePage.Groups["text"].Value + "/" + genrePage.Groups["id"].Value + "?pn={0}&vt=tl");
            }

            Match titlePage = Regex.Match(path, @"^/(?<kind>Movie|WiMovie)/(.+/)?(?<id>\d+)$");
            if (titlePage.Success)
            {
                long id = Convert.ToInt64(titlePage.Groups["id"].Value);
                return titlePage.Groups["kind"].Value == "Movie" ? MoviePage(id) : EpisodeList(id);
            }
            return null;
        }

        private string MemberFeed(string feed)
        {
            switch (feed)
            {
                case "Queue":
                    return Rss(Titles(Data.Queue).Select((t, i) => Item((i + 1) + "- " + t.Title, t)));
                case "QueueED":
                    return Rss(Titles(Data.InstantQueue).Select((t, i) => Item((i + 1) + "- " + t.Title, t)));
                case "AtHome":
                    return Rss(Titles(Data.AtHome).Select(t => Item(t.Title, t)));
                case "Recommendations":
                    return Rss(Titles(Data.Recommendations).Select(t => Item(t.Title, t)));
                default:
                    return Rss(Titles(Data.Shipped).Select(t => Item("Shipped: " + t.Title, t))
                        .Concat(Titles(Data.Received).Select(t => Item("Received: " + t.Title, t))));
            }
        }

        private string Details(long id)
        {
            SiteEpisode episode;
            SiteTitle title = Find(id, out episode);
            if (title == null)
            {
                return null;
            }
            // An episode id is answered with its series, as the real site does.
            return JsonConvert.SerializeObject(new
            {
                id = title.Id.ToString(),
                parentID = title.Id.ToString(),
                title = title.Title,
                mpaa = title.Mpaa,
                year = title.Year.ToString(),
                len = title.Len,
                synopsis = title.Synopsis,
                genre = title.Genre,
                starring = title.Starring.Select((name, i) => new { id = i + 1, name = name }),
                directors = new object[0],
                ratedPredictCount = 0,
                starClarityData = new { rating = "", prediction = "", custName = "", average = title.Average }
            });
        }

        private string EpisodeList(long id)
        {
            SiteEpisode episode;
            SiteTitle title = Find(id, out episode);
            if (title == null || !title.Instant)
            {
                return Html("This title cannot be watched instantly.");
            }
            if (episode == null && title.Episodes.Length > 0)
            {
                return Html(string.Concat(title.Episodes.Select(e =>
                    "<div class=\"movie seriesMember seriesMemberShowLength\"><a href=\"http://www.netflix.com/WiPlayer?movieid=" + e.Id + "\">Play</a>\n" +
                    "<span>Length:</span> " + e.Length + " minutes\n" +
                    "<span class=\"title\">" + e.Title + "</span></div>\n")));
            }
            long entryId = episode == null ? title.Id : episode.Id;
            string entryTitle = episode == null ? title.Title : episode.Title;
            return Html("<span class=\"title\">\n  " + entryTitle + "<a href=\"http://www.netflix.com/WiMovie/" + Slug(entryTitle) + "/" + entryId + "\">Details</a></span>");
        }

        private string Player(long id)
        {
            SiteEpisode episode;
            SiteTitle title = Find(id, out episode);
            if (title == null || !title.Instant)
            {
                return Html("This title cannot be watched instantly.");
            }
            IEnumerable<long> entries = title.Episodes.Length > 0 ? title.Episodes.Select(e => e.Id) : new[] { title.Id };
            var movies = entries.Select(entry => new
            {
                id = entry.ToString(),
                parentid = title.Id.ToString(),
                streams = title.Streams.Select((s, i) => new
                {
                    url = address + "streams/" + entry + "_" + s.Bitrate + ".wmv",
                    bitrate = s.Bitrate,
                    dlid = entry * 10 + i,
                    requiredBandwidth = s.RequiredBandwidth
                })
            });
            return "<html><head><script type=\"text/javascript\">\nvar WNPlaylistMovies = " +
                JsonConvert.SerializeObject(new { movies = movies }) + ";\n</script></head><body></body></html>";
        }

        private string MoviePage(long id)
        {
            SiteEpisode episode;
            SiteTitle title = Find(id, out episode);
            if (title == null)
            {
                return null;
            }
            string preview = title.Preview ? "<script type=\"text/javascript\">var trailer = { bl: \"" + address + "streams/" + title.Id + "_preview.wmv\" };</script>" : "";
            return Html("<h1>" + title.Title + "</h1>" + preview);
        }

        private string Search(bool instant, string term, int row)
        {
            List<SiteTitle> found = Data.Titles.Where(t => (instant ? t.Instant : t.Dvd) && t.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            string page = string.Concat(found.Skip(row).Take(10).Select(t => Link(t, instant)));
            if (row + 10 < found.Count)
            {
                page += "<a href=\"" + (instant ? "/WiSearch" : "/Search") + "?v1=" + term + "&row=" + (row + 10) + "&type=title&dtl=1\">Next</a>";
            }
            return Html(page);
        }

        private string Paged(List<SiteTitle> titles, bool instant, NameValueCollection query, string pageFormat)
        {
            int page = Math.Max(1, Convert.ToInt32(query["pn"] ?? "1"));
            string body = string.Concat(titles.Skip((page - 1) * Data.PageSize).Take(Data.PageSize).Select(t => Link(t, instant)));
            if (page * Data.PageSize < titles.Count)
            {
                body += "<a href=\"" + string.Format(pageFormat, page + 1) + "\">Next</a>";
            }
            return Html(body);
        }

        private List<SiteTitle> Sorted(IEnumerable<SiteTitle> titles, NameValueCollection query)
        {
            Func<SiteTitle, object> key;
            switch (query["st"])
            {
                case "tt": key = t => t.Title; break;
                case "yr": key = t => t.Year; break;
                case "rt": key = t => t.Average; break;
                case "mp": key = t => t.Mpaa; break;
                default: return titles.ToList();
            }
            return (query["so"] == "1" ? titles.OrderByDescending(key) : titles.OrderBy(key)).ToList();
        }

        private string Merch(string[] movieList)
        {
            string name = movieList[0];
            int start = Convert.ToInt32(movieList[1]);
            int count = Convert.ToInt32(movieList[2]);
            IEnumerable<SiteTitle> titles;
            Match genre = Regex.Match(name, @"^(rrGenre|edNewGenre)_(\d+)$");
            if (genre.Success)
            {
                bool instant = genre.Groups[1].Value == "edNewGenre";
                titles = Data.Titles.Where(t => (instant ? t.Instant : t.Dvd) && InGenre(t, Convert.ToInt32(genre.Groups[2].Value)));
            }
            else
            {
                titles = Titles(List(name));
            }
            return JsonConvert.SerializeObject(new { movies = titles.Skip(start).Take(count).Select(t => new { id = t.Id.ToString(), title = t.Title }) });
        }

        private void SendStream(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            long size = Data.StreamSize;
            long start = 0, end = size - 1;
            Match range = Regex.Match(request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
            if (range.Success)
            {
                start = Convert.ToInt64(range.Groups[1].Value);
                if (range.Groups[2].Value != "")
                {
                    end = Math.Min(end, Convert.ToInt64(range.Groups[2].Value));
                }
                if (start > end)
                {
                    response.StatusCode = 416;
                    response.Headers.Add("Content-Range", "bytes */" + size);
                    return;
                }
                response.StatusCode = 206;
                response.Headers.Add("Content-Range", "bytes " + start + "-" + end + "/" + size);
            }
            response.ContentType = "video/x-ms-wmv";
            response.ContentLength64 = end - start + 1;
            if (request.HttpMethod == "HEAD")
            {
                return;
            }
            byte[] buffer = new byte[8192];
            for (long position = start; position <= end; )
            {
                int count = (int)Math.Min(buffer.Length, end - position + 1);
                ReadStream(path, position, buffer, count);
                response.OutputStream.Write(buffer, 0, count);
                position += count;
            }
        }

        /// <summary>
        /// Fills buffer with count bytes of the stream file at path from offset, so that a copy
        /// can be checked against it.
        /// </summary>
        public static void ReadStream(string path, long offset, byte[] buffer, int count)
        {
            int seed = path.Sum(c => (int)c) & 0xFF;
            for (int i = 0; i < count; i++)
            {
                buffer[i] = (byte)(((offset + i) * 7 + seed) % 251);
            }
        }

        private SiteTitle Find(long id, out SiteEpisode episode)
        {
            episode = null;
            foreach (SiteTitle title in Data.Titles)
            {
                if (title.Id == id)
                {
                    return title;
                }
                episode = title.Episodes.FirstOrDefault(e => e.Id == id);
                if (episode != null)
                {
                    return title;
                }
            }
            return null;
        }

        private IEnumerable<SiteTitle> Titles(IEnumerable<long> ids)
        {
            SiteEpisode episode;
            return ids.Select(id => Find(id, out episode)).Where(t => t != null);
        }

        private List<long> List(string name)
        {
            List<long> list;
            return Data.Lists.TryGetValue(name, out list) ? list : new List<long>();
        }

        private SiteGenre Genre(int id)
        {
            return Data.Genres.First(g => g.Id == id);
        }

        private bool InGenre(SiteTitle title, int genreId)
        {
            return Data.Genres.Any(g => g.Name == title.Genre && (g.Id == genreId || g.Parent == genreId));
        }

        private static string Slug(string title)
        {
            return Regex.Replace(title, "[^A-Za-z0-9]+", "_");
        }

        private static string Link(SiteTitle title, bool instant)
        {
            return "<a href=\"http://www.netflix.com/" + (instant ? "WiMovie/" : "Movie/") + Slug(title.Title) + "/" + title.Id + "\">" + title.Title + "</a>\n";
        }

        private static string Item(string text, SiteTitle title)
        {
            return "<item><title>" + SecurityElement.Escape(text) + "</title><link>http://www.netflix.com/Movie/" + Slug(title.Title) + "/" + title.Id + "</link></item>\n";
        }

        private static string Rss(IEnumerable<string> items)
        {
            return "<?xml version=\"1.0\"?>\n<rss version=\"2.0\"><channel><title>Movies</title>\n" + string.Concat(items) + "</channel></rss>";
        }

        private static string Html(string body)
        {
            return "<html><body>\n" + body + "\n</body></html>";
        }
    }
}
