// Stand-in for the Biz (loyalty) server: a small HTTP server on 127.0.0.1 answering the two
// requests the plug-in makes, the update info for one CrmId and the installer download in ranges.
// Start: mono BizServer.exe --port 8780 --crm-id 1001 --installer <file> --time 2026-12-13T09:00:00Z
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Brarovo.Front.Api.LoyaltyPosAssistant.Models;

namespace Brarovo.BizServer
{
    public sealed class BizServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly int crmId;
        private readonly string installerPath;
        private readonly DateTime utcTimeToUpdate;

        public BizServer(int port, int crmId, string installerPath, DateTime utcTimeToUpdate)
        {
            this.crmId = crmId;
            this.installerPath = installerPath;
            this.utcTimeToUpdate = utcTimeToUpdate;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public static void Main(string[] args)
        {
            string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).First();
            using (new BizServer(
                int.Parse(Option("--port")),
                int.Parse(Option("--crm-id")),
                Option("--installer"),
                DateTime.Parse(Option("--time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)))
            {
                Console.WriteLine("Biz server stand-in listening; press Enter to stop.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            switch (request.Url.AbsolutePath)
            {
                case "/api/0/synchronize/getPosUpdateInfo":
                    if (request.QueryString["crmId"] == crmId.ToString(CultureInfo.InvariantCulture))
                    {
                        WriteJson(response, HttpStatusCode.OK, new PosUpdateInfo { Signature = Sha256Hex(installerPath), UtcTimeToUpdate = utcTimeToUpdate });
                    }
                    else
                    {
                        WriteJson(response, HttpStatusCode.NotFound, new PosUpdateError
                        {
                            ErrorCode = "UnknownCrmId",
                            Message = "No restaurant with this CrmId.",
                            Description = $"crmId={request.QueryString["crmId"]}",
                            HttpStatusCode = (int)HttpStatusCode.NotFound
                        });
                    }
                    break;
                case "/en-GB/About/DownloadPosInstaller":
                    WriteInstaller(request, response);
                    break;
                default:
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    break;
            }
        }

        private void WriteInstaller(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] installer = File.ReadAllBytes(installerPath);
            long from = 0;
            long to = installer.Length - 1;
            string rangeHeader = request.Headers["Range"];
            if (rangeHeader != null)
            {
                RangeItemHeaderValue range = RangeHeaderValue.Parse(rangeHeader).Ranges.Single();
                from = range.From ?? 0;
                to = Math.Min(range.To ?? to, to);
                if (from > to)
                {
                    response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.AddHeader("Content-Range", $"bytes */{installer.Length}");
                    return;
                }

                response.StatusCode = (int)HttpStatusCode.PartialContent;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{installer.Length}");
            }

            response.ContentType = "application/octet-stream";
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(installer, (int)from, (int)(to - from + 1));
        }

        private static void WriteJson<T>(HttpListenerResponse response, HttpStatusCode statusCode, T body)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(body);
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json";
            response.ContentLength64 = json.Length;
            response.OutputStream.Write(json, 0, json.Length);
        }

        private static string Sha256Hex(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
            }
        }
    }
}
