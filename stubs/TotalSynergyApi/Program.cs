// Stand-in for the Total Synergy web API: issues tokens and serves one organisation's data from data.json on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TotalSynergyApi
{
    public class TotalSynergyApiServer
    {
        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _access_tokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _refresh_tokens = new ConcurrentDictionary<string, bool>();

        public static void Main(string[] args)
        {
            string data_file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            new TotalSynergyApiServer(int.Parse(args[0]), data_file);
            Console.WriteLine("Total Synergy stand-in API listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public TotalSynergyApiServer(int port, string data_file)
        {
            _data = JObject.Parse(File.ReadAllText(data_file));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = _listener.GetContext();
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string org_path = "/Organisation/" + _data["organisation"] + "/";
            int status = 200;
            JToken body = null;
            if (request.HttpMethod == "POST" && (path == "/auth/token" || path == "/auth/refresh"))
            {
                JObject token_request = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                bool keys_valid = (string)token_request["publicKey"] == (string)_data["publicKey"] && (string)token_request["privateKey"] == (string)_data["privateKey"];
                bool grant_valid = path == "/auth/token"
                    ? _data["requestCodes"].Values<string>().Contains((string)token_request["code"])
                    : _refresh_tokens.TryRemove((string)token_request["refreshToken"] ?? "", out _);
                if (keys_valid && grant_valid)
                    body = IssueToken();
                else
                    status = 401;
            }
            else if (!_access_tokens.ContainsKey(request.Headers["access-token"] ?? ""))
            {
                status = 401;
            }
            else if (!path.StartsWith(org_path))
            {
                status = 404;
            }
            else
            {
                var query = request.QueryString;
                JToken[] contacts = _data["contacts"].ToArray();
                switch (path.Substring(org_path.Length))
                {
                    case "Projects":
                        DateTime updated_after = query["UpdatedDate"] == null ? DateTime.MinValue : DateTime.Parse(query["UpdatedDate"], CultureInfo.InvariantCulture);
                        body = Page(_data["projects"].Where(p => (DateTime)p["updatedDate"] >= updated_after), query["page"]);
                        break;
                    case "Contacts":
                        body = Page(contacts.Where(c => query[ContactKind(c)] == "true"), query["page"]);
                        break;
                    case "Contacts/GetContact":
                        body = contacts.FirstOrDefault(c => (string)c["id"] == query["ContactId"]);
                        break;
                    case "Notes":
                        body = Page(_data["notes"].Where(n => (string)n["projectId"] == query["ProjectId"]), query["page"]);
                        break;
                    case "CustomFields":
                        body = Page(_data["customFields"].Where(f => query["ActiveId"] != "1" || (bool)f["isActive"]), query["page"]);
                        break;
                }
                if (body == null)
                    status = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body?.ToString(Formatting.None) ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject IssueToken()
        {
            string access_token = Guid.NewGuid().ToString("N");
            string refresh_token = Guid.NewGuid().ToString("N");
            _access_tokens[access_token] = true;
            _refresh_tokens[refresh_token] = true;
            return new JObject
            {
                ["accessToken"] = access_token,
                ["refreshToken"] = refresh_token,
                ["expiry"] = DateTime.UtcNow.AddMinutes((int)_data["tokenMinutes"])
            };
        }

        private static string ContactKind(JToken contact)
        {
            if ((string)contact["typeDisplay"] == "Company")
                return "ShowCompany";
            if ((bool?)contact["isStaff"] == true)
                return "ShowStaff";
            return string.IsNullOrEmpty((string)contact["parentContactID"]) ? "ShowIndividual" : "ShowPersonnel";
        }

        private JObject Page(IEnumerable<JToken> items, string page_param)
        {
            JToken[] all = items.ToArray();
            int page_size = (int)_data["pageSize"];
            int page = int.Parse(page_param ?? "1");
            int total_pages = Math.Max(1, (all.Length + page_size - 1) / page_size);
            return new JObject
            {
                ["items"] = new JArray(all.Skip((page - 1) * page_size).Take(page_size)),
                ["currentPage"] = page,
                ["pageSize"] = page_size,
                ["totalItems"] = all.Length,
                ["totalPages"] = total_pages,
                ["hasNext"] = page < total_pages
            };
        }
    }
}
