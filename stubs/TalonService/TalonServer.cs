// Stand-in for the compensation web service: answers getTalon24 and setTalon24 from cards.json,
// kept in memory for the life of the process, and prints each request on one line.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading.Tasks;

namespace TalonService
{
    public class TalonServer : IDisposable
    {
        private const string Compensation = "Компенсация";
        // Cyrillic names stay readable in the answers and the request lines.
        private static readonly JsonSerializerOptions _jsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

        private readonly JsonArray _cards;
        private readonly HttpListener _listener = new();

        public TalonServer(string cardsFile)
        {
            _cards = JsonNode.Parse(File.ReadAllText(cardsFile)).AsArray();
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// The card's entries, or null for an unknown card.
        /// </summary>
        public JsonArray FindEntries(string fcard, string ncard)
        {
            var card = _cards.FirstOrDefault(c => c["fcard"].ToString() == fcard && c["ncard"].ToString() == ncard);
            return card?["kompes"].AsArray();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                var request = context.Request;
                var answer = request.HttpMethod == "POST" ? Answer(request.Url.AbsolutePath, request.QueryString) : null;
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {answer ?? "404"}");
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes(answer ?? string.Empty);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private string Answer(string path, System.Collections.Specialized.NameValueCollection query)
        {
            var entries = FindEntries(query["fcard"], query["ncard"]);
            switch (path)
            {
                case "/getTalon24":
                    var kompes = entries?.Where(e => e["Vid"].ToString() == query["Vid"]).Select(e => e.DeepClone()).ToArray() ?? Array.Empty<JsonNode>();
                    return new JsonObject { ["kompes"] = new JsonArray(kompes) }.ToJsonString(_jsonOptions);
                case "/setTalon24":
                    var entry = entries?.FirstOrDefault(e => e["Vid"].ToString() == query["Vid"] && (string)e["name"] == Compensation);
                    return new JsonObject { ["error"] = Charge(entry, query["Kol"], query["amcom"]) ? 0 : -1 }.ToJsonString(_jsonOptions);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Kol=1 charges one compensation, Kol=-1 refunds one earlier charge.
        /// </summary>
        private static bool Charge(JsonNode entry, string kol, string amcom)
        {
            if (entry == null)
                return false;
            var left = (int)entry["Kol"];
            var charged = (int)entry["Fact"];
            if (kol == "1" && left > 0 && int.TryParse(amcom, out var sum) && sum <= (int)entry["AMCOM"])
            {
                entry["Kol"] = left - 1;
                entry["Fact"] = charged + 1;
                return true;
            }
            if (kol == "-1" && charged > 0)
            {
                entry["Kol"] = left + 1;
                entry["Fact"] = charged - 1;
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
