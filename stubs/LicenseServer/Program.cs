// A stand-in for the ElraTro licence server. It listens on http://127.0.0.1:<port>/ (the port is
// its one argument), reads each request the way LicenseApiClient and RecoveryApi send it, and
// refuses every one of them. It issues no licence, no recovery grant and no key, ever.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElraTro.Stubs.LicenseServer
{
    public static class Program
    {
        private const string Self = "this is a stand-in for the licence server and it issues nothing";

        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: LicenseServer <port>   (listens on 127.0.0.1:<port>)");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException ex)
            {
                Console.Error.WriteLine($"Cannot listen on 127.0.0.1:{port}: {ex.Message}");
                return 1;
            }

            // The test support waits for this line before it hands out the URL.
            Console.WriteLine($"Licence server stand-in listening on http://127.0.0.1:{port}/ (it refuses every request)");
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            int status;
            string body;
            string contentType = "application/json";
            try
            {
                if (!IsEndpoint(path))
                {
                    (status, body, contentType) = (404, "Not found: " + path, "text/plain");
                }
                else
                {
                    // The clients post their request object as JSON.
                    JsonObject request;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        request = (JsonObject)JsonNode.Parse(reader.ReadToEnd())!;
                    status = 403;
                    body = Refuse(path, Reason(path, request)).ToJsonString();
                }
            }
            catch (Exception ex)
            {
                (status, body, contentType) = (500, "Stand-in failure: " + ex.Message, "text/plain");
            }

            Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static bool IsEndpoint(string path) => path switch
        {
            "/api/activate" or "/api/trial" or "/api/refresh" or "/api/deactivate" or
            "/api/checkin" or "/api/support" or "/api/recovery" => true,
            _ => false,
        };

        /// <summary>The refusal in the shape each endpoint's client reads.</summary>
        private static JsonObject Refuse(string path, string reason) => path switch
        {
            // CheckInResponse: a status marks a real answer; ok false blocks.
            "/api/checkin" => new JsonObject { ["ok"] = false, ["revoked"] = false, ["status"] = "refused", ["message"] = reason },
            // SupportResponse: ok false with an error.
            "/api/support" => new JsonObject { ["ok"] = false, ["error"] = reason },
            // LicenseResponse and RecoveryResponse: an error, never a licence or a grant.
            _ => new JsonObject { ["error"] = reason },
        };

        private static string Reason(string path, JsonObject request)
        {
            var machine = MachineOf(request["machine"]);
            switch (path)
            {
                case "/api/activate":
                    var key = Text(request["licenseKey"]);
                    return key.Length == 0
                        ? $"No licence key was sent from {machine}; {Self}."
                        : $"The licence key {key} was not activated on {machine}: {Self}.";
                case "/api/trial":
                    return $"No trial was started on {machine}: {Self}.";
                case "/api/refresh":
                    return $"The licence {LicenseOf(request["license"])} was not refreshed for {machine}: {Self}.";
                case "/api/deactivate":
                    return $"The licence {LicenseOf(request["license"])} was not released from {machine}: {Self}.";
                case "/api/checkin":
                    var product = Text(request["product"]);
                    var version = Text(request["appVersion"]);
                    return $"The licence {LicenseOf(request["license"])} of {(product.Length == 0 ? "an unnamed product" : product)}" +
                           $"{(version.Length == 0 ? "" : " " + version)} on {machine} is not confirmed: {Self}.";
                case "/api/support":
                    var action = Text(request["action"]);
                    return $"The support request '{(action.Length == 0 ? "(no action)" : action)}' for the licence {LicenseOf(request["license"])}" +
                           $" was not taken: {Self}.";
                default: // "/api/recovery"
                    var purpose = Text(request["purpose"]);
                    var method = Text(request["method"]);
                    return $"Access ({(purpose.Length == 0 ? "no purpose named" : purpose)}{(method.Length == 0 ? "" : ", by " + method)})" +
                           $" was not recovered for the licence {LicenseOf(request["license"])} on {machine}: {Self}.";
            }
        }

        private static string Text(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue<string>(out var s) ? s.Trim() : string.Empty;

        private static string MachineOf(JsonNode? machine)
        {
            if (machine is not JsonObject m) return "an unnamed machine";
            var name = Text(m["name"]);
            var hashes = m["hashes"] is JsonArray a ? a.Count : 0;
            return $"{(name.Length == 0 ? "an unnamed machine" : name)} ({hashes} machine hash{(hashes == 1 ? "" : "es")})";
        }

        /// <summary>
        /// Names the licence a signed envelope carries, read from its payload (base64 JSON of the
        /// licence info). The signature is not checked: this stand-in holds no key.
        /// </summary>
        private static string LicenseOf(JsonNode? license)
        {
            if (license is not JsonObject envelope) return "(none sent)";
            var payload = Text(envelope["payload"]);
            if (payload.Length == 0) return "(an empty envelope)";
            try
            {
                if (JsonNode.Parse(Convert.FromBase64String(payload)) is JsonObject info)
                {
                    var key = Text(info["licenseKey"]);
                    var id = Text(info["licenseId"]);
                    if (key.Length > 0) return key;
                    if (id.Length > 0) return id;
                    return "(a payload naming no licence)";
                }
            }
            catch (FormatException) { }
            catch (JsonException) { }
            return "(an unreadable payload)";
        }
    }
}
