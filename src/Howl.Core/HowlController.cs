/*
 * Coordinates the tunnel for UI adapters: profile changes, connecting, applying subscriptions,
 * state polling, server selection and reliability data. Each connect probes the service and then
 * routes the rewritten config either to the service through ServiceClient or to a core process
 * started here, and it refuses to fall back to the local core once the service has been used. Most
 * profile edits and connects are serialized by _profileGate, the local process is guarded by the
 * _localCoreGate lock, and state polling uses a separate gate that returns the cached result
 * instead of waiting. LaunchAsync is the shared launch path: it injects settings into the parsed
 * config, starts the core, saves the clash secret and then adopts a ClashApiClient and waits for
 * it to be ready. A bounded connect keeps its attempt id, expiry, stopwatch and dispatch flag in
 * fields that the launch, readiness and cleanup steps all read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

/// <summary>
/// Главная точка входа для адаптеров интерфейса.
/// Сначала пробует службу высокоуровневого Howl (TUN, elevated команды);
/// если её нет — работает через локальное ядро sing-box с системным прокси.
/// Оба пути неотличимы для UI: QueryStateAsync возвращает TunnelState,
/// Clash — клиент Clash API.
/// </summary>
public sealed class HowlController
{
    /// <summary>
    /// All service traffic goes through this client: availability probes, status, start, stop,
    /// startup cancellation, watchdog and kill-switch changes.
    /// </summary>
    private readonly ServiceClient _service;
    /// <summary>
    /// Builds the Clash API client for a port and secret. The default targets 127.0.0.1.
    /// AdoptClashAsync uses it, while AttachClash constructs its client directly.
    /// </summary>
    private readonly Func<int, string, ClashApiClient> _clashFactory;
    /// <summary>
    /// Read only by QueryStateCoreAsync; the other paths read the static ServiceProcessRunning
    /// directly. This lets the internal constructor supply a different check for state polling.
    /// </summary>
    private readonly Func<bool> _serviceProcessRunning;
    /// <summary>
    /// Handle of the local core process. It is null when no core was started or after StopLocal,
    /// which also disposes it.
    /// </summary>
    private System.Diagnostics.Process? _localCore;
    /// <summary>
    /// Profile that was selected when StartLocal last started the core.
    /// RestartStoppedLocalCoreAsync restarts a crashed core only while this still equals the
    /// selected profile.
    /// </summary>
    private string? _localCoreProfileId;
    /// <summary>
    /// Seeded from Settings.ServiceWasUsed, so before the first query or connect the controller
    /// already treats a machine that used the service as being in service mode.
    /// </summary>
    private bool _viaService;
    /// <summary>
    /// JSON last accepted by the service. ReloadAsync resends it instead of running a full connect.
    /// </summary>
    private string? _lastConfig;
    /// <summary>
    /// Last state that QueryStateCoreAsync produced. Skipped or failed queries return it unchanged.
    /// </summary>
    private TunnelState _lastQueried;
    /// <summary>
    /// One subscription client shared by every SubscriptionSession that BindProfileSession creates.
    /// </summary>
    private readonly SubscriptionClient _subscription = new SubscriptionClient(null);
    /// <summary>
    /// Monitor lock for _localCore. StartLocal calls StopLocal while holding it, which works
    /// because Monitor locks are re-entrant.
    /// </summary>
    private readonly object _localCoreGate = new();
    /// <summary>
    /// Single permit that is polled with a zero timeout, so overlapping state polls never queue up.
    /// </summary>
    private readonly SemaphoreSlim _queryStateGate = new(1, 1);
    /// <summary>
    /// Single permit that serializes profile edits, imports, connects, applies and the restart of a
    /// crashed local core.
    /// </summary>
    private readonly SemaphoreSlim _profileGate = new(1, 1);

    public HowlController() : this(new ServiceClient(), null, null)
    {
    }

    /// <summary>
    /// Tests or hosts can inject the service client, the process check and the Clash client
    /// factory. Any null argument falls back to the default behaviour.
    /// </summary>
    internal HowlController(ServiceClient service, Func<bool>? serviceProcessRunning = null,
        Func<int, string, ClashApiClient>? clashFactory = null)
    {
        _service = service;
        _clashFactory = clashFactory ?? ((port, secret) => new ClashApiClient(port, secret, "127.0.0.1"));
        _serviceProcessRunning = serviceProcessRunning ?? (() => ServiceProcessRunning);
        // The Settings property initializer has already run here, so reading Settings inside the
        // constructor body is valid.
        _viaService = Settings.ServiceWasUsed;
        AppEventLog.DefaultDirectory = HowlPaths.UserDataDir;
        // This must come last: it creates _subscriptionSession, which the subscription properties
        // and methods dereference without a null check.
        InitializeCatalog();
    }

    /// <summary>
    /// Loaded once per controller. The catalog receives Settings.Save as its persistence callback,
    /// so catalog changes are written through these same settings.
    /// </summary>
    public AppSettings Settings { get; } = AppSettings.Load();
    public ClashApiClient? Clash { get; private set; }
    public bool ViaService
    {
        get => _viaService;
        // Every assignment sets the event log directory to the user data directory, whichever mode
        // is chosen. The mode-dependent folder is LogDir.
        private set
        {
            _viaService = value;
            AppEventLog.DefaultDirectory = HowlPaths.UserDataDir;
        }
    }
    /// <summary>
    /// Folder that holds the running config.json, the core log and the selection cache.
    /// ReadRunningConfig and LaunchAsync both resolve their paths from here, so they follow the
    /// current mode.
    /// </summary>
    public string LogDir => _viaService ? HowlPaths.ServiceDataDir : HowlPaths.UserDataDir;
    public ServiceLinkState ServiceLink { get; private set; } = ServiceLinkState.NotApplicable;
    /// <summary>
    /// Reset to true at the start of each bounded connect. It turns false only when startup cleanup
    /// failed or the service did not acknowledge it.
    /// </summary>
    public bool StartupCleanupConfirmed { get; private set; } = true;
    public ProfileCatalog Catalog { get; private set; } = null!;

    /// <summary>
    /// True when either a subscription token or an imported config is present. For example, an
    /// empty token with a non-blank imported config still counts as having a token.
    /// </summary>
    public bool HasToken =>
        !string.IsNullOrEmpty(Settings.Token) || !string.IsNullOrWhiteSpace(Settings.ImportedConfig);

    /// <summary>
    /// Builds the one-line startup entry for the event log, with version, OS architecture, mode,
    /// profile kind and whether an outbound tagged "auto" exists.
    /// </summary>
    private string DescribeStartup(JsonObject root)
    {
        // This yields "auto" when any outbound carries that tag and null otherwise, and null
        // prints as the "none" marker. Non-object entries and missing tags are skipped through the
        // null-conditional operators.
        var auto = (root["outbounds"] as JsonArray)?
            .Select(o => (o as JsonObject)?["tag"]?.GetValue<string>())
            .FirstOrDefault(t => t == "auto");
        var profile = string.IsNullOrWhiteSpace(Settings.ImportedConfig) ? "подписка Howl" : "импортированный конфиг";
        var mode = ViaService ? "служба (TUN)" : "портативный (системный прокси)";
        return $"Howl {UpdateChecker.CurrentVersion} · Windows {Environment.OSVersion.Version} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} · {mode} · " +
               $"профиль: {profile} · автоподбор={auto ?? "нет"}";
    }

    private void InitializeCatalog()
    {
        Catalog = new ProfileCatalog(Settings, Settings.Save);
        // Migration runs against the freshly built catalog before the first session is bound, so
        // the session directory reflects any migrated layout.
        Catalog.Migrate(HowlPaths.UserDataDir);
        BindProfileSession();
    }

    // Каждый профиль хранит подписку в своём каталоге; после смены профиля
    // прежняя сессия больше не получает токен.
    private void BindProfileSession()
    {
        // On the first call from the constructor there is no previous session yet, and the
        // null-conditional skips this step.
        _subscriptionSession?.TokenChanged();
        var selectedId = Catalog.Selected?.Id;
        var directory = Catalog.Selected is { } selected
            ? ProfileCatalog.DirectoryIn(HowlPaths.UserDataDir, selected)
            : HowlPaths.UserDataDir;
        // The token getter compares against the id captured above. Example: a session bound to
        // profile A returns "" once B is selected, even though Settings.Token now holds B's token.
        _subscriptionSession = new SubscriptionSession(directory,
            () => Catalog.Selected?.Id == selectedId ? Settings.Token : "", _subscription,
            SubscriptionCoreValidator.CheckAsync);
    }

    /// <summary>
    /// The selected id and catalog revision form the snapshot that the import methods check again
    /// before and after their slow steps.
    /// </summary>
    public ProfileImportContext CaptureProfileImportContext() =>
        new(Catalog.Selected?.Id, Catalog.Revision);

    internal void ValidateProfileImportContext(ProfileImportContext? expected)
    {
        // A null expectation skips the check. Otherwise any difference from a fresh capture,
        // whether another selection or another revision, aborts with SubscriptionChangedException.
        if (expected is { } value && value != CaptureProfileImportContext())
            throw new SubscriptionChangedException();
    }

    /// <summary>
    /// Throws unless nothing is running. A reachable service must report Ok with status "stopped",
    /// and an unreachable service must not have a running process. After that the local core is
    /// checked.
    /// </summary>
    private async Task RequireStoppedAsync()
    {
        // Gets up to three attempts of 1500 ms, which is more patient than the 500 ms single probe
        // used by state polling.
        if (await _service.IsAvailableAsync(1500, 3))
        {
            var response = await _service.StatusAsync();
            if (!response.Ok)
                throw new InvalidOperationException(Loc.T("err_service_busy"));
            if (response.Status != "stopped")
                throw new InvalidOperationException(Loc.T("profiles_disconnect"));
        }
        else if (ServiceProcessRunning)
            throw new InvalidOperationException(Loc.T("err_service_busy"));
        RequireStoppedLocalCore();
    }

    internal void RequireStoppedLocalCore()
    {
        lock (_localCoreGate)
        {
            // A live local core blocks the profile change. One that has already exited is only
            // cleaned up by the next line, which disposes its handle and clears its profile id.
            if (_localCore is { HasExited: false })
                throw new InvalidOperationException(Loc.T("profiles_disconnect"));
            if (_localCore is not null) StopLocal();
        }
    }

    private async Task WithProfileGate(Func<Task> action, CancellationToken ct = default)
    {
        // The token only cancels the wait for the gate. Once the gate is held, the action runs
        // with whatever token it captured, and the gate is released even if the action throws.
        await _profileGate.WaitAsync(ct);
        try { await action(); }
        finally { _profileGate.Release(); }
    }

    public Task SelectProfileAsync(string id) => WithProfileGate(async () =>
    {
        await RequireStoppedAsync();
        // The order matters: select the profile, rebind so the old session loses its token, and
        // then clear fallback flags so the UI does not show the cached-subscription state of the
        // previous profile.
        Catalog.Select(id);
        BindProfileSession();
        UsedCachedSubscription = false;
        SubscriptionFallback = SubscriptionFallbackReason.None;
    });
    /// <summary>
    /// Renaming does not require a stopped tunnel, unlike selecting or removing a profile.
    /// </summary>
    public Task RenameProfileAsync(string id, string name) => WithProfileGate(() =>
    {
        Catalog.Rename(id, name);
        return Task.CompletedTask;
    });
    public Task RemoveProfileAsync(string id) => WithProfileGate(async () =>
    {
        await RequireStoppedAsync();
        Catalog.Remove(id);
        BindProfileSession();
        // Stored selection preferences for the removed profile are dropped after the catalog
        // change.
        SelectionPreferences.RemoveProfile(id, true);
    });

    public Task AddImportedProfileAsync(ImportOutcome outcome, CancellationToken ct = default,
        ProfileImportContext? expected = default) => WithProfileGate(async () =>
    {
        // The context is checked before and after the slow core validation. A selection or
        // revision change during the check aborts before Catalog.Add.
        ValidateProfileImportContext(expected);
        await RequireStoppedAsync();
        var raw = outcome.ConfigJson ?? throw new SubscriptionProfileException();
        await SubscriptionCoreValidator.CheckAsync(raw, ct);
        ct.ThrowIfCancellationRequested();
        ValidateProfileImportContext(expected);
        // The default name numbers the profile after the current count. For example, with two
        // profiles in the catalog the new one gets the imported label followed by 3.
        var profile = new ClientProfile
        {
            Name = Loc.T("profiles_imported") + " " +
                   (Catalog.Items.Count + 1),
            Config = raw,
            SourceUrl = outcome.SourceUrl ?? "",
            ReceivedAt = DateTimeOffset.UtcNow
        };
        Catalog.Add(profile);
        BindProfileSession();
    }, ct);

    public Task AdoptTokenAsync(string token, CancellationToken ct = default,
        ProfileImportContext? expected = default) => WithProfileGate(async () =>
    {
        ValidateProfileImportContext(expected);
        await RequireStoppedAsync();
        ct.ThrowIfCancellationRequested();
        // The preview downloads and validates the token's subscription without applying it. The
        // context is checked again after this await.
        var raw = await _subscriptionSession.PreviewAsync(token, ct);
        ct.ThrowIfCancellationRequested();
        ValidateProfileImportContext(expected);
        // A token that is already in the catalog reuses its profile instead of creating a
        // duplicate.
        var current = Catalog.Items.FirstOrDefault(p => p.Token == token);
        var profile = current ?? new ClientProfile
        {
            Name = "Howl " + (Catalog.Items.Count + 1),
            Token = token
        };
        // Загрузка, проверка и токен привязаны к снимку. Если другой ввод или
        // удаление вошли раньше, результат не меняет профиль и не пишет файл.
        SubscriptionState.Receive(ProfileCatalog.DirectoryIn(HowlPaths.UserDataDir, profile),
            token, raw);
        Catalog.Add(profile);
        BindProfileSession();
    }, ct);

    /// <summary>
    /// A new editor session is built on every call and holds no state between calls. The snapshot
    /// passed in carries the context.
    /// </summary>
    private ProfileEditorSession EditorSession() => new(
        Catalog, HowlPaths.UserDataDir, SubscriptionCoreValidator.CheckAsync);

    /// <summary>
    /// This takes the gate by hand instead of through WithProfileGate because it has to return the
    /// snapshot.
    /// </summary>
    public async Task<ProfileEditSnapshot> OpenProfileEditorAsync(
        CancellationToken ct = default)
    {
        await _profileGate.WaitAsync(ct);
        try
        {
            await RequireStoppedAsync();
            ct.ThrowIfCancellationRequested();
            return EditorSession().Open();
        }
        finally { _profileGate.Release(); }
    }

    public Task ValidateProfileConfigAsync(ProfileEditSnapshot snapshot, string raw,
        CancellationToken ct = default) => WithProfileGate(async () =>
    {
        await RequireStoppedAsync();
        await EditorSession().ValidateAsync(snapshot, raw, ct);
    }, ct);


    /// <summary>
    /// Unlike ValidateProfileConfigAsync, this skips RequireStoppedAsync, so a draft can be
    /// validated while connected.
    /// </summary>
    public Task ValidateProfileDraftAsync(
        ProfileEditSnapshot snapshot, string raw, CancellationToken ct = default)
        => WithProfileGate(() => EditorSession().ValidateAsync(snapshot, raw, ct), ct);
    public Task SaveProfileConfigAsync(ProfileEditSnapshot snapshot, string raw,
        CancellationToken ct = default) => WithProfileGate(async () =>
    {
        await RequireStoppedAsync();
        await EditorSession().SaveAsync(snapshot, raw, ct);
        // Saving may change the selected profile's config, so the session is rebound and the
        // fallback flags are cleared, as in SelectProfileAsync.
        BindProfileSession();
        UsedCachedSubscription = false;
        SubscriptionFallback = SubscriptionFallbackReason.None;
    }, ct);

    // ---------- Действия ----------

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // The linked source cancels on the caller's token or after 75 seconds, whichever comes
        // first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(75));
        try
        {
            // Both tokens go down. ConnectBoundedAsync uses ct to tell a user cancel apart from a
            // deadline expiry.
            await WithProfileGate(() => ConnectBoundedAsync(ct, deadline.Token), deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested &&
                                                 deadline.IsCancellationRequested)
        {
            // The filter lets through only cancellations that the deadline caused, for example 75
            // seconds spent waiting for the gate. A caller's own cancellation propagates
            // unchanged.
            throw new TimeoutException(Loc.T("err_friendly_timeout"));
        }
    }

    public Task ApplySubscriptionAsync(string raw, CancellationToken ct = default) =>
        WithProfileGate(() => ApplySubscriptionCoreAsync(raw, ct), ct);

    public Task ReapplyAsync(CancellationToken ct = default) =>
        WithProfileGate(() => ReapplyProfileCoreAsync(ct), ct);

    /// <summary>
    /// The session receives the universal importer and the core validator as delegates. A new one
    /// is built per call.
    /// </summary>
    private ImportedProfileSession ImportedSession() => new(
        Catalog, (url, cancel) => UniversalImport.TryImportAsync(url, cancel),
        SubscriptionCoreValidator.CheckAsync);

    private async Task<string> ImportedForConnectAsync(CancellationToken ct)
    {
        var result = await ImportedSession().ForConnectAsync(ct);
        // Fallback flags are taken from this result so the UI can tell that a cached copy was
        // used.
        UsedCachedSubscription = result.UsedFallback;
        SubscriptionFallback = result.Reason;
        return result.Raw;
    }

    public async Task<int> RefreshSelectedProfileAsync(CancellationToken ct = default)
    {
        await _profileGate.WaitAsync(ct);
        try
        {
            // Imported profiles refresh through the imported session and count locations in the
            // stored config. Howl profiles, and the case of no selection, use the token
            // subscription path.
            if (Catalog.Selected is { IsHowl: false })
            {
                await ImportedSession().RefreshAsync(ct);
                return SubscriptionCache.CountLocations(Catalog.Selected.Config);
            }
            return await RefreshSubscriptionCoreAsync(ct);
        }
        finally { _profileGate.Release(); }
    }

    // Подписка только записывается и оценивается. Применить кеш позже может
    // обычное соединение или действие «Перепроверить».
    private async Task<int> RefreshSubscriptionCoreAsync(CancellationToken ct = default)
    {
        // With no token there is nothing to fetch, so this refuses instead of calling the session.
        if (string.IsNullOrEmpty(Settings.Token)) throw new InvalidOperationException(
            Loc.T("err_no_token"));
        var raw = await _subscriptionSession.FetchAsync(false, ct);
        AppEventLog.Log("подписка", $"получена и проверена вручную: локаций {SubscriptionCache.CountLocations(raw)}; применение отдельно");
        return SubscriptionCache.CountLocations(raw);
    }

    private async Task<string> FetchSubscriptionAsync(CancellationToken ct)
    {
        // Passes a three-second TimeSpan. When the session falls back, the result carries the
        // cached raw together with UsedFallback and a reason.
        var result = await _subscriptionSession.FetchResultAsync(true, ct, TimeSpan.FromSeconds(3));
        UsedCachedSubscription = result.UsedFallback;
        SubscriptionFallback = result.Reason;
        if (UsedCachedSubscription)
            AppEventLog.Log("подписка", "обновление недоступно — использую проверенную копию; её свежесть не подтверждена");
        return result.Raw;
    }

    /// <summary>
    /// Records the working config as a reserve only for imported profiles.
    /// </summary>
    private void MarkImportedApplied(string raw)
    {
        var profile = Catalog.Selected;
        if (profile is null || profile.IsHowl) return;
        // A failure here is logged and swallowed, because the connection is already running and
        // should not be reported as failed.
        try { ImportedSession().MarkApplied(profile.Id, raw); }
        catch { AppEventLog.Log("профиль", "соединение запущено; сохранить рабочий резерв не удалось"); }
    }

    /// <summary>
    /// Replaced by every BindProfileSession call. The first assignment happens in the constructor,
    /// through InitializeCatalog.
    /// </summary>
    private SubscriptionSession _subscriptionSession;

    /// <summary>
    /// Timeout for each per-server measurement in MeasureServersAsync and NodeRespondsAsync.
    /// </summary>
    private const int MeasureTimeoutMs = 6000;
    /// <summary>
    /// Pause before the confirming delay probe that LocationProbe runs.
    /// </summary>
    private const int ConfirmDelayMs = 2000;
    /// <summary>
    /// Timeout of that confirming probe against the first probe URL.
    /// </summary>
    private const int ConfirmTimeoutMs = 4000;

    public async Task<TunnelState> QueryStateAsync()
    {
        // A zero-timeout wait returns false at once if another poll holds the gate. The caller
        // then gets the cached state instead of queuing, for example when UI timer ticks overlap.
        if (!await _queryStateGate.WaitAsync(0)) return _lastQueried;
        try { return await QueryStateSingleAsync(); }
        finally { _queryStateGate.Release(); }
    }

    private async Task<TunnelState> QueryStateSingleAsync()
    {
        try
        {
            // The assignment happens only on success, so an exception leaves the previous cached
            // state in place.
            return _lastQueried = await QueryStateCoreAsync();
        }
        catch (ServiceAccessException)
        {
            // An access error marks the link unauthorized. Any other failure marks it unavailable,
            // and both return the cached state.
            ServiceLink = ServiceLinkState.Unauthorized;
            return _lastQueried;
        }
        catch
        {
            ServiceLink = ServiceLinkState.Unavailable;
            return _lastQueried;
        }
    }

    private async Task<TunnelState> QueryStateCoreAsync()
    {
        // A single 500 ms probe keeps polling cheap. A reachable service switches the controller
        // to service mode.
        if (await _service.IsAvailableAsync(500, 1))
        {
            ViaService = true;
            var response = await _service.StatusAsync();
            // The first observation updates the link state even when the tunnel is stopped.
            ObserveReliability(response);
            if (response is { Ok: true, Status: "running" })
            {
                // AttachClash may create a new client, so reliability is observed again to hand it
                // the reliability object. The first call ran before the client existed.
                AttachClash();
                ObserveReliability(response);
                // The preference is seeded only when the service reports that it supports
                // reliability.
                if (response.ReliabilitySupported)
                    await SeedSelectionPreferenceAsync(CancellationToken.None);
                return TunnelState.Connected;
            }
            return TunnelState.Disconnected;
        }
        // Если служба уже использовалась, её недоступность не подменяется
        // тихим переходом на локальное ядро.
        if (ViaService || Settings.ServiceWasUsed || _serviceProcessRunning())
        {
            ServiceLink = ServiceLinkState.Unavailable;
            return _lastQueried;
        }
        ServiceLink = ServiceLinkState.NotApplicable;
        // Local mode counts as connected exactly while the started core process is alive.
        return _localCore is { HasExited: false } ? TunnelState.Connected : TunnelState.Disconnected;
    }

    /// <summary>
    /// Включает или выключает сторожа в уже запущенной службе. Тихо пропускает,
    /// если служба не найдена или не отвечает.
    /// Без этого переключатель вступал в силу только при следующем подключении.
    /// </summary>
    public async Task PushWatchdogSettingAsync(bool enabled, CancellationToken ct = default)
    {
        // Gives up to three 300 ms probes. An unreachable service returns quietly, while errors
        // after a successful probe propagate.
        if (!await _service.IsAvailableAsync(300, 3)) return;

        await _service.SetWatchdogAsync(enabled, ct);
    }

    /// <summary>Аварийный выключатель на уже работающей службе без пересоздания соединения.</summary>
    public async Task PushKillSwitchAsync(bool enabled, CancellationToken ct = default)
    {
        if (!await _service.IsAvailableAsync(300, 3)) return;

        await _service.SetKillSwitchAsync(enabled, ct);
    }

    public DateTimeOffset? SubscriptionUpdatedAt => _subscriptionSession.Info.ReceivedAt;
    public SubscriptionStateInfo SubscriptionInfo => _subscriptionSession.Info;
    /// <summary>
    /// Reflects the current profile's session, which BindProfileSession replaces on profile
    /// changes.
    /// </summary>
    public bool SubscriptionUnavailable => _subscriptionSession.Unavailable;
    public bool UsedCachedSubscription { get; private set; }
    public SubscriptionFallbackReason SubscriptionFallback { get; private set; } =
        SubscriptionFallbackReason.None;

    private async Task ConnectProfileCoreAsync(CancellationToken ct = default)
    {
        // Cleared first so that a failed attempt does not leave the previous attempt's fallback
        // flag set.
        UsedCachedSubscription = false;
        StartupStage("subscription");
        if (!HasToken) throw new InvalidOperationException(
            Loc.T("err_no_token"));

        // Источник этой попытки. Загрузка не должна записываться в активный
        // профиль, если пользователь или другое действие успели сменить текущий.
        var sourceToken = Settings.Token;
        string? subscriptionRaw;
        JsonObject root;
        // A non-blank imported config takes precedence over the token subscription.
        if (!string.IsNullOrWhiteSpace(Settings.ImportedConfig))
        {
            subscriptionRaw = await ImportedForConnectAsync(ct);
            root = ConfigBuilder.Parse(subscriptionRaw);
        }
        else
        {
            subscriptionRaw = await FetchSubscriptionAsync(ct);
            root = ConfigBuilder.Parse(subscriptionRaw);
        }

        // Секрет clash-api генерируется на каждое подключение. Иначе процесс от
        // предыдущей сессии, который по любой причине остался жив, без проблем
        // отдал бы свои прокси новой.
        var secret = Guid.NewGuid().ToString("N");

        // Mode is decided here, before LaunchAsync picks the clash port and the start path from
        // it.
        ViaService = await _service.IsAvailableAsync(1500, 3);
        // If the service was used before, or its process exists but does not answer, the connect
        // fails with an error instead of starting a local core.
        if (!ViaService &&
            (Settings.ServiceWasUsed || ServiceProcessRunning))
            throw new InvalidOperationException(ServiceProcessRunning
                ? Loc.T("err_service_busy")
                : Loc.T("err_friendly_service"));

        // Профиль мог смениться во время загрузки: не перезаписывать
        // чужую подписку.
        if (subscriptionRaw is not null &&
            Catalog.Selected is { IsHowl: true })
        {
            // The token is compared with the one captured before the fetch. A change means the
            // profile switched, so the fetched copy is not applied.
            if (Settings.Token != sourceToken)
                throw new SubscriptionChangedException();
            _subscriptionSession.EnsureForApply(subscriptionRaw, UsedCachedSubscription);
        }
        // planned:false turns on the startup log entry and local log rotation, and it makes
        // StartLocal skip the pre-check.
        await LaunchAsync(root, secret, planned: false, ct);
        // Runs the reserve and fallback confirmation against the freshly adopted client. It throws
        // if no client was adopted.
        await ConfirmStartupExitAsync(ct);
        if (subscriptionRaw is not null)
        {
            // The copy is recorded as applied for the profile kind that is selected now. Token
            // profiles are bound to the captured source token.
            if (Catalog.Selected is { IsHowl: true })
                _subscriptionSession.MarkApplied(subscriptionRaw, sourceToken, true);
            else
                MarkImportedApplied(subscriptionRaw);
        }
    }

    private async Task ApplySubscriptionCoreAsync(string raw, CancellationToken ct = default)
    {
        // Validation runs before any launch, so a rejected subscription never reaches the core.
        _subscriptionSession.EnsureForApply(raw, false);
        var sourceToken = Settings.Token;
        var root = ConfigBuilder.Parse(raw);
        // Применение в уже активной сессии: тот же секрет clash-api и та же
        // служба, те же проверка ядра перед подменой рабочего конфига и
        // остановка предыдущего экземпляра — вся остальная логика подключения.
        await LaunchAsync(root, SessionSecret(), planned: true, ct);
        _subscriptionSession.MarkApplied(raw, sourceToken, true);
    }

    /// <summary>
    /// Перезапускает ТО ЖЕ работающее соединение, не трогая подписку и
    /// полученное обновление: читает работающий конфиг с диска и поднимает
    /// его снова, теми же проверками, что и обычное подключение или обновление.
    /// </summary>
    public async Task RestartSameConfigAsync(CancellationToken ct = default)
    {
        // Reads config.json from LogDir, so the file chosen depends on the current mode.
        var json = ReadRunningConfig()
            ?? throw new InvalidOperationException("работающий конфиг не найден");
        // Уже известный адрес clash-api — не трогаем его: иначе старый секрет,
        // удерживаемый AppSettings, устарел бы в тот же момент.
        var api = ConfigBuilder.ReadClashApi(ConfigBuilder.Parse(json));
        if (ViaService)
        {
            StartupStage("service-start");
            ServiceResponse response;
            // Inside a bounded connect the service must support attempt ids. Otherwise this stops
            // before sending anything.
            if (_startupAttempt is not null && !(await _service.StatusAsync(ct)).StartupSupported)
                throw new InvalidOperationException(Loc.T("err_service_start"));
            if (_startupAttempt is { } attempt)
            {
                ct.ThrowIfCancellationRequested();
                // Marked dispatched before the send, so cleanup still cancels an attempt whose
                // response never arrives.
                _startupDispatched = true;
                response = await _service.StartAttemptAsync(
                    json, Settings.WatchdogEnabled, attempt, _startupExpires, ct);
            }
            else
                response = await _service.StartAsync(json, Settings.WatchdogEnabled, ct);
            if (!response.Ok)
                throw new InvalidOperationException(response.Error
                    ?? Loc.T("err_service_restart"));
            _lastConfig = json;
        }
        else
        {
            // The local core is checked against a temporary file before the running one is
            // stopped.
            StartLocal(json, checkFirst: true);
        }
        // Adopts the API address stored in the config itself. If the config has no clash-api
        // block, no client is adopted.
        if (api is { } a) await AdoptClashAsync(a.Port, a.Secret, ct);
    }

    // Повторное применение профиля: своя подписка берётся из подготовленной
    // копии или загружается заново, затем ядро перезапускается.
    private async Task ReapplyProfileCoreAsync(CancellationToken ct = default)
    {
        var own = string.IsNullOrWhiteSpace(Settings.ImportedConfig);
        var sourceToken = Settings.Token;
        // A token profile whose session reports the subscription unavailable cannot be reapplied.
        if (own && _subscriptionSession.Unavailable) throw new NoActiveSubscriptionException();
        // A prepared copy is preferred. Otherwise a fresh fetch runs with the same cache fallback
        // as a connect.
        var source = own ? _subscriptionSession.ForApply() ?? await FetchSubscriptionAsync(ct)
            : Settings.ImportedConfig!;
        if (own)
        {
            // The check comes after the possible fetch, so a profile switch during the download
            // stops the apply.
            if (sourceToken != Settings.Token) throw new SubscriptionChangedException();
            _subscriptionSession.EnsureForApply(source, false);
        }
        await LaunchAsync(ConfigBuilder.Parse(source), SessionSecret(), planned: true, ct);
        // The applied copy is recorded in the same way as after a connect.
        if (own) _subscriptionSession.MarkApplied(source, sourceToken, true);
        else MarkImportedApplied(source);
        AppEventLog.Log("настройки", "применены с перезапуском ядра; сессия сторожа сохранена");
    }

    /// <summary>Загружает и проверяет подписку без применения: диалог профиля
    /// показывает серверы кандидата до подключения.</summary>
    public Task<string> FetchSubscriptionForTokenAsync(
        string token, CancellationToken ct = default) => _subscriptionSession.PreviewAsync(token, ct);

    /// <summary>Текущий секрет clash-api. Если он ещё неизвестен, создаётся
    /// новый; известный переиспользуется, чтобы клиент оставался совместим
    /// с работающим ядром.</summary>
    private string SessionSecret() =>
        string.IsNullOrEmpty(Settings.LastClashSecret)
            ? Guid.NewGuid().ToString("N")
            : Settings.LastClashSecret;

    // Общая настройка конфигурации и запуск конкретного подключения.
    private async Task LaunchAsync(JsonObject root, string secret, bool planned, CancellationToken ct)
    {
        // Service mode and local mode use different clash ports, so both can be told apart by
        // their address.
        int clashPort = ViaService ? Branding.ClashPort : Branding.LocalClashPort;
        ConfigBuilder.InjectClashApi(root, clashPort, secret);

        var logDir = LogDir;
        // Log rotation and the startup entry happen only on a first connect. Planned restarts keep
        // appending to the current log.
        if (!planned)
        {
            AppEventLog.Log("старт", DescribeStartup(root));
            if (!ViaService) CoreLogReader.RotateIfNeeded(logDir);
        }
        ConfigBuilder.InjectCoreLog(root, Path.Combine(logDir, "howl-core.log"));
        // The selection cache is kept per profile. For example, profile "p1" uses cache-p1.db
        // inside LogDir.
        ConfigBuilder.InjectSelectionCache(root, Path.Combine(logDir, "cache-" + Settings.SelectedProfileId + ".db"));
        ConfigBuilder.InjectLanBypass(root);
        // The refresh is not awaited. The list read a few lines below is the one already stored,
        // and a finished refresh takes effect on a later launch.
        if (Settings.RussiaDirect && !planned)
            _ = RussiaList.RefreshAsync(HowlPaths.UserDataDir);

        // Источник и режим DNS влияют на сетевой слой DoH-серверов.
        ConfigBuilder.ApplyDns(root, Settings.DnsMode);
        ConfigBuilder.ApplyIpv6Policy(root, true);
        // Общая прямая передача и кеш RU-списка добавляются к готовым правилам
        // подписки до проверки и записи итогового конфига.
        SelectiveRouting.Apply(root, Settings, ViaService,
            Settings.RussiaDirect ? RussiaList.Current(HowlPaths.UserDataDir) : null);

        // Свой блок после всех переписей конфига: эти укороченные тайм-ауты не
        // приходят с сервера и при случайных правках конфига не остались бы.
        ConfigBuilder.ApplyNodeTweaks(root);
        ConfigBuilder.ApplySoftSwitching(root);

        // This is the last cancellation point before the config is handed to the service or the
        // process.
        ct.ThrowIfCancellationRequested();
        if (ViaService)
        {
            var json = ConfigBuilder.ToJson(root);
            StartupStage("service-start");
            ServiceResponse response;
            if (_startupAttempt is not null && !(await _service.StatusAsync(ct)).StartupSupported)
                throw new InvalidOperationException(Loc.T("err_service_start"));
            ct.ThrowIfCancellationRequested();
            if (_startupAttempt is { } attempt)
            {
                // Set before the send, so ConnectBoundedAsync and CancelPendingStartupAsync ask
                // the service to cancel even if the call fails midway.
                _startupDispatched = true;
                response = await _service.StartAttemptAsync(
                    json, Settings.WatchdogEnabled, attempt, _startupExpires, ct);
            }
            else
                response = await _service.StartAsync(json, Settings.WatchdogEnabled, ct);
            if (!response.Ok)
                throw new InvalidOperationException(response.Error
                    ?? Loc.T("err_service_start"));
            _lastConfig = json;
            // From now on the controller refuses to fall back to the local core for later
            // connects.
            Settings.ServiceWasUsed = true;
            // The kill switch is pushed after every successful service start, so it matches the
            // current setting.
            await _service.SetKillSwitchAsync(Settings.KillSwitch, ct);
        }
        else
        {
            // Local mode gets a SOCKS inbound on the local port before serialization.
            ConfigBuilder.UseSocksInbound(root, Branding.LocalSocksPort);
            StartLocal(ConfigBuilder.ToJson(root), checkFirst: planned);
            // Запоминаем процесс этой попытки, чтобы при отмене остановить именно его.
            if (_startupAttempt is not null) _startupLocalOwner = _localCore;
        }

        // The secret is saved only after the core accepted the config, so AttachClash and
        // SessionSecret later reuse the secret that is actually running.
        Settings.LastClashSecret = secret;
        Settings.Save();

        StartupStage("core-ready");
        // The stage is reported before adoption, which covers seeding the preference and waiting
        // for the API to become ready.
        await AdoptClashAsync(clashPort, secret, ct);
    }

    private async Task AdoptClashAsync(int port, string secret, CancellationToken ct)
    {
        // An existing client is kept when its port and secret still match. Otherwise a new one
        // replaces it, which also resets the carousel on its next use.
        if (Clash is null || !Clash.Matches(port, secret)) Clash = _clashFactory(port, secret);
        var clash = Clash!;
        if (ViaService)
        {
            var response = await _service.StatusAsync(ct);
            ObserveReliability(response);
        }
        else
        {
            // Local mode attaches or restarts the local reliability runtime bound to this client.
            AdoptPortableReliability(clash);
        }
        await SeedSelectionPreferenceAsync(ct);
        // Waits for the API to be ready. It uses RequireStartupCoreAsync to fail early when the
        // core has died or the attempt was superseded.
        await StartupReadiness.WaitAsync(RequireStartupCoreAsync,
            clash.IsReadyAsync, ct);
    }

    public Task<string> FetchFreshSubscriptionAsync(CancellationToken ct = default) =>
        _subscriptionSession.FetchAsync(false, ct);

    public void SaveSubscription(string raw)
    {
        try
        {
            // Here SubscriptionChangedException and NoActiveSubscriptionException are swallowed,
            // so a profile switch or a missing subscription leaves the last validated copy in
            // place.
            _subscriptionSession.EnsureForApply(raw, false);
            _subscriptionSession.MarkApplied(raw, Settings.Token, true);
        }
        catch (SubscriptionChangedException)
        {
            // При переключении профиля оставляем последнюю проверенную копию.
        }
        catch (NoActiveSubscriptionException) { }
    }

    /// <summary>Сравнивает полученную копию с уже показанной.</summary>
    public void ConfirmEquivalentSubscription(string raw) =>
        _subscriptionSession.ConfirmEquivalent(raw);

    // ---------- Служба ----------

    public async Task ClearServiceLogsAsync()
    {
        var response = await _service.ClearLogsAsync();
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "Не удалось очистить журнал службы.");
    }

    /// <summary>Читает журнал действий и ядра. При работе через службу
    /// добавляется и её журнал; строки упорядочиваются.</summary>
    public string ReadLogText(int maxRecords = 0)
    {
        // Non-service mode returns its own merged read limited to maxRecords, and this unlimited
        // read is used only by the service branch below.
        var actions = AppEventLog.Merged(
            HowlPaths.UserDataDir, 0);

        if (!ViaService)
            return AppEventLog.Merged(HowlPaths.UserDataDir, maxRecords);

        var core = AppEventLog.Merged(HowlPaths.ServiceDataDir, 0);
        // Both logs are merged and sorted ordinally by whole line, so lines that start with a
        // timestamp sort chronologically. Empty lines are dropped.
        var ordered = (actions + "\n" + core)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .OrderBy(line => line, StringComparer.Ordinal);
        // A positive limit keeps the newest lines. For example, with maxRecords 200 the last 200
        // lines after sorting are returned, and 0 means no limit.
        return string.Join("\n", maxRecords > 0 ? ordered.TakeLast(maxRecords) : ordered);
    }

    public string? ReadRunningConfig()
    {
        // Any read failure, including a missing file, yields null.
        try { return File.ReadAllText(Path.Combine(LogDir, "config.json")); }
        catch { return null; }
    }

    // ---------- Пул ----------

    private static bool ServiceProcessRunning
    {
        // Counts processes with the service's name and disposes each handle. Any failure counts as
        // not running.
        get { try { var processes = System.Diagnostics.Process.GetProcessesByName("HowlService");
                foreach (var process in processes) process.Dispose();
                return processes.Length > 0; }
            catch { return false; } }
    }

    public async Task<IReadOnlyList<PoolEntry>> MeasurePoolAsync(CancellationToken ct = default)
    {
        // Without a client there is nothing to measure, and an empty list is returned.
        if (Clash is not { } clash) return Array.Empty<PoolEntry>();

        JsonObject? map;
        try
        {
            map = (await clash.GetProxiesAsync(ct))?["proxies"] as JsonObject;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. Other failures, including timeouts
            // inside the client, return an empty list.
            throw;
        }
        catch
        {
            // Transport/API failure, not an empty catalog.
            return Array.Empty<PoolEntry>();
        }
        // Members of the main group are taken in config order, with empty names and the "auto"
        // entry filtered out.
        var members = (map?["Howl"] as JsonObject)?["all"] is JsonArray all
            ? all.Select(n => n?.GetValue<string>() ?? "")
                 .Where(n => n.Length > 0 && n != "auto")
                 .ToList()
            : new List<string>();
        if (members.Count == 0) return Array.Empty<PoolEntry>();

        var delays = await MeasureServersAsync(members, ct);
        // A server without a measured delay gets 0. Its protocol comes from the proxy's type
        // field.
        return members.Select(m => new PoolEntry(m,
            PoolHealth.ProtocolOf(m, (map?[m] as JsonObject)?["type"]?.GetValue<string>()),
            delays.TryGetValue(m, out var d) ? d : 0)).ToList();
    }

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // Service mode resends the last accepted config. Otherwise, or before any service start,
        // this falls back to a full connect.
        if (ViaService && _lastConfig is not null)
        {
            var response = await _service.StartAsync(_lastConfig, Settings.WatchdogEnabled, ct);
            if (!response.Ok)
                throw new InvalidOperationException(response.Error
                    ?? Loc.T("err_service_restart"));
            return;
        }
        await ConnectAsync(ct);
    }

    /// <summary>Выбирает автоподбор в группе Howl.</summary>
    public async Task SwitchToFastestAsync(CancellationToken ct = default)
    {
        if (Clash is { } clash)
            await clash.SelectCheckedAsync("Howl", "auto", ct, () => Clash == clash);
    }

    /// <summary>
    /// Carousel that is bound to the client in _carouselFor and rebuilt when Clash changes.
    /// </summary>
    private NodeCarousel? _carousel;
    private ClashApiClient? _carouselFor;
    private ServiceReliabilityClient? _remoteReliability;
    private RuntimeSelection? _portableReliability;
    private SelectionPreferences? _selectionPreferences;
    /// <summary>
    /// Incremented by every manual selection and by every disconnect. An acknowledgement counts
    /// only if the epoch is still the one it captured.
    /// </summary>
    private long _manualEpoch;
    private string? _startupAttempt;
    /// <summary>
    /// Unix-millisecond expiry that is sent to the service with the attempt id.
    /// </summary>
    private long _startupExpires;
    private System.Diagnostics.Stopwatch? _startupWatch;
    private System.Diagnostics.Process? _startupLocalOwner;
    private bool _startupDispatched;

    private NodeCarousel? EnsureCarousel()
    {
        var clash = Clash;
        if (clash is null)
        {
            _carousel = null;
            _carouselFor = null;
            return null;
        }
        // A reference check, not a value check, decides whether the client changed.
        if (_carousel is null || !ReferenceEquals(_carouselFor, clash))
        {
            // Клиент Clash сменился: карусель создаётся заново.
            _carousel = new NodeCarousel(clash, () => NodeSites.FromConfig(ReadRunningConfig()));
            _carouselFor = clash;
        }
        return _carousel;
    }

    /// <summary>Накопленный трафик: null — не удалось получить данные.</summary>
    public async Task<(long Up, long Down)?> TrafficTotalsAsync(CancellationToken ct = default)
    {
        return Clash is { } clash ? await clash.GetTrafficTotalsAsync(ct) : null;
    }

    /// <summary>
    /// Кнопка «Сменить сервер»: если портативное ядро упало, перезапускает его;
    /// иначе уходит с текущего сервера (см. NodeCarousel.SwitchAwayAsync).
    /// Ничего не делает, если ядра нет.
    /// </summary>
    public async Task<bool> SwitchNodeAsync(CancellationToken ct = default)
    {
        // A restart counts as handled and returns false, so the caller does not report a server
        // switch.
        if (await RestartStoppedLocalCoreAsync(ct)) return false;
        return EnsureCarousel() is { } c && await c.SwitchAwayAsync(ct);
    }

    // Если портативное ядро упало, та же кнопка возвращает его, не превращаясь
    // в переход к следующему серверу.
    internal async Task<bool> RestartStoppedLocalCoreAsync(
        CancellationToken ct = default)
    {
        if (ViaService) return false;
        // A cheap check without the gate. Every condition is checked again below while holding
        // both the gate and the lock.
        lock (_localCoreGate) if (_localCore is not { HasExited: true }) return false;
        await _profileGate.WaitAsync(ct);
        try
        {
            lock (_localCoreGate)
            {
                // The restart is abandoned if the mode changed, the core is alive again, or
                // another profile was selected while waiting for the gate.
                if (ViaService || _localCore is not { HasExited: true } ||
                    _localCoreProfileId != Settings.SelectedProfileId) return false;
                ct.ThrowIfCancellationRequested();
                var json = ReadRunningConfig() ?? throw new InvalidOperationException(
                    Loc.T("switch_unavailable"));
                // The pre-check validates the on-disk config before it is written back and
                // started.
                StartLocal(json, checkFirst: true);
                AppEventLog.Log("ядро", "портативное ядро перезапущено после падения без смены профиля");
                return true;
            }
        }
        finally { _profileGate.Release(); }
    }

    /// <summary>Сбрасывает маршрут при смене сети.</summary>
    public void ResetCarousel()
    {
        _carousel?.Reset();
        // Only the local runtime hears about the network change.
        _portableReliability?.NetworkChanged();
    }

    /// <summary>Отвечает ли текущий сервер группы Howl.</summary>
    public async Task<bool> NodeRespondsAsync(CancellationToken ct = default)
    {
        var clash = Clash;
        // A positive delay means the current server of the main group answered within the timeout.
        return clash is not null &&
               await clash.MeasureAsync("Howl",
                                        MeasureTimeoutMs, ct) > 0;
    }

    /// <summary>Восстанавливает сохранённый выбор сервера в портативном режиме.</summary>
    public async Task<string?> RestoreNodeChoiceAsync(CancellationToken ct = default)
    {
        var runtime = _portableReliability;
        // Returns null outside local mode or before the runtime has been created.
        return runtime is null ? null : await runtime.TryRestoreAsync(ct);
    }

    public async Task DisconnectAsync()
    {
        // Any manual selection still in flight fails its epoch check and is not saved.
        Interlocked.Increment(ref _manualEpoch);
        _portableReliability?.Stop();
        // The service is stopped whenever the controller is in service mode, the service was used
        // before, or the link is in any of the four listed states.
        if (ViaService || Settings.ServiceWasUsed ||
            ServiceLink is ServiceLinkState.Connected or ServiceLinkState.Unsupported
                or ServiceLinkState.Unauthorized or ServiceLinkState.Unavailable)
        {
            try
            {
                var response = await _service.StopAsync();
                // The call must succeed and report "stopped". Anything else is raised as the
                // friendly service error, and the link is marked according to the exception.
                if (!response.Ok || response.Status != "stopped")
                    throw new InvalidOperationException(Loc.T("err_friendly_service"));
                ObserveReliability(response);
                ViaService = true;
            }
            catch (ServiceAccessException) { ServiceLink = ServiceLinkState.Unauthorized; throw; }
            catch { ServiceLink = ServiceLinkState.Unavailable; throw; }
        }
        // The local core is stopped even after service mode, and the client is cleared so that
        // later API calls report that nothing is available.
        StopLocal();
        Clash = null;
        _lastQueried = TunnelState.Disconnected;
    }

    /// <summary>Текущий выбор в группе Howl; при автоподборе — выбранный им
    /// сервер и признак Recursive.</summary>
    public async Task<(string Tag, bool Recursive)> CurrentSelectionAsync(CancellationToken ct = default)
    {
        if (Clash is not { } clash) return ("", false);
        var map = (await clash.GetProxiesAsync(ct))?["proxies"] as JsonObject;
        var current = (map?["Howl"] as JsonObject)?["now"]?.GetValue<string>() ?? "";
        // A direct selection is returned as is. When the group points at "auto", the server that
        // auto picked is returned with Recursive set.
        if (current != "auto")
            return (current, false);
        return ((map?["auto"] as JsonObject)?["now"]
            ?.GetValue<string>() ?? "", true);
    }

    /// <summary>Связки с последним замером каждой (0 — нет данных). Порядок — как в конфигурации.</summary>
    public async Task<IReadOnlyList<(string Name, int Delay)>> ListServersAsync(CancellationToken ct = default)
    {
        if (Clash is not { } clash) return Array.Empty<(string, int)>();

        var proxies = (await clash.GetProxiesAsync(ct))?["proxies"] as JsonObject;
        var members = (proxies?["Howl"] as JsonObject)?["all"] is JsonArray all
            ? all.Select(n => n!.GetValue<string>()).ToList()
            : new List<string>();

        var result = new List<(string Name, int Delay)>();
        foreach (var name in members)
        {
            var node = proxies?[name] as JsonObject;
            // The last entry of the delay history is used. For example, history [120, 95] yields
            // 95, and an empty or missing history yields 0.
            var history = node?["history"] as JsonArray;
            var delay = history is { Count: > 0 }
                ? history[history.Count - 1]?["delay"]?.GetValue<int>() ?? 0
                : 0;
            result.Add((name, delay));
        }
        return result;
    }

    // ---------- Проверка связок по запросу ----------

    /// <summary>Список соединений для проверки по данным Clash API.</summary>
    public async Task<ConnectionCheckList> ListConnectionsToCheckAsync(
        CancellationToken ct)
        => ConnectionCheckList.FromProxies(await (Clash
            ?? throw new InvalidOperationException("Core API unavailable"))
                .GetProxiesAsync(ct));

    public Task<IReadOnlyList<ConnectionProbeUpdate>> CheckConnectionsAsync(
        IEnumerable<string> names, IProgress<ConnectionProbeUpdate> progress,
        CancellationToken ct)
    {
        // Fails when no client exists. The "auto" entry is excluded from the probe list.
        var clash = Clash
            ?? throw new InvalidOperationException(
                "Core API unavailable");
        return ConnectionProbe.RunAsync(
            names.Where(n => n != "auto"),
            clash.MeasureConnectionAsync, progress, ct);
    }

    /// <summary>Замеряет задержку каждой связки отдельно.</summary>
    public Task<IReadOnlyDictionary<string, int>> MeasureServersAsync(
        IEnumerable<string> names, CancellationToken ct = default,
        IProgress<LocationProbe.Result>? progress = null)
    {
        var clash = Clash;
        if (clash is null)
            return Task.FromResult<IReadOnlyDictionary<string, int>>(
                new Dictionary<string, int>());
        // Each name gets a measurement and, after the confirm delay, a direct delay probe. The
        // results map names to milliseconds.
        return LocationProbe.RunAsync(names,
            async (name, token) => (int)await clash.MeasureAsync(
                name, MeasureTimeoutMs, token),
            async (name, token) => (int)await clash.GetDelayAsync(
                name, ClashApiClient.ProbeUrls[0], ConfirmTimeoutMs, token),
            TimeSpan.FromMilliseconds(ConfirmDelayMs), progress, ct);
    }

    /// <summary>
    /// Текущий выбор группы Howl, признак автоподбора и сервер, выбранный автоподбором.
    /// </summary>
    public async Task<(string Selected, bool Recursive, string Aux)> SelectionDetailsAsync(
        CancellationToken ct = default)
    {
        if (Clash is not { } clash) return ("", false, "");
        var map = (await clash.GetProxiesAsync(ct))?["proxies"] as JsonObject;
        var compact = (map?["Howl"] as JsonObject)?["now"]?.GetValue<string>() ?? "";
        var aux = (map?["auto"] as JsonObject)?["now"]
            ?.GetValue<string>() ?? "";
        // Example: the group is on "auto" and auto picked "nl-1", so this returns ("nl-1", true,
        // "nl-1"). A direct choice "de-2" returns ("de-2", false, the current auto pick).
        return compact == "auto" ? (aux, true, aux) : (compact, false, aux);
    }

    /// <summary>
    /// Проверяет доступность серверов напрямую по адресам из работающего
    /// конфига, чтобы отказ отображался с причиной.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, NodeReach>> ExplainUnreachableAsync(
        IEnumerable<string> names, CancellationToken ct = default)
    {
        var result = new Dictionary<string, NodeReach>(StringComparer.Ordinal);
        var list = names.ToList();
        if (list.Count == 0) return result;

        var running = ReadRunningConfig();
        // Without a running config there are no addresses, and an empty map is returned.
        if (running is null) return result;

        var endpoints = NodeReachability.Endpoints(running);
        // All names are checked concurrently with a 3000 ms timeout each. Names missing from the
        // config map to Unknown.
        foreach (var (name, reach) in await Task.WhenAll(list.Select(async name =>
            endpoints.TryGetValue(name, out var endpoint)
                ? (name, await NodeReachability.CheckAsync(
                    endpoint.Host, endpoint.Port, endpoint.Protocol, 3000, ct))
                : (name, NodeReach.Unknown))))
            result[name] = reach;
        return result;
    }

    /// <summary>Ручной выбор связки с сохранением предпочтения для текущего профиля.</summary>
    public async Task SelectServerAsync(string name, CancellationToken ct = default)
    {
        var clash = Clash ?? throw new InvalidOperationException(
            Loc.T("switch_unavailable"));
        // The new epoch both invalidates older selections and becomes the stamp for this one.
        long epoch = Interlocked.Increment(ref _manualEpoch);
        var profile = Settings.SelectedProfileId;
        // The reliability session id of the current mode. It is part of the intent scope and is
        // compared again when the result is acknowledged.
        var session = ViaService ? _remoteReliability?.Snapshot.Session ?? ""
                                 : _portableReliability?.Session ?? "";
        var scope = new SelectionIntentScope("gui", session, profile,
            "Howl", 0L, 0L, epoch);
        // The intent is captured before the switch, so the acknowledgement can tell whether the
        // preference still belongs to this selection.
        var intent = SelectionPreferences.CaptureManualIntent(scope, name, true);
        await clash.SelectCheckedAsync("Howl", name, ct,
            () => Clash == clash, null, true);
        // The preference is saved only if no newer selection or disconnect came in, the client,
        // profile and reliability session are unchanged.
        var result = SelectionPreferences.Acknowledge(intent,
            accepted: true,
            () => epoch == Interlocked.Read(ref _manualEpoch) && Clash == clash &&
                  Settings.SelectedProfileId == profile && session ==
                      (ViaService ? _remoteReliability?.Snapshot.Session
                                  : _portableReliability?.Session));
        // The UI can report an unsaved preference through PreferenceNotSaved. In that case nothing
        // is seeded.
        PreferenceNotSaved = result != PreferenceWriteResult.Saved;
        if (PreferenceNotSaved) return;
        var preference = SelectionPreferences.Read(profile,
            "Howl").Preference;
        if (preference is not null && !ViaService)
            _portableReliability?.SeedPreference(profile, preference.Target, preference.Revision, null);
        if (preference is not null && ViaService &&
            _remoteReliability is { } remote)
        {
            // A failure to seed the service is ignored, because the selection itself has already
            // been applied.
            try
            {
                await remote.SeedPreferenceAsync(
                    preference.Target, preference.Revision, profile, ct);
            }
            catch
            {
            }
        }
    }

    private void AttachClash()
    {
        // Without a saved secret no client can authenticate, so none is attached.
        var secret = Settings.LastClashSecret;
        if (string.IsNullOrEmpty(secret)) return;
        // Only the service port is used here, because AttachClash is called only for a running
        // service.
        if (Clash is null || !Clash.Matches(Branding.ClashPort, secret)) Clash = new ClashApiClient(Branding.ClashPort, secret, "127.0.0.1");
    }

    private void StartLocal(string configJson, bool checkFirst = false)
    {
        lock (_localCoreGate)
        {
            // Fails before anything stops if no core binary is found.
            var path = CoreLocator.Find()
                ?? throw new FileNotFoundException(
                    Loc.T("err_core_missing"));
            var configPath = Path.Combine(HowlPaths.UserDataDir, "config.json");

            // Новый конфиг проверяется ядром во временном файле до остановки
            // работающего экземпляра.
            if (checkFirst)
            {
                var candidate = Path.Combine(HowlPaths.UserDataDir, "config.next.json");
                File.WriteAllText(candidate, configJson);
                // A rejected config throws from this check and leaves the running core untouched.
                // The temporary file is deleted either way.
                try { CoreCheck.Run(path, candidate); }
                finally { try { File.Delete(candidate); } catch { } }
            }

            // The old core is stopped before config.json is overwritten and the new process is
            // started.
            StopLocal();
            File.WriteAllText(configPath, configJson);
            _localCore = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, $"run -c \"{configPath}\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path) });
            // Records which profile this core serves, which RestartStoppedLocalCoreAsync checks
            // later.
            _localCoreProfileId = Settings.SelectedProfileId;
        }
    }

    private void StopLocal()
    {
        lock (_localCoreGate)
        {
            // Kill errors are ignored. The handle is disposed and both fields are cleared in every
            // case.
            try { if (_localCore is { HasExited: false }) _localCore.Kill(entireProcessTree: true); } catch { }
            finally { _localCore?.Dispose(); _localCore = null; _localCoreProfileId = null; }
        }
    }

    // ---------- Надёжность ----------

    private SelectionPreferences SelectionPreferences =>
        _selectionPreferences ??= SelectionPreferenceFile.Open(HowlPaths.UserDataDir);

    public bool PreferenceNotSaved { get; private set; }

    /// <summary>
    /// Reads the flag of the reliability source that matches the current mode.
    /// </summary>
    public bool TemporaryFallback => ViaService
        ? _remoteReliability?.Snapshot.TemporaryFallback ?? false
        : _portableReliability?.TemporaryFallback ?? false;

    public RecoverySnapshot? Recovery => ViaService
        ? _remoteReliability?.Snapshot.Recovery
        : _portableReliability?.Diagnostics.View();

    public HealthSnapshot? ConnectionHealth
    {
        get
        {
            var health = ViaService ? _remoteReliability?.Snapshot.Health : _portableReliability?.Health;
            // Свежесть данных о здоровье ограничена двумя минутами.
            if (health?.Fresh == true && Environment.TickCount64 - health.ObservedAtMs >= 120000)
                return new HealthSnapshot(HealthState.Unverified, HealthCause.EvidenceExpired,
                    HealthScope.None, 0, 0, false);
            return health;
        }
    }

    private void ObserveReliability(ServiceResponse response)
    {
        // The service reliability client is created on first observation and kept afterwards.
        _remoteReliability ??= new ServiceReliabilityClient(_service, null);
        _remoteReliability.Observe(response);
        // Whether the service reports reliability support decides between Connected and
        // Unsupported.
        ServiceLink = response.ReliabilitySupported ? ServiceLinkState.Connected : ServiceLinkState.Unsupported;
        // Any existing client is attached to the service reliability source.
        if (Clash is { } clash) clash.Reliability = _remoteReliability;
    }

    private async Task SeedSelectionPreferenceAsync(CancellationToken ct)
    {
        var preference = SelectionPreferences.Read(Settings.SelectedProfileId, "Howl").Preference;
        // Without a stored preference for the selected profile there is nothing to seed.
        if (preference is null) return;
        if (ViaService)
        {
            // The service is seeded only while its snapshot does not already know a preference, so
            // a preference held by the service is not overwritten.
            if (_remoteReliability is { } remote && !remote.Snapshot.PreferenceKnown)
                await remote.SeedPreferenceAsync(preference.Target, preference.Revision,
                    Settings.SelectedProfileId, ct).ConfigureAwait(false);
        }
        else
        {
            _portableReliability?.SeedPreference(Settings.SelectedProfileId,
                preference.Target, preference.Revision, null);
        }
    }

    private void AdoptPortableReliability(ClashApiClient clash)
    {
        // The same runtime bound to the same client is restarted in place with the current config.
        // Its flag is true here and false for a new runtime.
        if (ReferenceEquals(clash.Reliability, _portableReliability) && _portableReliability is not null)
        {
            // A missing running config becomes an empty JSON object.
            _portableReliability.Start(ReadRunningConfig() ?? "{}", true);
            return;
        }
        // A runtime bound to another client is stopped before the replacement starts.
        _portableReliability?.Stop();
        _portableReliability = new RuntimeSelection(clash, null, null, null);
        _portableReliability.Start(ReadRunningConfig() ?? "{}", false);
        ServiceLink = ServiceLinkState.NotApplicable;
    }

    public Task<HealthSnapshot> CheckConnectionHealthAsync(CancellationToken ct = default) =>
        _portableReliability?.CheckHealthAsync(ct) ?? Task.FromResult(
            new HealthSnapshot(HealthState.CheckUnavailable, HealthCause.ProbeUnavailable,
                HealthScope.None, 0, 0, false));

    // ---------- Запуск ----------

    public event Action<string>? StartupProgress;

    private void StartupStage(string stage)
    {
        // Stages are reported only inside a bounded connect. Planned restarts stay silent.
        if (_startupAttempt is not { } attempt) return;
        StartupLog.Write(attempt, stage, "begin", _startupWatch?.ElapsedMilliseconds ?? 0);
        StartupProgress?.Invoke(stage);
    }

    private async Task ConnectBoundedAsync(CancellationToken ct, CancellationToken deadlineToken)
    {
        // The expiry is 105 seconds ahead, which outlasts the 75-second connect deadline.
        _startupExpires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 105000;
        _startupAttempt = Guid.NewGuid().ToString("N");
        // The dispatch flag and cleanup confirmation are reset, so state from a previous attempt
        // cannot leak into this one.
        _startupDispatched = false;
        StartupCleanupConfirmed = true;
        _startupWatch = System.Diagnostics.Stopwatch.StartNew();
        var id = _startupAttempt;
        try
        {
            await ConnectProfileCoreAsync(deadlineToken);
            // A deadline that hits just after success still counts as a failure and goes through
            // cleanup.
            deadlineToken.ThrowIfCancellationRequested();
            StartupLog.Write(id, "complete", "success", _startupWatch.ElapsedMilliseconds);
        }
        catch (Exception error)
        {
            // The outcome is classified in order: user cancel, then deadline, then plain failure.
            var outcome = ct.IsCancellationRequested ? "cancelled"
                : deadlineToken.IsCancellationRequested ? "deadline" : "failed";
            StartupLog.Write(id, "complete", outcome + "; " + StartupLog.Failure(error),
                _startupWatch.ElapsedMilliseconds);
            StartupStage("cleanup");
            // Cleanup gets its own eight-second budget, because both incoming tokens may already
            // be cancelled.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                if (ViaService && _startupDispatched)
                {
                    var response = await _service.CancelStartupAsync(id, _startupExpires, cleanup.Token);
                    // Confirmed when the service answered Ok and no longer reports this attempt id
                    // as its current startup.
                    StartupCleanupConfirmed = response.Ok && response.StartupId != id;
                    StartupLog.Write(id, "cleanup",
                        StartupCleanupConfirmed ? "acknowledged" : "unconfirmed",
                        _startupWatch.ElapsedMilliseconds);
                }
                else if (!ViaService)
                {
                    // Local cleanup stops only the process that this attempt started.
                    StopOwnedStartupLocal(_startupLocalOwner);
                }
            }
            catch (Exception cleanupError)
            {
                StartupCleanupConfirmed = false;
                StartupLog.Write(id, "cleanup", "unknown; " + StartupLog.Failure(cleanupError),
                    _startupWatch.ElapsedMilliseconds);
            }
            // A user cancel is surfaced as cancellation, and a deadline as
            // StartupTimeoutException. Other errors are rethrown unchanged.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            if (deadlineToken.IsCancellationRequested)
                throw new StartupTimeoutException(Loc.T("err_startup_deadline"));
            throw;
        }
        finally
        {
            // The attempt fields are cleared whatever the outcome, so later StartupStage and
            // readiness checks behave as if no attempt were running.
            _startupAttempt = null;
            _startupWatch = null;
            _startupLocalOwner = null;
        }
    }

    public Task CancelPendingStartupAsync()
    {
        // Fields are copied first, because the running attempt clears them when it finishes.
        var id = _startupAttempt;
        var expires = _startupExpires;
        var service = ViaService;
        var dispatched = _startupDispatched;
        var owner = _startupLocalOwner;
        // Reads as: no attempt, or service mode with nothing sent yet. In both cases there is
        // nothing to cancel.
        if (id is null || service && !dispatched) return Task.CompletedTask;
        // Cleanup runs on the thread pool with an eight-second limit. Failures are only logged.
        return Task.Run(async () =>
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                if (service)
                {
                    await _service.CancelStartupAsync(id, expires, limit.Token).ConfigureAwait(false);
                    return;
                }
                StopOwnedStartupLocal(owner);
            }
            catch (Exception error)
            {
                StartupLog.Write(id, "exit-cleanup", "unknown; " + StartupLog.Failure(error), 0);
            }
        });
    }

    private void StopOwnedStartupLocal(System.Diagnostics.Process? owner)
    {
        lock (_localCoreGate)
        {
            // A reference comparison prevents stopping a core that a later action has started in
            // the meantime.
            if (owner is not null && ReferenceEquals(owner, _localCore)) StopLocal();
        }
    }

    private async Task RequireStartupCoreAsync(CancellationToken ct)
    {
        if (!ViaService)
        {
            // In local mode only a dead process counts as failure. An alive one, or none, passes.
            if (_localCore is { HasExited: true })
                throw new InvalidOperationException(Loc.T("err_core_died"));
            return;
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The status call gets at most two seconds. Running out of that time is reported as a
        // start error, not as cancellation.
        limit.CancelAfter(TimeSpan.FromSeconds(2));
        ServiceResponse response;
        try
        {
            response = await _service.StatusAsync(limit.Token);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new IOException(Loc.T("err_service_start"));
        }
        if (!response.Ok)
            throw new IOException(Loc.T("err_service_start"));
        // Another attempt id on the service means a newer startup took over, and this one gives
        // up.
        if (_startupAttempt is not null && response.StartupId != _startupAttempt)
            throw new StartupSupersededException();
        if (response.Status != "running")
        {
            // The core's pid and exit code go into the startup log before the failure is raised.
            if (_startupAttempt is { } attempt)
                StartupLog.Write(attempt, "core-exit",
                    $"pid={response.Pid}; exit={response.CoreExitCode?.ToString() ?? "unknown"}",
                    _startupWatch?.ElapsedMilliseconds ?? 0);
            throw new InvalidOperationException(Loc.T("err_core_died"));
        }
    }

    private Task ConfirmStartupExitAsync(CancellationToken ct) =>
        StartupFallback.EnsureAsync(
            Clash ?? throw new InvalidOperationException(Loc.T("err_clash_timeout")),
            RequireStartupCoreAsync, StartupStage, ct, message =>
            {
                // Reserve messages are logged only while a bounded attempt is active.
                if (_startupAttempt is { } attempt)
                    StartupLog.Write(attempt, "reserve", message, _startupWatch?.ElapsedMilliseconds ?? 0);
            });
}
