/*
 * Checks the rules that the jobs rely on. Some cases call the parser directly. Others run against
 * one-shot loopback servers from Listen, which binds port 0 so the system picks a free port, and
 * which answers at most one connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace IPChecker.Tests
{
    /// <summary>
    /// 各功能所依赖的规则：代理解析、地址提取与超时。
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Without a prefix, the parser adds [HTTP]. Three parts or a port that is not numeric give
        /// null, and ?. then turns that into the expected null.
        /// </summary>
        [Theory]
        [InlineData("[SOCKS5]host:1080:user:pass", "[SOCKS5]host:1080:user:pass")]
        [InlineData("host:8888", "[HTTP]host:8888")]
        [InlineData("host:8888:user", null)]
        [InlineData("host:port", null)]
        public void ParseReadsTypePrefixAndTwoOrFourParts(string proxy, string expected)
        {
            Assert.Equal(expected, ProxyServer.Parse(proxy)?.ToLongString());
        }

        /// <summary>
        /// 在本机随机端口监听；answer 为 null 时只接受连接而从不应答，status 可带附加的响应头。
        /// </summary>
        private static TcpListener Listen(string answer, out string url, string status = "200 OK")
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // With answer null, the connection is still accepted by the system backlog, but no
            // response is ever written, so the client can only time out.
            if (answer != null)
                Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        StreamReader reader = new StreamReader(stream);
                        // Reads and discards the request up to its blank line before replying.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        // The status is inserted into the status line as given, so "302
                        // Found\r\nLocation: /IP/Get.aspx" adds a Location header.
                        stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        stream.Write(body);
                    }
                });
            url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            return listener;
        }

        [Fact]
        public void PageWithSeveralAddressesGivesTheLast()
        {
            // Both addresses match, and the check must return the one that appears later on the
            // page.
            using (Listen("from 1.2.3.4 via 5.6.7.8", out string url))
                Assert.Equal("5.6.7.8", IPCheckHelper.Check(url, null, ProxyType.HTTP, 30, out _));
        }

        [Fact]
        public void RelativeRedirectKeepsTheRequestHost()
        {
            using (Listen("", out string url, "302 Found\r\nLocation: /IP/Get.aspx"))
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "a/b");
                request.AllowAutoRedirect = false;
                using (HttpWebResponse response = HttpHelper.GetResponse(request))
                    Assert.Equal(url + "IP/Get.aspx", HttpHelper.GetFoword(request, response));
            }
        }

        [Fact]
        public void SilentListenerGivesTimeoutAfterTheTimeoutGiven()
        {
            using (Listen(null, out string url))
            {
                Stopwatch watch = Stopwatch.StartNew();

                // The timeout here is 2 seconds, and the result must be empty with the error
                // "Timeout".
                Assert.Equal("", IPCheckHelper.Check(url, null, ProxyType.HTTP, 2, out string error));

                Assert.Equal("Timeout", error);
                // The lower bound of 1.9 leaves room for timer rounding. The upper bound of 10
                // shows the given timeout was used, not a longer default.
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 10);
            }
        }
    }
}
