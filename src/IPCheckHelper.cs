/*
 * Finds the public IP address that a request made through a given proxy appears to come from.
 * Check fills in a default timeout and calls CheckWithFallback, which runs FetchAsync under
 * CheckWithTimeout, unwraps an encrypted "([...])" payload through IPEncryptor, then extracts and
 * validates the last IPv4-looking text. When the first attempt gives no valid address and the URL
 * is empty or one of the two built-in endpoints, it retries once against the other endpoint. The
 * loop argument is 1 on the first pass and 0 on the retry, so recursion stops after two attempts,
 * and invalid responses on the retry are written to dated log folders.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IPChecker
{
    /// <summary>
    /// IPChecker帮助类。
    /// </summary>
    static class IPCheckHelper
    {
        /// <summary>
        /// IP检测网址。
        /// </summary>
        private const string checkUrl = "ip.lookup-host.example/IP/Get.aspx";
        /// <summary>
        /// CheckUrl swaps between this endpoint and the one above, and an empty URL starts with
        /// this one.
        /// </summary>
        private const string checkUrl1 = "ip1.lookup-host.example/IP/Get.aspx";

        /// <summary>
        /// 接口超时时间。
        /// </summary>
        private const int checkTimeout = 60;

        /// <summary>
        /// 尝试通过代理获取指定URL的页面内容。
        /// </summary>
        /// <param name="url">URL。</param>
        /// <param name="proxy">代理。</param>
        /// <param name="type">类型。</param>
        /// <param name="timeout">超时（秒）。</param>
        /// <param name="error">报错信息。</param>
        /// <returns></returns>
        public static string Check(string url, string proxy, ProxyType type, int timeout, out string error)
        {
            // A zero or negative timeout falls back to 60 seconds.
            if (timeout <= 0) timeout = checkTimeout;

            return CheckWithFallback(url, proxy, type, timeout, 1, out error);
        }

        private static string CheckWithFallback(string url, string proxy, ProxyType type, int timeout, int loop, out string error)
        {
            if(string.IsNullOrEmpty(url)) url = "http://" + IPCheckHelper.checkUrl1;
            else
            {
                if (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
            }

            if (StaticClass.IsDebugMode)
                Console.WriteLine($"检测接口：{url}");
            // Blocks the calling thread until the fetch finishes or the timeout elapses.
            var checkResult = CheckWithTimeout(url, proxy, type, timeout).Result;
            error = "";
            if (checkResult.Success)
            {
                string ipString = checkResult.Result;
                if (!string.IsNullOrEmpty(ipString))
                {
                    // Takes the first "([...])" span and strips its two leading and two trailing
                    // characters: "([abc])", length 7, gives Substring(2, 3) = "abc". That text is
                    // then decrypted, and a failed decrypt returns null, which counts as no result
                    // below.
                    string wrapped = Regex.Match(ipString, @"\(\[.*?\]\)").Value;
                    if (!string.IsNullOrEmpty(wrapped))
                    {
                        wrapped = wrapped.Substring(2, wrapped.Length - 4);
                        ipString = IPEncryptor.Decrypt(wrapped);
                    }
                }

                if (!string.IsNullOrEmpty(ipString))
                {
                    // Text with no IPv4 match comes back from FindIPString unchanged and then
                    // fails validation.
                    ipString = FindIPString(ipString);
                    if (!CheckIsValidIP(ipString))
                    {
                        // Logging happens only when loop is 0, so a call with an unknown URL,
                        // which never reaches a retry, logs nothing.
                        if(loop == 0)
                        {
                            RecordFailedResponse(ipString);
                        }
                        ipString = string.Empty;
                    }
                }

                // An empty or invalid result on the first pass triggers one retry on the other
                // endpoint. With an unknown URL the empty string is returned and error stays "".
                if (string.IsNullOrEmpty(ipString) && loop > 0)
                {
                    if(CheckUrl(url, out string newURL))
                    {
                        return CheckWithFallback(newURL, proxy, type, timeout, 0, out error);
                    }
                }

                return ipString;
            }
            else
            {
                // When a retry runs, its own error replaces this one; otherwise the fetch's
                // message, such as "Timeout", is reported.
                if (loop > 0)
                {
                    if (CheckUrl(url, out string newURL))
                    {
                        return CheckWithFallback(newURL, proxy, type, timeout, 0, out error);
                    }
                }
                error = checkResult.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts the fetch and races it against the timeout. If the delay wins, a fresh result
        /// with Success false and Message "Timeout" is returned, while the fetch itself is not
        /// cancelled and keeps running in the background.
        /// </summary>
        private static async Task<CheckResult> CheckWithTimeout(string url, string proxy, ProxyType type, int timeout)
        {
            CheckResult checkResult = new CheckResult();
            var task = FetchAsync(url, proxy, type);
            bool completed = await StaticClass.TryWithTimeoutAfter(task, TimeSpan.FromSeconds(timeout), result =>
            {
                checkResult = result;
            });
            if (!completed)
            {
                checkResult.Message = "Timeout";
            }
            return checkResult;
        }

        private static Task<CheckResult> FetchAsync(string url, string proxy, ProxyType type)
        {
            // Runs the blocking request on the thread pool. No proxy, or an HTTP or HTTPS proxy,
            // goes through HttpGet, and SOCKS4 or SOCKS5 goes through Socks5Get. Exceptions are
            // swallowed, and Success only means that some non-empty text came back.
            return Task.Run(() => 
            {
                CheckResult result = new CheckResult();
                string resultString = string.Empty;
                string message = string.Empty;

                    try
                    {
                        if (string.IsNullOrEmpty(proxy) || type == ProxyType.HTTP || type == ProxyType.HTTPS)
                            resultString = RequestHelper.HttpGet(url, proxy, out message);
                        else if (type == ProxyType.SOCKS4 || type == ProxyType.SOCKS5)
                            resultString = RequestHelper.Socks5Get(url, type, proxy, out message);
                    }
                    catch
                    {
                        // 忽略全部异常。
                    }
                    finally
                    {
                        result.Result = resultString;
                        result.Message = message;
                        result.Success = !string.IsNullOrEmpty(resultString);
                    }

                return result;
            });
        }

        /// <summary>
        /// 检测IP地址是否有效。
        /// </summary>
        /// <param name="ip">IP地址字符串。</param>
        /// <returns></returns>
        public static bool CheckIsValidIP(string ip)
        {
            if(System.Net.IPAddress.TryParse(ip, out var address) && (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.Split('.').Length == 4))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 查找字符串中是否包含有效地址。
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string FindIPString(string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                // 处理特殊的情况
                if (content.Contains(" is expired; request_uuid: ")) return content;

                string reg = @"((2(5[0-5]|[0-4]\d))|[0-1]?\d{1,2})(\.((2(5[0-5]|[0-4]\d))|[0-1]?\d{1,2})){3}";
                Regex regex = new Regex(reg, RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                var matchs = regex.Matches(content);
                if (matchs != null && matchs.Count > 0)
                {
                    // 由于目前无法返回IPv6地址，故此处未考虑v6的情况。
                    // 由于匹配的结果可能包含多个IP地址，可能的情况下一个比较准确的IP出现在最后一个匹配的位置，故返回的是最后的匹配结果。
                    return matchs[matchs.Count - 1].Value;
                }
            }

            return content;
        }

        /// <summary>
        /// 检测URL是否为已知接口。
        /// </summary>
        /// <param name="url"></param>
        /// <param name="newUrl"></param>
        /// <returns></returns>
        private static bool CheckUrl(string url, out string newUrl)
        {
            // Matching is a case-insensitive substring test. A URL containing the primary endpoint
            // maps to the secondary one and the reverse, and an empty URL maps to the secondary;
            // any other URL returns false with newUrl empty.
            newUrl = string.Empty;

            if (!string.IsNullOrEmpty(url))
            {
                var main = IPCheckHelper.JudgeContains(url, IPCheckHelper.checkUrl, StringComparison.InvariantCultureIgnoreCase);
                var slave = IPCheckHelper.JudgeContains(url, IPCheckHelper.checkUrl1, StringComparison.InvariantCultureIgnoreCase);

                if (main || slave)
                {
                    if (main) newUrl = "http://" + IPCheckHelper.checkUrl1;
                    else newUrl = "http://" + IPCheckHelper.checkUrl;
                    return true;
                }
            }
            else
            {
                newUrl = "http://" + IPCheckHelper.checkUrl1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断字符串是否包含指定的子字符串。
        /// </summary>
        /// <param name="source">字符串。</param>
        /// <param name="target">子字符串。</param>
        /// <param name="comparison">比较方式。</param>
        /// <returns></returns>
        private static bool JudgeContains(string source, string target, StringComparison comparison = StringComparison.InvariantCultureIgnoreCase)
        {
            // A null source or target gives false instead of throwing.
            if(source == null || target == null)
                return false;

            return source.IndexOf(target, comparison) > -1;
        }

        #region 记录失败记录以供分析

        /// <summary>
        /// Log root under the application folder, at Logs/IPCheckerLog.
        /// </summary>
        private static string FailedResponseLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "IPCheckerLog");

        private static void RecordFailedResponse(string response)
        {
            // Each day gets a folder named yyyyMMdd, and each rejected response gets its own
            // GUID-named file, so entries never overwrite each other. Old folders are pruned only
            // when that day's folder is first created.
            var topDir = Path.Combine(IPCheckHelper.FailedResponseLog , DateTime.Today.ToString("yyyyMMdd"));
            if(!Directory.Exists(topDir))
            {
                Directory.CreateDirectory(topDir);

                // 检索是否存在比7天更久远的目录，并删除它们
                DeleteOlderDirectories(FailedResponseLog);
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(topDir, $"{Guid.NewGuid():N}.log"), true, System.Text.Encoding.UTF8))
            {
                writer.Write(response);
            }
        }
        private static void DeleteOlderDirectories(string targetDirectory, int daysBeforeToday = 7, string dateFormat = "yyyyMMdd")
        {
            if (!Directory.Exists(targetDirectory)) return;
            var dirs = Directory.GetDirectories(targetDirectory);
            if(dirs != null && dirs.Length > 0)
            {
                if (string.IsNullOrEmpty(dateFormat)) dateFormat = "yyyyMMdd";
                // Folders older than the cutoff are deleted. With the default of 7 days, a folder
                // dated eight days ago is removed and one dated seven days ago stays, because the
                // comparison is strict.
                var dt = DateTime.Today.AddDays(-daysBeforeToday);
                foreach (var dir in dirs)
                {
                    // The folder name is the last path segment. Names that are not exact dates in
                    // dateFormat, and deletions that fail, are skipped.
                    string[] arr = dir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var dirName = arr[arr.Length - 1];
                    if (string.IsNullOrEmpty(dirName)) continue;
                    try
                    {
                        // 将目录的名字“yyyyMMdd”转为datetime格式
                        var dirDt = DateTime.ParseExact(dirName, dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                        if(dirDt < dt)
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                    catch(Exception)
                    {
                        // ignore
                    }
                }
            }
        }

        #endregion
    }
}
