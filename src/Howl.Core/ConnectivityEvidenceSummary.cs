/*
 * Combines the result of the check through the selected exit with the system DNS and HTTPS checks
 * into one evidence kind, then maps that kind to a Russian user-facing sentence. Classify tests
 * its cases in a fixed order, so a missing network masks every other input, and Describe turns the
 * resulting kind into text.
 */
namespace Howl.Core;

/// <summary>
/// Separates local objective diagnostics from proxy live-query evidence. No
/// result asserts that a third-party application is working; every value
/// describes a bounded question asked from the local machine.
/// </summary>
public static class ConnectivityEvidenceSummary
{
    public static ConnectivityEvidenceKind Classify(
        HealthFinding selected, SystemHttpEvidence system, bool network = true)
    {
        if (!network) return ConnectivityEvidenceKind.NoNetwork;
        // Either system check failing counts: selected Failure with DNS Failure gives
        // MultipleChecksFailed, and selected Success with both system checks passing gives
        // SelectedResponded.
        var systemFailed = system.Dns == HealthFinding.Failure ||
                           system.Https == HealthFinding.Failure;
        if (selected == HealthFinding.Failure && systemFailed)
            return ConnectivityEvidenceKind.MultipleChecksFailed;
        if (selected == HealthFinding.Success)
            return systemFailed
                ? ConnectivityEvidenceKind.SystemChecksFailed
                : ConnectivityEvidenceKind.SelectedResponded;
        // Needs a positive HTTPS result, so a selected failure with DNS passing and HTTPS neither
        // success nor failure falls through to Inconclusive.
        if (selected == HealthFinding.Failure && system.Https == HealthFinding.Success)
            return ConnectivityEvidenceKind.SelectedChecksFailed;
        return ConnectivityEvidenceKind.Inconclusive;
    }

    /// <summary>
    /// The default arm covers Inconclusive and any other kind, with text saying the data is
    /// insufficient and an unavailable check is not counted as a server failure.
    /// </summary>
    public static string Describe(ConnectivityEvidenceKind kind) => kind switch
    {
        ConnectivityEvidenceKind.MultipleChecksFailed =>
            "не прошли проверки выбранного выхода и системного маршрута; общий сбой или недоступность контрольных адресов возможны, причина не установлена",
        ConnectivityEvidenceKind.SystemChecksFailed =>
            "выбранный выход ответил, системные проверки не прошли; возможна частичная проблема",
        ConnectivityEvidenceKind.SelectedChecksFailed =>
            "системная проверка прошла, выбранный выход не ответил; проверяем резерв",
        ConnectivityEvidenceKind.SelectedResponded =>
            "контрольный запрос через выбранный выход прошёл; работа всех приложений не подтверждена",
        ConnectivityEvidenceKind.NoNetwork => "активная физическая сеть не обнаружена",
        _ => "данных недостаточно; недоступная проверка не считается отказом сервера"
    };
}
