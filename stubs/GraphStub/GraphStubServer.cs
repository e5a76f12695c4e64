// Stand-in for Microsoft Graph (v1.0), its token endpoint and the connectivity check, serving a
// tenant data file (see tenant.json) on 127.0.0.1. It serves only the calls the project makes, and
// does the work on the data: paging with $top and @odata.nextLink, channel message delta links,
// lastModifiedDateTime filters, ranged downloads, 401 without a token it issued, 404 for unknown ids.
// The data file is read again on every request, so it can change between runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace GraphStub
{
    public class GraphStubServer : IDisposable
    {
        private readonly string _dataFile;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Issued tokens are kept for as long as the server runs and never expire, even though the
        /// token reply states expires_in 3599. Access tokens from the Microsoft identity platform
        /// stop being accepted once they expire.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>Raised after each request with its method and path, before the answer is sent.</summary>
        public event Action<string, string> RequestServed;

        public string Root { get; }

        public GraphStubServer(string dataFile, int port)
        {
            _dataFile = Path.GetFullPath(dataFile);
            Root = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Root + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    Task.Run(() => { try { Handle(ctx); } catch (Exception e) { Console.WriteLine(e); } });
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private sealed class Reply
        {
            public int Status = 200;
            public byte[] Body = Array.Empty<byte>();
            public string ContentType = "application/json";
            public string ContentRange;
        }

        private void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            string[] path = ctx.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            try
            {
                JsonObject data = JsonNode.Parse(File.ReadAllText(_dataFile)).AsObject();
                reply = Route(ctx.Request, path, data);
            }
            catch (Exception ex)
            {
                reply = Error(500, "InternalServerError", ex.Message);
            }
            RequestServed?.Invoke(ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery);
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                if (reply.ContentRange != null) ctx.Response.AddHeader("Content-Range", reply.ContentRange);
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                ctx.Response.Close();
            }
            catch (HttpListenerException) { }
        }

        private Reply Route(HttpListenerRequest req, string[] p, JsonObject data)
        {
            if (p.Length == 1 && p[0] == "generate_204")
                return new Reply { Status = 204 };
            if (req.HttpMethod == "POST" && p.Length == 4 && p[1] == "oauth2" && p[3] == "token")
                return IssueToken(req, p[0], data);
            if (p.Length == 2 && p[0] == "download")
                return Download(req, FindFile(data, f => (string)f["id"] == p[1]));
            if (p.Length == 0 || p[0] != "v1.0")
                return Error(404, "NotFound", "Unknown path.");

            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_tokens.ContainsKey(auth.Substring(7)))
                return Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");

            var q = req.QueryString;
            string[] r = p.Skip(1).ToArray();
            string Seg(int i) => i < r.Length ? r[i] : null;

            switch (Seg(0))
            {
                case "domains" when r.Length == 1:
                    return Page(req, data["domains"].AsArray().ToList());
                // This lists only the teams in the data file, each marked as a Team, and it
                // ignores $filter and $select. Graph's /groups lists every group in the tenant.
                case "groups" when r.Length == 1:
                    return Page(req, Teams(data).Select(t => (JsonNode)new JsonObject
                    {
                        ["id"] = (string)t["id"],
                        ["displayName"] = (string)t["displayName"],
                        ["resourceProvisioningOptions"] = new JsonArray("Team")
                    }).ToList());
                case "users" when r.Length == 1:
                    var users = data["users"].AsArray().ToList();
                    string filter = q["$filter"];
                    // Only a filter of the form userPrincipalName eq '...' is applied here. Any
                    // other $filter is ignored and the whole user list is paged, whereas Graph
                    // evaluates other filter expressions.
                    if (filter != null && filter.StartsWith("userPrincipalName eq '"))
                    {
                        string upn = filter.Substring(22).TrimEnd('\'').Replace("''", "'");
                        users = users.Where(u => string.Equals((string)u["userPrincipalName"], upn, StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                    return Page(req, users);
                case "users":
                    var user = FindUser(data, Seg(1));
                    if (user == null) return Error(404, "Request_ResourceNotFound", $"User '{Seg(1)}' does not exist.");
                    if (r.Length == 2) return Json(200, user.DeepClone());
                    if (r.Length == 3 && Seg(2) == "joinedTeams")
                        return Page(req, Teams(data).Where(t => IsMember(t["members"], user))
                            .Select(t => (JsonNode)new JsonObject { ["id"] = (string)t["id"], ["displayName"] = (string)t["displayName"] }).ToList());
                    if (r.Length == 3 && Seg(2) == "chats")
                        return Page(req, Chats(data).Where(c => IsMember(c["members"], user)).Select(c => ChatView(c, data)).ToList());
                    break;
                case "teams":
                    return TeamRoute(req, r, data);
                case "chats":
                    return ChatRoute(req, r, data);
                case "shares" when r.Length >= 3 && Seg(2) == "driveItem":
                    JsonNode file = FindFile(data, f => (string)f["webUrl"] == DecodeSharingUrl(Seg(1)));
                    if (file == null) return Error(404, "itemNotFound", "The sharing link is not valid.");
                    if (r.Length == 4 && Seg(3) == "content") return Download(req, file);
                    if (r.Length == 3)
                        return Json(200, new JsonObject
                        {
                            ["id"] = (string)file["id"],
                            ["name"] = (string)file["name"],
                            ["size"] = Encoding.UTF8.GetByteCount((string)file["content"]),
                            ["parentReference"] = new JsonObject { ["driveId"] = (string)file["driveId"] },
                            ["@microsoft.graph.downloadUrl"] = $"{Root}/download/{Uri.EscapeDataString((string)file["id"])}"
                        });
                    break;
            }
            return Error(404, "NotFound", "Resource not found.");
        }

        private Reply TeamRoute(HttpListenerRequest req, string[] r, JsonObject data)
        {
            JsonNode team = Teams(data).FirstOrDefault(t => (string)t["id"] == r.ElementAtOrDefault(1));
            if (team == null) return Error(404, "NotFound", $"Team '{r.ElementAtOrDefault(1)}' not found.");
            if (r.Length == 3 && r[2] == "channels")
                return Page(req, team["channels"].AsArray().Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string)c["id"],
                    ["displayName"] = (string)c["displayName"],
                    ["membershipType"] = (string)c["membershipType"] ?? "standard"
                }).ToList());
            JsonNode channel = team["channels"].AsArray().FirstOrDefault(c => (string)c["id"] == r.ElementAtOrDefault(3));
            if (r.Length < 5 || r[2] != "channels" || channel == null)
                return Error(404, "NotFound", $"Channel '{r.ElementAtOrDefault(3)}' not found.");
            if (r.Length == 5 && r[4] == "tabs")
                return Page(req, channel["tabs"]?.AsArray().ToList() ?? new List<JsonNode>());
            var roots = channel["messages"]?.AsArray().ToList() ?? new List<JsonNode>();
            if (r.Length == 5 && r[4] == "messages")
                return Page(req, roots.Select(MessageView).ToList());
            if (r.Length == 6 && r[4] == "messages" && r[5] == "delta")
                return Delta(req, roots, $"{Root}/v1.0/teams/{r[1]}/channels/{r[3]}/messages/delta");
            JsonNode root = roots.FirstOrDefault(m => (string)m["id"] == r.ElementAtOrDefault(5));
            if (root == null) return Error(404, "NotFound", $"Message '{r.ElementAtOrDefault(5)}' not found.");
            if (r.Length == 7 && r[6] == "replies")
                return Page(req, root["replies"]?.AsArray().Select(MessageView).ToList() ?? new List<JsonNode>());
            return Error(404, "NotFound", "Resource not found.");
        }

        private Reply ChatRoute(HttpListenerRequest req, string[] r, JsonObject data)
        {
            JsonNode chat = Chats(data).FirstOrDefault(c => (string)c["id"] == r.ElementAtOrDefault(1));
            if (chat == null) return Error(404, "NotFound", $"Chat '{r.ElementAtOrDefault(1)}' not found.");
            if (r.Length == 2) return Json(200, ChatView(chat, data));
            if (r.Length == 3 && r[2] == "tabs")
                return Page(req, chat["tabs"]?.AsArray().ToList() ?? new List<JsonNode>());
            var messages = chat["messages"]?.AsArray().ToList() ?? new List<JsonNode>();
            if (r.Length == 3 && r[2] == "messages")
            {
                string filter = req.QueryString["$filter"];
                // Only lastModifiedDateTime gt is understood. Any other $filter on chat messages
                // is ignored here.
                if (filter != null && filter.StartsWith("lastModifiedDateTime gt "))
                {
                    DateTimeOffset since = DateTimeOffset.Parse(filter.Substring(24));
                    messages = messages.Where(m => Modified(m) > since).ToList();
                }
                // Graph lists chat messages newest first.
                return Page(req, messages.OrderByDescending(Created).Select(MessageView).ToList());
            }
            JsonNode message = messages.FirstOrDefault(m => (string)m["id"] == r.ElementAtOrDefault(3));
            if (message == null) return Error(404, "NotFound", $"Message '{r.ElementAtOrDefault(3)}' not found.");
            if (r.Length == 4) return Json(200, MessageView(message));
            JsonNode hosted = message["hostedContents"]?.AsArray().FirstOrDefault(h => (string)h["id"] == r.ElementAtOrDefault(5));
            if (r.Length == 7 && r[4] == "hostedContents" && r[6] == "$value" && hosted != null)
                return new Reply { Body = Convert.FromBase64String((string)hosted["contentBytes"]), ContentType = (string)hosted["contentType"] ?? "image/png" };
            return Error(404, "NotFound", "Resource not found.");
        }

        private Reply IssueToken(HttpListenerRequest req, string tenant, JsonObject data)
        {
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            bool tenantKnown = tenant == (string)data["tenantId"]
                || data["domains"].AsArray().Any(d => (string)d["id"] == tenant);
            if (!tenantKnown)
                return Json(400, new JsonObject { ["error"] = "invalid_request", ["error_description"] = $"Tenant '{tenant}' not found." });
            if (form["grant_type"] != "client_credentials" || form["client_id"] != (string)data["clientId"]
                || form["client_secret"] != (string)data["clientSecret"])
                return Json(401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "The client id or client secret is not valid for this tenant." });
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            _tokens[token] = true;
            return Json(200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = token });
        }

        /// <summary>
        /// Root messages changed after the delta token, oldest change first. The last page carries a
        /// deltaLink whose token is the newest change served, so the next call returns only later changes.
        /// </summary>
        private Reply Delta(HttpListenerRequest req, List<JsonNode> roots, string baseUrl)
        {
            string token = req.QueryString["$deltatoken"];
            // The delta token is the UTC tick count of the newest change served, parsed back as a
            // number. Graph's delta tokens are opaque strings.
            DateTimeOffset since = token == null ? DateTimeOffset.MinValue : new DateTimeOffset(long.Parse(token), TimeSpan.Zero);
            var changed = roots.Where(m => Modified(m) > since).OrderBy(Modified).ToList();
            int skip = int.Parse(req.QueryString["$skiptoken"] ?? "0");
            int top = PageSize(req);
            var page = new JsonObject { ["value"] = new JsonArray(changed.Skip(skip).Take(top).Select(MessageView).ToArray()) };
            string tokenPart = token == null ? "" : $"$deltatoken={token}&";
            if (skip + top < changed.Count)
                page["@odata.nextLink"] = $"{baseUrl}?{tokenPart}$skiptoken={skip + top}";
            else
            {
                DateTimeOffset newest = changed.Count > 0 ? Modified(changed.Last()) : since;
                page["@odata.deltaLink"] = $"{baseUrl}?$deltatoken={newest.UtcTicks}";
            }
            return Json(200, page);
        }

        /// <summary>
        /// One page of items: $top asks for a size, capped by the data file's maxPageSize; the
        /// nextLink repeats the request with a $skiptoken offset.
        /// </summary>
        private Reply Page(HttpListenerRequest req, List<JsonNode> items)
        {
            // The $skiptoken is a plain item offset. For example, with 120 items and a page size
            // of 50, the second page is requested with $skiptoken=50 and the third with 100, and
            // the third page carries no nextLink. Graph's skip tokens are opaque values that
            // clients only follow, never build.
            int skip = int.Parse(req.QueryString["$skiptoken"] ?? "0");
            int top = PageSize(req);
            var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).Select(i => i.DeepClone()).ToArray()) };
            if (skip + top < items.Count)
            {
                var query = HttpUtility.ParseQueryString(req.Url.Query);
                query["$skiptoken"] = (skip + top).ToString();
                string next = string.Join("&", query.AllKeys.Select(k => $"{k}={Uri.EscapeDataString(query[k])}"));
                page["@odata.nextLink"] = $"{Root}{req.Url.AbsolutePath}?{next}";
            }
            return Json(200, page);
        }

        private int PageSize(HttpListenerRequest req)
        {
            int max = (int?)JsonNode.Parse(File.ReadAllText(_dataFile))["maxPageSize"] ?? 50;
            return int.TryParse(req.QueryString["$top"], out int top) ? Math.Min(top, max) : max;
        }

        private static Reply Download(HttpListenerRequest req, JsonNode file)
        {
            if (file == null) return Error(404, "itemNotFound", "The item does not exist.");
            byte[] content = Encoding.UTF8.GetBytes((string)file["content"]);
            string range = req.Headers["Range"];
            if (range == null || !range.StartsWith("bytes="))
                return new Reply { Body = content, ContentType = "application/octet-stream" };
            string[] bounds = range.Substring(6).Split('-');
            long from = long.Parse(bounds[0]);
            long to = bounds[1] == "" ? content.Length - 1 : Math.Min(long.Parse(bounds[1]), content.Length - 1);
            return new Reply
            {
                Status = 206,
                Body = content.Skip((int)from).Take((int)(to - from + 1)).ToArray(),
                ContentType = "application/octet-stream",
                ContentRange = $"bytes {from}-{to}/{content.Length}"
            };
        }

        private static JsonNode ChatView(JsonNode chat, JsonObject data)
        {
            var members = new JsonArray();
            foreach (var id in chat["members"].AsArray())
            {
                JsonNode u = FindUser(data, (string)id);
                members.Add(new JsonObject
                {
                    ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
                    ["id"] = $"{chat["id"]}_{id}",
                    ["displayName"] = (string)u?["displayName"],
                    ["userId"] = (string)u?["id"] ?? (string)id,
                    ["email"] = (string)u?["mail"]
                });
            }
            return new JsonObject
            {
                ["id"] = (string)chat["id"],
                ["topic"] = (string)chat["topic"],
                ["chatType"] = (string)chat["chatType"],
                ["members"] = members
            };
        }

        /// <summary>The message as Graph shows it: stored replies and hosted contents are served apart.</summary>
        private static JsonNode MessageView(JsonNode message)
        {
            var view = message.DeepClone().AsObject();
            view.Remove("replies");
            view.Remove("hostedContents");
            if (view["lastModifiedDateTime"] == null) view["lastModifiedDateTime"] = (string)view["createdDateTime"];
            return view;
        }

        private static DateTimeOffset Created(JsonNode m) => DateTimeOffset.Parse((string)m["createdDateTime"]);

        private static DateTimeOffset Modified(JsonNode m) =>
            DateTimeOffset.Parse((string)m["lastModifiedDateTime"] ?? (string)m["createdDateTime"]);

        private static IEnumerable<JsonNode> Teams(JsonObject data) => data["teams"]?.AsArray() ?? new JsonArray();

        private static IEnumerable<JsonNode> Chats(JsonObject data) => data["chats"]?.AsArray() ?? new JsonArray();

        /// <summary>A user is found by id, mail or user principal name, as Graph accepts either.</summary>
        private static JsonNode FindUser(JsonObject data, string key) =>
            data["users"].AsArray().FirstOrDefault(u => new[] { "id", "mail", "userPrincipalName" }
                .Any(f => string.Equals((string)u[f], key, StringComparison.OrdinalIgnoreCase)));

        private static bool IsMember(JsonNode members, JsonNode user) =>
            members?.AsArray().Any(m => (string)m == (string)user["id"]) == true;

        private static JsonNode FindFile(JsonObject data, Func<JsonNode, bool> match) =>
            data["files"]?.AsArray().FirstOrDefault(match);

        /// <summary>Reverses the "u!" + unpadded base64url encoding of a sharing URL.</summary>
        private static string DecodeSharingUrl(string encoded)
        {
            if (encoded == null || !encoded.StartsWith("u!")) return null;
            string b64 = encoded.Substring(2).Replace('_', '/').Replace('-', '+');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }

        private static Reply Json(int status, JsonNode body) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(body.ToJsonString()) };

        private static Reply Error(int status, string code, string message) =>
            Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
    }
}
