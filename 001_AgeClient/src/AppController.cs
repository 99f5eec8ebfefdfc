/*
 * Acts as the desktop client's central controller. It keeps the signed-in account, subscriptions,
 * server catalogs and routing policy in memory and mirrors them to a protected local snapshot, so
 * the last known data survives restarts and lost connectivity. RefreshAsync pulls that data from
 * the service API, and the event stream and the UI trigger it. ConnectAsync and DisconnectAsync
 * hand the selected server and routing rules to the background broker. Three epoch counters
 * (session, pairing and connection) let late async replies detect that a newer login, dialog or
 * connect request has replaced them, so they drop their results. Every visible change ends in
 * Notify, and the UI then reads State.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Client;

public sealed class AppController : IDisposable
{
    public readonly ApiClient Api;
    public readonly ProtectedStore Store = new();
    public readonly BrokerClient Broker = new();
    public JsonObject? Me { get; private set; }
    public JsonObject Settings { get; }
    public JsonObject? Dialog { get; private set; }
    public BrokerStatus Tunnel { get; private set; } = new BrokerStatus(false, false, false, "Проверяем службу…", "");
    public bool Admin => Constants.IsAdmin(JsonExtensions.GetString(Me, "role"), adminExpiry);
    public string Theme => JsonExtensions.GetString(Settings, "theme", "auto");
    public string Installation => JsonExtensions.GetString(Settings, "installation", "");
    /// <summary>
    /// Identity key of the form auth_method:id:login, where login is browser_login or else
    /// username. It decides whether the setup reminder was already shown, and it names the
    /// per-account local app-routing store.
    /// </summary>
    string Account => JsonExtensions.GetString(Me, "auth_method") + ":" + JsonExtensions.GetLong(Me, "id") + ":" + JsonExtensions.GetString(Me, "browser_login", JsonExtensions.GetString(Me, "username"));

    /// <summary>
    /// Shows the email/password setup hint at most once per account key. It is skipped while
    /// another dialog is open, so it never replaces a pending confirmation.
    /// </summary>
    void RemindAccount()
    {
        if (Me is null || Dialog is not null || remindedAccount == Account) return;
        bool mail = JsonExtensions.GetBool(Me, "email_setup_available") && !JsonExtensions.GetBool(Me, "email_verified");
        bool password = JsonExtensions.GetBool(Me, "browser_password_available") && !JsonExtensions.GetBool(Me, "web_access");
        if (!mail && !password) return;
        remindedAccount = Account;
        string text = mail && password ? "Подтвердите электронную почту и создайте пароль для входа через браузер."
            : mail ? "Подтвердите электронную почту, чтобы восстановить пароль при необходимости."
            : "Создайте пароль, чтобы входить в кабинет через браузер.";
        Show("accountSetup", "Настройте доступ к AGE", text);
    }
    JsonArray subscriptions = new();
    JsonObject catalogs = new();
    JsonObject policy = new();
    JsonObject localApps = new();
    /// <summary>
    /// Profiles come from the "catalog" array of the selected subscription's document. A missing
    /// document gives an empty list, not an error.
    /// </summary>
    public IEnumerable<ServerProfile> Profiles => catalogs[selectedSubscription] is { } doc ? JsonExtensions.GetArray(doc, "catalog").Select(x => ServerProfile.From(x!)) : Enumerable.Empty<ServerProfile>();
    string selectedSubscription = "", selectedServer = "", routingLink = "";
    string fingerprint = "", error = "", refreshMessage = "", appliedConfig = "";
    long revision, updated, adminExpiry;
    /// <summary>
    /// sessionEpoch changes on login, logout and pairing approval. pairEpoch changes whenever a
    /// dialog opens or closes. connectionEpoch changes on each connect or disconnect. Async code
    /// compares a captured copy of the counter to discard stale results.
    /// </summary>
    int sessionEpoch, pairEpoch, connectionEpoch;
    bool refreshing, probing;
    CancellationTokenSource? connecting;
    /// <summary>
    /// While true, StatusAsync does not overwrite Tunnel, so a status poll cannot hide the
    /// "connecting…" state that a broker request in flight has set.
    /// </summary>
    bool connectionPending;
    readonly SemaphoreSlim refreshGate = new(1, 1);
    readonly CancellationTokenSource lifetime = new();
    Task? events;
    readonly Dictionary<string, string> latency = new();
    string? remindedAccount;
    public event Action? Changed;
    public event Action<string>? OpenCabinet;
    public event Action? CookiesChanged;
    public event Action? AccountCleared;

    public AppController()
    {
        // A fresh random installation id is created and saved once. Every later device request
        // reuses it.
        Settings = Store.Read("settings") ?? new JsonObject();
        if (JsonExtensions.GetString(Settings, "installation") == "")
        {
            Settings["installation"] = Guid.NewGuid().ToString();
            Store.Save("settings", Settings);
        }
        Api = new ApiClient(Store);
        routingLink = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Ui", "age-routing.happ")).Trim();
        JsonObject? snapshot = Store.Read("snapshot");
        // The snapshot is restored only if it was saved for the current API origin. Data from
        // another backend is ignored.
        if (snapshot is not null && JsonExtensions.GetString(snapshot, "origin") == Api.Origin.GetLeftPart(UriPartial.Authority))
        {
            Me = snapshot["me"]?.DeepClone() as JsonObject;
            // The role is forced to "user" on restore, so admin rights are never taken from disk.
            // They have to be confirmed again through AdminAccessAsync.
            if (Me is not null) Me["role"] = "user";
            subscriptions = JsonExtensions.GetArray(snapshot, "subscriptions");
            catalogs = JsonExtensions.GetObject(snapshot, "profiles");
            policy = JsonExtensions.GetObject(snapshot, "policy");
            revision = JsonExtensions.GetLong(snapshot, "revision");
            updated = JsonExtensions.GetLong(snapshot, "updated");
            fingerprint = JsonExtensions.GetString(snapshot, "fingerprint");
            // A managed policy link replaces the bundled routing file's link. An unmanaged policy
            // keeps the bundled one.
            if (JsonExtensions.GetBool(policy, "managed")) routingLink = JsonExtensions.GetString(policy, "link", routingLink);
        }
        selectedSubscription = JsonExtensions.GetString(Settings, "subscription");
        selectedServer = JsonExtensions.GetString(Settings, "server");
        EnsureSelection();
        LoadLocalApps();
        appliedConfig = JsonExtensions.GetString(Settings, "appliedConfig");
    }
    void Notify() => Changed?.Invoke();
    public void ShowProgress() => Notify();
    JsonObject Device() => new() { ["installation_id"] = Installation, ["model"] = "AGE Windows x64" };
    JsonObject ManagedApps => JsonExtensions.GetObject(policy, "windows_apps");
    public JsonObject State()
    {
        JsonArray servers = new();
        foreach (var p in Profiles) servers.Add(new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["protocol"] = p.Protocol, ["available"] = p.Available, ["automatic"] = p.Automatic, ["reason"] = p.Reason, ["selected"] = p.Id == selectedServer, ["latency"] = latency.GetValueOrDefault(p.Id, "—") });
        string[] tabs = { "update", "purchase", "admin", "about", "privacy", "logout" };
        string[] actions = { "refresh", "diagnostics", "broadcast", "reloadCabinet", "adminLock" };
        // Builds the full view model the UI renders. An admin sees every tab except "admin" plus
        // the admin-only actions, and anyone else sees all tabs and no actions. Servers that were
        // never probed show "—" as their latency.
        return new JsonObject { ["version"] = "1.1.6", ["loggedIn"] = Me is not null, ["name"] = JsonExtensions.GetString(Me, "browser_login", JsonExtensions.GetString(Me, "first_name", "AGE")), ["admin"] = Admin, ["adminExpiry"] = adminExpiry, ["theme"] = Theme, ["subscriptions"] = new JsonArray(subscriptions.Select(x => (JsonNode?)new JsonObject { ["key"] = JsonExtensions.GetString(x, "key"), ["name"] = JsonExtensions.GetString(x, "name"), ["status"] = JsonExtensions.GetString(x, "status"), ["selected"] = JsonExtensions.GetString(x, "key") == selectedSubscription }).ToArray()), ["profiles"] = servers, ["refreshing"] = refreshing, ["probing"] = probing, ["refreshMessage"] = refreshMessage, ["error"] = error, ["routing"] = SafeRoutingTitle(), ["tunnel"] = JsonSerializer.SerializeToNode(Tunnel, JsonExtensions.Options), ["dialog"] = Dialog?.DeepClone(), ["menu"] = JsonExtensions.Array(tabs.Where(x => x != "admin" || !Admin).Concat(Admin ? actions : Array.Empty<string>())), ["autostart"] = JsonExtensions.GetBool(Settings, "autostart") };
    }
    string SafeRoutingTitle()
    {
        try { return Routing.Title(routingLink); }
        catch { return "Не удалось проверить маршрутизацию"; }
    }
    /// <summary>
    /// The per-account app rules live under "apps-" plus the first 24 characters of the account
    /// key's hash. After a login they are reloaded, so rules do not leak between accounts.
    /// </summary>
    void LoadLocalApps() => localApps = Store.Read("apps-" + JsonExtensions.Hash(Account)[..24]) ?? new JsonObject();
    void EnsureSelection()
    {
        // If the saved subscription no longer exists, selection falls back to the first
        // subscription, or to "" if the list is empty, and the server choice is cleared. The
        // server then falls back to the first available profile.
        if (!subscriptions.Any(x => JsonExtensions.GetString(x, "key") == selectedSubscription))
        {
            selectedSubscription = JsonExtensions.GetString(subscriptions.FirstOrDefault(), "key");
            selectedServer = "";
        }
        if (!Profiles.Any(x => x.Id == selectedServer && x.Available)) selectedServer = Profiles.FirstOrDefault(x => x.Available)?.Id ?? "";
    }
    void SaveSelection()
    {
        Settings["subscription"] = selectedSubscription;
        Settings["server"] = selectedServer;
        Store.Save("settings", Settings);
    }
    public async Task StartAsync()
    {
        try
        {
            // The first call locks any admin session left open on the server, so each start begins
            // without admin rights.
            await Api.RequestAsync("/api/mobile/admin/lock", new JsonObject());
            Me = await Api.RequestAsync("/api/me");
            await RefreshAsync(false);
            StartEvents();
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            // A 401 means the session is gone, so all cached account data and the snapshot are
            // dropped. Other failures keep the snapshot and only set an offline message.
            Me = null; subscriptions = new(); catalogs = new(); Store.Delete("snapshot");
        }
        catch { error = "Нет связи с сервисом. Сохранённые подписки доступны."; }
        await StatusAsync();
        Notify();
    }
    public async Task TickAsync()
    {
        // An admin grant that was issued and has since expired is locked, both locally and on the
        // server. The tick then does nothing more.
        if (adminExpiry > 0 && !Admin) { await LockAdminAsync(); return; }
        await StatusAsync();
    }
    public async Task StatusAsync()
    {
        int epoch = connectionEpoch;
        try
        {
            var reply = await Broker.SendAsync(new BrokerRequest("status"));
            // A status reply is applied only if no connect or disconnect started or is pending in
            // the meantime.
            if (!connectionPending && epoch == connectionEpoch) Tunnel = reply.Status;
        }
        catch
        {
            if (!connectionPending && epoch == connectionEpoch) Tunnel = new BrokerStatus(false, false, false, "Служба недоступна", "");
        }
        Notify();
    }
    public async Task RefreshAsync(bool force = false)
    {
        // WaitAsync(0) fails at once when a refresh is already running, so overlapping calls are
        // skipped, not queued. A forced refresh waits for the running one instead, because that one
        // drops its results when a login changed the session meanwhile.
        if (!await refreshGate.WaitAsync(force ? Timeout.Infinite : 0)) return;
        int epoch = sessionEpoch;
        refreshing = true; refreshMessage = "Проверяем данные сервиса…"; Notify();
        try
        {
            await Api.RequestAsync("/api/mobile/sync/bootstrap");
            var nextMe = await Api.RequestAsync("/api/me");
            JsonObject device = Device();
            device["routing_supported"] = true;
            device["revision"] = revision;
            var check = await Api.RequestAsync("/api/mobile/sync/check", device);
            // A migration reply moves the client to a new API base. Admin state and the web
            // cabinet's account view are reset, and the check is repeated against the new origin.
            if (check["migration"] is JsonObject moved)
            {
                await Api.MigrateAsync(JsonExtensions.GetString(moved, "api_base"), JsonExtensions.GetString(moved, "ticket"), Installation, nextMe, lifetime.Token);
                Settings["origin"] = Api.Origin.GetLeftPart(UriPartial.Authority);
                adminExpiry = 0;
                AccountCleared?.Invoke();
                check = await Api.RequestAsync("/api/mobile/sync/check", device);
                CookiesChanged?.Invoke();
            }
            if (epoch != sessionEpoch) return;
            var nextPolicy = JsonExtensions.GetObject(check, "routing_policy");
            string nextLink = JsonExtensions.GetBool(nextPolicy, "managed") ? JsonExtensions.GetString(nextPolicy, "link") : routingLink;
            // Decode and ValidateApps run before any state is assigned, so a policy that fails
            // them throws into the general catch. The previous data then stays in use.
            Routing.Decode(nextLink);
            Routing.ValidateApps(JsonExtensions.GetObject(nextPolicy, "windows_apps"));
            // Catalogs are downloaded again only when forced, when the account changed, when
            // revision, fingerprint or policy stamp differ, or when the last update is at least
            // 900 s (15 min) old. Otherwise the cached catalogs are kept.
            bool changed = force || Me is null || JsonExtensions.GetLong(nextMe, "id") != JsonExtensions.GetLong(Me, "id") || JsonExtensions.GetString(nextMe, "auth_method") != JsonExtensions.GetString(Me, "auth_method") || JsonExtensions.GetString(nextMe, "browser_login") != JsonExtensions.GetString(Me, "browser_login") || revision != JsonExtensions.GetLong(check, "revision") || fingerprint != JsonExtensions.GetString(check, "fingerprint") || JsonExtensions.GetString(policy, "stamp") != JsonExtensions.GetString(nextPolicy, "stamp") || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - updated >= 900;
            JsonArray nextSubs = JsonExtensions.GetArray(JsonExtensions.GetObject(check, "subscriptions"), "items");
            var maps = new JsonObject();
            if (changed)
                foreach (var sub in nextSubs)
                    if (JsonExtensions.GetString(sub, "status") is "active" or "pending")
                    {
                        JsonObject payload = Device(); payload["os_version"] = Environment.OSVersion.Version.ToString();
                        var doc = await Api.RequestAsync($"/api/mobile/subscriptions/{Uri.EscapeDataString(JsonExtensions.GetString(sub, "key"))}/profiles", payload);
                        maps[JsonExtensions.GetString(sub, "key")] = doc;
                    }
            // A second epoch check follows the network calls, because a login or logout during
            // these awaits must not let old-session data overwrite the new session.
            if (epoch != sessionEpoch) return;
            Me = nextMe;
            subscriptions = (JsonArray)nextSubs.DeepClone();
            if (changed) catalogs = maps;
            policy = (JsonObject)nextPolicy.DeepClone();
            routingLink = nextLink;
            revision = JsonExtensions.GetLong(check, "revision"); fingerprint = JsonExtensions.GetString(check, "fingerprint"); updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            EnsureSelection(); SaveSelection(); LoadLocalApps();
            // The snapshot is written before the ack, so the revision reported to the service has
            // already been saved locally.
            Store.Save("snapshot", new JsonObject { ["origin"] = Api.Origin.GetLeftPart(UriPartial.Authority), ["me"] = Me.DeepClone(), ["subscriptions"] = subscriptions.DeepClone(), ["profiles"] = catalogs.DeepClone(), ["policy"] = policy.DeepClone(), ["revision"] = revision, ["updated"] = updated, ["fingerprint"] = fingerprint });
            await Api.RequestAsync("/api/mobile/sync/ack", new JsonObject { ["installation_id"] = Installation, ["revision"] = revision });
            error = ""; refreshMessage = "Обновлено: " + DateTime.Now.ToString("dd.MM HH:mm");
            RemindAccount();
            // If the tunnel is up and the config hash differs from the one last applied, the
            // tunnel is restarted on the same selection. If that server is no longer available,
            // the tunnel is stopped.
            if (Tunnel.Active && appliedConfig != ActiveConfiguration())
            {
                if (Profiles.Any(x => x.Id == selectedServer && x.Available)) await ConnectAsync();
                else await DisconnectAsync();
            }
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            // A 401 that arrives after a session change belongs to the old session and is ignored.
            // The finally block still releases the gate.
            if (epoch != sessionEpoch) return;
            Me = null; subscriptions = new(); catalogs = new(); Store.Delete("snapshot");
            error = "Войдите в аккаунт для обновления подписок";
        }
        catch (Exception ex) { error = ex is ApiException ? ex.Message : "Не удалось обновить данные. Сохранённые подписки не изменены."; refreshMessage = "Обновление не завершено"; }
        finally { refreshing = false; refreshGate.Release(); Notify(); }
    }
    /// <summary>
    /// Fingerprint of everything that shapes the running tunnel: origin, routing link, managed app
    /// rules, selected subscription and server, and that server's outbound and balance JSON. It is
    /// compared with appliedConfig to detect drift.
    /// </summary>
    string ActiveConfiguration() => JsonExtensions.Hash(Api.Origin.GetLeftPart(UriPartial.Authority)
        + routingLink + ManagedApps.ToJsonString() + selectedSubscription + selectedServer
        + Profiles.FirstOrDefault(x => x.Id == selectedServer)?.Outbound?.ToJsonString()
        + Profiles.FirstOrDefault(x => x.Id == selectedServer)?.Balance?.ToJsonString());
    void StartEvents()
    {
        // At most one watcher runs. A new one starts only if none exists or the previous one has
        // finished.
        if (events is null || events.IsCompleted) events = WatchEventsAsync();
    }
    async Task WatchEventsAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // While signed out, the loop only waits 30 s between checks and opens no stream.
                if (Me is null) { await Task.Delay(30000, lifetime.Token); continue; }
                using var stream = await Api.EventsAsync(lifetime.Token);
                using var reader = new StreamReader(stream);
                while (!lifetime.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(lifetime.Token);
                    // A closed stream or a line over 4096 characters ends the read loop. The outer
                    // loop then opens a new stream right away, without a delay.
                    if (line is null || line.Length > 4096) break;
                    // Only "data:" lines with a number above the known revision trigger a forced
                    // refresh. For example, with revision 7, "data: 8" refreshes and "data: 7" is
                    // ignored.
                    if (line.StartsWith("data:") && long.TryParse(line[5..].Trim(), out long id) && id > revision) await RefreshAsync(true);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { try { await Task.Delay(30000, lifetime.Token); } catch { break; } }
        }
    }
    public void Show(string type, string title, string text = "", JsonObject? extra = null)
    {
        // Opening any dialog bumps pairEpoch, which stops a running PairAsync poll loop. Each
        // dialog gets a fresh key so the UI can tell a replacement dialog from the same one.
        pairEpoch++;
        Dialog = new JsonObject { ["key"] = Guid.NewGuid().ToString("N"), ["type"] = type, ["title"] = title, ["text"] = text };
        if (extra is not null) foreach (var x in extra) Dialog[x.Key] = x.Value?.DeepClone();
        Notify();
    }
    public void CloseDialog() { pairEpoch++; Dialog = null; Notify(); }
    public async Task LoginAsync(string username, string password)
    {
        // Rejects usernames over 64 characters and passwords outside 10–128 characters before any
        // network call. The username is trimmed when sent, and the password is sent as typed.
        if (username.Length > 64 || password.Length is < 10 or > 128) throw new InvalidDataException("Проверьте логин и пароль");
        await Api.RequestAsync("/api/auth/login", new JsonObject { ["username"] = username.Trim(), ["password"] = password });
        sessionEpoch++;
        adminExpiry = 0;
        Dialog = null;
        await RefreshAsync(true);
        CookiesChanged?.Invoke();
        StartEvents();
    }
    public async Task PairAsync(bool admin)
    {
        var data = await Api.RequestAsync("/api/mobile/pair/start", new JsonObject { ["role"] = admin ? "admin" : "user" });
        Show("pair", admin ? "Подтверждение администратора" : "Вход через Telegram", "Сравните код с сообщением в Telegram и подтвердите вход.", new JsonObject { ["code"] = JsonExtensions.GetString(data, "code"), ["url"] = JsonExtensions.GetString(data, "telegram_url") });
        // The epoch is captured after Show, because Show itself bumps pairEpoch. Capturing it
        // earlier would end the loop at once.
        int epoch = pairEpoch;
        Store.Save("pending", new JsonObject { ["data"] = data.DeepClone(), ["admin"] = admin, ["deadline"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300 });
        // 100 polls spaced 3 s apart cover about 300 s, the same window as the saved deadline.
        for (int i = 0; i < 100 && epoch == pairEpoch; i++)
        {
            await Task.Delay(3000, lifetime.Token);
            if (epoch != pairEpoch) return;
            try
            {
                var reply = await Api.RequestAsync("/api/mobile/pair/poll", new JsonObject { ["id"] = JsonExtensions.GetString(data, "id"), ["secret"] = JsonExtensions.GetString(data, "secret") });
                if (epoch != pairEpoch) return;
                if (JsonExtensions.GetString(reply, "state") != "approved") continue;
                // On approval the session epoch moves forward, so an older refresh discards its
                // results. The forced refresh then loads the new account.
                sessionEpoch++; adminExpiry = 0; Dialog = null;
                Store.Delete("pending"); await RefreshAsync(true); CookiesChanged?.Invoke(); StartEvents();
                if (admin) await AdminAccessAsync();
                return;
            }
            catch (ApiException ex) when (ex.Status is 403 or 404 or 410)
            {
                Show("message", "Подтверждение завершено", ex.Message);
                Store.Delete("pending");
                return;
            }
        }
        if (epoch == pairEpoch)
        {
            Show("message", "Подтверждение истекло", "Начните вход заново.");
            Store.Delete("pending");
        }
    }
    public async Task AdminAccessAsync()
    {
        JsonObject status;
        try { status = await Api.RequestAsync("/api/mobile/admin/status"); }
        catch (ApiException ex) when (ex.Status is 401 or 403) { await PairAsync(true); return; }
        if (JsonExtensions.GetBool(status, "enabled")) { Show("otp", "Authenticator", "Введите одноразовый код или резервный код."); return; }
        if (!JsonExtensions.GetBool(status, "fresh_telegram")) { await PairAsync(true); return; }
        var setup = await Api.RequestAsync("/api/mobile/admin/setup", new JsonObject());
        Show("otpSetup", "Привязка Authenticator", "Добавьте аккаунт в Microsoft Authenticator или совместимое приложение.", new JsonObject { ["secret"] = JsonExtensions.GetString(setup, "secret"), ["uri"] = JsonExtensions.GetString(setup, "otpauth_uri") });
    }
    public async Task VerifyOtpAsync(string code, bool setup)
    {
        if (code.Length > 64) throw new InvalidDataException();
        var result = await Api.RequestAsync(setup ? "/api/mobile/admin/setup/confirm" : "/api/mobile/admin/verify", new JsonObject { ["code"] = code.Trim() });
        JsonObject me = await Api.RequestAsync("/api/me");
        // The code counts only if the server now reports the admin role. The expiry from the
        // verify result then bounds how long Admin stays true.
        if (JsonExtensions.GetString(me, "role") != "admin") throw new InvalidDataException("Административный доступ не подтверждён");
        Me = me; adminExpiry = JsonExtensions.GetLong(result, "expires"); Dialog = null; CookiesChanged?.Invoke(); Notify();
        // Recovery codes come back only when the server returns them, for example on first setup.
        // Otherwise the admin cabinet opens at once.
        if (JsonExtensions.GetArray(result, "recovery_codes").Count > 0)
            Show("recovery", "Резервные коды", "Сохраните коды вне компьютера. Каждый используется один раз.", new JsonObject { ["codes"] = result["recovery_codes"]!.DeepClone() });
        else OpenCabinet?.Invoke("dashboard");
    }
    public async Task LockAdminAsync()
    {
        // The lock is applied locally first, so admin rights end even if the server call fails.
        adminExpiry = 0; if (Me is not null) Me["role"] = "user"; Dialog = null; AccountCleared?.Invoke(); Notify();
        try { await Api.RequestAsync("/api/mobile/admin/lock", new JsonObject()); CookiesChanged?.Invoke(); }
        catch { error = "Доступ администратора закрыт локально. Нет связи с сервисом."; Notify(); }
    }
    public async Task SelectSubscriptionAsync(string key)
    {
        if (!subscriptions.Any(x => JsonExtensions.GetString(x, "key") == key)) return;
        // A subscription switch reconnects only if the tunnel was active or busy. The server
        // selection is reset to the first available profile.
        bool reconnect = Tunnel.Active || Tunnel.Busy;
        selectedSubscription = key; selectedServer = ""; EnsureSelection(); SaveSelection(); Notify();
        if (reconnect) await ConnectAsync();
    }
    public async Task SelectServerAsync(string id)
    {
        if (!Profiles.Any(x => x.Id == id && x.Available)) return;
        bool changed = selectedServer != id; selectedServer = id; SaveSelection(); Notify();
        if (changed && (Tunnel.Active || Tunnel.Busy)) await ConnectAsync();
    }
    public async Task ConnectAsync()
    {
        if (Me is null) { Show("login", "Личный кабинет"); return; }
        var server = Profiles.FirstOrDefault(x => x.Id == selectedServer && x.Available);
        if (server is null) throw new InvalidDataException("Выберите доступный сервер");
        // The broker gets deep copies of the server, the managed rules and the local app rules, so
        // later edits cannot change a request that is already on its way.
        var request = new BrokerRequest("start", new JsonObject { ["id"] = server.Id, ["name"] = server.Name, ["outbound"] = server.Outbound.DeepClone(), ["balance"] = server.Balance?.DeepClone() }, routingLink, (JsonObject)ManagedApps.DeepClone(), (JsonObject)localApps.DeepClone(), Api.Origin.GetLeftPart(UriPartial.Authority));
        string configHash = ActiveConfiguration();
        int epoch = ++connectionEpoch;
        // A newer connect cancels the older broker call. That older call then returns silently
        // through its own cancellation filter.
        connecting?.Cancel();
        var cancel = connecting = new CancellationTokenSource();
        connectionPending = true;
        Tunnel = Tunnel with { Busy = true, Message = "Подключаемся…" };
        Notify();
        try
        {
            var reply = await Broker.SendAsync(request, cancel.Token);
            if (epoch != connectionEpoch) return;
            Tunnel = reply.Status;
            error = reply.Ok ? "" : reply.Error;
            if (reply.Ok) { appliedConfig = configHash; Settings["appliedConfig"] = appliedConfig; Store.Save("settings", Settings); }
            // If the start failed but the tunnel still runs on another known server, the UI
            // selection follows what is actually running.
            if (!reply.Ok && Tunnel.Active && Profiles.Any(x => x.Id == Tunnel.Selection))
            {
                selectedServer = Tunnel.Selection;
                SaveSelection();
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
        finally
        {
            // Only the latest connect or disconnect may clear the pending flag and the busy state.
            // An older one leaves them to its successor.
            if (epoch == connectionEpoch)
            {
                connectionPending = false;
                Tunnel = Tunnel with { Busy = false };
                Notify();
            }
            // The field is cleared only if no newer connect has replaced it. The token source is
            // disposed either way.
            if (ReferenceEquals(connecting, cancel)) connecting = null;
            cancel.Dispose();
        }
    }
    public async Task DisconnectAsync()
    {
        int epoch = ++connectionEpoch;
        // Any connect in flight is cancelled first, so it cannot bring the tunnel back up after
        // the stop.
        connecting?.Cancel();
        connecting = null;
        connectionPending = true;
        Tunnel = Tunnel with { Busy = true, Message = "Отключаемся…" };
        Notify();
        try
        {
            // Broker errors here are not caught, so they reach the caller. The finally block still
            // clears the busy state.
            var reply = await Broker.SendAsync(new BrokerRequest("stop"));
            if (epoch == connectionEpoch) Tunnel = reply.Status;
        }
        finally
        {
            if (epoch == connectionEpoch)
            {
                connectionPending = false;
                Tunnel = Tunnel with { Busy = false };
                Notify();
            }
        }
    }
    public async Task ProbeAsync(string? only = null)
    {
        if (probing) return;
        probing = true;
        // Automatic and unavailable profiles are never probed. Passing an id limits the probe to
        // that single profile.
        var targets = Profiles.Where(p => p.Available && !p.Automatic && (only is null || only == p.Id)).ToArray();
        foreach (var p in targets) latency[p.Id] = "Проверка…";
        Notify();
        // At most two probes run at once. Each result is shown as soon as it arrives.
        SemaphoreSlim gate = new(2);
        // The probe URL comes from the selected subscription's document, with a fixed default when
        // that document does not set one.
        string target = JsonExtensions.GetString(catalogs[selectedSubscription], "probe_url", "https://www.google.com/generate_204");
        await Task.WhenAll(targets.Select(async p =>
        {
            await gate.WaitAsync();
            try { latency[p.Id] = await Probe.MeasureAsync(p, target, lifetime.Token) + " мс"; }
            catch { latency[p.Id] = "Нет ответа"; }
            finally { gate.Release(); Notify(); }
        }));
        probing = false; Notify();
    }
    public void SetTheme(string theme) { if (theme is not ("dark" or "light" or "auto")) return; Settings["theme"] = theme; Store.Save("settings", Settings); Notify(); }
    public async Task SetAppAsync(string process, string mode)
    {
        process = Routing.CanonicalProcess(process);
        if (mode is not ("default" or "vpn" or "direct")) throw new InvalidDataException();
        if (Routing.Locked(ManagedApps, process) is not null) throw new InvalidDataException("Это правило задаёт администратор");
        // Choosing "default" removes the local rule, so the process follows the normal routing
        // again. Rules locked by managed policy cannot be changed here.
        if (mode == "default") localApps.Remove(process); else localApps[process] = mode;
        Store.Save("apps-" + JsonExtensions.Hash(Account)[..24], localApps); Notify();
        // An active tunnel is restarted so the broker picks up the new local rules.
        if (Tunnel.Active) await ConnectAsync();
    }
    public JsonObject AppsState(IEnumerable<string> installed)
    {
        JsonArray entries = new();
        // The list merges installed apps, local rules and managed vpn/direct entries, removes
        // duplicates ignoring case, and sorts by file name. A trailing '/' is trimmed before the
        // name is taken.
        foreach (var path in installed.Concat(localApps.Select(x => x.Key)).Concat(JsonExtensions.GetArray(ManagedApps, "vpn").Concat(JsonExtensions.GetArray(ManagedApps, "direct")).Select(x => x.ToString())).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => Path.GetFileName(x.TrimEnd('/')), StringComparer.OrdinalIgnoreCase))
            entries.Add(new JsonObject { ["name"] = Path.GetFileNameWithoutExtension(path.TrimEnd('/')), ["path"] = path, ["locked"] = Routing.Locked(ManagedApps, path), ["mode"] = Routing.Locked(ManagedApps, path) ?? JsonExtensions.GetString(localApps, path, "default") });
        return new JsonObject { ["entries"] = entries, ["managed"] = ManagedApps.DeepClone(), ["local"] = localApps.DeepClone() };
    }
    public async Task BroadcastAsync(JsonObject payload)
    {
        if (!Admin) throw new InvalidDataException("Подтвердите Authenticator");
        // Each publish gets a new request_id, so a repeated broadcast is a separate request.
        payload["request_id"] = Guid.NewGuid().ToString();
        payload["confirmed"] = true;
        await Api.RequestAsync("/api/mobile/sync/admin/publish", payload);
        Show("message", "Команда отправлена", "Приложения получат новые данные при подключении к каналу обновлений или резервной проверке.");
    }
    public void Diagnostics()
    {
        if (!Admin) return;
        Show("message", "Диагностика", $"Версия: 1.1.6\nСлужба: {Tunnel.Message}\nРевизия: {revision}\nПоследнее обновление: {refreshMessage}\nПодписок: {subscriptions.Count}\nКанал обновлений: серверные события + резервная проверка\n{error}");
    }
    public async Task LogoutAsync()
    {
        // Bumping the session and pairing epochs first makes any running refresh or pairing loop
        // discard its results.
        sessionEpoch++; pairEpoch++; adminExpiry = 0;
        try
        {
            await DisconnectAsync();
            // The revision sent is at least 1, even for an installation that never synced.
            await Api.RequestAsync("/api/mobile/sync/unregister", new JsonObject { ["installation_id"] = Installation, ["revision"] = Math.Max(1, revision) });
            await Api.RequestAsync("/api/auth/logout", new JsonObject());
        }
        finally
        {
            // Local cookies, snapshot and account data are cleared even if the service stop, the
            // unregister or the logout call fails.
            Api.ClearCookies(); Store.Delete("snapshot"); Store.Delete("pending");
            Me = null; subscriptions = new(); catalogs = new(); policy = new(); Dialog = null; AccountCleared?.Invoke(); Notify();
        }
    }
    /// <summary>
    /// Messages from the API and from validation are shown as they are. Any other exception becomes
    /// a generic retry hint.
    /// </summary>
    public void Report(Exception e) { error = e is ApiException or InvalidDataException ? e.Message : "Операция не завершена. Проверьте подключение и повторите."; Notify(); }
    public void Dispose()
    {
        connecting?.Cancel();
        // Cancelling lifetime stops the event watcher, pending pairing delays and probes.
        lifetime.Cancel(); lifetime.Dispose(); Api.Dispose();
    }
}
