using System;
using System.Threading.Tasks;
using Microsoft.WindowsAPIDecodePack;

namespace Example
{
    /// <summary>
    /// Recognizes a 16 kHz 16-bit mono PCM file: PCMFILE LANG APPID APIKEY APISECRET [DWA] [URL], with the
    /// credentials in the form that Run decodes. Run waits for Enter before it collects the result.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            if (args.Length > 6) { Start.hostUrl = args[6]; }
            string result = await Start.Run(args[0], args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : "yes");
            Console.WriteLine(result);
        }
    }
}
