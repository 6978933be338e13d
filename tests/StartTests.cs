using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Microsoft.WindowsAPIDecodePack.Tests
{
    /// <summary>
    /// Start's state is static, so its tests stay in this one class and run one after another against the
    /// stand-in service, started here on a free port with the plain credentials app12345, key12345 and
    /// secret789. They run on a clock eight hours ahead of UTC, as the signed date must not depend on the
    /// machine's time zone.
    /// </summary>
    public class StartTests
    {
        static StartTests()
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            TimeZoneInfo.ClearCachedData();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _ = IatService.Program.Main(new[] { port.ToString(), "app12345", "key12345", "secret789" });
            Start.hostUrl = $"http://127.0.0.1:{port}/v2/iat";
        }

        private static Task<string> Recognize(string lang, string apiSecretEncrypt, string dwa)
        {
            // Run blocks on Console.Read before it collects the result.
            Console.SetIn(new StringReader("\n"));
            string file = Path.Combine(AppContext.BaseDirectory, "hello.pcm");
            return Start.Run(file, lang, "app12344", "xkey12344", apiSecretEncrypt, dwa);
        }

        [Fact]
        public async Task EnglishWithoutCorrectionJoinsTheWords()
        {
            Assert.Equal("hello world", await Recognize("en_us", "xsecret788", "no"));
        }

        [Fact]
        public async Task ChineseWithCorrectionReplacesThePartialResult()
        {
            Assert.Equal("hello world", await Recognize("zh_cn", "xsecret788", "yes"));
        }

        [Fact]
        public async Task WrongSecretGivesAnEmptyResultAfterTheTimeout()
        {
            Assert.Equal("", await Recognize("en_us", "xsecret787", "no"));
        }

        [Fact]
        public async Task ALateResultDoesNotReachTheNextRun()
        {
            // The service first answers only after the timeout, and then with no words.
            string slow = Directory.CreateTempSubdirectory().FullName;
            string recognizer = Path.Combine(slow, "pocketsphinx_continuous");
            File.WriteAllText(recognizer, "#!/bin/sh\nsleep 22\n");
            File.SetUnixFileMode(recognizer, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", slow + ":" + path);
            try
            {
                Assert.Equal("", await Recognize("en_us", "xsecret788", "no"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            await Task.Delay(4000);
            Assert.Equal("hello world", await Recognize("en_us", "xsecret788", "no"));
        }
    }
}
