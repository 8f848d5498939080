// The IR database's routes: brands, a brand's types, models, and code sets read from
// Data/irdb/codesets.json. The code routes answer only with a key issued by the key service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Services
{
    public partial class IrDatabaseService
    {
        private JObject _database;

        private JObject Database
        {
            get { return _database ?? (_database = JObject.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "irdb", "codesets.json")))); }
        }

        private partial bool HandleDatabase(HttpListenerContext context)
        {
            var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length < 2 || segments[0] != "api" || context.Request.HttpMethod != "GET")
            {
                return false;
            }

            if (segments.Length == 2 && segments[1] == "status")
            {
                ReplyJson(context, 200, new { online = true });
                return true;
            }

            if (segments[1] == "brands")
            {
                ReplyBrands(context, segments);
                return true;
            }

            if (segments[1] == "codesets" && segments.Length >= 3)
            {
                ReplyCodeset(context, segments);
                return true;
            }

            return false;
        }

        // /api/brands, /api/brands/{brand}/types, /api/brands/{brand}/types/{type}/models
        private void ReplyBrands(HttpListenerContext context, string[] segments)
        {
            var brands = (JArray)Database["brands"];
            if (segments.Length == 2)
            {
                ReplyJson(context, 200, brands.Select(b => new { Name = (string)b["name"] }));
                return;
            }

            var brand = brands.FirstOrDefault(b => (string)b["name"] == segments[2]);
            if (brand == null || segments.Length < 4 || segments[3] != "types")
            {
                ReplyJson(context, 404, new { message = "No such brand: " + segments[2] });
                return;
            }

            if (segments.Length == 4)
            {
                ReplyJson(context, 200, brand["types"].Select(t => new { Brand = (string)brand["name"], Type = (string)t["type"] }));
                return;
            }

            var type = brand["types"].FirstOrDefault(t => (string)t["type"] == segments[4]);
            if (type == null || segments.Length != 6 || segments[5] != "models")
            {
                ReplyJson(context, 404, new { message = "No such type: " + segments[4] });
                return;
            }

            ReplyJson(context, 200, type["models"].Select(m => new
            {
                Id = (string)m["id"],
                Name = (string)m["name"],
                Brand = (string)brand["name"],
                Type = (string)type["type"],
                Notes = (string)m["notes"]
            }));
        }

        // /api/codesets/{id}, /api/codesets/{id}/functions, /api/codesets/{id}/functions/{function}
        private void ReplyCodeset(HttpListenerContext context, string[] segments)
        {
            var codes = (JArray)Database["codesets"][segments[2]];
            if (codes == null)
            {
                ReplyJson(context, 404, new { message = "No such code set: " + segments[2] });
                return;
            }

            if (segments.Length == 4 && segments[3] == "functions")
            {
                ReplyJson(context, 200, codes.Select(c => new { FunctionName = (string)c["Function"] }));
                return;
            }

            if (!IsIssuedKey(context.Request.Headers["X-Api-Key"]))
            {
                ReplyJson(context, 401, new { message = "A key from the key service is required." });
                return;
            }

            if (segments.Length == 3)
            {
                Reply(context, 200, codes.ToString());
                return;
            }

            var code = segments.Length == 5 && segments[3] == "functions" ? codes.FirstOrDefault(c => (string)c["Function"] == segments[4]) : null;
            if (code == null)
            {
                ReplyJson(context, 404, new { message = "No such function." });
                return;
            }

            Reply(context, 200, code.ToString());
        }
    }
}
