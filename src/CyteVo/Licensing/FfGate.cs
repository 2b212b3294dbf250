/*
 * Decides whether a driver may work. A licence file in either cache folder allows it when its
 * Ed25519 signature verifies over the product number and the processor MAC; otherwise a 30-day
 * trial allows it, counted from a start time recorded in those folders. Start runs one Check at
 * once and then arms a timer that repeats it every 60 seconds. Each Check recomputes the answer
 * and stores it with a state label under _lock, passes licence presence to FfWake.Present, logs
 * when the label changes, and calls the changed callback only when Allowed itself flips.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CyteVo.Licensing
{
    /// <summary>
    /// Whether a driver may work: while its product is licensed on this processor, or while
    /// its trial runs. Checked at Start and then once a minute.
    /// </summary>
    internal sealed class FfGate : IDisposable
    {
        /// <summary>
        /// Both folders are read in this order for trial and licence records, and a new trial start
        /// is written to each, so a record in either one is enough.
        /// </summary>
        static readonly string[] Dirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        const string TrialFolder = "tr";
        const string LicenceFolder = "lc";
        const int TrialDays = 30;

        readonly int _product;
        readonly Action _changed;
        readonly string _driver;
        readonly object _lock = new object();
        Timer _timer;
        bool _allowed;
        /// <summary>
        /// Starts empty, so the first Check always logs its state. _allowed starts false, so a
        /// first Check that allows work counts as a flip and fires _changed, while one that denies
        /// work does not.
        /// </summary>
        string _state = "";

        public FfGate(int product, Action changed, string driver)
        {
            _product = product;
            _changed = changed;
            _driver = driver;
        }

        public bool Allowed { get { lock (_lock) return _allowed; } }

        public void Start()
        {
            Check();
            // The timer's first tick comes a minute after the check just made; the null test keeps
            // a second Start from creating another timer.
            lock (_lock) { if (_timer == null) _timer = new Timer(delegate { Check(); }, null, 60000, 60000); }
        }

        public void Dispose()
        {
            // Only stops future ticks: a Check already running on a timer thread still finishes,
            // and Allowed keeps its last value.
            lock (_lock) { if (_timer != null) { _timer.Dispose(); _timer = null; } }
        }

        void Check()
        {
            bool licensed = Licensed();
            double daysLeft = 0;
            // The trial start is read, or first recorded, only when no licence verifies. Example:
            // a start 12.3 days ago leaves 17.7 days, so work is still allowed.
            if (!licensed) { DateTime start = TrialStart(); daysLeft = TrialDays - (DateTime.UtcNow - start).TotalDays; }
            bool allowed = licensed || daysLeft > 0;
            string state = licensed ? "licensed" : allowed ? "on trial" : "trial ended";
            bool flipped, stateChanged;
            // Only the compare-and-store is locked; the file reads, logging and callback run
            // outside the lock, so reading Allowed never waits on them.
            lock (_lock)
            {
                flipped = allowed != _allowed;
                stateChanged = state != _state;
                _allowed = allowed;
                _state = state;
            }
            FfWake.Present(_product, licensed);
            // Days left are rounded up for the log, so 17.7 shows as 18 and 0.2 as 1.
            if (stateChanged)
                FfLog.Write(_product, _driver, "Licence: " + state + (state == "on trial" ? ", " + (int)Math.Ceiling(daysLeft) + " days left" : ""));
            // Exceptions from the callback are swallowed, so a throwing callback does not escape
            // into Start or the timer thread.
            if (flipped && _changed != null) { try { _changed(); } catch (Exception) { } }
        }

        /// <summary>
        /// When the trial began: the first readable record wins. With none, it begins now and
        /// is recorded in both folders.
        /// </summary>
        DateTime TrialStart()
        {
            // A missing file is skipped, and an unreadable or unparsable one falls through to the
            // next folder; the file holds DateTime ticks as text, taken as UTC.
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(Path.Combine(dir, TrialFolder), _product + ".dat");
                    if (!File.Exists(path)) continue;
                    return new DateTime(long.Parse(File.ReadAllText(path).Trim()), DateTimeKind.Utc);
                }
                catch (Exception) { continue; }
            }
            // Reached only when no folder gave a start: the current time becomes the start and is
            // written to every folder, write failures are ignored, and now is returned either way.
            DateTime now = DateTime.UtcNow;
            foreach (string dir in Dirs)
            {
                try
                {
                    string sub = Path.Combine(dir, TrialFolder);
                    Directory.CreateDirectory(sub);
                    File.WriteAllText(Path.Combine(sub, _product + ".dat"), now.Ticks + "\n", Encoding.UTF8);
                }
                catch (Exception) { }
            }
            return now;
        }

        /// <summary>
        /// A licence file holds, in base64, an Ed25519 signature made with the key FfPublicKey
        /// holds over "product|processor MAC".
        /// </summary>
        bool Licensed()
        {
            // The signed bytes are ASCII text such as 7| followed by whatever
            // FfLicense.ProcessorMac returns; any change in that string makes every stored
            // signature fail.
            byte[] signed = Encoding.ASCII.GetBytes(_product + "|" + FfLicense.ProcessorMac());
            // A verified file in any folder is enough. Bad base64, a missing file or a failed
            // check moves on to the next folder, and if none verifies the result is false.
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(Path.Combine(dir, LicenceFolder), _product + ".dat");
                    if (!File.Exists(path)) continue;
                    byte[] signature = Convert.FromBase64String(File.ReadAllText(path).Trim());
                    Ed25519Signer verifier = new Ed25519Signer();
                    // Init with false sets the signer to verify; the public key is read from
                    // FfPublicKey.Bytes starting at offset 0.
                    verifier.Init(false, new Ed25519PublicKeyParameters(FfPublicKey.Bytes, 0));
                    verifier.BlockUpdate(signed, 0, signed.Length);
                    if (verifier.VerifySignature(signature)) return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
