/*
 * Wraps HttpWebRequest and HttpWebResponse handling for hand-built requests. It parses query
 * strings and cookie strings, merges Set-Cookie headers into one semicolon-separated cookie
 * string, and sets headers, cookies and an optional authenticated proxy on a request. It also
 * writes request bodies and reads response bodies, with gzip decompression and a chosen text
 * encoding. Cookie state lives only in the strings callers pass in and get back, so a caller keeps
 * it by feeding each response into GetCookie(response, cookie) and passing the result to SetCookie
 * on the next request.
 */
using MihaZupan;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace IPChecker
{
    static class HttpHelper
    {
        /// <summary>
        /// 获取URL中的格式化参数。
        /// </summary>
        /// <param name="url"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static string GetParameter(string url, string name)
        {
            // A null or empty URL or name gives null rather than an exception, but a string that
            // is not an absolute URI makes the Uri constructor throw.
            if (string.IsNullOrEmpty(url)) return null;
            if (string.IsNullOrEmpty(name)) return null;

            Uri uri = new Uri(url);
            url = uri.Query;

            if (string.IsNullOrEmpty(url)) return null;

            url = url.Substring(1, url.Length - 1);
            if (url[url.Length - 1] != '&') url += "&";
            Dictionary<string, string> dic = new Dictionary<string, string>();

            int start = 0;
            int end = url.IndexOf("=", start);
            // Each pass reads a key up to '=' and its value up to the next '&'. A repeated key has
            // its values joined by commas, so the example yields a="1,3" and b="2"; the loop stops
            // when no '=' follows the last '&'.
            while (end > -1)
            {
                string key = url.Substring(start, end - start).Trim();

                start = end + 1;
                end = url.IndexOf("&", start);
                string value = url.Substring(start, end - start).Trim();
                if (!dic.ContainsKey(key)) dic.Add(key, value);
                else dic[key] += "," + value;
                start = end + 1;
                end = url.IndexOf("=", start);
            }

            // Values come back as they stand in the query, without URL-decoding; a name that is
            // absent gives null.
            if (!dic.ContainsKey(name)) return null;
            return dic[name];
        }

        /// <summary>
        /// 安全方式获取网络请求响应结果。
        /// </summary>
        /// <param name="request">请求对象。</param>
        /// <returns></returns>
        internal static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            // An error status such as 404 raises WebException but still carries a response, which
            // is returned so callers can read its status and body. When there is no response at
            // all, wex.Response is null, and any other exception also gives null, so callers must
            // handle null.
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException wex)
            {
                return (HttpWebResponse)wex.Response;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从Cookie字符串中获取指定的Cookie值。
        /// </summary>
        /// <param name="cookie"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static string GetCookie(string cookie, string name)
        {
            if (string.IsNullOrEmpty(cookie)) return null;
            if (string.IsNullOrEmpty(name)) return null;
            // A ';' is appended so that the last value also ends at a ';' for the IndexOf calls
            // below.
            if (cookie[cookie.Length - 1] != ';') cookie += ";";

            Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();

            int start = 0;
            int end = cookie.IndexOf("=", start);
            // Pairs are split at '=' and then at ';', and every value of a repeated name is kept
            // in order: "a=1; b=2; a=3" gives a=[1,3] and b=[2].
            while (end > -1)
            {
                string key = cookie.Substring(start, end - start).Trim();

                start = end + 1;
                end = cookie.IndexOf(";", start);
                string value = cookie.Substring(start, end - start).Trim();

                if (!dic.ContainsKey(key)) dic.Add(key, new List<string>());
                dic[key].Add(value);
                start = end + 1;
                end = cookie.IndexOf("=", start);
            }

            if (!dic.ContainsKey(name)) return null;
            if (dic[name].Count == 0) return null;
            // The last occurrence wins, so the example returns "3" for "a".
            return dic[name][dic[name].Count - 1];
        }

        /// <summary>
        /// 将响应中的Set-Cookie合并到Cookie字符串中。
        /// </summary>
        /// <param name="response"></param>
        /// <param name="cookie"></param>
        /// <returns></returns>
        internal static string GetCookie(HttpWebResponse response, string cookie)
        {
            if (cookie == null) cookie = "";
            // Without a response or a Set-Cookie header the input string is returned unchanged,
            // with null turned into "".
            if (response != null && response.Headers["Set-Cookie"] != null)
            {
                // Any exception ends the merge silently, and the cookies merged before it stay in
                // the returned string.
                try
                {
                    string setCookie = response.Headers["Set-Cookie"];
                    // A comma followed by a space, as inside an Expires date, is masked so that
                    // ParseCookies splits only on bare commas and then restores the masked text.
                    setCookie = setCookie.Replace(", ", "&*&");
                    CookieCollection list = ParseCookies(setCookie);
                    foreach (System.Net.Cookie item in list)
                    {
                        // For each parsed cookie the string is rebuilt: pairs whose name differs
                        // from the new cookie's name are kept, and the new cookie's
                        // Cookie.ToString text goes last. For example, "a=1;b=2" merged with
                        // Set-Cookie "b=9" gives "a=1;b=9;".
                        string[] pairs = cookie.Split(';');
                        string newCookie = item.ToString();
                        string[] newPair = newCookie.Split('=');
                        string kept = "";
                        for (int a = 0; a < pairs.Length; a++)
                        {
                            // Names are compared exactly, without trimming, and blank segments
                            // left by a trailing ';' are dropped.
                            if (pairs[a].Split('=')[0] != newPair[0] && pairs[a].Trim() != "")
                            {
                                kept += pairs[a] + ";";
                            }
                        }
                        cookie = kept + newCookie + ";";
                    }
                }
                catch { }
            }
            return cookie;
        }

        /// <summary>
        /// 向请求对象中设置Cookie。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cookie"></param>
        internal static void SetCookie(HttpWebRequest request, string cookie)
        {
            // The old Cookie header is removed first so repeated calls replace it; a null or empty
            // cookie leaves the request with no Cookie header.
            request.Headers.Remove("Cookie");
            if (string.IsNullOrEmpty(cookie)) return;
            request.Headers.Add("Cookie", cookie);
        }

        /// <summary>
        /// 向请求对象中添加请求头。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        internal static void AddHeader(HttpWebRequest request, string name, string value)
        {
            // Remove followed by Add replaces any existing value. Exceptions, such as those
            // HttpWebRequest raises for headers it manages through its own properties, are
            // swallowed, so the call can have no effect.
            try
            {
                request.Headers.Remove(name);
                request.Headers.Add(name, value);
            }
            catch { }
        }

        /// <summary>
        /// 向请求对象中添加代理。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="proxy"></param>
        internal static void SetProxy(HttpWebRequest request, string proxy)
        {
            // A null or empty proxy leaves the request's proxy setting untouched.
            if (string.IsNullOrEmpty(proxy)) return;
            WebProxy wp = new WebProxy();
            Uri uri;
            var parts = proxy.Split(':');
            if (parts.Length >= 4)
            {
                uri = new Uri("http://" + parts[0] + ":" + parts[1]);
                wp.Credentials = new NetworkCredential(parts[2], parts[3]);
            }
            else
            {
                uri = new Uri("http://" + proxy);
            }
            wp.Address = uri;
            request.Proxy = wp;
        }

        /// <summary>
        /// Copies the rest of instream in 4096-byte chunks until Read returns 0. The input is not
        /// disposed, and the returned stream's Position is left at its end, so read it with ToArray
        /// or reset Position first.
        /// </summary>
        internal static MemoryStream StreamToMemoryStream(Stream instream)
        {
            MemoryStream outstream = new MemoryStream();
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = instream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outstream.Write(buffer, 0, bytesRead);
            }
            return outstream;
        }

        /// <summary>
        /// 从请求响应中获取页面内容。
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        internal static string GetHtml(HttpWebResponse response, System.Text.Encoding encoding = null)
        {
            MemoryStream ms = null;
            if (response != null)
            {
                // Only a Content-Encoding of "gzip", in any letter case, is decompressed; any
                // other encoding is read as raw bytes.
                if (response.ContentEncoding != null && response.ContentEncoding.Equals("gzip", StringComparison.InvariantCultureIgnoreCase))
                {
                    GZipStream gm = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
                    ms = StreamToMemoryStream(gm);
                }
                else
                {
                    Stream instream = response.GetResponseStream();
                    ms = StreamToMemoryStream(instream);
                }
            }
            // A null response yields null. Otherwise the whole body is buffered and decoded with
            // the given encoding, UTF-8 by default.
            string html = null;
            if (ms != null)
            {
                using (ms)
                {
                    encoding = encoding == null ? System.Text.Encoding.UTF8 : encoding;
                    byte[] buffer = ms.ToArray();
                    html = encoding.GetString(buffer);
                }
            }
            return html;
        }

        /// <summary>
        /// 获取请求响应的重定向URL。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        internal static string GetFoword(HttpWebRequest request, HttpWebResponse response)
        {
            // Returns null when the response has no Location header.
            if (response.Headers["Location"] == null) return null;
            string url = response.Headers["Location"];
            if (url.IndexOf("http") < 0)
            {
                if (url.StartsWith("/"))
                {
                    url = url.Substring(1, url.Length - 1);
                }
                // 组合URL
                url = request.RequestUri.Scheme + "://" + request.Host + "/" + url;
            }
            return url;
        }

        /// <summary>
        /// 向指定请求对象的RequestStream中写入数据。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        internal static void SubmitData(HttpWebRequest request, string data, System.Text.Encoding encoding = null)
        {
            // Null data is sent as an empty body, and text is encoded as ASCII unless another
            // encoding is given.
            if (string.IsNullOrEmpty(data)) data = "";
            if (encoding == null) encoding = System.Text.Encoding.ASCII;
            byte[] bytes = encoding.GetBytes(data);
            // ContentLength must be set before GetRequestStream is called, because HttpWebRequest
            // rejects changes to it afterwards.
            request.ContentLength = bytes.Length;
            using (Stream outStream = request.GetRequestStream())
            {
                outStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// 获取JS时间戳。
        /// </summary>
        /// <returns></returns>
        internal static long JsTimeStamp()
        {
            // Milliseconds since the Unix epoch in UTC, the value JavaScript's Date.now() gives:
            // the tick difference divided by 10,000 ticks per millisecond.
            return (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Parses one Set-Cookie entry. The first ';'-separated segment is the cookie's name and
        /// value, and the remaining segments are attributes matched by their trimmed, upper-cased
        /// name. A segment without '=' counts as a name with an empty value, so "Secure" sets the
        /// flag. An invalid cookie name or a malformed CommentURL throws here, and ParseCookies
        /// catches it.
        /// </summary>
        private static Cookie ParseCookie(string cookie_str)
        {
            System.Collections.Queue cookie_queue = new System.Collections.Queue(cookie_str.Split(';'));

            string part = cookie_queue.Dequeue().ToString();
            string name = "";
            string value = "";
            int index = part.IndexOf("=");
            if (index < 0)
            {
                name = part;
                value = "";
            }
            else
            {
                name = part.Substring(0, index);
                try
                {
                    value = part.Substring(index + 1, part.Length - index - 1);
                }
                catch { }
            }
            Cookie cook = new Cookie(name, value);
            while (cookie_queue.Count > 0)
            {
                part = cookie_queue.Dequeue().ToString();
                index = part.IndexOf("=");
                if (index < 0)
                {
                    name = part;
                    value = "";
                }
                else
                {
                    name = part.Substring(0, index);
                    try
                    {
                        value = part.Substring(index + 1, part.Length - index - 1);
                    }
                    catch { }
                }
                switch (name.Trim().ToUpper())
                {
                    case "COMMENT": if (cook.Comment == null) cook.Comment = value; break;
                    case "COMMENTURL": if (cook.CommentUri == null) cook.CommentUri = new Uri(value); break;
                    case "DISCARD": cook.Discard = true; break;
                    case "DOMAIN": if (cook.Domain == null) cook.Domain = value; break;
                    // Max-Age and Expires both require Expires to be still unset, so whichever
                    // valid one comes first sets the expiry. For example, "Max-Age=60" gives the
                    // local time now plus 60 seconds.
                    case "MAX-AGE": if (cook.Expires == DateTime.MinValue && int.TryParse(value, out int maxAge)) cook.Expires = DateTime.Now.AddSeconds(maxAge); break;
                    case "EXPIRES":
                        if (cook.Expires == DateTime.MinValue && DateTime.TryParse(value, out DateTime expires)) cook.Expires = expires; break;
                    case "PATH": if (cook.Path == null) cook.Path = value; break;
                    case "PORT": if (cook.Port == null) cook.Port = value; break;
                    case "SECURE": cook.Secure = true; break;
                    // A later Version attribute overrides an earlier one, and unparsable values
                    // are ignored.
                    case "VERSION": if (int.TryParse(value, out int version)) cook.Version = version; break;
                }
            }
            return cook;
        }

        private static CookieCollection ParseCookies(string cookies_str)
        {
            CookieCollection outCookies = new CookieCollection();
            // Entries are split on bare commas, and the mask set by GetCookie is restored in each
            // one before parsing. An entry that throws is dropped, and the others are still
            // returned.
            var entries = cookies_str.Split(',');

            foreach (var entry in entries)
            {
                try
                {
                    outCookies.Add(ParseCookie(entry.Replace("&*&", ", ")));
                }
                catch { }
            }
            return outCookies;
        }
    }
}
