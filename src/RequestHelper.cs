/*
 * Fetches a page over GET, either with HttpWebRequest through an optional HTTP proxy or with
 * HttpClient through a SOCKS5 proxy. Both methods catch every exception inside them, put its root
 * message in the out parameter and return an empty string instead of throwing.
 */
using MihaZupan;
using System;
using System.Net;
using System.Net.Http;

namespace IPChecker
{
    /// <summary>
    /// 网络请求帮助类。
    /// </summary>
    static class RequestHelper
    {
        /// <summary>
        /// 通过HTTP代理（可为空）以GET方式获取URL的页面内容。
        /// </summary>
        /// <param name="url">URL。</param>
        /// <param name="proxy">代理，格式：Server:Port或Server:Port:Username:Password。</param>
        /// <param name="message">失败时的报错信息。</param>
        /// <returns>页面内容，未获取到响应时返回空字符串。</returns>
        internal static string HttpGet(string url, string proxy, out string message)
        {
            // Cleared first, so the message stays empty on success and callers can treat a
            // non-empty message as failure.
            message = string.Empty;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                HttpHelper.SetProxy(request, proxy);
                HttpWebResponse response;
                try
                {
                    // GetResponse throws a WebException for non-success statuses, and the filter
                    // takes only those that carry a response. Timeouts and refused connections
                    // have no response, so they go to the outer catch.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException wex) when (wex.Response != null)
                {
                    // 错误响应（如代理的拒绝页面）的内容同样返回
                    response = (HttpWebResponse)wex.Response;
                }
                // Disposes the response on both paths, including one taken out of the exception.
                using (response)
                {
                    // A null from GetHtml becomes "" while the message stays empty, so an empty
                    // result alone does not mean the request failed.
                    return HttpHelper.GetHtml(response) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so the message names the root
                // cause rather than the wrapper.
                message = ex.GetBaseException().Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 通过SOCKS5代理以GET方式获取URL的页面内容。
        /// </summary>
        /// <param name="url">URL。</param>
        /// <param name="type">代理类型。</param>
        /// <param name="proxy">代理，格式：Server:Port或Server:Port:Username:Password。</param>
        /// <param name="message">失败时的报错信息。</param>
        /// <returns>页面内容，未获取到响应时返回空字符串。</returns>
        internal static string Socks5Get(string url, ProxyType type, string proxy, out string message)
        {
            message = string.Empty;
            try
            {
                ProxyServer ps = ProxyServer.Parse(type, proxy);
                // A proxy string with four parts, as reported by IsSocksWithAuth, selects the
                // constructor that also takes credentials.
                HttpToSocks5Proxy socks5 = ps.IsSocksWithAuth
                    ? new HttpToSocks5Proxy(ps.Server, ps.Port, ps.Username, ps.Password)
                    : new HttpToSocks5Proxy(ps.Server, ps.Port);
                // The call blocks on the async methods. No timeout is set, so HttpClient's default
                // applies. GetAsync does not throw on error statuses, so an error page's body is
                // returned as well.
                using (HttpClient client = new HttpClient(new HttpClientHandler { Proxy = socks5 }))
                using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
                {
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                message = ex.GetBaseException().Message;
                return string.Empty;
            }
        }
    }
}
