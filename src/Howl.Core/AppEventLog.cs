/* AppEventLog.cs — application event log: Howl's own actions and observations
   (mode changes, connections and the like), kept in Howl's own data directory,
   which only Howl writes. It is the one place to look into when you ask yourself
   what Howl did & why.

   Every line is stamped with its own UTC offset — a log of a VPN app is only useful
   if you know which zone a moment belongs to, and the offset travels with the line
   through every viewer, not with the UI language. */

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Howl.Core;

/// <summary>Application event log that only Howl writes (it stays in its own data dir): every user-visible action gets one line. Bounded: rotated at 512 KB (one previous generation) and merged with the core log for viewing, so both appear in one chronological whole.</summary>
public static class AppEventLog
{
    /// <summary>
    /// Only the active file and one previous generation exist, so the log never takes more than
    /// about twice MaxBytes on disk.
    /// </summary>
    const string FileName = "howl-events.log";
    const string PrevName = "howl-events.log.1";
    /// <summary>
    /// Compared before each write, so the active file can pass this by one line before it rotates.
    /// </summary>
    const long MaxBytes = 512 * 1024;
    /// <summary>Attempts for deleting the log files in <see cref="Clear"/>.</summary>
    const int Retries = 3;
    /// <summary>Attempts for writing a line: another writer (our own watchdog process, for one) may hold the file for a moment.</summary>
    const int WriteRetries = 12;
    /// <summary>
    /// With 12 attempts, a write waits at most about 12 × 25 = 300 ms before its line is dropped.
    /// </summary>
    const int WriteRetryDelayMs = 25;
    /// <summary>Length of the local timestamp every record starts with: zone + space + date + space + clock.</summary>
    const int StampLen = 25;
    /// <summary>Core-log lines read for a merged view.</summary>
    const int CoreTailLines = 400;

    public static string PathIn(string directory) => Path.Combine(directory, FileName);
    static string PrevPathIn(string directory) => Path.Combine(directory, PrevName);

    /// <summary>The one process-wide directory Howl writes to. Set once at startup; after that <see cref="Log"/> needs no directory parameter from its callers.</summary>
    public static string? DefaultDirectory { get; set; }

    /// <summary>Records one line in <see cref="DefaultDirectory"/>. Same best-effort contract as <see cref="Append"/> — the log never fails the action it is describing.</summary>
    public static void Log(string category, string message)
    {
        var directory = DefaultDirectory;
        if (!string.IsNullOrEmpty(directory)) Append(directory, category, message);
    }

    public static void Append(string directory, string category, string message)
    {
        var path = PathIn(directory);
        /* A second writer — our own watchdog process, for one — may hold the file for a
           moment, so the write is retried; a line that still cannot be written is dropped
           rather than failing the caller. */
        /* The caller's clock and zone, on every line: the log is read on the machine that wrote it. */
        var line = $"{Stamp()} EVENT [{category}] {message}{Environment.NewLine}";
        // Rotation runs inside the retried action, so every attempt checks the size again against
        // the file as it is then.
        RetryWrite(() =>
        {
            RotateIfNeeded(directory);
            // FileShare.Read lets viewers read during the write, but a second writer is refused
            // here and its attempt is retried.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = System.Text.Encoding.UTF8.GetBytes(line);
            stream.Write(bytes, 0, bytes.Length);
        });
    }

    /// <summary>Local time the caller reads, with its own zone: "+0400" first, then the date and the clock.</summary>
    static string Stamp()
    {
        var now = DateTimeOffset.Now;
        // "zzz" yields "+04:00" and the colon is dropped, giving five characters. 5 + 1 + 10
        // (date) + 1 + 8 (clock) = 25 = StampLen, which Merged, StampTime and Collapse all slice
        // by.
        var zone = now.ToString("zzz").Replace(":", "");           // "+0400" — one token, sortable as text
        return $"{zone} {now:yyyy-MM-dd HH:mm:ss}";
    }

    /// <summary>Past 512 KB the active file becomes the one previous generation and a fresh one is started: disk stays bounded, and the last few hundred lines are what diagnosis needs.</summary>
    static void RotateIfNeeded(string directory)
    {
        try
        {
            var path = PathIn(directory);
            // A file of exactly MaxBytes is not rotated.
            if (!File.Exists(path) || new FileInfo(path).Length <= MaxBytes) return;
            var prev = PrevPathIn(directory);
            // File.Move without overwrite fails when the target exists, so the old generation has
            // to go first.
            if (File.Exists(prev)) File.Delete(prev);
            File.Move(path, prev);
        }
        catch { /* a clean log line without the last generation is a better outcome than an exception in the caller */ }
    }

    /// <summary>Previous generation first, so older lines come first. Best-effort read through a shared stream: a writer in another process must not lock the reader out.</summary>
    public static string ReadAll(string directory) => ReadShared(PrevPathIn(directory)) + ReadShared(PathIn(directory));

    public static void Clear(string directory)
    {
        // Each file gets its own retries, so a locked active file does not stop the previous
        // generation from being removed. Failures that remain after Retries attempts are ignored.
        Retry(() => { if (File.Exists(PathIn(directory))) File.Delete(PathIn(directory)); });
        Retry(() => { if (File.Exists(PrevPathIn(directory))) File.Delete(PrevPathIn(directory)); });
    }

    /// <summary>Total on-disk size of both log generations — 0 when the files do not exist yet.</summary>
    public static long SizeBytes(string directory) => Size(PathIn(directory)) + Size(PrevPathIn(directory));

    static long Size(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>Records of the same kind closer together than this fold into one line.</summary>
    static readonly TimeSpan CollapseWindow = TimeSpan.FromMinutes(5);
    static readonly Regex ConnId = new(@"\[\d+ [\d.]+m?s\]\s*", RegexOptions.Compiled);
    static readonly Regex PortTail = new(@":\d{2,5}\b", RegexOptions.Compiled);
    static readonly Regex IpV4 = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", RegexOptions.Compiled);

    /// <summary>The journal's single readable form: core-log and event records merged by timestamp and collapsed. Local-network noise is hidden from the view (it stays in the files); <paramref name="maxRecords"/> &gt; 0 keeps only the newest records.</summary>
    public static string Merged(string directory, int maxRecords = 0, bool hideLocalNoise = true)
    {
        var core = CoreLogReader.ReadTailAllGenerations(directory, CoreTailLines);
        var events = ReadAll(directory);

        var records = new List<(string Key, StringBuilder Text)>();
        foreach (var text in new[] { core, events })
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                /* Every record starts with its own local stamp: a core one keeps sing-box's "+0400 " first, a message of our own gets the same prefix from <see cref="Append"/>. A line without it continues the record above. */
                var starts = line.Length >= StampLen && (line[0] == '+' || line[0] == '-' && char.IsDigit(line[1]));
                // A stampless line with no record above still starts one, with an empty key.
                // StampTime gives it DateTime.MinValue, so it sorts first and never collapses.
                if (starts || records.Count == 0) records.Add((starts ? line[..StampLen] : "", new StringBuilder(line)));
                else records[^1].Text.Append('\n').Append(line);
            }
        }
        // Noise is removed before the maxRecords cap, so the cap counts only visible records. The
        // hidden count covers all of them.
        var hidden = hideLocalNoise ? records.RemoveAll(r => IsLocalNoise(r.Text.ToString())) : 0;
        // OrderBy is stable: records stamped in the same second keep their input order, core lines
        // before event lines.
        IEnumerable<(string Key, StringBuilder Text)> ordered = records.OrderBy(r => StampTime(r.Key));
        // For example, 1000 records with maxRecords 300 skip the oldest 700.
        if (maxRecords > 0 && records.Count > maxRecords) ordered = ordered.Skip(records.Count - maxRecords);
        var result = Collapse(ordered);
        if (hidden > 0)
            result += $"\n— скрыто служебных записей: {hidden} " + "(обычные обрывы соединений и трафик локальной сети мимо туннеля). В файле журнала они на месте";
        return result;
    }

    /// <summary>A record of the same kind as one within <see cref="CollapseWindow"/> before it joins that one's run: a run shows its first record (and the second, when there are only two), else a count and the time of the last one.</summary>
    static string Collapse(IEnumerable<(string Key, StringBuilder Text)> ordered)
    {
        var runs = new List<Run>();
        var lastByKind = new Dictionary<string, Run>(StringComparer.Ordinal);
        foreach (var r in ordered)
        {
            var text = r.Text.ToString();
            var kind = KindOf(text);
            var at = StampTime(r.Key);
            // Unstamped records neither join a run nor start one that others could join.
            if (at != DateTime.MinValue && lastByKind.TryGetValue(kind, out var run) && at - run.Last <= CollapseWindow)
            {
                run.Count++;
                run.Last = at;
                // Key layout: zone 0–4, space, date 6–15, space, clock 17–24, so this takes
                // "HH:mm:ss" of the latest record.
                run.LastTime = r.Key.Length >= StampLen ? r.Key.Substring(17, 8) : "";
                // Only the second record is kept whole. A run of two prints both, a longer run
                // prints a summary.
                if (run.Count == 2) run.Second = text;
            }
            else
            {
                var fresh = new Run { First = text, Count = 1, Last = at };
                runs.Add(fresh);
                if (at != DateTime.MinValue) lastByKind[kind] = fresh;
            }
        }

        var sb = new StringBuilder();
        foreach (var run in runs)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(run.First);
            if (run.Count == 2 && run.Second != null) sb.Append('\n').Append(run.Second);
            else if (run.Count > 2)
            {
                // A run of 5 prints its first record and then a count of 4.
                sb.Append("\n     — и ещё ").Append(run.Count - 1).Append(" таких же");
                if (run.LastTime.Length > 0) sb.Append(", до ").Append(run.LastTime);
            }
        }
        return sb.ToString();
    }

    /// <summary>The moment of a record key in UTC (its date and clock less its zone); <see cref="DateTime.MinValue"/> when the key carries no stamp.</summary>
    static DateTime StampTime(string key)
    {
        // Characters 6–24 are the date and clock, 0–4 the signed zone. A key that fails either
        // parse counts as unstamped.
        if (key.Length < StampLen || !DateTime.TryParseExact(key.Substring(6, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || !int.TryParse(key.AsSpan(0, 5), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var zone))
            return DateTime.MinValue;
        // "+0530" parses as 530: 5 × 60 + 30 = 330 minutes are subtracted. C# division and
        // remainder truncate toward zero, so -530 gives -330 and the minutes are added.
        return at.AddMinutes(-(zone / 100 * 60 + zone % 100));
    }

    /// <summary>A record's first line without its stamp, connection id, addresses and ports — what makes two records "the same kind".</summary>
    static string KindOf(string record)
    {
        var first = record.Split('\n')[0];
        if (first.Length > StampLen) first = first[StampLen..];
        first = ConnId.Replace(first, "");
        first = IpV4.Replace(first, "IP");
        first = PortTail.Replace(first, ":PORT");
        return first.Trim();
    }

    /// <summary>A connection record that only involves private addresses and is either an ordinary close or direct traffic past the tunnel.</summary>
    static bool IsLocalNoise(string text)
    {
        // A record qualifies only when it has at least one IPv4 address and every address in it is
        // private. IPv6-only records never qualify.
        if (!text.Contains("connection:", StringComparison.Ordinal)) return false;
        var addresses = IpV4.Matches(text);
        if (addresses.Count == 0) return false;
        foreach (Match m in addresses)
            if (!IsPrivateV4(m.Value)) return false;
        if (text.Contains("connection upload closed", StringComparison.Ordinal) || text.Contains("connection download closed", StringComparison.Ordinal)) return true;
        return text.Contains("outbound/direct", StringComparison.Ordinal);
    }

    static bool IsPrivateV4(string ip)
    {
        var parts = ip.Split('.');
        // Only the first two octets decide the range. byte.TryParse rejects octets above 255.
        if (parts.Length != 4 || !byte.TryParse(parts[0], out var a) || !byte.TryParse(parts[1], out var b)) return false;
        return a switch
        {
            10 => true,
            127 => true,
            172 => b >= 16 && b <= 31,
            192 => b == 168,
            169 => b == 254,
            _ => false,
        };
    }

    internal static string ReadShared(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite is required because the writer already holds write access. A
            // narrower share would make this open fail while a line is being appended.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only I/O and access errors are retried. Any other exception ends the loop, and after the
    /// last failed attempt the action is silently abandoned.
    /// </summary>
    static void Retry(Action action)
    {
        for (var i = 0; i < Retries; i++)
        {
            try { action(); }
            catch (IOException) { Thread.Sleep(50); continue; }
            catch (UnauthorizedAccessException) { Thread.Sleep(50); continue; }
            catch { }
            break;
        }
    }

    /// <summary>
    /// Same contract as Retry, with more and shorter waits, because writes happen far more often
    /// than Clear.
    /// </summary>
    static void RetryWrite(Action action)
    {
        for (var i = 0; i < WriteRetries; i++)
        {
            try { action(); }
            catch (IOException) { Thread.Sleep(WriteRetryDelayMs); continue; }
            catch (UnauthorizedAccessException) { Thread.Sleep(WriteRetryDelayMs); continue; }
            catch { }
            break;
        }
    }

    sealed class Run
    {
        public string First = "";
        public string? Second;
        public int Count;
        public DateTime Last;
        public string LastTime = "";
    }
}
