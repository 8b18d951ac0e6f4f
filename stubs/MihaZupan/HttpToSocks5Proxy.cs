// 替身：HttpToSocks5Proxy NuGet 包（命名空间 MihaZupan）的替代品，本机的包源不提供该包。
// 只含本程序调用的两个构造函数；SOCKS5 的工作交给 .NET 自带的 SOCKS5 代理支持（socks5:// 代理地址）。
using System;
using System.Net;

namespace MihaZupan
{
    /// <summary>
    /// 经 SOCKS5 代理发送 HTTP 请求的代理。
    /// </summary>
    public class HttpToSocks5Proxy : WebProxy
    {
        public HttpToSocks5Proxy(string socks5Hostname, int socks5Port)
            : base(new UriBuilder("socks5", socks5Hostname, socks5Port).Uri)
        {
        }

        public HttpToSocks5Proxy(string socks5Hostname, int socks5Port, string username, string password)
            : this(socks5Hostname, socks5Port)
        {
            Credentials = new NetworkCredential(username, password);
        }
    }
}
