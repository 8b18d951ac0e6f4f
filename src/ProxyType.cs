/*
 * Describes a proxy and converts it to and from text, and Program stores the enum's numbers in its
 * config file. ProxyServer.Parse works in three steps: the one-argument form strips an optional
 * "[TYPE]" prefix, the two-argument form splits on Separator into two or four parts, and the
 * five-argument form builds the object only for a non-empty server and a positive port. Every
 * failure gives null rather than an exception. The To...String methods write the same formats
 * back, and Separator is a static setting shared by all parsing and formatting.
 */
using System;
using System.Linq;

namespace IPChecker
{
    /// <summary>
    /// 代理类型
    /// </summary>
    enum ProxyType
    {
        /// <summary>
        /// HTTP
        /// </summary>
        HTTP = 0,
        /// <summary>
        /// HTTPS
        /// </summary>
        HTTPS = 1,
        /// <summary>
        /// Socks4
        /// </summary>
        SOCKS4 = 2,
        /// <summary>
        /// Socks5
        /// </summary>
        SOCKS5 = 3
    }
    /// <summary>
    /// Holds one proxy's endpoint and optional credentials; an instance returned by Parse has a
    /// non-empty Server and a positive Port.
    /// </summary>
    class ProxyServer
    {
        /// <summary>
        /// 类型。
        /// </summary>
        public ProxyType Type { get; set; }
        /// <summary>
        /// 域名，含IP或域名。
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// 端口。
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 用户名。
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 密码。
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 分隔符，默认为“:“。
        /// </summary>
        public static string Separator { get; set; } = ":";

        /// <summary>
        /// 解析代理字符串。
        /// <para>无授权代理格式：Server:Port。</para>
        /// <para>Socks无授权代理格式：[Socks]Server:Port。</para>
        /// <para>有授权代理格式：Server:Port:Username:Password。</para>
        /// <para>Socks有授权代理格式：[Socks]Server:Port:Username:Password。</para>
        /// </summary>
        /// <param name="proxy">代理格式。</param>
        /// <returns></returns>
        public static ProxyServer Parse(string proxy)
        {
            // Null or empty text, or text without the separator, gives null.
            if (!string.IsNullOrEmpty(proxy) && proxy.Contains(ProxyServer.Separator))
            {
                // A leading "[...]" names the type, case-insensitively, so "[socks5]h:1080" parses
                // "h:1080" as SOCKS5. An unknown tag such as "[FOO]" falls back to HTTP.
                if (proxy.Length > 3 && proxy.IndexOf("[") == 0 && proxy.IndexOf("]") > 0)
                {
                    ProxyType type = ProxyType.HTTP;
                    var index = proxy.IndexOf("]");
                    var strType = proxy.Substring(1, index - 1);
                    switch (strType.ToUpper())
                    {
                        case "HTTP": type = ProxyType.HTTP; break;
                        case "HTTPS": type = ProxyType.HTTPS; break;
                        case "SOCKS4": type = ProxyType.SOCKS4; break;
                        case "SOCKS5": type = ProxyType.SOCKS5; break;
                        default: break;
                    }
                    return Parse(type, proxy.Substring(index + 1));
                }
                else
                {
                    // Without a prefix the proxy is treated as HTTP.
                    return Parse(ProxyType.HTTP, proxy);
                }
            }
            return null;
        }

        /// <summary>
        /// 解析长格式代理字符串。
        /// <para>无授权代理格式：Server:Port。</para>
        /// <para>有授权代理格式：Server:Port:Username:Password。</para>
        /// </summary>
        /// <param name="type">代理类型。</param>
        /// <param name="proxy">代理格式。</param>
        /// <returns></returns>
        public static ProxyServer Parse(ProxyType type, string proxy)
        {
            if (!string.IsNullOrEmpty(proxy) && proxy.Contains(ProxyServer.Separator))
            {
                // Exactly two or four parts are accepted: "h:80" and "h:80:u:p" parse, while
                // "h:80:u" or five parts give null. A non-numeric port also gives null, because
                // its conversion error is caught.
                string[] arr = proxy.Split(new string[] { ProxyServer.Separator }, StringSplitOptions.None);
                if (arr.Length >= 2)
                {
                    try
                    {
                        int port = Convert.ToInt32(arr[1]);
                        if (arr.Length == 2)
                        {
                            return Parse(type, arr[0], port, null, null);
                        }
                        else if (arr.Length == 4)
                        {
                            return Parse(type, arr[0], port, arr[2], arr[3]);
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// 解析代理字符串。
        /// </summary>
        /// <param name="type">类型。</param>
        /// <param name="server">服务器。</param>
        /// <param name="port">端口。</param>
        /// <param name="username">用户名。</param>
        /// <param name="password">密码。</param>
        /// <returns></returns>
        public static ProxyServer Parse(ProxyType type, string server, int port, string username, string password)
        {
            // An empty server or a port of zero or less gives null.
            if (!string.IsNullOrEmpty(server) && port > 0)
            {
                return new ProxyServer
                {
                    Type = type,
                    Server = server,
                    Port = port,
                    Username = username,
                    Password = password
                };
            }
            return null;
        }

        /// <summary>
        /// 转换为长格式字符串，含类型前缀。
        /// </summary>
        /// <returns></returns>
        public string ToLongString()
        {
            if (!string.IsNullOrEmpty(this.Server))
            {
                // SOCKS5 at h:1080 with user u and password p gives "[SOCKS5]h:1080:u:p", which
                // Parse(string) reads back.
                return $"[{Type}]{this.ToNoTypeLongString()}";
            }
            return string.Empty;
        }
        /// <summary>
        /// 转换为长格式字符串，不含类型前缀。
        /// </summary>
        /// <returns></returns>
        public string ToNoTypeLongString()
        {
            if (!string.IsNullOrEmpty(this.Server))
            {
                string str = this.Server + ProxyServer.Separator + this.Port.ToString();
                // Credentials are appended only when both are non-empty, so a username without a
                // password is left out of the text.
                if (!string.IsNullOrEmpty(this.Username) && !string.IsNullOrEmpty(this.Password))
                {
                    str += ProxyServer.Separator + this.Username + ProxyServer.Separator + this.Password;
                }
                return str;
            }
            return string.Empty;
        }
        /// <summary>
        /// 转换为短格式字符串，含类型前缀。
        /// </summary>
        /// <returns></returns>
        public string ToShortString()
        {
            if (!string.IsNullOrEmpty(this.Server))
            {
                // The short forms never include credentials.
                return $"[{Type}]{this.ToNoTypeShortString()}";
            }
            return string.Empty;
        }
        /// <summary>
        /// 转换为短格式字符串，不含类型前缀。
        /// </summary>
        /// <returns></returns>
        public string ToNoTypeShortString()
        {
            if (!string.IsNullOrEmpty(this.Server))
            {
                return this.Server + ProxyServer.Separator + this.Port.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 是否为带授权的Socks代理。
        /// </summary>
        public bool IsSocksWithAuth
        {
            get
            {
                // Only the username is checked, and HTTP or HTTPS proxies never count, even when
                // they have credentials.
                if ((Type == ProxyType.SOCKS4 || Type == ProxyType.SOCKS5) && !string.IsNullOrEmpty(this.Username)) return true;
                else return false;
            }
        }
    }
}
