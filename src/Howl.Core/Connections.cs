using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Howl.Core;

public static class ConnectionHealthPresentation {
    /// <summary>
    /// The order of checks decides which state wins: disconnecting first, then off, then
    /// service-link problems, then connecting, then a missing snapshot, and only then the snapshot
    /// itself.
    /// </summary>
    public static ConnectionHealthView Present(HealthSnapshot health, bool desiredConnected, bool? coreRunning,
        ServiceLinkState link = ServiceLinkState.Connected, bool connecting = false, bool disconnecting = false) {
        // An undefined link value is treated as Unavailable, which also makes canDisconnect true.
        if (!Enum.IsDefined(link))
            link = ServiceLinkState.Unavailable;
        // Computed before any return so every view carries the same flag; it is true whenever the
        // core may be wanted or running, or whenever the service link cannot be relied on.
        var canDisconnect =
            (desiredConnected || coreRunning == true || connecting || disconnecting) ||
            link is ServiceLinkState.Unauthorized or ServiceLinkState.Unavailable;

        if (disconnecting) return Status("disconnecting");
        // Off needs the core explicitly reported as stopped; a null coreRunning falls through to
        // the later checks.
        if (!desiredConnected && coreRunning == false &&
            link is not (ServiceLinkState.Unavailable or ServiceLinkState.Unauthorized))
            return Status("off");
        if (link == ServiceLinkState.Unavailable) return Status("unverified", "service_unavailable");
        if (link == ServiceLinkState.Unauthorized) return Status("unverified", "service_access");
        if (link == ServiceLinkState.Unsupported) return Status("unverified", "service_unsupported");
        if (connecting) return Status("connecting");
        if (health == null) return Status("unverified");

        var cause = health.Cause switch {
            HealthCause.NoNetwork => "no_network",
            HealthCause.SelectedRequestsFailed => "selected_requests_failed",
            HealthCause.SystemNameResolution => "system_name_resolution",
            HealthCause.HttpsRequestFailed => "https_request_failed",
            HealthCause.TlsHandshakeFailed => "tls_handshake_failed",
            HealthCause.ProbeUnavailable => "probe_unavailable",
            HealthCause.UnsupportedExit => "unsupported_exit",
            HealthCause.ProfileInvalid => "profile_invalid",
            HealthCause.EvidenceExpired => "evidence_expired",
            HealthCause.UnsupportedService => "service_unsupported",
            HealthCause.ServiceUnavailable => "service_unavailable",
            _ => "unverified"
        };
        // An Available snapshot counts only if it is fresh, is aged 0 to 119999 ms, has a
        // non-negative observation time, has SelectedExitResponse scope and no cause, and the core
        // is confirmed running. For example, AgeMs 120000 gives the status "unverified" with the
        // detail "evidence_expired".
        if (health.State == HealthState.Available &&
            (!health.Fresh || health.AgeMs is < 0 or >= 120000 || health.ObservedAtMs < 0 ||
             health.Scope != HealthScope.SelectedExitResponse || health.Cause != HealthCause.None ||
             coreRunning != true))
            return Status("unverified", "evidence_expired");

        // Every state other than Available uses the mapped cause as its detail, and an
        // unrecognised cause becomes "unverified".
        return health.State switch {
            HealthState.Available => Status("available", "selected_response", true),
            HealthState.Connecting => Status("connecting", cause),
            HealthState.Disconnecting => Status("disconnecting", cause),
            HealthState.Checking => Status("checking", cause),
            HealthState.Recovering => Status("recovering", cause),
            HealthState.NoNetwork => Status("no_network", cause),
            HealthState.RequestsFailed or HealthState.CurrentTrafficIssue or HealthState.StaleTraffic
                => Status("requests_failed", cause),
            HealthState.Partial => Status("partial", cause),
            HealthState.CheckUnavailable => Status("check_unavailable", cause),
            HealthState.ProfileProblem => Status("profile_problem", cause),
            _ => Status("unverified", cause)
        };

        // Builds the keys by prefixing, so Status("off") yields "health_status_off" and
        // "health_detail_unverified".
        ConnectionHealthView Status(string state, string detail = "unverified", bool available = false)
            => new("health_status_" + state, "health_detail_" + detail, canDisconnect, available);
    }
}

public sealed record ConnectionCheckTarget(string Name, string Protocol, bool Checkable);

public sealed record ConnectionCheckList(IReadOnlyList<ConnectionCheckTarget> Targets, string Selected, string AutoNow) {
    /// <summary>
    /// Requires a "proxies" object whose "Howl" entry has an "all" array, and throws
    /// InvalidDataException when any of them is missing.
    /// </summary>
    public static ConnectionCheckList FromProxies(JsonNode response) {
        if (response?["proxies"] is not JsonObject map || map["Howl"] is not JsonObject group ||
            group["all"] is not JsonArray items)
            throw new InvalidDataException("Invalid connections response");
        // Null and empty names are dropped and duplicates are removed by ordinal comparison,
        // keeping the order of first appearance.
        var targets = items.Select(n => n?.GetValue<string>() ?? "")
            .Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)
            .Select(name => {
                // Looks up the name's own entry in the proxies map, and the protocol is empty when
                // there is no entry or no type.
                var protocol = map[name]?["type"]?.GetValue<string>() ?? "";
                // The type is compared in lower case, so "URLTest" is not checkable, and neither
                // is the name "auto".
                var checkable = name != "auto" && protocol.ToLowerInvariant() is not
                    ("selector" or "urltest" or "direct" or "reject" or "block" or "dns");
                return new ConnectionCheckTarget(name, protocol, checkable);
            }).ToArray();
        // Selected is the group's current choice, and AutoNow is the current choice of the "auto"
        // entry; each is empty when absent.
        return new ConnectionCheckList(targets, group["now"]?.GetValue<string>() ?? "",
            map["auto"]?["now"]?.GetValue<string>() ?? "");
    }
}

public sealed record ConnectionProbeUpdate(string Name, ConnectionProbeState State, int DelayMs = 0, int Attempt = 0,
    DateTimeOffset? CheckedAt = null, DateTimeOffset? StartedAt = null, TimeSpan? Timeout = null,
    ConnectionProbeIssue Issue = ConnectionProbeIssue.None) {
    /// <summary>
    /// Marks the terminal outcomes, Working included; any other state means the probe is still
    /// pending.
    /// </summary>
    public bool Finished => State is ConnectionProbeState.Working or ConnectionProbeState.NoReply or ConnectionProbeState.Failed
        or ConnectionProbeState.Cancelled or ConnectionProbeState.NotChecked;
}
