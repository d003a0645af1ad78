// Stand-in for Twitch, on 127.0.0.1 only, all in memory: the OAuth device code flow and tokens
// (/oauth2), Helix custom rewards, redemptions and EventSub subscriptions (/helix) and the EventSub
// WebSocket (/ws). The host plays the streamer and viewers through Activate, Deny, Redeem and
// ExpireAccessTokens, also over HTTP for curl (-d ""): POST /activate?user_code=&login=, /deny?user_code=,
// /redeem?reward=&viewer=&input=, /expire.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace TwitchServer;

/// <summary>
/// One lock guards all state: HTTP requests are routed under it and the host methods take it too.
/// Tokens, device codes, rewards and redemptions stay in memory for the object's lifetime, while a
/// WebSocket session and its subscriptions are dropped when the socket closes. Unlike on Twitch,
/// time never expires an access token; only ExpireAccessTokens does.
/// </summary>
public sealed class TwitchStandIn : IDisposable
{
    public sealed class Reward
    {
        public string Id, BroadcasterId, ClientId, Title = "", Prompt = "";
        public int Cost, CooldownSeconds;
        public bool Enabled = true, InputRequired, CooldownEnabled;
    }

    public sealed class Redemption { public string Id, RewardId, Viewer, UserInput, Status; }

    private sealed class Device { public string Code, UserCode, ClientId, Login; public DateTime Expires; public bool Denied; }
    private sealed class Token { public string Access, Refresh, ClientId, UserId, Login; public bool Expired; }
    private sealed class Session { public string Id; public WebSocket Socket; public HttpListenerResponse Response; public SemaphoreSlim Gate = new(1, 1); }
    private sealed record Subscription(string Id, string SessionId, string BroadcasterId, string RewardId);

    private const string RedemptionAdd = "channel.channel_points_custom_reward_redemption.add";
    private readonly object _lock = new();
    private readonly HttpListener _listener = new();
    private readonly List<Device> _devices = new();
    private readonly List<Token> _tokens = new();
    private readonly Dictionary<string, string> _users = new();
    private readonly List<Reward> _rewards = new();
    private readonly List<Redemption> _redemptions = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly List<Subscription> _subscriptions = new();

    private TwitchStandIn(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    public string BaseUrl { get; }
    public int PollIntervalSeconds { get; set; } = 1;
    public int DeviceCodeLifetimeSeconds { get; set; } = 1800;
    public int KeepaliveSeconds { get; set; } = 10;
    /// <summary>The user code of the latest device code request, for the host to activate.</summary>
    public string LatestUserCode { get; private set; }
    public IReadOnlyList<Reward> Rewards { get { lock (_lock) return _rewards.ToList(); } }
    public IReadOnlyList<Redemption> Redemptions { get { lock (_lock) return _redemptions.ToList(); } }
    public int SubscriptionCount { get { lock (_lock) return _subscriptions.Count; } }

    public static TwitchStandIn Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new TwitchStandIn(port);
    }

    /// <summary>The streamer approves the user code as <paramref name="login"/>; false when unknown or expired.</summary>
    public bool Activate(string userCode, string login)
    {
        lock (_lock)
        {
            Device device = _devices.Find(d => d.UserCode == userCode && d.Expires > DateTime.UtcNow);
            if (device == null) return false;
            device.Login = login;
            UserId(login);
            return true;
        }
    }

    public bool Deny(string userCode)
    {
        lock (_lock)
        {
            Device device = _devices.Find(d => d.UserCode == userCode);
            return device != null && (device.Denied = true);
        }
    }

    public void ExpireAccessTokens()
    {
        lock (_lock) _tokens.ForEach(t => t.Expired = true);
    }

    /// <summary>Drops every EventSub WebSocket, as a network failure would.</summary>
    public void CloseSessions()
    {
        lock (_lock) foreach (Session session in _sessions.Values) session.Response.Abort();
    }

    /// <summary>A viewer redeems the reward (by title or id) with text; null when no such reward.</summary>
    public Redemption Redeem(string rewardTitleOrId, string viewer, string userInput)
    {
        lock (_lock)
        {
            Reward reward = _rewards.Find(r => r.Id == rewardTitleOrId || r.Title == rewardTitleOrId);
            if (reward == null) return null;
            // The reward's Enabled flag, cooldown and input requirement are not checked, so a
            // disabled reward can be redeemed here, which Twitch does not allow. The event sent
            // also lacks fields Twitch includes, such as user_id and redeemed_at.
            var redemption = new Redemption { Id = NewId(), RewardId = reward.Id, Viewer = viewer, UserInput = userInput, Status = "UNFULFILLED" };
            _redemptions.Add(redemption);
            foreach (Subscription sub in _subscriptions.Where(s => s.BroadcasterId == reward.BroadcasterId && (s.RewardId ?? reward.Id) == reward.Id))
                _ = SendAsync(_sessions[sub.SessionId], "notification", new JsonObject
                {
                    ["subscription"] = ToJson(sub),
                    ["event"] = new JsonObject
                    {
                        ["id"] = redemption.Id, ["broadcaster_user_id"] = reward.BroadcasterId, ["user_login"] = viewer.ToLowerInvariant(),
                        ["user_name"] = viewer, ["user_input"] = userInput, ["status"] = "unfulfilled",
                        ["reward"] = new JsonObject { ["id"] = reward.Id, ["title"] = reward.Title, ["cost"] = reward.Cost }
                    }
                });
            return redemption;
        }
    }

    public void Dispose()
    {
        CloseSessions();
        _listener.Close();
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        if (request.Url.AbsolutePath == "/ws" && request.IsWebSocketRequest)
        {
            await RunSessionAsync((await context.AcceptWebSocketAsync(null)).WebSocket, context.Response);
            return;
        }
        string text = await new StreamReader(request.InputStream).ReadToEndAsync();
        bool isJson = request.ContentType?.StartsWith("application/json") == true;
        var form = HttpUtility.ParseQueryString(isJson ? "" : text);
        (int status, JsonNode body) result;
        try
        {
            lock (_lock) result = Route(request, name => form[name] ?? request.QueryString[name], isJson ? JsonNode.Parse(text) : null);
        }
        catch (Exception ex) { result = Fail(400, ex.Message); }
        context.Response.StatusCode = result.status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(result.body?.ToJsonString() ?? ""));
        context.Response.Close();
    }

    private (int, JsonNode) Route(HttpListenerRequest request, Func<string, string> p, JsonNode json)
    {
        string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
        switch (route)
        {
            case "POST /activate": return Activate(p("user_code") ?? p("device-code"), p("login") ?? "streamer") ? Ok(null) : Fail(404, "unknown user code");
            case "POST /deny": return Deny(p("user_code")) ? Ok(null) : Fail(404, "unknown user code");
            case "POST /expire": ExpireAccessTokens(); return Ok(null);
            case "POST /redeem":
                Redemption made = Redeem(p("reward") ?? "[PEAK] Cannon Launch", p("viewer") ?? "viewer", p("input") ?? "");
                return made == null ? Fail(404, "unknown reward") : Ok(new JsonObject { ["id"] = made.Id });
            case "POST /oauth2/device":
                if (string.IsNullOrEmpty(p("client_id"))) return Fail(400, "missing client_id");
                var device = new Device
                {
                    Code = NewId(), UserCode = new string(Random.Shared.GetItems("ABCDEFGHJKLMNPQRSTUVWXYZ".ToCharArray(), 8)),
                    ClientId = p("client_id"), Expires = DateTime.UtcNow.AddSeconds(DeviceCodeLifetimeSeconds)
                };
                _devices.Add(device);
                LatestUserCode = device.UserCode;
                // Requested scopes are ignored, and every token is given the two fixed scopes from
                // Scopes().
                return Ok(new JsonObject
                {
                    ["device_code"] = device.Code, ["expires_in"] = DeviceCodeLifetimeSeconds, ["interval"] = PollIntervalSeconds,
                    ["user_code"] = device.UserCode, ["verification_uri"] = BaseUrl + "/activate?device-code=" + device.UserCode
                });
            case "POST /oauth2/token":
                if (p("grant_type") == "refresh_token")
                {
                    Token old = _tokens.Find(t => t.Refresh == p("refresh_token") && t.ClientId == p("client_id"));
                    if (old == null) return Fail(400, "Invalid refresh token");
                    _tokens.Remove(old);
                    return Issue(old.ClientId, old.Login);
                }
                Device pending = _devices.Find(d => d.Code == p("device_code") && d.ClientId == p("client_id"));
                if (pending == null) return Fail(400, "invalid device code");
                if (pending.Expires < DateTime.UtcNow) return Fail(400, "expired_token");
                if (pending.Denied) return Fail(400, "access_denied");
                if (pending.Login == null) return Fail(400, "authorization_pending");
                _devices.Remove(pending);
                return Issue(pending.ClientId, pending.Login);
            case "GET /oauth2/validate":
                Token known = Authorized(request);
                // expires_in is always 14400 here, not the time the token has left.
                return known == null ? Fail(401, "invalid access token") : Ok(new JsonObject
                {
                    ["client_id"] = known.ClientId, ["login"] = known.Login, ["user_id"] = known.UserId, ["expires_in"] = 14400, ["scopes"] = Scopes()
                });
        }
        Token user = Authorized(request);
        if (user == null || user.ClientId != request.Headers["Client-Id"]) return Fail(401, "Invalid OAuth token");
        if (route == "POST /helix/eventsub/subscriptions")
        {
            string session = (string)json?["transport"]?["session_id"];
            if ((string)json?["type"] != RedemptionAdd || (string)json["version"] != "1") return Fail(400, "unsupported subscription type");
            if (session == null || !_sessions.ContainsKey(session)) return Fail(400, "unknown websocket session");
            if ((string)json["condition"]?["broadcaster_user_id"] != user.UserId) return Fail(403, "wrong broadcaster");
            var sub = new Subscription(NewId(), session, user.UserId, (string)json["condition"]["reward_id"]);
            _subscriptions.Add(sub);
            return (202, Data(ToJson(sub)));
        }
        if (p("broadcaster_id") != user.UserId) return Fail(403, "wrong broadcaster");
        if (route == "GET /helix/channel_points/custom_rewards")
        {
            bool manageable = p("only_manageable_rewards") == "true";
            return Ok(Data(_rewards.Where(r => r.BroadcasterId == user.UserId && (!manageable || r.ClientId == user.ClientId)).Select(ToJson).ToArray()));
        }
        Reward reward = _rewards.Find(r => r.BroadcasterId == user.UserId && r.Id == (p("reward_id") ?? p("id")));
        if (route == "POST /helix/channel_points/custom_rewards")
        {
            if (_rewards.Any(r => r.BroadcasterId == user.UserId && r.Title == (string)json?["title"])) return Fail(400, "CREATE_CUSTOM_REWARD_DUPLICATE_REWARD");
            reward = Apply(new Reward { Id = NewId(), BroadcasterId = user.UserId, ClientId = user.ClientId }, json);
            if (reward.Title == "" || reward.Cost < 1) return Fail(400, "title and cost are required");
            _rewards.Add(reward);
            return Ok(Data(ToJson(reward)));
        }
        // Any other method ends here with 404, including a DELETE of a reward, which Helix
        // supports.
        if (request.HttpMethod != "PATCH" || reward == null) return Fail(404, "Not Found");
        if (reward.ClientId != user.ClientId) return Fail(403, "reward of another client");
        if (route == "PATCH /helix/channel_points/custom_rewards") return Ok(Data(ToJson(Apply(reward, json))));
        string status = (string)json?["status"];
        Redemption redemption = _redemptions.Find(r => r.Id == p("id") && r.RewardId == reward.Id && r.Status == "UNFULFILLED");
        if (route != "PATCH /helix/channel_points/custom_rewards/redemptions" || redemption == null) return Fail(404, "Not Found");
        if (status != "FULFILLED" && status != "CANCELED") return Fail(400, "status must be FULFILLED or CANCELED");
        redemption.Status = status;
        return Ok(Data(new JsonObject { ["id"] = redemption.Id, ["status"] = status, ["user_input"] = redemption.UserInput }));
    }

    /// <summary>Welcomes the session, sends keepalives at half the timeout and forgets it when it closes.</summary>
    private async Task RunSessionAsync(WebSocket socket, HttpListenerResponse response)
    {
        var session = new Session { Id = NewId(), Socket = socket, Response = response };
        lock (_lock) _sessions[session.Id] = session;
        await SendAsync(session, "session_welcome", new JsonObject
        {
            ["session"] = new JsonObject { ["id"] = session.Id, ["status"] = "connected", ["keepalive_timeout_seconds"] = KeepaliveSeconds }
        });
        using var ended = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!ended.IsCancellationRequested)
            {
                // Keepalives go out every half timeout even right after a notification. A session
                // that never subscribes is never closed, whereas Twitch closes one left without a
                // subscription for ten seconds after the welcome.
                await Task.Delay(KeepaliveSeconds * 500);
                await SendAsync(session, "session_keepalive", new JsonObject());
            }
        });
        try
        {
            var buffer = new byte[4096];
            while ((await socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (Exception) { }
        ended.Cancel();
        lock (_lock)
        {
            _sessions.Remove(session.Id);
            _subscriptions.RemoveAll(s => s.SessionId == session.Id);
        }
    }

    private static async Task SendAsync(Session session, string type, JsonObject payload)
    {
        var metadata = new JsonObject { ["message_id"] = NewId(), ["message_type"] = type, ["message_timestamp"] = DateTime.UtcNow.ToString("o") };
        byte[] bytes = Encoding.UTF8.GetBytes(new JsonObject { ["metadata"] = metadata, ["payload"] = payload }.ToJsonString());
        await session.Gate.WaitAsync();
        try { await session.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch (Exception) { }
        finally { session.Gate.Release(); }
    }

    private (int, JsonNode) Issue(string clientId, string login)
    {
        var token = new Token { Access = NewId(), Refresh = NewId(), ClientId = clientId, UserId = UserId(login), Login = login };
        _tokens.Add(token);
        return Ok(new JsonObject
        {
            ["access_token"] = token.Access, ["refresh_token"] = token.Refresh, ["expires_in"] = 14400, ["token_type"] = "bearer", ["scope"] = Scopes()
        });
    }

    /// <summary>The live token of an "OAuth" or "Bearer" Authorization header.</summary>
    private Token Authorized(HttpListenerRequest request)
    {
        string header = request.Headers["Authorization"] ?? "";
        // Any word before the first space is taken as the scheme, and a header with no space is
        // used whole as the token; Helix requires Bearer.
        return _tokens.Find(t => t.Access == header[(header.IndexOf(' ') + 1)..] && !t.Expired);
    }

    private string UserId(string login)
    {
        if (!_users.TryGetValue(login, out string id)) _users[login] = id = (100000 + _users.Count).ToString();
        return id;
    }

    private static Reward Apply(Reward reward, JsonNode json)
    {
        reward.Title = (string)json?["title"] ?? reward.Title;
        reward.Prompt = (string)json?["prompt"] ?? reward.Prompt;
        reward.Cost = (int?)json?["cost"] ?? reward.Cost;
        reward.Enabled = (bool?)json?["is_enabled"] ?? reward.Enabled;
        reward.InputRequired = (bool?)json?["is_user_input_required"] ?? reward.InputRequired;
        reward.CooldownEnabled = (bool?)json?["is_global_cooldown_enabled"] ?? reward.CooldownEnabled;
        reward.CooldownSeconds = (int?)json?["global_cooldown_seconds"] ?? reward.CooldownSeconds;
        return reward;
    }

    private static JsonNode ToJson(Reward r) => new JsonObject
    {
        ["broadcaster_id"] = r.BroadcasterId, ["id"] = r.Id, ["title"] = r.Title, ["prompt"] = r.Prompt, ["cost"] = r.Cost,
        ["is_enabled"] = r.Enabled, ["is_user_input_required"] = r.InputRequired,
        ["global_cooldown_setting"] = new JsonObject { ["is_enabled"] = r.CooldownEnabled, ["global_cooldown_seconds"] = r.CooldownSeconds }
    };

    private static JsonNode ToJson(Subscription s) =>
        new JsonObject { ["id"] = s.Id, ["status"] = "enabled", ["type"] = RedemptionAdd, ["version"] = "1" };

    private static JsonArray Scopes() => new("channel:read:redemptions", "channel:manage:redemptions");
    private static JsonObject Data(params JsonNode[] items) => new() { ["data"] = new JsonArray(items) };
    private static (int, JsonNode) Ok(JsonNode body) => (200, body);
    /// <summary>
    /// Twitch error bodies also carry an error field with the HTTP reason phrase; these have only
    /// status and message.
    /// </summary>
    private static (int, JsonNode) Fail(int status, string message) => (status, new JsonObject { ["status"] = status, ["message"] = message });
    private static string NewId() => Guid.NewGuid().ToString("N");
}
