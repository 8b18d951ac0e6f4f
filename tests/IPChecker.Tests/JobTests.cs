using System;
using System.IO;
using System.Linq;
using Xunit;

// 各测试共用 Console 与程序目录下的文件，故不并行运行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPChecker.Tests
{
    /// <summary>
    /// 每项功能一个测试，经由程序自身的入口与检测流程，依赖 stubs/start.sh 启动的替身。
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The console is not restored afterwards. The args array is wrapped in an object array so
        /// that it arrives as the single string[] parameter rather than being spread out as
        /// separate arguments.
        /// </summary>
        private static string Run(string input, params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            typeof(ProxyServer).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Theory]
        [InlineData("x", "127.0.0.1")]
        [InlineData("http://ip1.lookup-host.example/IP/Get.aspx###127.0.0.1:8888:user:pass###30", "127.0.0.2")]
        [InlineData("[SOCKS5]127.0.0.1:1080:user:pass", "127.0.0.3")]
        public void ArgumentModeWritesTheAddressTheProxyGives(string argument, string address)
        {
            // Last() takes the text after the final newline, so the address must be printed
            // without a newline after it; with a trailing newline, Last() would give "".
            Assert.Equal(address, Run("", argument).Split('\n').Last());
        }

        [Fact]
        public void TestPromptSwitchesTypeChecksProxiesAndKeepsTheType()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "proxytype.config");
            // Deleting the file makes the run start from the default type.
            File.Delete(config);

            // Trace: t opens the type prompt, 9 is rejected, and 2 is accepted, leaving SOCKS5, as
            // the file check expects. Then the proxy goes through SOCKS5, x falls back to the
            // direct address, and e exits.
            string output = Run("t\n9\n2\n127.0.0.1:1080:user:pass\nx\ne\n", "-TEST");

            Assert.Contains("输入格式不准确！", output);
            Assert.Contains("IP：127.0.0.3", output);
            Assert.Contains("输入代理格式不正确，将返回当前IP", output);
            Assert.Contains("IP：127.0.0.1", output);
            Assert.Equal(((int)ProxyType.SOCKS5).ToString(), File.ReadAllText(config));
            // A fresh run that only exits must report the type it read back from the file.
            Assert.Contains("当前类型为SOCKS5", Run("e\n", "-TEST"));
        }

        [Fact]
        public void FailedCheckFallsBackToTheOtherLookupHost()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // This static setting stays on for later tests in the same process.
            StaticClass.IsDebugMode = true;

            // Nothing is expected to answer on local port 9, so the check must retry on the other
            // lookup host. The last debug line names that host.
            Assert.Equal("127.0.0.1", IPCheckHelper.Check("http://127.0.0.1:9/ip1.lookup-host.example/IP/Get.aspx", null, ProxyType.HTTP, 30, out _));
            Assert.EndsWith("检测接口：http://ip.lookup-host.example/IP/Get.aspx", output.ToString().Trim());
        }

        [Fact]
        public void AnswerWithoutAddressIsLoggedAndOldLogFoldersAreDeleted()
        {
            string logs = Path.Combine(AppContext.BaseDirectory, "Logs", "IPCheckerLog");
            string today = Path.Combine(logs, DateTime.Today.ToString("yyyyMMdd"));
            string old = Path.Combine(logs, "20200101");
            string recent = Path.Combine(logs, DateTime.Today.AddDays(-3).ToString("yyyyMMdd"));
            // Removing today's folder makes Single() see only the log file written by this call.
            if (Directory.Exists(today)) Directory.Delete(today, true);
            // The folder from three days ago must survive while the 2020 folder is removed, which
            // bounds the retention period from both sides.
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(recent);

            // The wrong password makes the proxy refuse the request. The refusal page holds no
            // address, so the result is empty and the page is written to the log.
            Assert.Equal("", IPCheckHelper.Check("", "127.0.0.1:8888:user:wrong", ProxyType.HTTP, 30, out _));

            Assert.Contains("Unauthorized", File.ReadAllText(Directory.GetFiles(today).Single()));
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }
    }
}
