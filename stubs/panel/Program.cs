// Stand-in for the IPTV panel (Xtream-style player_api.php and the stream addresses) and for the
// device-verification server (device.php). It serves catalogue.json and answers every stream with
// sample.ts, both beside the program. The device check always answers "blocked": it is a licence
// check, and the stand-in never grants it. On the same port it also stands in for the TMDB API
// (the calls TmdbService makes, under /3/, computed from the catalogue's "tmdb" part; the key is
// not checked) and for the speed-test server (/__down?bytes=N, /__up). Point the app at it with
// the settings TmdbApiUrl (http://127.0.0.1:8080/3), SpeedTestUrl (http://127.0.0.1:8080) and
// SpeedTestPingAddress (127.0.0.1). Usage: dotnet run --project stubs/panel -- 8080
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
PanelServer.Start(port);
Console.WriteLine($"Stand-in panel on http://127.0.0.1:{port} (user demo / demo); Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);

public static class PanelServer
{
    static readonly string Catalogue = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
    static readonly byte[] Clip = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample.ts"));

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(ctx));
            }
        });
        return listener;
    }

    static void Handle(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            var seg = path.Trim('/').Split('/');
            var cat = JsonNode.Parse(Catalogue)!;
            if (path == "/device.php")
                Send(ctx, 200, "{\"status\":\"blocked\"}");
            else if (path == "/player_api.php")
                Api(ctx, cat, ctx.Request.QueryString);
            else if (seg[0] is "live" or "movie" or "series" or "timeshift" && seg.Length == (seg[0] == "timeshift" ? 6 : 4)
                     && User(cat, Uri.UnescapeDataString(seg[1]), Uri.UnescapeDataString(seg[2])) != null)
                Send(ctx, 200, Clip, "video/mp2t");
            else if (seg[0] == "3" && Tmdb(cat["tmdb"]!, seg[1..], ctx.Request.QueryString["query"] ?? "") is JsonNode answer)
                Send(ctx, 200, answer.ToJsonString());
            else if (path == "/__down")
                Send(ctx, 200, new byte[int.Parse(ctx.Request.QueryString["bytes"] ?? "0")], "application/octet-stream");
            else if (path == "/__up" && ctx.Request.HttpMethod == "POST")
            {
                ctx.Request.InputStream.CopyTo(Stream.Null);
                Send(ctx, 200, "{}");
            }
            else
                Send(ctx, 404, "{}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            ctx.Response.Abort();
        }
    }

    static JsonNode? User(JsonNode cat, string? username, string? password) =>
        cat["users"]!.AsArray().FirstOrDefault(u => u!["username"]!.ToString() == username && u["password"]!.ToString() == password);

    static void Api(HttpListenerContext ctx, JsonNode cat, NameValueCollection q)
    {
        var action = q["action"];
        if (User(cat, q["username"], q["password"]) == null)
        {
            Send(ctx, action == null ? 200 : 401, "{\"user_info\":{\"auth\":0}}");
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        JsonNode? body = action switch
        {
            null => Login(q["username"]!, q["password"]!, ctx.Request.Url!.Port, now),
            "get_live_categories" or "get_vod_categories" or "get_series_categories" or "get_vpn_servers" => cat[action[4..]],
            "get_live_streams" or "get_vod_streams" or "get_series" => new JsonArray(cat[action[4..]]!.AsArray()
                .Where(s => q["category_id"] == null || s!["category_id"]!.ToString() == q["category_id"]).Select(s => s!.DeepClone()).ToArray()),
            "get_vod_info" => cat["vod_info"]![q["vod_id"] ?? ""],
            "get_series_info" => cat["series_info"]![q["series_id"] ?? ""],
            "get_simple_data_table" or "get_short_epg" => Epg(cat["live_streams"]!.AsArray().FirstOrDefault(s => s!["stream_id"]!.ToString() == q["stream_id"]), now),
            _ => null
        };
        if (body == null) Send(ctx, 404, "{}");
        else Send(ctx, 200, body.ToJsonString());
    }

    static JsonObject Login(string username, string password, int port, long now) => new()
    {
        ["user_info"] = new JsonObject
        {
            ["username"] = username, ["password"] = password, ["auth"] = 1, ["status"] = "Active",
            ["exp_date"] = (now + 365 * 86400).ToString(), ["is_trial"] = "0", ["active_cons"] = "0", ["max_connections"] = "1"
        },
        ["server_info"] = new JsonObject
        {
            ["url"] = "127.0.0.1", ["port"] = port.ToString(), ["server_protocol"] = "http", ["timezone"] = "UTC", ["timestamp_now"] = now
        }
    };

    // Hourly programmes from two days ago to two days ahead; past ones of an archived channel have an archive.
    static JsonObject Epg(JsonNode? channel, long now)
    {
        var list = new JsonArray();
        for (long t = now - now % 3600 - 48 * 3600; channel != null && t < now + 48 * 3600; t += 3600)
        {
            var name = $"{channel["name"]} {DateTimeOffset.FromUnixTimeSeconds(t):HH:mm} UTC";
            list.Add(new JsonObject
            {
                ["title"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(name)),
                ["description"] = Convert.ToBase64String(Encoding.UTF8.GetBytes($"One hour of {channel["name"]}.")),
                ["start_timestamp"] = t.ToString(), ["stop_timestamp"] = (t + 3600).ToString(),
                ["has_archive"] = t + 3600 <= now && channel["tv_archive"]!.ToString() == "1" ? 1 : 0
            });
        }
        return new JsonObject { ["epg_listings"] = list };
    }

    // TMDB answers: a search matches the query within a name or title, ignoring case; a person's
    // credits and a title's cast are joined from the "cast" links, which carry the character.
    static JsonNode? Tmdb(JsonNode db, string[] seg, string query)
    {
        JsonNode Typed(JsonNode item, string type, JsonNode? link = null)
        {
            var copy = item.DeepClone();
            copy["media_type"] = type;
            if (link != null) { copy["character"] = link["character"]!.DeepClone(); copy["order"] = link["order"]!.DeepClone(); }
            return copy;
        }
        IEnumerable<JsonNode> Find(string part, string field) => db[part]!.AsArray()
            .Select(n => n!).Where(n => n[field]!.ToString().Contains(query, StringComparison.OrdinalIgnoreCase));
        // An id that matches nothing gives null here, so the request falls through to the 404 with
        // an empty object at the end of Handle, where TMDB answers an unknown id with a 404 whose
        // body carries its own status_code and status_message.
        JsonNode? ById(string part, JsonNode? id) => db[part]!.AsArray().FirstOrDefault(n => id != null && n!["id"]!.ToString() == id.ToString());
        var links = db["cast"]!.AsArray().Select(l => l!);
        var movies = Find("movies", "title").Select(m => Typed(m, "movie"));
        var tv = Find("tv", "name").Select(t => Typed(t, "tv"));
        var people = Find("people", "name").Select(p => Typed(p, "person"));
        JsonObject Results(IEnumerable<JsonNode> items) => new() { ["results"] = new JsonArray(items.ToArray()) };
        JsonObject Cast(IEnumerable<JsonNode> items) => new() { ["cast"] = new JsonArray(items.ToArray()) };
        // Searches answer with only a results array, and credits with only a cast array, without
        // the page, total_pages and total_results fields TMDB sends with a search, or the id and
        // crew it sends with credits; every match comes in one answer rather than in pages of 20.
        return seg switch
        {
            ["search", "person"] => Results(people),
            ["search", "movie"] => Results(movies),
            ["search", "tv"] => Results(tv),
            ["search", "multi"] => Results(movies.Concat(tv).Concat(people)),
            ["person", var id] => ById("people", id)?.DeepClone(),
            ["person", var id, "combined_credits"] => Cast(links.Where(l => l["person"]!.ToString() == id)
                .Select(l => l["movie"] != null ? Typed(ById("movies", l["movie"])!, "movie", l) : Typed(ById("tv", l["tv"])!, "tv", l))),
            ["movie" or "tv", var id, "credits"] => Cast(links.Where(l => l[seg[0]]?.ToString() == id)
                .Select(l => Typed(ById("people", l["person"])!, "person", l))),
            _ => null
        };
    }

    static void Send(HttpListenerContext ctx, int status, string json) => Send(ctx, status, Encoding.UTF8.GetBytes(json), "application/json");

    static void Send(HttpListenerContext ctx, int status, byte[] data, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data);
        ctx.Response.Close();
    }
}
