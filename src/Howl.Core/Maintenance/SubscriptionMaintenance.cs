using System.Diagnostics;

namespace Howl.Core;

/// <summary>
/// Фоновая профилактика подписки. Раз в час подписка скачивается и сравнивается с
/// работающим конфигом. Отдельно замечаются протоколы, которые молчат на всех локациях.
/// Ядро перезапускается, когда в канале тихо или когда дело срочное.
/// </summary>
/// <remarks>
/// Пробуждение машины распознаётся по разрыву времени между тиками (<see cref="SleepGap"/>),
/// а не по событию сети. После пробуждения всё наблюдение сбрасывается. Проход начинается,
/// когда сеть успеет подняться.
/// </remarks>
public sealed class SubscriptionMaintenance
{
    /// <summary>Как часто проверять подписку.</summary>
    public static readonly TimeSpan PassInterval = TimeSpan.FromHours(1);

    /// <summary>Первый проход после подключения без свежей подписки — скоро.</summary>
    public static readonly TimeSpan FirstPassDelay = TimeSpan.FromMinutes(2);

    /// <summary>Перерыв цикла свыше этого — машина спала.</summary>
    public static readonly TimeSpan SleepGap = TimeSpan.FromMinutes(3);

    /// <summary>Дать сети подняться после пробуждения, прежде чем лезть в сеть.</summary>
    public static readonly TimeSpan WakeSettle = TimeSpan.FromSeconds(30);

    /// <summary>Повтор подписки, не получившейся сразу после сна, — не дожидаться часового срока.</summary>
    public static readonly TimeSpan WakeFetchRetry = TimeSpan.FromSeconds(30);

    /// <summary>Сколько после пробуждения проход считается «проверкой после сна».</summary>
    public static readonly TimeSpan WakeWindow = TimeSpan.FromMinutes(5);

    /// <summary>Сколько попыток скачать подписку даётся после пробуждения, прежде чем неудача
    /// попадёт в журнал.</summary>
    public const int WakeFetchAttempts = 4;

    /// <summary>Перепроверить «молчит везде», прежде чем это что-то значит.</summary>
    public static readonly TimeSpan DeadConfirmDelay = TimeSpan.FromSeconds(60);

    /// <summary>Наименьший промежуток между обычными перезапусками ядра.</summary>
    public static readonly TimeSpan MinRestartInterval = TimeSpan.FromMinutes(30);

    /// <summary>Наименьший промежуток между срочными перезапусками ядра.</summary>
    public static readonly TimeSpan MinUrgentRestartInterval = TimeSpan.FromMinutes(5);

    /// <summary>Дольше этого отложенную подписку всё равно ставить, даже без тишины.</summary>
    public static readonly TimeSpan MaxDefer = TimeSpan.FromHours(3);

    /// <summary>Через сколько после перезапуска проверять, помог ли он.</summary>
    public static readonly TimeSpan VerifyDelay = TimeSpan.FromMinutes(3);

    /// <summary>Как долго не перезапускать ради протокола, которому перезапуск не помог. Срок
    /// действует до смены сети.</summary>
    public static readonly TimeSpan SuppressFor = TimeSpan.FromHours(24);

    /// <summary>Как часто мерить трафик для определения тишины.</summary>
    public static readonly TimeSpan TrafficSampleEvery = TimeSpan.FromSeconds(10);

    /// <summary>Окно, за которое оценивается тишина в канале.</summary>
    public static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(30);

    private readonly IMaintenanceHost _host;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// The clock defaults to UTC, and every interval here is measured against it.
    /// </summary>
    public SubscriptionMaintenance(IMaintenanceHost host, Func<DateTime>? clock = null)
    {
        _host = host;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    private bool _active;
    private bool _running;
    private CancellationTokenSource _cts = new();
    private DateTime _nextPassAt = DateTime.MaxValue;
    private DateTime? _lastTick;
    private DateTime? _wokeAt;
    private int _wakeFetchFailures;
    /// <summary>
    /// MinValue lets the first apply pass the restart interval. It is kept across reconnects and
    /// wake-ups, so the throttle spans them.
    /// </summary>
    private DateTime _lastRestartAt = DateTime.MinValue;

    /// <summary>Поколение наблюдения. Сброс (подключение, отключение, пробуждение) увеличивает
    /// его. Результат старого шага после await отбрасывается и не пишется в новое
    /// состояние.</summary>
    private int _observationGeneration;

    /// <summary>
    /// At most one update is pending. A Subscription carries Raw and Hash; a Revive has neither and
    /// only restarts the core.
    /// </summary>
    private Pending? _pending;
    /// <summary>Подписка подтверждена без активных серверов.</summary>
    private bool _confirmedEmpty;

    /// <summary>Протоколы, которым перезапуск не помог. Для каждого хранится срок и сеть, в
    /// которой ради него не перезапускать снова.</summary>
    private readonly Dictionary<string, Suppression> _suppressed = new(StringComparer.Ordinal);
    private Verification? _verify;
    private DeadSighting? _deadSeen;
    /// <summary>Сигнатуры подписок, которые ядро уже отвергло.</summary>
    private readonly HashSet<string> _rejected = new(StringComparer.Ordinal);
    private readonly List<TrafficSample> _traffic = [];
    public bool Active => _active;
    public bool HasPending => _pending != null;
    /// <summary>Когда следующий проход. <see cref="DateTime.MaxValue"/> — пока не подключено.</summary>
    public DateTime NextPassAt => _nextPassAt;

    public void OnConnected(bool freshSubscription)
    {
        _observationGeneration++;
        _confirmedEmpty = false;

        var now = _clock();
        _active = true;
        // A new source is needed because OnDisconnected may have cancelled the previous one.
        _cts = new CancellationTokenSource();
        _pending = null;
        _verify = null;
        _deadSeen = null;
        // Suppressions and rejected hashes live for one connection only. Disconnect and wake keep
        // them.
        _suppressed.Clear();
        _rejected.Clear();
        _traffic.Clear();
        _wokeAt = null;
        _wakeFetchFailures = 0;
        // This keeps a gap from before connecting from being taken for sleep.
        _lastTick = now;
        // Со свежей подпиской первый проход — через обычный срок, иначе скоро.
        _nextPassAt = now + (freshSubscription ? PassInterval : FirstPassDelay);
    }

    public void OnDisconnected()
    {
        _observationGeneration++;
        _confirmedEmpty = false;
        _active = false;

        // Cancel can throw from a registered callback, and disconnect must still finish resetting
        // the state.
        try { _cts.Cancel(); } catch { }
        _pending = null;
        _verify = null;
        _deadSeen = null;
        _traffic.Clear();
        _nextPassAt = DateTime.MaxValue;
    }

    /// <summary>Один шаг. Сам бережёт состояние: на время шага второй не пускается, а всё
    /// долгое отменяется при отключении.</summary>
    public async Task TickAsync()
    {
        var now = _clock();
        var previous = _lastTick;
        // The time is recorded even while inactive, so sleep is measured from the last tick of any
        // kind. For example, a last tick at 10:00:00 and this one at 10:04:00 is 4 min, which is
        // over 3 min. That triggers a wake reset and a pass at 10:04:30.
        _lastTick = now;

        if (!_active) return;

        // Перерыв между тиками — машина спала.
        if (previous != null && now - previous.Value > SleepGap) OnWoke(now);

        // The wake reset happens even while a step is running. That step's results are then
        // dropped by the generation check.
        if (_running || !_host.Eligible) return;
        _running = true;
        // The token is taken before awaiting, so this step is cancelled only by OnDisconnected,
        // never by a later connection's source.
        var ct = _cts.Token;

        // Only cancellation of this step's own token counts as a disconnect. Any other exception,
        // including a foreign OperationCanceledException, is logged.
        try
        {
            await StepAsync(now, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* отключили */ }
        catch (Exception ex) { Log($"сбой профилактики: {Short(ex)}"); }
        finally { _running = false; }
    }

    /// <summary>Один шаг по приоритету. Первой идёт проверка перезапуска, затем подтверждение
    /// молчания, затем проход и последним — применение отложенного.</summary>
    private async Task StepAsync(DateTime now, CancellationToken ct)
    {
        // Подписка без серверов или недоступна — ничего не применять, только проходы по расписанию.
        if (_confirmedEmpty || _host.SubscriptionUnavailable)
        {
            // The loop stays in this branch until a pass sees servers again or the connection is
            // reset.
            _pending = null;
            _verify = null;
            _deadSeen = null;
            if (now >= _nextPassAt) await PassAsync(now, ct);
            return;
        }
        // Проверка только что применённого обновления важнее любого шага поверх неё.
        if (_verify is { } v && now >= v.At)
        {
            await VerifyAsync(now, v, ct);
            return;
        }
        // Подтверждение «молчит везде» не ждёт подписки.
        if (_deadSeen is { } s && now >= s.ConfirmAt)
        {
            await ConfirmDeadAsync(now, s, ct);
            return;
        }

        if (now >= _nextPassAt)
        {
            await PassAsync(now, ct);
            return;
        }

        if (_pending is { } p) await MaybeApplyAsync(now, p, ct);
    }

    /// <summary>Машина проснулась: всё наблюдение сбрасывается, проход — когда поднимется сеть.</summary>
    private void OnWoke(DateTime now)
    {
        _observationGeneration++;
        _wokeAt = now;
        _wakeFetchFailures = 0;
        _pending = null;
        _deadSeen = null;
        _verify = null;
        _traffic.Clear();
        // Сеть поднимается не сразу.
        _nextPassAt = now + WakeSettle;
    }

    private bool AfterWake(DateTime now) => _wokeAt is { } w && now - w < WakeWindow;

    private async Task PassAsync(DateTime now, CancellationToken ct)
    {
        var generation = _observationGeneration;
        // This is set before any await, so a pass that fails or is dropped still waits the full
        // interval, unless a wake retry shortens it.
        _nextPassAt = now + PassInterval;
        var afterWake = AfterWake(now);

        string? raw = null;
        string? fetchError = null;

        try
        {
            raw = await _host.FetchSubscriptionAsync(ct);
            // During every await a reset may start a new observation. A result from the old one is
            // dropped.
            if (generation != _observationGeneration) return;

            // Подписка без серверов — отдельный исход, а не ошибка скачивания.
            if (SubscriptionProfile.Inspect(raw).Empty)
                throw new NoActiveSubscriptionException();

            // This is reached only when servers are present, and leaving the empty state
            // re-enables updates.
            _confirmedEmpty = false;
            _wakeFetchFailures = 0;
        }
        catch (NoActiveSubscriptionException)
        {
            if (generation != _observationGeneration) return;
            _confirmedEmpty = true;
            // Работающий конфиг остаётся; старые отложенные обновления и проверки отменяются.
            _pending = null;
            _verify = null;
            _deadSeen = null;
            Log("подписка подтверждена без активных серверов — старые обновления отменены, перезапуск не выполняю");
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so TickAsync treats it as a disconnect rather than a fetch failure.
            throw;
        }
        catch (Exception ex)
        {
            if (generation != _observationGeneration) return;

            // После пробуждения сеть может быть ещё не готова — повторить скоро, не записывая неудачу.
            if (afterWake && ++_wakeFetchFailures < WakeFetchAttempts)
            {
                // Suppose the machine woke at 0. Passes run at 30 s, 60 s, 90 s and 120 s, and
                // only the fourth failure is logged, all inside the 5 min window.
                _nextPassAt = now + WakeFetchRetry;
                return;
            }

            _wakeFetchFailures = 0;
            fetchError = Short(ex);
        }

        // The pool is measured even when the fetch failed, so dead-protocol tracking keeps
        // running.
        var pool = await _host.MeasurePoolAsync(ct);
        if (generation != _observationGeneration) return;
        var current = await _host.CurrentTagAsync(ct);
        if (generation != _observationGeneration) return;

        var subscriptionResult = raw is null
            ? $"подписку скачать не удалось ({fetchError}) — работаю на прежней"
            : ConsiderSubscription(raw, pool, current, now);
        Log($"проверка{(afterWake ? " после сна" : "")}: {subscriptionResult} · {PoolHealth.Summary(pool)}");

        // Затем — протоколы, молчащие на всех локациях.
        ConsiderDead(pool, now);
    }

    /// <summary>Сравнить с работающим и, если отличается, поставить к применению. Срочно —
    /// если затронута текущая локация и она не отвечает.</summary>
    private string ConsiderSubscription(string raw, IReadOnlyList<PoolEntry> pool, string? current,
        DateTime now)
    {
        // Подписка без локаций не применяется.
        if (SubscriptionCache.CountLocations(raw) == 0) return "подписка пришла без локаций — не применяю";

        var hash = Hash(raw);
        // The hash covers the exact text. A rejected subscription is retried only when its text
        // changes or after reconnecting.
        if (_rejected.Contains(hash)) return "подписка та же, что ядро уже отвергло, — жду следующую";

        var running = _host.ReadRunningConfig();
        if (running is null) return "подписка получена, но работающий конфиг не прочитать";

        NodeDiffResult d;
        try { d = NodeDiff.Compare(running, raw); }
        catch (Exception ex) { return $"подписку не удалось сравнить с работающей: {Short(ex)}"; }

        // Узлы те же, что в работе: отложенная подписка не нужна. Если ждали оживления
        // протоколов, остаётся только перезапуск ради них.
        if (!d.Any)
        {
            // The fetched text is recorded as equivalent to the running config. If protocols still
            // wait for a restart, a pending Subscription becomes a Revive that keeps its Since;
            // otherwise it is dropped.
            _host.ConfirmEquivalentSubscription(raw);
            if (_pending is { Kind: PendingKind.Subscription } p)
                _pending = p.Protocols.Count > 0 ? p with { Kind = PendingKind.Revive, Raw = null, Hash = null, Urgent = false } : null;
            return "подписка без изменений";
        }

        // This is urgent only when the current tag is in the diff and measured dead. A tag missing
        // from the pool is not urgent.
        var currentDead = d.Touches(current) && pool.FirstOrDefault(e => e.Tag == current) is { Alive: false };

        var protos = _pending?.Protocols ?? [];
        // A newer change replaces the pending one but keeps its start time and protocols; urgency
        // is recomputed. For example, if deferred since 10:00 and changed again at 12:00, it is
        // still forced at 13:00.
        var since = _pending is { Kind: PendingKind.Subscription } old ? old.Since : now;
        var reason = $"подписка изменилась: {d.Describe()}";
        _pending = new Pending(PendingKind.Subscription, raw, hash, reason, currentDead, since, protos);

        Log(reason + (currentDead
            ? $" — текущая локация «{current}» затронута и не отвечает, применяю сразу"
            : " — применю, когда в канале будет тихо"));
        return "подписка изменилась";
    }

    private void ConsiderDead(IReadOnlyList<PoolEntry> pool, DateTime now)
    {
        var dead = Unsuppressed(PoolHealth.DeadProtocols(pool), now);
        // Every pass overwrites the sighting, and a pass with nothing dead clears an unconfirmed
        // one.
        if (dead.Count == 0) { _deadSeen = null; return; }

        // Одним замером не верим: перепроверить через минуту.
        _deadSeen = new DeadSighting([.. dead], now + DeadConfirmDelay);
        Log($"молчат на всех локациях при живых остальных: {string.Join(", ", dead)} — перепроверю через минуту");
    }

    /// <summary>Глушь подтвердилась вторым замером — лишь теперь по ней перезапускать.</summary>
    private async Task ConfirmDeadAsync(DateTime now, DeadSighting seen, CancellationToken ct)
    {
        var generation = _observationGeneration;
        // Cleared before measuring, so a failed measurement is not retried; the next pass may
        // sight it again.
        _deadSeen = null;
        var pool = await _host.MeasurePoolAsync(ct);
        if (generation != _observationGeneration) return;

        // Only protocols dead in both measurements count. Newly dead ones wait for the next pass.
        var stillDead = Unsuppressed(PoolHealth.DeadProtocols(pool), now)
            .Where(p => seen.Protocols.Contains(p)).ToList();
        if (stillDead.Count == 0)
        {
            Log($"перепроверка: {string.Join(", ", seen.Protocols)} — ожили сами, ничего не делаю");
            return;
        }

        // При уже отложенном обновлении лишь расширяем список — оно применится вместе с этим.
        if (_pending is { } p)
        {
            // Kind, urgency and Since stay as they are, and only the protocol list grows.
            _pending = p with { Protocols = p.Protocols.Union(stillDead).ToList() };
            return;
        }
        _pending = new Pending(PendingKind.Revive, null, null,
            $"молчат на всех локациях: {string.Join(", ", stillDead)}", false, now, stillDead);
        Log($"{string.Join(", ", stillDead)} по-прежнему молчат везде — перезапущу ядро, когда в канале будет тихо");
    }

    private List<string> Unsuppressed(IEnumerable<string> protocols, DateTime now)
    {
        var network = _host.NetworkIdentity();
        // A suppression lapses at its deadline or when the network identity differs. Two null
        // identities count as the same network.
        return protocols.Where(p => !_suppressed.TryGetValue(p, out var s)
                                    || s.Until <= now || s.Network != network).ToList();
    }

    private async Task MaybeApplyAsync(DateTime now, Pending p, CancellationToken ct)
    {
        var generation = _observationGeneration;
        // Не перезапускать чаще, чем разрешено.
        var minInterval = p.Urgent ? MinUrgentRestartInterval : MinRestartInterval;
        // _lastRestartAt also moves on a failed attempt, so failures are throttled too. After a
        // restart at 10:00, a normal one is allowed at 10:30 and an urgent one at 10:05.
        if (now - _lastRestartAt < minInterval) return;

        // MaxDefer applies only to subscription updates. A Revive waits for quiet however long
        // that takes.
        string why;
        if (p.Urgent) why = "срочно";
        else if (p is { Kind: PendingKind.Subscription } && now - p.Since >= MaxDefer) why = "тишины не было 3 ч";
        else if (await IsQuietAsync(now, ct)) why = "в канале тихо";
        else return;
        // This compares identity, not record equality, so any reassignment of _pending during the
        // quiet check cancels this apply.
        if (generation != _observationGeneration || !ReferenceEquals(_pending, p)) return;

        await ApplyAsync(now, p, why, ct);
    }

    /// <summary>Сам перезапуск — общий путь для обеих причин: новой подписки и оживления
    /// молчащих протоколов.</summary>
    private async Task ApplyAsync(DateTime now, Pending p, string why, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        bool ok;
        try
        {
            ok = p.Kind == PendingKind.Revive
                ? await _host.RestartCoreAsync(ct)
                : await _host.ApplySubscriptionAsync(p.Raw!, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SubscriptionChangedException)
        {
            // No restart happened, so the restart clock is left untouched.
            _pending = null;
            Log("профиль или ссылка уже изменились — прежнее обновление отменено");
            return;
        }
        catch (NoActiveSubscriptionException)
        {
            _confirmedEmpty = true;
            _pending = null;
            return;
        }
        catch (Exception ex)
        {
            // Unless the core rejected it, the update stays pending and is retried no sooner than
            // the restart interval.
            _lastRestartAt = now;
            if (RejectedByCore(ex))
            {
                _pending = null;
                // A Revive has no hash, so nothing is remembered as rejected.
                if (p.Hash != null) _rejected.Add(p.Hash);
                Log($"ядро отвергло новый конфиг ({p.Reason}): {Short(ex)} — остаюсь на прежнем");
                return;
            }
            Log($"перезапуск ({p.Reason}) не удался: {Short(ex)} — остаюсь на прежнем, повторю позже");
            return;
        }

        // False leaves the update pending and the restart clock unchanged, so the next tick that
        // passes the checks tries again.
        if (!ok) return;
        _pending = null;
        _lastRestartAt = now;
        _traffic.Clear();     // счётчики нового ядра с нуля — старые значения дали бы отрицание

        // Подписка сохраняется только после успешного применения.
        if (p.Kind == PendingKind.Subscription) _host.SaveSubscription(p.Raw!);

        Log($"ядро перезапущено за {watch.Elapsed.TotalSeconds:0.0} с ({why}): {p.Reason}");

        // The network is taken at apply time, and a later suppression is tied to it.
        if (p.Protocols.Count > 0)
            _verify = new Verification(now + VerifyDelay, p.Protocols, _host.NetworkIdentity(), Retried: false);
    }

    private async Task VerifyAsync(DateTime now, Verification v, CancellationToken ct)
    {
        var generation = _observationGeneration;
        // Cleared first, so only the retry below can re-arm it, and only once.
        _verify = null;
        var pool = await _host.MeasurePoolAsync(ct);
        if (generation != _observationGeneration) return;
        var byProtocol = PoolHealth.ByProtocol(pool).ToDictionary(g => g.Protocol, StringComparer.Ordinal);

        // Живых нет вовсе — замер ничего не говорит. Одна повторная проверка, без подавления.
        if (!byProtocol.Values.Any(g => g.Alive > 0))
        {
            if (!v.Retried) _verify = v with { At = now + VerifyDelay, Retried = true };
            return;
        }

        foreach (var protocol in v.Protocols)
        {
            // A protocol absent from the measurement is neither suppressed nor cleared.
            if (!byProtocol.TryGetValue(protocol, out var g)) continue;
            if (g.Alive > 0)
            {
                _suppressed.Remove(protocol);
                Log($"помогло: {protocol} снова отвечает ({g.Alive}/{g.Total})");
            }
            else
            {
                // Не помогло — не перезапускать ради него до смены сети или срока.
                _suppressed[protocol] = new Suppression(now + SuppressFor, v.Network);
                Log($"не помогло: {protocol} по-прежнему молчит — ради него больше не перезапускаю (до смены сети или суток)");
            }
        }
    }

    /// <summary>Новый замер счётчиков трафика берётся не чаще раза в
    /// <see cref="TrafficSampleEvery"/>. Если счётчики уменьшились, история сбрасывается.</summary>
    private async Task<bool> IsQuietAsync(DateTime now, CancellationToken ct)
    {
        var generation = _observationGeneration;
        // A sample is taken at most every 10 s, and samples older than 50 s (30 + 10 + 10) are
        // dropped.
        if (_traffic.Count == 0 || now - _traffic[^1].At >= TrafficSampleEvery)
        {
            var counters = await _host.TrafficTotalsAsync(ct);
            if (generation != _observationGeneration) return false;
            if (counters is not { } totals) return false;

            var sum = totals.Up + totals.Down;

            // A drop means the counters restarted. Old samples would give a negative rate.
            if (_traffic.Count > 0 && sum < _traffic[^1].Total) _traffic.Clear();
            _traffic.Add(new TrafficSample(now, sum));
            _traffic.RemoveAll(s => now - s.At > QuietWindow + TrafficSampleEvery + TrafficSampleEvery);
        }

        return IsQuiet(_traffic, now);
    }

    /// <summary>Тишина — канал наблюдался всё окно, и скорость за него ниже
    /// <see cref="QuietBytesPerSecond"/>. Окно должно быть полным, иначе первый замер сразу
    /// после подключения читался бы как тишина.</summary>
    public static bool IsQuiet(IReadOnlyList<TrafficSample> samples, DateTime now)
    {
        // For example, 1,000,000 bytes at 0 s and 1,300,000 at 30 s give 300,000 / 30 = 10,000
        // B/s, below 20,480, so the channel is quiet. Samples spanning only 20 s do not cover the
        // window, and the answer is false.
        if (samples.Count < 2) return false;

        var last = samples[^1];
        // The base is the oldest sample within 40 s of the last one. The samples are in time order
        // because they are appended as taken.
        var first = samples.FirstOrDefault(s => last.At - s.At <= QuietWindow + TrafficSampleEvery);
        var covered = (last.At - first.At).TotalSeconds;
        if (covered < QuietWindow.TotalSeconds) return false;

        var rate = (last.Total - first.Total) / covered;
        // A negative rate never counts as quiet.
        return rate >= 0 && rate < QuietBytesPerSecond;
    }

    public const long QuietBytesPerSecond = 20 * 1024;

    /// <summary>Отклонение конфига ядром. Прочие ошибки не говорят о том, что конфиг
    /// плохой.</summary>
    private static bool RejectedByCore(Exception e)
        => e.GetBaseException().Message.StartsWith("проверка конфигурации", StringComparison.Ordinal);

    public readonly record struct TrafficSample(DateTime At, long Total);

    private enum PendingKind { Subscription, Revive }

    private sealed record Pending(PendingKind Kind, string? Raw, string? Hash,
        string Reason, bool Urgent, DateTime Since, IReadOnlyList<string> Protocols);

    private sealed record Verification(DateTime At, IReadOnlyList<string> Protocols,
        string? Network, bool Retried);

    /// <summary>Глушь на всех локациях, ждущая второго замера.</summary>
    private sealed record DeadSighting(IReadOnlyList<string> Protocols, DateTime ConfirmAt);

    private sealed record Suppression(DateTime Until, string? Network);

    private void Log(string message) => _host.Log(message);

    private static string Short(Exception e) => e.GetBaseException().Message;

    /// <summary>
    /// This is uppercase hex of SHA-256 over the UTF-8 bytes. Any byte difference, whitespace
    /// included, gives a new hash.
    /// </summary>
    private static string Hash(string raw)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(raw)));
}
