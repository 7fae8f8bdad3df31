/*
 * Builds a SelectionPreferences that reads and writes one JSON file in the given directory. It
 * does this by passing it a reader callback and a writer callback.
 */
using System.Text;

namespace Howl.Core;

public static class SelectionPreferenceFile
{
    public static SelectionPreferences Open(string directory)
    {
        var path = Path.Combine(directory, "selection-preferences.json");
        return new SelectionPreferences(() =>
        {
            if (!File.Exists(path)) return null;
            // Oversized files throw rather than return null, so a too-large store is reported as
            // an error and not treated as absent.
            if (new FileInfo(path).Length > 256 * 1024) throw new IOException("Preference store too large");
            return File.ReadAllText(path, Encoding.UTF8);
        }, content =>
        {
            Directory.CreateDirectory(directory);
            // The writer fills a uniquely named temporary file and flushes it to disk, then moves
            // it over the target.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Encoding.UTF8.GetBytes(content));
                    stream.Flush(true);
                }
                File.Move(temp, path, true);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        });
    }
}
