// Stand-in for the streaming dictation service that Start.hostUrl names, which can't be reached from
// here. It checks the signed handshake and the app id as Start sends them, keeps the audio of every
// frame and hands recognition to Debian's pocketsphinx; its one English model serves every language.
// Usage: dotnet run --project stubs/IatService -- PORT APPID APIKEY APISECRET
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IatService
{
    public static class Program
    {
        private static string appid;
        private static string apiKey;
        private static string apiSecret;
        // Each full second of 16 kHz 16-bit mono audio brings a new partial result under dynamic correction.
        private const int bytesPerSecond = 32000;

        public static async Task Main(string[] args)
        {
            appid = args[1];
            apiKey = args[2];
            apiSecret = args[3];
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        }

        private static async Task Serve(HttpListenerContext context)
        {
            if (context.Request.Url.AbsolutePath != "/v2/iat" || !IsSigned(context.Request.Url.Query))
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            string sid = Guid.NewGuid().ToString("N");
            var audio = new MemoryStream();
            bool first = true, wpgs = false;
            int sn = 0;
            var buffer = new byte[8192];
            while (true)
            {
                var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                JObject frame = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                if (first)
                {
                    // Only the first frame carries common and business.
                    if ((string)frame["common"]?["app_id"] != appid)
                    {
                        await Send(socket, new JObject { ["code"] = 10105, ["message"] = "illegal app_id", ["sid"] = sid });
                        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "illegal app_id", CancellationToken.None);
                        return;
                    }
                    wpgs = (string)frame["business"]?["dwa"] == "wpgs";
                    first = false;
                }
                long before = audio.Length;
                audio.Write(Convert.FromBase64String((string)frame["data"]["audio"]));
                int status = (int)frame["data"]["status"];
                if (wpgs && (status == 2 || audio.Length / bytesPerSecond > before / bytesPerSecond))
                {
                    // The text of all audio so far goes out as the next sn and replaces every earlier one.
                    sn++;
                    var result = Result(sn, Recognize(audio));
                    result["pgs"] = sn == 1 ? "apd" : "rpl";
                    if (sn > 1) { result["rg"] = new JArray(1, sn - 1); }
                    await Send(socket, Reply(sid, status == 2 ? 2 : 1, result));
                }
                else if (!wpgs && status == 2)
                {
                    // One result per word, the last with status 2.
                    string[] words = Recognize(audio);
                    if (words.Length == 0)
                    {
                        await Send(socket, Reply(sid, 2, Result(1, words)));
                    }
                    for (int i = 0; i < words.Length; i++)
                    {
                        await Send(socket, Reply(sid, i == words.Length - 1 ? 2 : 1, Result(i + 1, new[] { words[i] })));
                    }
                }
            }
        }

        /// <summary>
        /// The authorization query value is the Base64 of an hmac line whose signature covers host, date
        /// and request line; the date must lie within 5 minutes of this clock.
        /// </summary>
        private static bool IsSigned(string query)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0) { values[pair.Substring(0, equals)] = Uri.UnescapeDataString(pair.Substring(equals + 1)); }
            }
            if (!values.TryGetValue("authorization", out string authorizationBase64) || !values.TryGetValue("date", out string date)
                || !values.TryGetValue("host", out string host)
                || !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime signedAt)
                || Math.Abs((DateTime.UtcNow - signedAt).TotalMinutes) > 5)
            {
                return false;
            }
            string authorization;
            try { authorization = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationBase64)); }
            catch (FormatException) { return false; }
            byte[] hash = new HMACSHA256(Encoding.UTF8.GetBytes(apiSecret))
                .ComputeHash(Encoding.UTF8.GetBytes($"host: {host}\ndate: {date}\nGET /v2/iat HTTP/1.1"));
            return Regex.Match(authorization, "username=\"([^\"]*)\"").Groups[1].Value == apiKey
                && Regex.Match(authorization, "signature=\"([^\"]*)\"").Groups[1].Value == Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Runs pocketsphinx_continuous over the audio kept so far; each word after the first keeps a
        /// leading space, so the words join back into the text.
        /// </summary>
        private static string[] Recognize(MemoryStream audio)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, audio.ToArray());
            var start = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true };
            foreach (string argument in new[] { "-infile", file, "-logfn", "/dev/null" }) { start.ArgumentList.Add(argument); }
            string text;
            using (var process = Process.Start(start))
            {
                text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            File.Delete(file);
            return text.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((word, i) => i == 0 ? word : " " + word).ToArray();
        }

        private static JObject Result(int sn, IEnumerable<string> words)
        {
            return new JObject
            {
                ["sn"] = sn,
                ["ws"] = new JArray(words.Select(word => new JObject { ["cw"] = new JArray(new JObject { ["w"] = word }) }))
            };
        }

        private static JObject Reply(string sid, int status, JObject result)
        {
            return new JObject
            {
                ["code"] = 0,
                ["message"] = "success",
                ["sid"] = sid,
                ["data"] = new JObject { ["status"] = status, ["result"] = result }
            };
        }

        private static Task Send(WebSocket socket, JObject reply)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            return socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
