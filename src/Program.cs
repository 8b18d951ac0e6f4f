/*
 * Command-line entry point. With "-test" as the first argument it runs an interactive loop in
 * which each typed line is parsed as a proxy of the current type and checked. Typing "t" switches
 * that type and saves it to proxytype.config beside the program, "cls" clears the screen and "e"
 * quits. Any other first argument is a "url###proxy###timeout" spec, whose resulting IP, or an
 * empty string, is written to standard output; any exception ends the run with its message
 * printed.
 */
using System;
using System.IO;
using System.Net;

namespace IPChecker
{
    class Program
    {
        /// <summary>
        /// Set by ReadProxyType and used by SaveProxyType, so ReadProxyType must run first, or the
        /// empty path makes the StreamWriter throw.
        /// </summary>
        private static string typeConfigPath = "";

        #region 同步IP
        static void Main(string[] args)
        {
            // Enables TLS 1.0 to 1.2 for connections made through ServicePointManager, which
            // HttpWebRequest uses.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                if(args != null && args.Length > 0)
                { 
                    switch (args[0].ToUpper())
                    {
                        case "-TEST":
                            // 检测网络
                            StaticClass.IsDebugMode = true;
                            // Starts from the type saved by an earlier session, or HTTP if none
                            // was saved.
                            ProxyType type = ReadProxyType();
                            int timeOut = 60;
                            while (true)
                            {
                                string set = "";
                                string error = "";
                                Console.WriteLine($"输入代理【ip:port:username:password】进行测试。输入\"t\"或者\"T\"可切换代理类型，当前类型为{type}。输入\"e\"或者\"E\"退出");
                                set = Console.ReadLine().Trim();

                                // 退出
                                if (set.ToUpper() == "E") break;
                                if(set.ToUpper() == "CLS")
                                {
                                    Console.Clear();
                                    continue;
                                }

                                // 切换类型
                                if (set.ToUpper() == "T")
                                {
                                    while (true)
                                    {
                                        Console.WriteLine($"选择代理类型：1 - HTTP，2 - SOCKS5。当前类型为{type}。输入\"b\"或者\"B\"返回");
                                        set = Console.ReadLine();

                                        if (set.ToUpper() == "B") break;
                                        if (set.ToUpper() == "CLS")
                                        {
                                            Console.Clear();
                                            continue;
                                        }
                                        // Only HTTP and SOCKS5 can be chosen here; any other input
                                        // prints an error and asks again.
                                        if (set.Equals("1")) type = ProxyType.HTTP;
                                        else if (set.Equals("2")) type = ProxyType.SOCKS5;
                                        else
                                        {
                                            Console.WriteLine("输入格式不准确！");
                                            Console.WriteLine("===============================================================================================");
                                            continue;
                                        }
                                        break;
                                    }

                                    // The type is saved even when the user backs out with "b",
                                    // which rewrites the unchanged value.
                                    SaveProxyType(type);
                                    Console.WriteLine("===============================================================================================");
                                    continue;
                                }

                                // Input is read as server:port or server:port:user:password under
                                // the current type. Anything else is checked with no proxy, which
                                // shows this machine's own address.
                                ProxyServer proxyServer = ProxyServer.Parse(type, set);
                                string ip;
                                if (proxyServer != null)
                                    ip = IPCheckHelper.Check("", proxyServer.ToNoTypeLongString(), proxyServer.Type, timeOut, out error);
                                else
                                {
                                    Console.WriteLine("输入代理格式不正确，将返回当前IP");
                                    ip = IPCheckHelper.Check("", null, ProxyType.HTTP, timeOut, out error);
                                }
                                if (!string.IsNullOrEmpty(ip))
                                    Console.WriteLine("IP：" + ip);
                                else Console.WriteLine("Error：" + error);

                                Console.WriteLine("===============================================================================================");
                            }
                            break;
                        default:
                            string[] arr = args[0].Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries);
                            string url_ip = "";
                            string proxy = "";
                            int timeout_ip = 60;
                            if (arr.Length > 1)
                            {
                                // 有代理
                                url_ip = arr[0];
                                proxy = arr[1];
                                if (arr.Length > 2)
                                {
                                    try
                                    {
                                        timeout_ip = Convert.ToInt32(arr[2]);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                if (arr.Length != 0) proxy = arr[0];
                            }

                            string ip_ip;
                            // The proxy text may carry a [TYPE] prefix and is HTTP without one;
                            // text that does not parse means a direct request.
                            ProxyServer ps = ProxyServer.Parse(proxy);
                            if (ps != null) ip_ip = IPCheckHelper.Check(url_ip, ps.ToNoTypeLongString(), ps.Type, timeout_ip, out string e);
                            else ip_ip = IPCheckHelper.Check(url_ip, null, ProxyType.HTTP, timeout_ip, out string e);
                            // Only the address, or an empty string, is written, with no newline,
                            // and the error text is discarded.
                            Console.Write(ip_ip);
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// A missing or unreadable file, or non-numeric content, yields 0, which is ProxyType.HTTP.
        /// </summary>
        private static ProxyType ReadProxyType()
        {
            int type = 0;
            if(string.IsNullOrEmpty(typeConfigPath))
                typeConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "proxytype.config");
            if (File.Exists(typeConfigPath))
            {
                try
                {
                    type = Convert.ToInt32(File.ReadAllText(typeConfigPath));
                }
                catch
                {

                }
            }
            return (ProxyType)type;
        }

        private static void SaveProxyType(ProxyType type)
        {
            using (StreamWriter writer = new StreamWriter(typeConfigPath, false, System.Text.Encoding.UTF8))
            {
                // The type is stored as the enum's number, so SOCKS5 becomes "3", which
                // ReadProxyType parses back.
                writer.Write((int)type);
            }
        }

        #endregion
    }
}
