/*
 * Sends HTTP GET and POST requests through HttpWebRequest and returns either the raw response, its
 * body as text, or that text deserialized from JSON. An optional CookieCollection acts as a
 * session store: its cookies are sent with each request and the response's cookies are merged back
 * into it, so passing the same collection across calls carries cookies forward. The overloads
 * without cookies or agent pass null, which skips cookie handling and selects the built-in user
 * agent. The TextOnly methods wrap the raw-response methods, and the JSON methods wrap the
 * TextOnly ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web;
using System.IO;

namespace Common.Torteno.Utilities
{
	public class WebRequestUtilities
	{

		public static void ProcessCookies(CookieCollection cookies, CookieCollection reqCookies)
		{
			foreach (Cookie cook in reqCookies)
			{
				AddCookie(cookies, cook);
			}
		}

		/// <summary>
		/// Matches on Name alone with a case-sensitive comparison, ignoring domain and path. An
		/// existing cookie with a non-empty value has all its fields overwritten from the incoming
		/// one. An existing cookie with an empty value is left untouched, and the incoming cookie
		/// is then not added. Only names not already present are appended.
		/// </summary>
		public static void AddCookie(CookieCollection cookies, Cookie cook)
		{
			foreach (Cookie existingCookie in cookies)
			{
				if (existingCookie.Name.Equals(cook.Name))
				{
					if (existingCookie.Value != string.Empty)
					{
						existingCookie.Value = cook.Value;
						existingCookie.Domain = cook.Domain;
						existingCookie.Path = cook.Path;
						existingCookie.Port = cook.Port;
						existingCookie.Secure = cook.Secure;
						existingCookie.Expires = cook.Expires;
						existingCookie.Expired = cook.Expired;
						existingCookie.Discard = cook.Discard;
						existingCookie.Comment = cook.Comment;
						existingCookie.CommentUri = cook.CommentUri;
						existingCookie.Version = cook.Version;
					}
					return;
				}
			}
			cookies.Add(cook);
		}

		public static HttpWebResponse MakeHttpGetRequest(string url)
		{
			return MakeHttpGetRequest(url, null, null);
		}

		/// <summary>
		/// A fresh CookieContainer is built on every call and filled from the caller's collection.
		/// The request therefore carries only what that collection holds, and the caller's
		/// collection is updated after the response. The returned response is open, and the caller
		/// must dispose it.
		/// </summary>
		public static HttpWebResponse MakeHttpGetRequest(string url, CookieCollection cookies, string agent)
		{
			HttpWebRequest req = (HttpWebRequest) WebRequest.Create(url);
			const string DEFAULT_AGENT = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; .NET CLR 1.1.4322; .NET CLR 3.5.21022)";
			var userAgent = (agent != null) ? agent : DEFAULT_AGENT;
			req.Method = "GET";
			req.UserAgent = userAgent;
			req.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-ms-application, application/vnd.ms-xpsdocument, application/xaml+xml, application/x-ms-xbap, application/msword, application/vnd.ms-excel, application/x-shockwave-flash, application/x-silverlight, */*";
			req.Headers.Add("UA-CPU", "x86");
			req.Headers.Add("Accept-Language" , "en-us");
			req.KeepAlive = true;
			req.CookieContainer = new CookieContainer();
			if (cookies != null)
			{
				req.CookieContainer.Add(cookies);
			}
			// GetResponse throws WebException on network errors and on HTTP error statuses. In
			// that case the cookie merge below never runs.
			HttpWebResponse webResponse = (HttpWebResponse)req.GetResponse();
			if (cookies != null)
			{
				ProcessCookies(cookies, webResponse.Cookies);
			}

			return webResponse;
		}

		public static string MakeHttpGetRequestTextOnly(string url)
		{
			return MakeHttpGetRequestTextOnly(url, null);
		}

		/// <summary>
		/// Any exception, including an HTTP error status, is swallowed and yields an empty string,
		/// so callers cannot tell a failure from an empty body. Disposing the response and the
		/// reader in the using blocks releases the connection.
		/// </summary>
		public static string MakeHttpGetRequestTextOnly(string url, CookieCollection cookies)
		{
			string responseBody = string.Empty;
			try
			{
				using (HttpWebResponse webResponse = WebRequestUtilities.MakeHttpGetRequest(url, cookies, null))
				using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
				{
					responseBody = streamReader.ReadToEnd();
				}
			}
			catch (Exception)
			{
				responseBody = string.Empty;
			}

			return responseBody;
		}

		public static HttpWebResponse MakeHttpPostRequest(string url, Dictionary<string, string> postFields)
		{
			return MakeHttpPostRequest(url, postFields, null, null);
		}

		public static HttpWebResponse MakeHttpPostRequest(string url, Dictionary<string, string> postFields, CookieCollection cookies)
		{
			return MakeHttpPostRequest(url, postFields, cookies, null);
		}

		public static HttpWebResponse MakeHttpPostRequest(string url, Dictionary<string, string> postFields, CookieCollection cookies, string agent)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

			ASCIIEncoding encoding = new ASCIIEncoding();
			StringBuilder postData = new StringBuilder();
			const string DEFAULT_AGENT = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; .NET CLR 1.1.4322; .NET CLR 3.5.21022)";
			var userAgent = (agent != null) ? agent : DEFAULT_AGENT;
			foreach (string key in postFields.Keys)
			{
				// Each pair is written as "&key=value" with both parts URL-encoded, and the
				// leading "&" is cut off before encoding. For example, {a:"1", b:"x y"} becomes
				// "a=1&b=x+y". UrlEncode output is plain ASCII, so ASCIIEncoding loses nothing.
				postData.AppendFormat("&{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(postFields[key]));
			}
			byte[] data = encoding.GetBytes(postData.Length > 0 ? postData.ToString().Substring(1) : string.Empty);
			req.Method = "POST";
			req.UserAgent = userAgent;
			req.CookieContainer = new CookieContainer();
			req.ContentType = "application/x-www-form-urlencoded";
			// ContentLength and the headers must be set before GetRequestStream opens the body
			// stream. After that point they can no longer be changed.
			req.ContentLength = data.Length;
			if (cookies != null)
			{
				req.CookieContainer.Add(cookies);
			}

			using (Stream stream = req.GetRequestStream())
			{
				stream.Write(data, 0, data.Length);
			}
			HttpWebResponse webResponse = (HttpWebResponse)req.GetResponse();
			if (cookies != null)
			{
				ProcessCookies(cookies, webResponse.Cookies);
			}

			return webResponse;
		}

		public static string MakeHttpPostRequestTextOnly(string url, Dictionary<string, string> postFields)
		{
			return MakeHttpPostRequestTextOnly(url, postFields, null);
		}

		public static string MakeHttpPostRequestTextOnly(string url, Dictionary<string, string> postFields, CookieCollection cookies)
		{
			string responseBody = string.Empty;
			try
			{
				using (HttpWebResponse webResponse =
					WebRequestUtilities.MakeHttpPostRequest(url, postFields, cookies, null))
				using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
				{
					responseBody = streamReader.ReadToEnd();
				}
			}
			catch (Exception)
			{
				responseBody = string.Empty;
			}
			return responseBody;
		}

		public static object MakeJsonGetRequest(string url, Type responseObjectType)
		{
			return MakeJsonGetRequest(url, responseObjectType, null);
		}

		/// <summary>
		/// Deserializes the text from MakeHttpGetRequestTextOnly, which is an empty string whenever
		/// the request failed.
		/// </summary>
		public static object MakeJsonGetRequest(string url, Type responseObjectType, CookieCollection cookies)
		{
			string response = MakeHttpGetRequestTextOnly(url, cookies);
			return Common.Newtonsoft.Json.JavaScriptConvert.DeserializeObject(response, responseObjectType);
		}

		public static object MakeJsonPostRequest(string url, Dictionary<string, string> postFields, Type responseObjectType)
		{
			return MakeJsonPostRequest(url, postFields, responseObjectType, null);
		}

		public static object MakeJsonPostRequest(string url, Dictionary<string, string> postFields,
		                                         Type responseObjectType, CookieCollection cookies)
		{
			string response = MakeHttpPostRequestTextOnly(url, postFields, cookies);
			return Common.Newtonsoft.Json.JavaScriptConvert.DeserializeObject(response, responseObjectType);
		}

		public static HttpWebResponse MakeHttpGetTransferRequest(String url, CookieCollection cookies, String agent, int start, int end)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			const string DEFAULT_AGENT = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; .NET CLR 1.1.4322; .NET CLR 3.5.21022)";
			var userAgent = (agent != null) ? agent : DEFAULT_AGENT;
			req.Method = "GET";
			req.UserAgent = userAgent;
			// Passing zero for both start and end omits the Range header and fetches the whole
			// resource. Any other pair requests an inclusive byte range; for example, 0 and 1023
			// ask for the first 1024 bytes.
			if (start != 0 || end != 0)
			{
				req.AddRange(start, end);
			}
			req.CookieContainer = new CookieContainer();
			if (cookies != null)
			{
			    req.CookieContainer.Add(cookies);
			}
			HttpWebResponse webResponse = (HttpWebResponse)req.GetResponse();
			if (cookies != null)
			{
				ProcessCookies(cookies, webResponse.Cookies);
			}

			return webResponse;
		}

	}
}
