using System;
using System.IO;
using System.Text;

namespace CyteVo.Licensing
{
    /// <summary>
    /// Notices the processor showing a newer copy of the driver than last time, so a silent
    /// update does not pass unseen. This only notices the change and says so, for an hour.
    /// </summary>
    internal static class FfUpdate
    {
        static readonly string[] Dirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        const string Folder = "ud";
        const int NoticeMinutes = 60;

        /// <summary>
        /// Records the running version and, when it changed, when it changed. Returns the
        /// note to show, or "" if there is none.
        /// </summary>
        public static string Check(int product, string driver, string version)
        {
            string known = null;
            DateTime changedAt = DateTime.MinValue;
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(Path.Combine(dir, Folder), product + ".dat");
                    // The first folder that has a readable file wins and the later ones are never
                    // read. A read error falls through to the next folder.
                    if (!File.Exists(path)) continue;
                    string[] lines = File.ReadAllLines(path);
                    // An empty file leaves known null and is treated as a first run.
                    if (lines.Length > 0) known = lines[0].Trim();
                    long ticks;
                    if (lines.Length > 1 && long.TryParse(lines[1].Trim(), out ticks))
                        changedAt = new DateTime(ticks, DateTimeKind.Utc);
                    break;
                }
                catch (Exception) { continue; }
            }

            // First run shows no notice, so a copy present from before this one is not
            // mistaken for a change.
            if (known == null) { Save(product, version, DateTime.MinValue); FfLog.Write(product, driver, "First run of version " + version); return ""; }

            // Any difference, including a move to an older version, counts as an update.
            if (known != version)
            {
                // The hour is counted from the first check that sees the change, not from when the
                // copy was replaced.
                changedAt = DateTime.UtcNow;
                Save(product, version, changedAt);
                FfLog.Write(product, driver, "Driver updated from version " + known + " to " + version);
            }

            // MinValue means no notice. It is what Save stores as "0", and ticks 0 parse back to
            // DateTime.MinValue, so the value round-trips.
            if (changedAt != DateTime.MinValue && DateTime.UtcNow - changedAt < TimeSpan.FromMinutes(NoticeMinutes))
                return "Driver updated to version " + version + ". Open its settings to check them. " +
                    "If anything looks wrong, restart the processor.";
            return "";
        }

        static void Save(int product, string version, DateTime changedAt)
        {
            // Line one holds the version and line two the change time in UTC ticks, or "0" for
            // none.
            string data = version + "\n" + (changedAt == DateTime.MinValue ? "0" : changedAt.Ticks.ToString()) + "\n";
            foreach (string dir in Dirs)
            {
                try
                {
                    string sub = Path.Combine(dir, Folder);
                    Directory.CreateDirectory(sub);
                    File.WriteAllText(Path.Combine(sub, product + ".dat"), data, Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }
    }
}
