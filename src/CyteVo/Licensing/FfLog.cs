using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CyteVo.Licensing
{
    /// <summary>
    /// A small rolling log per driver, kept in the processor cache folders
    /// (/ftp/.config/sysdata/cache, with /temp/sysdata/cache as the fallback).
    /// </summary>
    public static class FfLog
    {
        /// <summary>
        /// The log is written to both folders so that one failing still leaves the other copy.
        /// ReadAll picks whichever copy is larger.
        /// </summary>
        static readonly string[] Dirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        const string Folder = "lg";
        const int KeepLines = 200;

        static readonly object Gate = new object();
        static readonly Dictionary<int, string> LastText = new Dictionary<int, string>();
        static readonly Dictionary<int, DateTime> LastTime = new Dictionary<int, DateTime>();

        public static void Write(int product, string driver, string text)
        {
            try
            {
                string t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // Capped at 400 characters plus "...", so one line is at most 403 characters
                // before the timestamp and driver prefix.
                if (t.Length > 400) t = t.Substring(0, 400) + "...";
                DateTime now = DateTime.UtcNow;
                lock (Gate)
                {
                    string lastText;
                    DateTime lastAt;
                    // The same text for the same product within a minute is dropped. The check is
                    // keyed by product alone, so two drivers sharing a product code also suppress
                    // each other.
                    if (LastText.TryGetValue(product, out lastText) && lastText == t &&
                        LastTime.TryGetValue(product, out lastAt) && now - lastAt < TimeSpan.FromMinutes(1)) return;
                    LastText[product] = t;
                    LastTime[product] = now;

                    string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " UTC | " + (driver ?? "driver") + " | " + t;
                    // The whole write, in both folders, happens under Gate so that appends from
                    // different threads in this process never interleave.
                    foreach (string dir in Dirs)
                    {
                        try
                        {
                            string sub = Path.Combine(dir, Folder);
                            Directory.CreateDirectory(sub);
                            string path = Path.Combine(sub, product + ".dat");
                            File.AppendAllText(path, line + "\n", Encoding.UTF8);
                            FileInfo fi = new FileInfo(path);
                            // Trimming only starts past 40000 bytes and then cuts back to the last
                            // 200 lines. With lines of about 100 bytes, a file grows to roughly
                            // 400 lines and drops to 200.
                            if (fi.Length > 40000)
                            {
                                string[] all = File.ReadAllLines(path);
                                int skip = Math.Max(0, all.Length - KeepLines);
                                List<string> keep = new List<string>();
                                for (int i = skip; i < all.Length; i++) keep.Add(all[i]);
                                File.WriteAllLines(path, keep.ToArray(), Encoding.UTF8);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A request that failed, logged on a background thread and rate limited, because
        /// the failure itself usually means there is no internet and must never slow the
        /// driver or the device. The message says plainly if there is no internet.
        /// </summary>
        public static void Connection(int product, string driver, string what, string detail)
        {
            try
            {
                // This runs on the pool because InternetState can wait up to 6 seconds for its
                // request, and the caller must not block on it.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Write(product, driver, "CONNECTION PROBLEM: " + what + ": " + detail +
                        " | internet: " + InternetState());
                });
            }
            catch (Exception) { }
        }

        static DateTime _netAt = DateTime.MinValue;
        static string _net = "";

        /// <summary>
        /// Is there internet at all. Checked over https and remembered for five minutes.
        /// </summary>
        public static string InternetState()
        {
            lock (Gate)
            {
                // The cache is used only once a state has been stored, so the first call always
                // probes. A "NOT reachable" result is also kept for five minutes.
                if (_net.Length > 0 && DateTime.UtcNow - _netAt < TimeSpan.FromMinutes(5)) return _net;
            }
            string state;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://www.cloudflare.com/cdn-cgi/trace");
                // The timeout is 6000 ms.
                req.Timeout = 6000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) state = "reachable";
            }
            catch (Exception ex) { state = "NOT reachable (" + ex.GetType().Name + ")"; }
            // Gate is not held during the request, because Write takes the same lock. Holding it
            // here would stall every log write behind the network.
            lock (Gate) { _net = state; _netAt = DateTime.UtcNow; }
            return state;
        }

        /// <summary>
        /// The most recent lines of each driver's log, keyed by product code, read from
        /// wherever the processor cache has it, preferring the larger copy.
        /// </summary>
        public static Dictionary<int, List<string>> ReadAll(int tail)
        {
            Dictionary<int, List<string>> logs = new Dictionary<int, List<string>>();
            Dictionary<int, int> sizes = new Dictionary<int, int>();
            foreach (string dir in Dirs)
            {
                try
                {
                    string sub = Path.Combine(dir, Folder);
                    if (!Directory.Exists(sub)) continue;
                    foreach (string path in Directory.GetFiles(sub, "*.dat"))
                    {
                        int product;
                        // Only files whose name is a whole number count as logs.
                        if (!int.TryParse(Path.GetFileNameWithoutExtension(path), out product)) continue;
                        string[] all = File.ReadAllLines(path);
                        List<string> keep = new List<string>();
                        // A tail of zero or less gives an empty list for that file.
                        for (int i = Math.Max(0, all.Length - tail); i < all.Length; i++) keep.Add(all[i]);
                        int had;
                        // The larger copy wins, by its whole length and not its tail. On a tie the
                        // first folder in Dirs is kept.
                        if (!sizes.TryGetValue(product, out had) || all.Length > had) { logs[product] = keep; sizes[product] = all.Length; }
                    }
                }
                catch (Exception) { }
            }
            return logs;
        }
    }
}
