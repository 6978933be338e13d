/*
 * Sends a stored 16 kHz mono audio file to a speech-recognition WebSocket service and returns the
 * recognized text. Run builds a signed socket URL, opens the socket, and waits for input on the
 * console. Once the socket opens, a background task reads the file in chunks and passes each chunk
 * to the frame sender, which sends a first, continuing or last frame. Results arrive as JSON
 * messages and are joined into shared static fields, which Run polls until a flag marks completion
 * or the timeout ends. All state is static, so one run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WebSocket4Net;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Microsoft.WindowsAPIDecodePack
{
    public class Start
    {
        // 开始
        public static string hostUrl = "https://iat-api.xfyun.cn/v2/iat"; //中英文，http url 不支持解析 ws/wss schema
        private static string appid = "YOUR_APP_ID"; //在控制台-我的应用-语音听写（流式版）页面获取
        private static string apiSecret = "YOUR_API_SECRET"; //在控制台-我的应用-语音听写（流式版）页面获取
        private static string apiKey = "YOUR_API_KEY"; //在控制台-我的应用-语音听写（流式版）页面获取

        //默认不开启动态修正
        private static string langStr = "zh_cn";
        private static string dwa = "yes";
        private static string vinfo = "no";
        /// <summary>
        /// Set only when a message with data status 2 arrives; Run clears it after reading the
        /// result.
        /// </summary>
        private static bool isComplete = false;
        /// <summary>
        /// Kept static so Run can close the file that the reading task opened inside its using
        /// block.
        /// </summary>
        private static FileStream fs;
        private static WebSocket webSocket;
        private static IWaveIn recorder;
        enum Status { FirstFrame, ContinueFrame, LastFrame };
        /// <summary>
        /// Volatile because the reading task writes it while the send path reads it.
        /// </summary>
        private static volatile Status status = Status.FirstFrame;
        /// <summary>
        /// Used only in correction mode: each partial result with its sequence number, in arrival
        /// order, until the final message joins them.
        /// </summary>
        private static List<XFASRSN> tempContentList = new List<XFASRSN>();
        /// <summary>
        /// Built up by the message handler and reset by Run after it returns the text.
        /// </summary>
        private static string respContent = "";

        /// <summary>
        /// The appid is decrypted with false and both keys with true. Any iLang other than the two
        /// known codes leaves langStr as it was, which is zh_cn on the first run or the last code
        /// set.
        /// </summary>
        public static async Task<string> Run(string fileFullPath,string iLang,string iappid, string iakEncrypt, string iasEncrypt,string idwa="yes",string ivinfo="no")
        {
            appid = StringEnDeHelper.DecryptStrDiy(iappid,false);
            apiKey = StringEnDeHelper.DecryptStrDiy(iakEncrypt, true);
            apiSecret = StringEnDeHelper.DecryptStrDiy(iasEncrypt, true);

            if (iLang == "zh_cn") { langStr = "zh_cn"; }
            if(iLang== "en_us") { langStr = "en_us"; }
            
            dwa = idwa;
            vinfo = ivinfo;

            // These resets run before the socket opens, so a key pressed while the frames are sent
            // or the results arrive can't restart the stream or wipe the partial results.
            status = Status.FirstFrame;
            tempContentList.Clear();
            
            // Set to 16000 Hz mono, the same rate as the format string in every frame, though the
            // frames sent come from the file read in OnOpened.
            recorder = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 1)
            };
            recorder.DataAvailable += OnDataAvailable;
            recorder.RecordingStopped += OnRecordingStopped;

            // The signature contains the current UTC date, so the URL is built again on each run.
            string uri = GetAuthUrl(hostUrl, apiKey, apiSecret);
            webSocket = new WebSocket(uri);
            // The lambda carries the file path through, since the library's Opened event passes
            // only sender and args.
            webSocket.Opened += (object o, EventArgs e) =>
            {
                OnOpened(o, e, fileFullPath);
            };
            webSocket.DataReceived += OnDataReceived;
            webSocket.Closed += OnClosed;
            webSocket.Error += OnError;
            webSocket.MessageReceived += OnMessageReceived;
            webSocket.Open();

            // Blocks this call until the console has input, before any polling starts.
            Console.Read();

            int loopCount = 0;
            while (true)
            {
                // 40 polls of 500 ms give the timeout of about 20 seconds, after which the socket
                // is unhooked and closed if open, so no late result reaches the next run, and an
                // empty string is returned.
                await Task.Delay(500);
                if (isComplete)
                {
                    // The file may already be closed by the reading task's using block; this frees
                    // it in the other case.
                    fs.Close();
                    isComplete = false;
                    string resp = respContent;
                    respContent = "";
                    return resp;
                }
                loopCount++;
                if(loopCount == 40) { 
                    webSocket.MessageReceived -= OnMessageReceived;
                    if (webSocket.State == WebSocketState.Open) { webSocket.Close(); }
                    return "";
                }
            }
        }

        private static void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            Console.WriteLine("OnRecordingStopped");
            Console.WriteLine(e.Exception?.Message);
        }

        /// <summary>
        /// Moves through three states: the first chunk goes out with status 0 plus app id and
        /// business settings, later chunks with status 1, and the chunk read once the stream is at
        /// its end with status 2. The status is set to LastFrame by the reading loop, not here.
        /// </summary>
        private static void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            switch (status)
            {
                case Status.FirstFrame:  //发送第一帧音频，带business参数
                                         //appid 必须带上，只需第一帧发送
                    object firstFrame;

                    // Dynamic correction (wpgs) is requested only for Chinese with dwa "yes"; the
                    // message handler uses the same test to pick how to merge results.
                    if (dwa == "yes" && langStr== "zh_cn")
                    {
                        firstFrame = new JObject
                        {
                            //填充common
                            ["common"] = new JObject
                            {
                                ["app_id"] = appid
                            },
                            //填充business
                            ["business"] = new JObject
                            {
                                //language有两种方式，一种是zh_cn，一种是en_us
                                ["language"] = langStr,
                                //domain是领域参数，iat代表日常用语，除此之外还有medical、legal行业
                                ["domain"] = "iat",
                                //accent代表语种口音
                                ["accent"] = "mandarin",
                                //vad_eos数代表静默超过10000ms，ws就会返回结果
                                ["vad_eos"] = 10000,
                                //dwa开启动态修正
                                ["dwa"] = "wpgs",
                            },
                            //填充data
                            ["data"] = new JObject
                            {
                                ["status"] = 0,
                                ["format"] = "audio/L16;rate=16000",
                                ["encoding"] = "raw",
                                ["audio"] = Convert.ToBase64String(e.Buffer, 0, e.BytesRecorded)
                            }
                        };
                    }
                    else
                    {
                        firstFrame = new JObject
                        {
                            //填充common
                            ["common"] = new JObject
                            {
                                ["app_id"] = appid
                            },
                            //填充business
                            ["business"] = new JObject
                            {
                                //language有两种方式，一种是zh_cn，一种是en_us
                                ["language"] = langStr,
                                //domain是领域参数，iat代表日常用语，除此之外还有medical、legal行业
                                ["domain"] = "iat",
                                //accent代表语种口音
                                ["accent"] = "mandarin",
                                //vad_eos数代表静默超过10000ms，ws就会返回结果
                                ["vad_eos"] = 10000
                            },
                            //填充data
                            ["data"] = new JObject
                            {
                                ["status"] = 0,
                                ["format"] = "audio/L16;rate=16000",
                                ["encoding"] = "raw",
                                ["audio"] = Convert.ToBase64String(e.Buffer, 0, e.BytesRecorded)
                            }
                        };
                    }
                    
                    webSocket.Send(firstFrame.ToString());
                    // Set after the send, so exactly one frame carries the business block.
                    status = Status.ContinueFrame;
                    break;
                case Status.ContinueFrame: //发送中间帧音频，不带business参数
                    object continueFrame = new JObject
                    {
                        //填充data
                        ["data"] = new JObject
                        {
                            ["status"] = 1,
                            ["format"] = "audio/L16;rate=16000",
                            ["encoding"] = "raw",
                            ["audio"] = Convert.ToBase64String(e.Buffer, 0, e.BytesRecorded)
                        }
                    };
                    webSocket.Send(continueFrame.ToString());
                    break;
                case Status.LastFrame: //发送最后一帧音频，带end标志，不带business参数
                    object endFrame = new JObject
                    {
                        //填充data
                        ["data"] = new JObject
                        {
                            ["status"] = 2,
                            ["format"] = "audio/L16;rate=16000",
                            ["encoding"] = "raw",
                            ["audio"] = Convert.ToBase64String(e.Buffer, 0, e.BytesRecorded)
                        }
                    };
                    // In the file path this frame has a length of 0, so its audio is an empty
                    // Base64 string and it only marks the end.
                    webSocket.Send(endFrame.ToString());
                    recorder.StopRecording();
                    break;
            }
        }


        private static void OnError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            Console.WriteLine("OnError");
            Console.WriteLine(e.Exception.Message);
        }

        private static void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            Console.WriteLine("OnMessageReceived");
            Console.WriteLine(e.Message);
            // Parsed as dynamic, so a missing field is null and a wrong shape fails at run time,
            // not at build time.
            dynamic respObject = JsonConvert.DeserializeObject(e.Message);
            //获取返回的数据
            //解析最外层
            if (respObject.code != 0)
            {
                Console.WriteLine($"error => {respObject.message},sid => {respObject.sid}");
            }
            else
            {
                //获取data
                var data = respObject.data;
                var ws = data.result.ws;
                var str = "";
                if (ws == null)
                {
                    return;
                }
                // Each segment gives only its first candidate word, cw[0].w, and the words are
                // joined with no separator.
                foreach (var segment in ws)
                {
                    str += segment.cw[0].w;
                }
                Console.WriteLine();
                if (dwa == "yes" && langStr == "zh_cn")
                {
                    // Every partial result is stored, even one that replaces earlier ones; it is
                    // kept, and only the range it covers is cleared.
                    tempContentList.Add(new XFASRSN
                    {
                        SN = (int)data.result.sn,
                        SNContent = str
                    });

                    //替换操作
                    if (data.result.pgs == "rpl")
                    {
                        // rg gives the inclusive range of sequence numbers this result replaces.
                        // Example: sn 1 "to", sn 2 "day", then sn 3 "today" with rpl and rg [1,2]
                        // clears entries 1 and 2, so the final join gives "today".
                        int start = data.result.rg[0];
                        int end = data.result.rg[1];

                        // Matching is by the stored sn, not by list position, so the order results
                        // arrive in does not change which entries get cleared.
                        for (int i = 0; i < tempContentList.Count; i++)
                        {
                            if (start <= tempContentList[i].SN && tempContentList[i].SN <= end)
                            {
                                //替换被覆盖掉的部分
                                tempContentList[i].SNContent = "";
                            }
                        }
                    }

                    // Data status 2 marks the last result; the stored pieces are joined in arrival
                    // order into respContent before the flag is set, so Run never sees a partial
                    // string.
                    if (data.status == 2)
                    {
                        Console.WriteLine("识别结束");
                        foreach (var item in tempContentList)
                        {
                            respContent += item.SNContent;
                        }
                        // Closed before the flag is set; OnClosed then unhooks the frame handler.
                        webSocket.Close();
                        isComplete = true;
                        tempContentList.Clear();
                    }
                }
                else
                {
                    // Without correction each result is plain new text and is appended directly.
                    respContent += str;
                    if (data.status == 2)
                    {
                        Console.WriteLine("识别结束");
                        webSocket.Close();
                        isComplete = true;
                        tempContentList.Clear();
                    }
                }

            }
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            Console.WriteLine("OnClosed");
            // Unhooks the frame sender so that a later chunk can't be sent on a closed socket.
            recorder.DataAvailable -= OnDataAvailable;
        }

        private static void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("OnDataReceived");
            Console.WriteLine(e.Data.Length);

        }

        /// <summary>
        /// The file is read by a task so that this event handler returns and the socket can keep
        /// receiving results while frames are sent.
        /// </summary>
        private static void OnOpened(object sender, EventArgs e, string fileFullPath)
        {
            Console.WriteLine("OnOpened");
            // 2048 bytes is 1024 samples of 16-bit mono, which is 64 ms of audio at 16 kHz.
            const int buffer_size = 2048;
            // 搞个异步处理，不然主线程阻塞，WebSocket没法继续收消息
            var buffer = new byte[buffer_size];
            int len = 0;
            // One buffer is reused for every chunk; this works because each chunk is
            // Base64-encoded inside the synchronous call before the next read.
            Task.Run(() =>
            {
                using (fs = new FileStream(fileFullPath, FileMode.Open))
                {
                    while (true)
                    {
                        len = fs.Read(buffer, 0, buffer_size);
                        // Only a read of zero bytes ends the stream, so a final short chunk goes
                        // out as an ordinary continuing frame and an empty frame with status 2
                        // follows it.
                        if (len == 0)
                        {
                            status = Status.LastFrame;
                        }

                        OnDataAvailable(null, new WaveInEventArgs(buffer, len));

                        // Checked after the send so the last frame goes out before the loop
                        // returns and the using block closes the file.
                        if (status == Status.LastFrame)
                        {
                            return;
                        }
                    }
                }
            });

        }

        /// <summary>
        /// Signs the request with HMAC-SHA256 and returns a WebSocket URL whose query carries the
        /// signature, date and host.
        /// </summary>
        private static string GetAuthUrl(string hostUrl, string apiKey, string apiSecret)
        {
            Uri uri = new Uri(hostUrl);

            // The "R" format gives an RFC 1123 date; the same string is signed and sent, and the
            // two must match.
            string date = DateTime.UtcNow.ToString("R");

            string requestLine = $"GET {uri.AbsolutePath} HTTP/1.1";

            // Lines are joined with bare "\n" in the order host, date, request line, which is the
            // order named in the headers field below.
            string signatureText = $"host: {uri.Host}\ndate: {date}\n{requestLine}";

            HMAC hmacsha256 = HMAC.Create("System.Security.Cryptography.HMACSHA256");

            hmacsha256.Key = Encoding.UTF8.GetBytes(apiSecret);

            byte[] hashBytes = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(signatureText));

            string signature = Convert.ToBase64String(hashBytes);

            string authorization =
                $"hmac username=\"{apiKey}\", algorithm=\"hmac-sha256\", headers=\"host date request-line\", signature=\"{signature}\"";

            // The authorization string is Base64-encoded as a whole, on top of the Base64
            // signature it contains.
            string authorization_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));

            // An http host maps to ws and any other scheme to wss, so the https host above gives
            // wss with its port and path kept.
            var urlBuilder = new UriBuilder
            {
                Scheme = uri.Scheme == "http" ? "ws" : "wss",
                Host = uri.Host,
                Port = uri.Port,
                Path = uri.AbsolutePath,
                Query =
                    $"authorization={authorization_base64}&date={date}&host={uri.Host}"
            };
            return urlBuilder.ToString();

        }
    }
}
