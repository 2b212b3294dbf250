/*
 * Lets separately running drivers and a manager exchange small one-line, pipe-separated text
 * files, written to both cache folders. Readers merge the two copies by taking the newest
 * timestamp. A driver publishes a presence record under its product number, which ReadPresent
 * collects. A wake goes out through Request and ReadRequest and is answered through WriteAck and
 * ReadAck. Separately, Beat writes a timestamp masked with a key derived from the processor MAC,
 * and ManagerAlive accepts it only if it decodes under that same MAC and is recent. Every file
 * operation swallows its own exceptions, so a missing or read-only folder just leaves that copy
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyteVo.Licensing
{
    /// <summary>
    /// Plain holders for parsed records, and every Ticks field holds UTC DateTime ticks. WakeAck
    /// carries the answered request's ticks, the time the ack was written and the fastUntilUtc
    /// given to WriteAck.
    /// </summary>
    public sealed class WakeRequest { public string Driver = ""; public long Ticks; }
    public sealed class WakeAck { public long RequestTicks; public long SeenTicks; public long FastUntilTicks; }
    public sealed class PresentDriver { public int Product; public bool Licensed; public long Ticks; public string Version = ""; public string Status = ""; }

    /// <summary>
    /// One driver telling the others it is running, asking for a wake, and checking that
    /// the manager is alive.
    /// </summary>
    public static class FfWake
    {
        /// <summary>
        /// Presence records live in a subfolder of each cache folder, while the wake, ack and beat
        /// files sit directly in the folder itself.
        /// </summary>
        const string PresentFolder = "px";
        const string BeatFile = "ix_7f3a.dat";

        /// <summary>
        /// Writes empty version and status fields, which ReadPresent reads back as empty strings.
        /// </summary>
        public static void Present(int product, bool licensed)
        {
            Present(product, licensed, "", "");
        }

        public static void Present(int product, bool licensed, string version, string status)
        {
            // Layout is FF-PRES|product|licensed or trial|UTC ticks|version|status, and each write
            // replaces the product's previous record.
            string data = "FF-PRES|" + product + "|" + (licensed ? "licensed" : "trial") + "|" + DateTime.UtcNow.Ticks +
                "|" + Clean(version) + "|" + Clean(status);
            foreach (string dir in Dirs)
            {
                try
                {
                    string sub = Path.Combine(dir, PresentFolder);
                    Directory.CreateDirectory(sub);
                    // Each folder is written on its own, so a failure in one does not stop the
                    // other.
                    File.WriteAllText(Path.Combine(sub, product + ".dat"), data, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Keeps the newest record per product across both folders and drops any older than maxAge.
        /// For example, product 12 stamped 30 seconds ago in one folder and 10 minutes ago in the
        /// other, with a maxAge of 2 minutes, yields one entry with the 30 second ticks.
        /// </summary>
        public static List<PresentDriver> ReadPresent(TimeSpan maxAge)
        {
            Dictionary<int, PresentDriver> best = new Dictionary<int, PresentDriver>();
            foreach (string dir in Dirs)
            {
                try
                {
                    string sub = Path.Combine(dir, PresentFolder);
                    if (!Directory.Exists(sub)) continue;
                    foreach (string path in Directory.GetFiles(sub, "*.dat"))
                    {
                        try
                        {
                            string[] p = File.ReadAllText(path).Trim().Split('|');
                            // Only four fields are required, so a record without version and
                            // status still counts and those two stay empty.
                            if (p.Length < 4 || p[0] != "FF-PRES") continue;
                            int product; long ticks;
                            if (!int.TryParse(p[1], out product) || !long.TryParse(p[3], out ticks)) continue;
                            if (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > maxAge) continue;
                            PresentDriver cur;
                            // On equal ticks the copy found first, from the earlier folder, is
                            // kept.
                            if (best.TryGetValue(product, out cur) && cur.Ticks >= ticks) continue;
                            PresentDriver found = new PresentDriver { Product = product, Licensed = p[2] == "licensed", Ticks = ticks };
                            if (p.Length > 4) found.Version = p[4];
                            if (p.Length > 5) found.Status = p[5];
                            best[product] = found;
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return new List<PresentDriver>(best.Values);
        }


        // Two copies, so one of them being silently broken does not take the whole thing down.
        public static readonly string[] Dirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        static readonly string[] BeatDirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        const string WakeFile = "ix_a413.dat";
        const string AckFile = "ix_b7d2.dat";
        static DateTime _lastBeat = DateTime.MinValue;

        /// <summary>
        /// Writes FF-WAKE|driver|UTC ticks to each folder and returns one status per entry of Dirs,
        /// in the same order, so the caller can report which copy took. A failing folder yields
        /// "FAILED" plus the exception type name instead of throwing.
        /// </summary>
        public static string[] Request(string driver)
        {
            string data = "FF-WAKE|" + Clean(driver) + "|" + DateTime.UtcNow.Ticks;
            string[] result = new string[Dirs.Length];
            for (int i = 0; i < Dirs.Length; i++)
            {
                try
                {
                    Directory.CreateDirectory(Dirs[i]);
                    string path = Path.Combine(Dirs[i], WakeFile);
                    File.WriteAllText(path, data, Encoding.ASCII);
                    // Read it back, because a write that succeeds and is silently thrown away
                    // looks exactly the same as one that worked.
                    result[i] = File.ReadAllText(path).Trim() == data ? "written and read back OK" : "written but read back differs";
                }
                catch (Exception ex) { result[i] = "FAILED " + ex.GetType().Name; }
            }
            return result;
        }

        /// <summary>
        /// Returns the request with the highest ticks across both folders, or null when neither
        /// holds one that parses.
        /// </summary>
        public static WakeRequest ReadRequest()
        {
            WakeRequest best = null;
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, WakeFile);
                    if (!File.Exists(path)) continue;
                    string[] p = File.ReadAllText(path).Trim().Split('|');
                    if (p.Length < 3 || p[0] != "FF-WAKE") continue;
                    long ticks; if (!long.TryParse(p[2], out ticks)) continue;
                    if (best == null || ticks > best.Ticks) best = new WakeRequest { Driver = p[1], Ticks = ticks };
                }
                catch (Exception) { }
            }
            return best;
        }

        /// <summary>
        /// Layout is FF-ACK|request ticks|UTC ticks when written|fastUntilUtc ticks. requestTicks
        /// is echoed back so the reader can compare it with the request it sent.
        /// </summary>
        public static void WriteAck(long requestTicks, DateTime fastUntilUtc)
        {
            string data = "FF-ACK|" + requestTicks + "|" + DateTime.UtcNow.Ticks + "|" + fastUntilUtc.Ticks;
            foreach (string dir in Dirs)
            {
                try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, AckFile), data, Encoding.ASCII); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Picks the ack with the latest write time across both folders, or null if none parses.
        /// All three numbers must parse, or that copy is skipped.
        /// </summary>
        public static WakeAck ReadAck()
        {
            WakeAck best = null;
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, AckFile);
                    if (!File.Exists(path)) continue;
                    string[] p = File.ReadAllText(path).Trim().Split('|');
                    if (p.Length < 4 || p[0] != "FF-ACK") continue;
                    long a, s, f;
                    if (!long.TryParse(p[1], out a) || !long.TryParse(p[2], out s) || !long.TryParse(p[3], out f)) continue;
                    if (best == null || s > best.SeenTicks) best = new WakeAck { RequestTicks = a, SeenTicks = s, FastUntilTicks = f };
                }
                catch (Exception) { }
            }
            return best;
        }

        static byte[] BeatHash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Masks the ticks with the first eight bytes of SHA-256 over "k1|" plus the MAC and writes
        /// the result as 16 hex digits. It then appends the first two bytes of a SHA-256 over the
        /// hex and the MAC as four more digits, giving 20 characters in all. A file written under
        /// one MAC therefore fails the check under another.
        /// </summary>
        static string BeatEncode(long ticks, string mac)
        {
            long mask = BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            string body = (ticks ^ mask).ToString("x16");
            byte[] check = BeatHash("c1|" + body + "|" + mac);
            return body + check[0].ToString("x2") + check[1].ToString("x2");
        }

        /// <summary>
        /// Reverses BeatEncode: the text must be exactly 20 characters, the last four must match
        /// the recomputed check, and XOR with the same mask restores the ticks. A body with the top
        /// bit set is parsed by HexNumber back into the same negative long that "x16" produced, so
        /// the round trip holds for any value.
        /// </summary>
        static bool BeatDecode(string text, string mac, out long ticks)
        {
            ticks = 0;
            text = (text ?? "").Trim();
            if (text.Length != 20) return false;
            string body = text.Substring(0, 16);
            byte[] check = BeatHash("c1|" + body + "|" + mac);
            if (text.Substring(16) != check[0].ToString("x2") + check[1].ToString("x2")) return false;
            long masked;
            if (!long.TryParse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out masked)) return false;
            ticks = masked ^ BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            return true;
        }

        /// <summary>
        /// Writes at most once per 50 seconds. After a beat at 0 s, calls at 20 s and 49 s do
        /// nothing, and one at 55 s writes. With no MAC nothing is written and _lastBeat is not
        /// advanced, so the next call tries again.
        /// </summary>
        public static void Beat()
        {
            DateTime now = DateTime.UtcNow;
            if (now - _lastBeat < TimeSpan.FromSeconds(50)) return;
            string mac = FfLicense.ProcessorMac();
            if (string.IsNullOrEmpty(mac)) return;
            _lastBeat = now;
            string data = BeatEncode(now.Ticks, mac);
            foreach (string dir in BeatDirs)
            {
                try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, BeatFile), data, Encoding.ASCII); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// True when any folder holds a beat that decodes under this processor's MAC, is no more
        /// than five minutes ahead of now, and is no older than maxAge. With no MAC the result is
        /// false.
        /// </summary>
        public static bool ManagerAlive(TimeSpan maxAge)
        {
            DateTime now = DateTime.UtcNow;
            string mac = FfLicense.ProcessorMac();
            if (string.IsNullOrEmpty(mac)) return false;
            foreach (string dir in BeatDirs)
            {
                try
                {
                    string path = Path.Combine(dir, BeatFile);
                    if (!File.Exists(path)) continue;
                    long ticks;
                    if (!BeatDecode(File.ReadAllText(path), mac, out ticks)) continue;
                    // A decoded value can be any long, so values outside DateTime's range are
                    // skipped here rather than left to make the constructor throw.
                    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
                    DateTime at = new DateTime(ticks, DateTimeKind.Utc);
                    // Without the future limit, a far-future stamp would give a negative age and
                    // pass the maxAge test indefinitely. The five minutes of slack tolerate small
                    // clock differences.
                    if (at <= now.AddMinutes(5) && now - at <= maxAge) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Replaces pipes and line breaks so a value stays inside one field of a one-line record,
        /// and turns null into "driver".
        /// </summary>
        static string Clean(string s) { return s == null ? "driver" : s.Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }
    }
}
