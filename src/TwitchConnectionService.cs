/*
 * Connect starts RunAsync, which resumes the saved account or runs the device code flow, saves it,
 * synchronizes the reward and then loops in ListenAsync. Each socket in ReadSocketAsync subscribes
 * on welcome and hands notifications to OnRedemption. All Helix calls go through HelixAsync and
 * SendAsync, retrying once after a refresh on 401. _lock guards the account, ids, state and status
 * strings that the background tasks and the Snapshot reader share, while _syncGate lets only one
 * reward synchronization run at a time. SynchronizeCannonReward and CompleteCannonLaunch do
 * nothing useful until a connection has set the account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeakTwitchIntegration;

/// <summary>
/// Links the streamer's Twitch account by the OAuth device code flow, keeps it encrypted through the
/// save callback, listens for Cannon Launch redemptions over EventSub and manages the reward. Network
/// work runs on the thread pool; each connection attempt owns a cancellation token and changes state
/// only under the lock while that token is live, so nothing fires after Disconnect or Dispose.
/// </summary>
internal sealed class TwitchConnectionService : IDisposable
{
    /// <summary>
    /// The title is how the reward is found in SyncRewardAsync and how OnRedemption filters events;
    /// changing it leaves the old reward behind and creates a new one.
    /// </summary>
    private const string RewardTitle = "[PEAK] Cannon Launch";
    /// <summary>
    /// Space-separated OAuth scopes: reading redemptions for EventSub, and managing rewards and
    /// redemption status.
    /// </summary>
    private const string Scopes = "channel:read:redemptions channel:manage:redemptions";
    private const string RewardNotConnected = "Not connected to Twitch; the Cannon Launch reward is synchronized after connecting.";
    /// <summary>
    /// Extra entropy for DPAPI; Save and LoadAccount must use the same bytes, or saved credentials
    /// fail to decrypt and the user must authorize again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PeakTwitchIntegration.TwitchAccount");
    /// <summary>
    /// One client for all requests; the 30-second timeout applies to each call, including every
    /// device-code poll.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Settings are read as delegates when used: the Client ID at Connect and in Snapshot, and the
    /// reward cost, cooldown and enabled flag on each synchronization.
    /// </summary>
    private readonly Func<string> _clientId;
    private readonly Func<string> _savedCredentials;
    private readonly Action<string> _saveCredentials;
    private readonly Func<bool> _cannonEnabled;
    private readonly Func<int> _cannonCost;
    private readonly Func<int> _cannonCooldownSeconds;
    private readonly Action<CannonLaunchRedemption> _onRedemption;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Guards every mutable field below. _syncGate is separate because it is held across awaits,
    /// which a lock cannot be.
    /// </summary>
    private readonly object _lock = new object();
    private readonly SemaphoreSlim _syncGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null while idle; each Connect replaces it, and background tasks keep the token of the
    /// attempt that started them.
    /// </summary>
    private CancellationTokenSource _run;
    private bool _disposed;
    /// <summary>
    /// The trimmed Client ID captured at Connect. Every request of the attempt uses it, and
    /// ValidateAsync rejects tokens issued to any other ID.
    /// </summary>
    private string _client = string.Empty;
    private Account _account;
    /// <summary>
    /// _rewardId comes from synchronization and narrows the subscription; _sessionId is the live
    /// EventSub session, used to resubscribe when the reward is recreated.
    /// </summary>
    private string _rewardId, _sessionId, _userCode, _verificationUri, _lastRedemption;
    private TwitchConnectionState _state = TwitchConnectionState.Disconnected;
    private string _status = "Not connected to Twitch.";
    private string _rewardStatus = RewardNotConnected;

    private sealed class Account
    {
        /// <summary>
        /// Serialized as JSON by Save and read back by LoadAccount.
        /// </summary>
        public string AccessToken, RefreshToken, Login, UserId;
    }

    internal TwitchConnectionService(Func<string> clientId, Func<string> savedEncryptedCredentials,
        Action<string> saveEncryptedCredentials, Func<bool> cannonEnabled, Func<int> cannonCost,
        Func<int> cannonCooldownSeconds, Action<CannonLaunchRedemption> onRedemption, ManualLogSource logger)
    {
        _clientId = clientId;
        _savedCredentials = savedEncryptedCredentials;
        _saveCredentials = saveEncryptedCredentials;
        _cannonEnabled = cannonEnabled;
        _cannonCost = cannonCost;
        _cannonCooldownSeconds = cannonCooldownSeconds;
        _onRedemption = onRedemption;
        _logger = logger;
    }

    /// <summary>Without a Client ID an idle connection shows as NotConfigured.</summary>
    internal TwitchConnectionSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                // Idle covers Disconnected and every state ordered before it; only then is the
                // missing Client ID reported instead of the stored state.
                bool idle = _state <= TwitchConnectionState.Disconnected;
                bool configured = !string.IsNullOrWhiteSpace(_clientId());
                return new TwitchConnectionSnapshot(
                    idle ? (configured ? TwitchConnectionState.Disconnected : TwitchConnectionState.NotConfigured) : _state,
                    idle && !configured ? "A public Twitch Client ID is needed to connect." : _status,
                    _account?.Login, _userCode, _verificationUri, _lastRedemption, _rewardStatus);
            }
        }
    }

    internal void TryAutoConnect()
    {
        // Only connects automatically when a Client ID exists and the saved account decrypts;
        // otherwise it waits for an explicit Connect.
        if (!string.IsNullOrWhiteSpace(_clientId()) && LoadAccount() != null)
            Connect(false);
    }

    /// <summary>Uses the saved account unless a new authorization is asked for or it no longer works.</summary>
    internal void Connect(bool newAuthorization)
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Cancels the previous attempt, so any of its pending callbacks find their token
            // cancelled and change nothing.
            Stop();
            _client = (_clientId() ?? string.Empty).Trim();
            _state = TwitchConnectionState.Disconnected;
            _status = "Not connected to Twitch.";
            // An empty Client ID leaves the service Disconnected, which Snapshot shows as
            // NotConfigured.
            if (_client.Length == 0) return;
            Account saved = newAuthorization ? null : LoadAccount();
            _state = TwitchConnectionState.Connecting;
            _status = "Connecting to Twitch...";
            _run = new CancellationTokenSource();
            CancellationToken token = _run.Token;
            // The task holds this token rather than reading _run, so a later Connect or Disconnect
            // cancels exactly this attempt.
            Task.Run(() => RunAsync(saved, token));
        }
    }

    internal void Disconnect(bool forgetSavedAccount)
    {
        lock (_lock)
        {
            if (_disposed) return;
            Stop();
            _state = TwitchConnectionState.Disconnected;
            _status = forgetSavedAccount ? "Disconnected; the saved Twitch account was forgotten." : "Disconnected from Twitch.";
            // Saving an empty string makes LoadAccount return null, so the next Connect starts the
            // device flow.
            if (forgetSavedAccount) _saveCredentials(string.Empty);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Runs before _disposed is set because Disconnect returns early once disposed; the
            // lock is reentrant for the same thread.
            Disconnect(false);
            _disposed = true;
        }
    }

    internal void SynchronizeCannonReward()
    {
        CancellationToken token;
        lock (_lock)
        {
            if (_disposed) return;
            if (_account == null)
            {
                _rewardStatus = RewardNotConnected;
                return;
            }
            // _account is only set by a live attempt, so _run belongs to that attempt here.
            token = _run.Token;
            _rewardStatus = "Synchronizing the Cannon Launch reward...";
        }
        // Runs outside the lock; SyncRewardAsync replaces the status when it finishes, unless the
        // attempt was cancelled.
        Task.Run(() => SyncRewardAsync(token));
    }

    internal void ReportCannonLaunchResult(string message)
    {
        // Replaces the viewer and player text written by OnRedemption in what Snapshot reports.
        lock (_lock) _lastRedemption = message;
    }

    /// <summary>Marks the redemption FULFILLED, or CANCELED to refund the viewer's points.</summary>
    internal void CompleteCannonLaunch(CannonLaunchRedemption redemption, bool fulfilled)
    {
        string path;
        CancellationToken token;
        lock (_lock)
        {
            if (_disposed) return;
            if (_account == null)
            {
                _logger.LogWarning("Twitch is not connected; the Cannon Launch redemption stays unfulfilled.");
                return;
            }
            token = _run.Token;
            path = "/channel_points/custom_rewards/redemptions?broadcaster_id=" + _account.UserId +
                "&reward_id=" + redemption.RewardId + "&id=" + redemption.RedemptionId;
        }
        // FULFILLED completes the redemption; CANCELED refunds the viewer's points.
        var body = new JObject { ["status"] = fulfilled ? "FULFILLED" : "CANCELED" };
        Task.Run(async () =>
        {
            try { await HelixAsync(HttpMethod.Patch, path, body, token); }
            catch (Exception ex)
            {
                // Exceptions after cancellation come from Disconnect or a new Connect and are not
                // logged.
                if (!token.IsCancellationRequested)
                    _logger.LogWarning("Could not update the Cannon Launch redemption: " + ex.Message);
            }
        });
    }

    private async Task RunAsync(Account account, CancellationToken token)
    {
        try
        {
            // A saved account that neither validates nor refreshes comes back null and falls
            // through to the device flow.
            if (account != null) account = await ResumeAsync(account, token);
            // A null from AuthorizeAsync means cancellation or a failure already reported through
            // Fail, so nothing more is done.
            if (account == null && (account = await AuthorizeAsync(token)) == null) return;
            lock (_lock)
            {
                // Checked after all the awaits: a Disconnect during authorization discards the
                // account without saving it.
                if (token.IsCancellationRequested) return;
                _account = account;
                // Clears the activation code so the UI stops showing it.
                _userCode = _verificationUri = null;
                _status = "Connecting to Twitch EventSub as " + account.Login + "...";
                // Saving inside the lock after the token check means a Disconnect that forgot the
                // account cannot be overwritten by a late save.
                Save(account);
            }
            // The reward is synchronized first so _rewardId is known when the first
            // session_welcome subscribes.
            await SyncRewardAsync(token);
            await ListenAsync(token);
        }
        catch (Exception ex)
        {
            // Cancellation surfaces as an exception from awaits; only real failures move the
            // service to Error.
            if (!token.IsCancellationRequested)
                Fail(token, "Twitch connection failed: " + ex.Message);
        }
    }

    /// <summary>Validates the saved account, refreshing its token once; null when it no longer works.</summary>
    private async Task<Account> ResumeAsync(Account account, CancellationToken token)
    {
        Account valid = await ValidateAsync(account, token);
        if (valid != null) return valid;
        Account refreshed = await RefreshAsync(account, token);
        // The refreshed token is validated again to fill in login and user id and to check its
        // Client ID.
        return refreshed == null ? null : await ValidateAsync(refreshed, token);
    }

    private async Task<Account> AuthorizeAsync(CancellationToken token)
    {
        Set(token, TwitchConnectionState.RequestingAuthorization, "Requesting a Twitch activation code...");
        var (code, device) = await SendAsync(HttpMethod.Post, Address("oauth2") + "/device", Form("scopes", Scopes), null, token);
        if (code != HttpStatusCode.OK) throw new InvalidOperationException((string)device["message"] ?? code.ToString());
        // Polling interval from Twitch, 5 seconds if absent and never below 1.
        int interval = Math.Max(1, (int?)device["interval"] ?? 5);
        lock (_lock)
        {
            if (token.IsCancellationRequested) return null;
            _userCode = (string)device["user_code"];
            _verificationUri = (string)device["verification_uri"];
            _state = TwitchConnectionState.WaitingForAuthorization;
            _status = "Open " + _verificationUri + " and enter the activation code " + _userCode + ".";
        }
        while (true)
        {
            // Task.Delay throws once the token is cancelled, which ends the polling loop.
            await Task.Delay(interval * 1000, token);
            var (status, body) = await SendAsync(HttpMethod.Post, Address("oauth2") + "/token", Form("scopes", Scopes,
                "device_code", (string)device["device_code"], "grant_type", "urn:ietf:params:oauth:grant-type:device_code"), null, token);
            if (status == HttpStatusCode.OK)
                return await ValidateAsync(new Account { AccessToken = (string)body["access_token"], RefreshToken = (string)body["refresh_token"] }, token)
                    ?? throw new InvalidOperationException("Twitch rejected the new access token.");
            // The error text is taken from "message" first, then from "error".
            string error = (string)body["message"] ?? (string)body["error"];
            if (error == "authorization_pending") continue;
            if (error == "slow_down")
            {
                // Each slow_down adds 5 seconds, e.g. 5 becomes 10, then 15.
                interval += 5;
                continue;
            }
            // Fail stops the attempt and sets Error, so polling ends here.
            Fail(token, error == "access_denied" ? "Twitch authorization was denied. Press CONNECT to try again." :
                error == "expired_token" || error == "invalid device code" ? "The activation code expired. Press CONNECT for a new one." :
                "Twitch authorization failed: " + error);
            return null;
        }
    }

    /// <summary>Fills in login and user id; null when the token is invalid or belongs to another Client ID.</summary>
    private async Task<Account> ValidateAsync(Account account, CancellationToken token)
    {
        var (code, body) = await SendAsync(HttpMethod.Get, Address("oauth2") + "/validate", null, account.AccessToken, token);
        // 401 means the token expired or was revoked; ResumeAsync then tries a refresh.
        if (code == HttpStatusCode.Unauthorized) return null;
        if (code != HttpStatusCode.OK) throw new InvalidOperationException("Twitch token validation answered " + (int)code + ".");
        // A token issued to another Client ID is treated like an invalid one.
        if ((string)body["client_id"] != _client) return null;
        account.Login = (string)body["login"];
        account.UserId = (string)body["user_id"];
        return account;
    }

    private async Task<Account> RefreshAsync(Account account, CancellationToken token)
    {
        var (code, body) = await SendAsync(HttpMethod.Post, Address("oauth2") + "/token",
            Form("grant_type", "refresh_token", "refresh_token", account.RefreshToken), null, token);
        if (code != HttpStatusCode.OK)
        {
            // Returning null sends ResumeAsync back to the device flow and stops HelixAsync from
            // retrying.
            _logger.LogWarning("Twitch token refresh failed: " + body["message"]);
            return null;
        }
        var refreshed = new Account
        {
            AccessToken = (string)body["access_token"], RefreshToken = (string)body["refresh_token"] ?? account.RefreshToken,
            Login = account.Login, UserId = account.UserId
        };
        lock (_lock)
        {
            if (token.IsCancellationRequested) return null;
            // During ResumeAsync _account is still null, so only the saved copy changes; during
            // Helix calls the live account is swapped too.
            if (_account == account) _account = refreshed;
            Save(refreshed);
        }
        return refreshed;
    }

    /// <summary>Finds the reward by title among this Client ID's rewards, creating or updating it as needed.</summary>
    private async Task SyncRewardAsync(CancellationToken token)
    {
        // Called outside the try, so a cancelled wait never reaches the Release in finally.
        await _syncGate.WaitAsync(token);
        try
        {
            string userId, oldId, sessionId;
            lock (_lock)
            {
                // Null after a disconnect; HelixAsync then throws "not connected", which the catch
                // below handles.
                userId = _account?.UserId;
                oldId = _rewardId;
            }
            string path = "/channel_points/custom_rewards?broadcaster_id=" + userId;
            // only_manageable_rewards limits the search to rewards created with this Client ID, so
            // a same-titled reward made elsewhere is not matched.
            JObject rewards = await HelixAsync(HttpMethod.Get, path + "&only_manageable_rewards=true", null, token);
            JToken reward = rewards["data"]?.FirstOrDefault(r => (string)r["title"] == RewardTitle);
            int cost = _cannonCost(), cooldown = _cannonCooldownSeconds();
            bool enabled = _cannonEnabled();
            // The same object serves for creation and update; creation adds title, prompt and
            // required user input.
            var settings = new JObject { ["cost"] = cost, ["is_enabled"] = enabled, ["is_global_cooldown_enabled"] = cooldown > 0 };
            // The seconds are only sent when a cooldown is on; a cooldown of 0 only disables it.
            if (cooldown > 0) settings["global_cooldown_seconds"] = cooldown;
            string result = "in sync";
            JToken cooldownSetting = reward?["global_cooldown_setting"];
            if (reward == null)
            {
                settings["title"] = RewardTitle;
                settings["prompt"] = "Enter the exact PEAK player name to launch.";
                settings["is_user_input_required"] = true;
                reward = (await HelixAsync(HttpMethod.Post, path, settings, token))["data"][0];
                result = "created";
            }
            else if ((int)reward["cost"] != cost || (bool)reward["is_enabled"] != enabled ||
                (bool?)cooldownSetting?["is_enabled"] != cooldown > 0 ||
                cooldown > 0 && (int?)cooldownSetting?["global_cooldown_seconds"] != cooldown)
            {
                reward = (await HelixAsync(HttpMethod.Patch, path + "&id=" + reward["id"], settings, token))["data"][0];
                result = "updated";
            }
            lock (_lock)
            {
                if (token.IsCancellationRequested) return;
                _rewardId = (string)reward["id"];
                // A recreated reward needs a new subscription on the live session.
                sessionId = oldId != null && oldId != _rewardId ? _sessionId : null;
                _rewardStatus = $"Cannon Launch reward {result}: {cost} points, {(enabled ? "enabled" : "disabled")}, " +
                    $"cooldown {(cooldown > 0 ? cooldown + " s" : "off")}.";
            }
            // Subscribes outside the lock because it awaits a Helix call.
            if (sessionId != null) await SubscribeAsync(sessionId, token);
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                if (token.IsCancellationRequested) return;
                // Errors only change the reward status; the connection keeps running.
                _rewardStatus = "Cannon Launch reward error: " + ex.Message;
            }
            _logger.LogWarning("Cannon Launch reward synchronization failed: " + ex.Message);
        }
        finally
        {
            // Released on every path after a successful wait, including the early return on
            // cancellation.
            _syncGate.Release();
        }
    }

    /// <summary>Keeps an EventSub socket open, following reconnect messages and retrying after drops.</summary>
    private async Task ListenAsync(CancellationToken token)
    {
        string url = Address("ws");
        while (true)
        {
            string next = null;
            // The URL differs from the default only after a reconnect message, and then
            // ReadSocketAsync does not subscribe again.
            try { next = await ReadSocketAsync(url, url != Address("ws"), token); }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested) _logger.LogWarning("Twitch EventSub connection lost: " + ex.Message);
            }
            // Ends the loop by throwing, which RunAsync ignores because the token is cancelled.
            token.ThrowIfCancellationRequested();
            // A dropped socket falls back to the default endpoint, which subscribes anew on its
            // welcome.
            url = next ?? Address("ws");
            if (next != null) continue;
            Set(token, TwitchConnectionState.Reconnecting, "Twitch connection lost; reconnecting...");
            // Waits 3 seconds between attempts after a drop; a reconnect URL is followed right
            // away.
            await Task.Delay(3000, token);
        }
    }

    /// <summary>Reads one socket until it closes (null) or Twitch asks to move to a reconnect URL.</summary>
    private async Task<string> ReadSocketAsync(string url, bool resumed, CancellationToken token)
    {
        using (var socket = new ClientWebSocket())
        {
            await socket.ConnectAsync(new Uri(url), token);
            // Default until session_welcome reports the real keepalive.
            int keepalive = 10;
            // Messages longer than 8192 bytes are assembled across reads in ReceiveAsync.
            var buffer = new byte[8192];
            while (true)
            {
                string text;
                // No message within the keepalive time plus a margin means the connection dropped.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // With keepalive 10 a silent socket is cancelled after 15 seconds; the
                    // exception reaches ListenAsync, which treats it as a drop.
                    timeout.CancelAfter(TimeSpan.FromSeconds(keepalive + 5));
                    text = await ReceiveAsync(socket, buffer, timeout.Token);
                }
                // A close frame ends this socket; ListenAsync waits and reconnects.
                if (text == null) return null;
                JObject message = JObject.Parse(text);
                JToken payload = message["payload"];
                switch ((string)message["metadata"]?["message_type"])
                {
                    case "session_welcome":
                        keepalive = (int?)payload["session"]["keepalive_timeout_seconds"] ?? keepalive;
                        string sessionId = (string)payload["session"]["id"];
                        // A failed subscription throws out of here, dropping the socket so
                        // ListenAsync retries.
                        if (!resumed) await SubscribeAsync(sessionId, token);
                        lock (_lock)
                        {
                            // Checked after the subscribe await so a cancelled attempt does not
                            // report Connected.
                            if (token.IsCancellationRequested) return null;
                            _sessionId = sessionId;
                            _state = TwitchConnectionState.Connected;
                            _status = "Connected to Twitch as " + _account.Login + ".";
                        }
                        _logger.LogInfo("Twitch connected; listening for Cannon Launch redemptions.");
                        break;
                    case "session_reconnect":
                        // Disposing the socket on return closes the old connection.
                        return (string)payload["session"]["reconnect_url"];
                    case "notification":
                        // Any other message type, such as a keepalive, only resets the timeout by
                        // arriving.
                        OnRedemption(payload["event"], token);
                        break;
                }
            }
        }
    }

    private static async Task<string> ReceiveAsync(ClientWebSocket socket, byte[] buffer, CancellationToken token)
    {
        using (var text = new MemoryStream())
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                // A close frame returns null even if part of a message was already read.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // Bytes are joined before decoding, so a character split across reads still decodes
            // correctly.
            return Encoding.UTF8.GetString(text.ToArray());
        }
    }

    private Task SubscribeAsync(string sessionId, CancellationToken token)
    {
        var condition = new JObject();
        lock (_lock)
        {
            condition["broadcaster_user_id"] = _account?.UserId;
            // Without a reward id the subscription covers every redemption; OnRedemption filters
            // by title either way.
            if (_rewardId != null) condition["reward_id"] = _rewardId;
        }
        return HelixAsync(HttpMethod.Post, "/eventsub/subscriptions", new JObject
        {
            ["type"] = "channel.channel_points_custom_reward_redemption.add", ["version"] = "1", ["condition"] = condition,
            ["transport"] = new JObject { ["method"] = "websocket", ["session_id"] = sessionId }
        }, token);
    }

    private void OnRedemption(JToken item, CancellationToken token)
    {
        // Events for other rewards, or with no reward data, are ignored.
        if ((string)item?["reward"]?["title"] != RewardTitle) return;
        string viewer = (string)item["user_name"];
        var redemption = new CannonLaunchRedemption
        {
            Viewer = string.IsNullOrEmpty(viewer) ? (string)item["user_login"] ?? string.Empty : viewer,
            PlayerName = (string)item["user_input"] ?? string.Empty,
            RewardId = (string)item["reward"]["id"] ?? string.Empty,
            RedemptionId = (string)item["id"] ?? string.Empty
        };
        lock (_lock)
        {
            if (token.IsCancellationRequested) return;
            _lastRedemption = redemption.Viewer + ": " + redemption.PlayerName;
            // Runs on a thread-pool thread while holding _lock, so a Disconnect cannot finish
            // between the token check and the callback.
            _onRedemption(redemption);
        }
    }

    /// <summary>Calls Helix as the account, refreshing the token once when Twitch answers 401.</summary>
    private async Task<JObject> HelixAsync(HttpMethod method, string path, JObject body, CancellationToken token)
    {
        // At most two passes: the first, and one retry after a successful refresh.
        for (int attempt = 0; ; attempt++)
        {
            Account account;
            // Read on each pass so the retry uses the account RefreshAsync swapped in.
            lock (_lock) account = _account;
            if (account == null) throw new InvalidOperationException("Twitch is not connected.");
            HttpContent content = body == null ? null : new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var (code, result) = await SendAsync(method, Address("helix") + path, content, account.AccessToken, token);
            // A failed refresh falls through and throws with the 401.
            if (code == HttpStatusCode.Unauthorized && attempt == 0 && await RefreshAsync(account, token) != null) continue;
            // Any status of 300 or more throws with Twitch's message.
            if ((int)code >= 300) throw new InvalidOperationException("Twitch answered " + (int)code + ": " + result["message"]);
            return result;
        }
    }

    private async Task<(HttpStatusCode, JObject)> SendAsync(HttpMethod method, string url, HttpContent content,
        string accessToken, CancellationToken token)
    {
        using (var request = new HttpRequestMessage(method, url) { Content = content })
        {
            // The Client-Id header goes on every request, including the OAuth endpoints.
            request.Headers.Add("Client-Id", _client);
            if (accessToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue(url.EndsWith("/validate") ? "OAuth" : "Bearer", accessToken);
            using (HttpResponseMessage response = await Http.SendAsync(request, token))
            {
                // Non-JSON bodies are wrapped under "message" so callers can read errors the same
                // way.
                string text = await response.Content.ReadAsStringAsync();
                JObject body;
                try { body = JObject.Parse(text); }
                catch (JsonException) { body = new JObject { ["message"] = text }; }
                return (response.StatusCode, body);
            }
        }
    }

    private HttpContent Form(params string[] pairs)
    {
        // client_id always comes first; the rest are key/value pairs, e.g. Form("grant_type",
        // "refresh_token", "refresh_token", t) sends client_id, grant_type and refresh_token.
        var fields = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("client_id", _client) };
        for (int i = 0; i < pairs.Length; i += 2) fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
        return new FormUrlEncodedContent(fields);
    }

    /// <summary>Twitch's addresses, or those under PTI_TWITCH_URL when it is set.</summary>
    private static string Address(string part)
    {
        // Read on every call, so changing the variable affects the next request.
        string baseUrl = Environment.GetEnvironmentVariable("PTI_TWITCH_URL")?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            return part == "ws" ? "wss://eventsub.wss.twitch.tv/ws" : part == "helix" ? "https://api.twitch.tv/helix" : "https://id.twitch.tv/oauth2";
        return part == "ws" ? "ws" + baseUrl.Substring(4) + "/ws" : baseUrl + "/" + part;
    }

    private void Set(CancellationToken token, TwitchConnectionState state, string status)
    {
        lock (_lock)
        {
            // A stale attempt's status change is dropped.
            if (token.IsCancellationRequested) return;
            _state = state;
            _status = status;
        }
    }

    private void Fail(CancellationToken token, string message)
    {
        lock (_lock)
        {
            if (token.IsCancellationRequested) return;
            // Stop clears the account, so the Error state stays until the next Connect.
            Stop();
            _state = TwitchConnectionState.Error;
            _status = message;
        }
        _logger.LogWarning(message);
    }

    /// <summary>Cancels the current attempt and forgets its session; callers hold the lock.</summary>
    private void Stop()
    {
        _run?.Cancel();
        _run = null;
        _account = null;
        // Clearing _rewardId and _sessionId keeps a later attempt from resubscribing on an old
        // session.
        _rewardId = _sessionId = _userCode = _verificationUri = null;
        _rewardStatus = RewardNotConnected;
    }

    private Account LoadAccount()
    {
        string saved = _savedCredentials();
        if (string.IsNullOrWhiteSpace(saved)) return null;
        try
        {
            // DPAPI with CurrentUser scope: only the same Windows user can decrypt the saved blob.
            byte[] json = ProtectedData.Unprotect(Convert.FromBase64String(saved), Entropy, DataProtectionScope.CurrentUser);
            Account account = JsonConvert.DeserializeObject<Account>(Encoding.UTF8.GetString(json));
            // A saved account without an access token counts as none.
            return string.IsNullOrEmpty(account?.AccessToken) ? null : account;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("The saved Twitch account could not be read; authorize again. " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The account is JSON-encoded, DPAPI-encrypted and Base64-encoded before going to the save
    /// callback; LoadAccount reverses each step.
    /// </summary>
    private void Save(Account account) => _saveCredentials(Convert.ToBase64String(ProtectedData.Protect(
        Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(account)), Entropy, DataProtectionScope.CurrentUser)));
}
