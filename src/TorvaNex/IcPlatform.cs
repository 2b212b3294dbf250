/*
 * Connects to a pool controller over a JSON message stream and mirrors its objects into a pool
 * tile plus one light child per light circuit. Configuration sets the address and options, and
 * Start opens the stream and a poll timer. On each connect, QueryAll sends one GetParamList per
 * object type. OnMessage merges every answer and push into the shared model. Once all first
 * answers arrive, or a 7 s fallback fires, the tile is built and pushes are requested. Later
 * changes are batched into tile updates. Commands go out through SendChange, and their answers
 * come back to callbacks keyed by message id. All shared state is guarded by _stateLock, and a
 * generation counter makes timers from an older connection do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using CyteVo.Licensing;
namespace TorvaNex
{
    // IntelliCenter driver. Talks to a Pentair IntelliCenter pool controller
    // over its local JSON socket (port 6680 by default). Builds a pool tile
    // and a light device for each circuit used as a light.
    public class IcPlatform : ReflectedAttributeDriverEntity
    {
        // Fixed controller id for the pool tile.
        private const string TileControllerId = "ic_pool";
        // Device category, an index into the Options list on the
        // DeviceCategory config item.
        private int _category;

        /// <summary>
        /// Guards the stream, every timer, the tile, the light tables and the id tables, because
        /// stream callbacks and timer callbacks run on other threads.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Kept so the tile is created from the same resources as this root entity.
        /// </summary>
        private readonly DataDrivenConfigurationControllerArgs _baseConfigArgs;
        /// <summary>
        /// Holds every object merged from answers and pushes; the tile, the subscription and the
        /// light sync all read snapshots of it.
        /// </summary>
        private readonly IcModel _model = new IcModel();

        private string _host = "";
        /// <summary>
        /// Default port, also used when a configured port is outside 1 to 65535.
        /// </summary>
        private int _port = 6680;
        /// <summary>
        /// Only ever "F" or "C"; it is handed to the tile on each update.
        /// </summary>
        private string _unit = "F";
        /// <summary>
        /// Poll period in seconds, clamped to 5 through 300 when configured.
        /// </summary>
        private int _pollSeconds = 15;
        /// <summary>
        /// 0 removes every light child, 1 creates one per light circuit that has a name.
        /// </summary>
        private int _lightMode = 1;
        /// <summary>
        /// Light children keyed by the controller object name.
        /// </summary>
        private readonly Dictionary<string, IcLight> _lights = new Dictionary<string, IcLight>();
        /// <summary>
        /// Last published "display name|model" for each light, so the managed device list is
        /// rebuilt only when one of them changes.
        /// </summary>
        private readonly Dictionary<string, string> _lightSig = new Dictionary<string, string>();
        /// <summary>
        /// Ids of the first-read GetParamList requests still unanswered; the message that empties
        /// it marks the first read as finished.
        /// </summary>
        private readonly HashSet<string> _pendingQueries = new HashSet<string>();
        /// <summary>
        /// Maps each GetParamList message id to its object type until the answer arrives; Ingest
        /// receives that type, or null for pushes.
        /// </summary>
        private readonly Dictionary<string, string> _queryTypes = new Dictionary<string, string>();
        /// <summary>
        /// Outcome callbacks for SetParamList requests, keyed by message id and removed when
        /// answered.
        /// </summary>
        private readonly Dictionary<string, Action<string>> _setCallbacks = new Dictionary<string, Action<string>>();

        private IcStream _stream;
        private Timer _pollTimer;
        /// <summary>
        /// One-shot refresh that runs 1.2 s after a command is answered.
        /// </summary>
        private Timer _settleTimer;
        /// <summary>
        /// One-shot 7 s fallback that builds the tile if some first-read answers never come.
        /// </summary>
        private Timer _firstTimer;
        /// <summary>
        /// One-shot 1 s timer that batches model changes into a single tile update; _uiPending is
        /// true while it waits.
        /// </summary>
        private Timer _uiTimer;
        private bool _uiPending;
        // Counters feeding the once a minute trace.
        private int _debug;
        /// <summary>
        /// Counts tile updates since _statAt.
        /// </summary>
        private int _pushCount;
        /// <summary>
        /// Counts model changes since _statAt, including those merged into an already pending
        /// update.
        /// </summary>
        private int _msgCount;
        /// <summary>
        /// Start of the current one-minute statistics window.
        /// </summary>
        private DateTime _statAt = DateTime.UtcNow;
        /// <summary>
        /// Raised by every Start and StopAndClear; timers capture it, and EnsureTile and the
        /// fallback ignore work for an older value.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Only changed through Interlocked, so ids stay unique across threads.
        /// </summary>
        private int _messageCounter;
        /// <summary>
        /// Reset on each connect so that every new connection sends exactly one RequestParamList.
        /// </summary>
        private bool _subscribed;
        // The pool tile, created once the first read has finished. Cleared on stop.
        private IcTile _tile;

        // Driver name used in the log, the update check and the licence gate.
        private const string DriverName = "IntelliCenter";

        // Shown on the tile while the trial has ended, cleared when licensed.
        private const string LockedNote = "Trial ended: licence needed (driverlicence.example)";

        // Driver licence product code.
        private const int ProductCode = 1;

        // Extra detail, written only while the debug log is on.
        private void Dbg(string text)
        {
            // Any _debug value other than 1 writes nothing.
            if (_debug == 1) { FfLog.Write(ProductCode, DriverName, text); }
        }

        // Driver licence gate and licence page.
        private FfGate _gate;

        /// <summary>
        /// Settings controller whose apply step is ApplyConfigurationItems.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Replaced as a whole dictionary and announced through NotifyPropertyChanged whenever the
        /// tile or lights change.
        /// </summary>
        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.Map, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, Definitions.PlatformManagedDevice> ManagedDevices { get; private set; }

        public IcPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            // Built once and reused for the tile, so the tile shares this entity's resources.
            _baseConfigArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            // Only the apply delegate is supplied; the two other hooks are null.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                _baseConfigArgs,
                ApplyConfigurationItems,
                null,
                null);
            // A failing update check is swallowed so construction still reaches the licence gate.
            try { FfUpdate.Check(ProductCode, DriverName, typeof(IcPlatform).Assembly.GetName().Version.ToString()); } catch { }
            FfLog.Write(ProductCode, DriverName, "Started, version " + typeof(IcPlatform).Assembly.GetName().Version);
            // The gate calls OnLicenceChanged when the licence state changes, which keeps the tile
            // note current.
            _gate = new FfGate(ProductCode, OnLicenceChanged, DriverName);
            _gate.Start();
        }

        // True while the driver may work.
        private bool Allowed()
        {
            // The field is read once into a local; a null gate counts as allowed.
            var g = _gate;
            return g == null || g.Allowed;
        }

        // Refreshes the on screen licence note the moment a licence state change is learnt.
        private void OnLicenceChanged()
        {
            // A local copy is taken because StopAndClear may set _tile to null on another thread;
            // errors from the tile are ignored.
            var tile = _tile;
            if (tile != null) { try { tile.SetLicenceNote(Allowed() ? "" : LockedNote); } catch { } }
        }

        /// <summary>
        /// SetValue and Save both read every known key, but only when that key is present and holds
        /// a value, so a partial batch leaves the other settings alone. The flags record what
        /// changed and decide between doing nothing, restarting, or stopping and rebuilding. Only
        /// Save runs the reachability probe. Cancel stops everything when the batch touches the
        /// address.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.SetValue ||
                action == DataDrivenConfigurationController.ApplyConfigurationAction.Save)
            {
                // Each flag is set only when the stored value actually differs from the new one.
                bool connChanged = false, timingChanged = false, categoryChanged = false, lightModeChanged = false;
                string host;
                int port;
                // Values are read under the lock; host and port are copied out so the probe and
                // Start use a consistent pair.
                lock (_stateLock)
                {
                    DriverEntityValue? item;
                    if (values.TryGetValue("_Host_", out item) && item.HasValue)
                    {
                        var h = (item.Value.GetValue<string>() ?? "").Trim();
                        if (h != _host) { _host = h; connChanged = true; }
                    }
                    if (values.TryGetValue("_Port_", out item) && item.HasValue)
                    {
                        // The value arrives as a long; for example 70000 or 0 falls back to 6680.
                        int p = (int)item.Value.GetValue<long>();
                        if (p < 1 || p > 65535) p = 6680;
                        if (p != _port) { _port = p; connChanged = true; }
                    }
                    if (values.TryGetValue("TempUnit", out item) && item.HasValue)
                    {
                        // Trimmed and upper-cased first, so "c " becomes "C" and anything else,
                        // such as "K", becomes "F". No flag is set, so the unit takes effect at
                        // the next tile update.
                        var u = (item.Value.GetValue<string>() ?? "F").Trim().ToUpperInvariant();
                        _unit = u == "C" ? "C" : "F";
                    }
                    if (values.TryGetValue("PollSeconds", out item) && item.HasValue)
                    {
                        // Clamped: 2 becomes 5 and 600 becomes 300.
                        int p = (int)item.Value.GetValue<long>();
                        if (p < 5) p = 5;
                        if (p > 300) p = 300;
                        if (p != _pollSeconds) { _pollSeconds = p; timingChanged = true; }
                    }
                    if (values.TryGetValue("DebugLog", out item) && item.HasValue)
                    {
                        int dbg = (int)item.Value.GetValue<long>();
                        // Any value other than 1 turns the debug log off.
                        dbg = dbg == 1 ? 1 : 0;
                        if (dbg != _debug) { _debug = dbg; FfLog.Write(ProductCode, DriverName, "Debug log " + (dbg == 1 ? "on" : "off")); }
                    }
                    if (values.TryGetValue("DeviceCategory", out item) && item.HasValue)
                    {
                        int c = (int)item.Value.GetValue<long>();
                        // Out-of-range values fall back to 0, which publishes the tile as Pool.
                        if (c < 0 || c > 1) c = 0;
                        if (c != _category) { _category = c; categoryChanged = true; }
                    }
                    if (values.TryGetValue("LightMode", out item) && item.HasValue)
                    {
                        int lm = (int)item.Value.GetValue<long>();
                        // Out-of-range values fall back to 1, which keeps light children on.
                        if (lm < 0 || lm > 1) lm = 1;
                        if (lm != _lightMode) { _lightMode = lm; lightModeChanged = true; }
                    }
                    host = _host;
                    port = _port;
                }
                // Light children are resynced straight away only when a tile already exists.
                if (lightModeChanged)
                {
                    // Reapply the current mode to the objects we already know,
                    // so switching the mode does not have to wait for a
                    // controller push.
                    lock (_stateLock) { if (_tile != null) SyncLightsLocked(); }
                }
                // With no host nothing is started and no error is returned, so the settings are
                // kept until an address is given.
                if (host.Length == 0)
                {
                    return null;
                }
                // The probe runs only on Save, only when the address changed, and only when the
                // port is part of this batch.
                if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Save &&
                    connChanged && values.ContainsKey("_Port_"))
                {
                    var why = CheckReachable(host, port);
                    if (why != null)
                    {
                        // The reason is attached to the port item as well as to the whole step.
                        return new ConfigurationItemErrors(
                            new Dictionary<string, string>() { { "_Port_", why } }, why);
                    }
                }
                bool running;
                // A live stream means a connection is already running.
                lock (_stateLock) { running = _stream != null; }
                // A category change while running removes the tile and lights and restarts, so
                // every device is published again under the new category.
                if (categoryChanged && running)
                {
                    StopAndClear();
                    Start();
                }
                else if (connChanged || timingChanged || !running)
                {
                    // Start also runs when nothing is running yet, so the first apply that has a
                    // host connects even if nothing else changed.
                    Start();
                }
                return null;
            }
            // Cancel touching the address drops the connection and all published devices.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Cancel)
            {
                if (values.ContainsKey("_Host_") || values.ContainsKey("_Port_"))
                    StopAndClear();
                return null;
            }
            return null;
        }

        // Confirms something answers at host and port, or returns a reason.
        // The settings step uses it so a wrong address input is caught early.
        private static string CheckReachable(string host, int port)
        {
            // Opens a plain TCP connection and waits up to 4 s. It returns null on success or a
            // readable reason; any exception, such as a refused connection or a bad host name,
            // becomes that reason. The client is always closed.
            var c = new System.Net.Sockets.TcpClient();
            try
            {
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(4000)) return "Could not reach the IntelliCenter at " + host + ":" + port + " (timed out). Check the address.";
                // EndConnect throws when the connection failed; the catch turns that into the
                // returned reason.
                c.EndConnect(ar);
                return null;
            }
            catch (Exception x) { return "Could not reach the IntelliCenter at " + host + ":" + port + ". (" + x.Message + ")"; }
            finally { try { c.Close(); } catch { } }
        }

        /// <summary>
        /// Raising the generation before tearing down makes pending timers from the old connection
        /// ignore their work.
        /// </summary>
        private void Start()
        {
            lock (_stateLock)
            {
                _generation++;
                StopConnections();
                // The stream reports messages, status text and each successful connect through
                // these three callbacks.
                _stream = new IcStream(_host, _port, false, OnMessage, OnStreamStatus, OnConnected);
                _stream.Start();
                // The first poll comes one full period after start; for example 15 s gives 15000
                // ms for both the delay and the repeat.
                _pollTimer = new Timer(delegate { QueryAll(false); }, null, _pollSeconds * 1000, _pollSeconds * 1000);
            }
        }

        /// <summary>
        /// Every caller holds _stateLock. The stream is stopped after all timers, and the shared
        /// state is left in place.
        /// </summary>
        private void StopConnections()
        {
            if (_pollTimer != null) { _pollTimer.Dispose(); _pollTimer = null; }
            if (_settleTimer != null) { _settleTimer.Dispose(); _settleTimer = null; }
            if (_firstTimer != null) { _firstTimer.Dispose(); _firstTimer = null; }
            // _uiPending is cleared with its timer, so a later change can schedule a new update.
            if (_uiTimer != null) { _uiTimer.Dispose(); _uiTimer = null; _uiPending = false; }
            if (_stream != null) { _stream.Stop(); _stream = null; }
        }

        /// <summary>
        /// Unlike StopConnections, this also removes the tile, every light child and the managed
        /// device list.
        /// </summary>
        private void StopAndClear()
        {
            lock (_stateLock)
            {
                _generation++;
                StopConnections();
                // Without a tile nothing was published, so there is nothing more to remove.
                if (_tile == null) return;
                string tileId = _tile.ControllerId;
                _tile = null;
                var remove = new List<string> { tileId };
                foreach (var l in _lights.Values) remove.Add(l.ControllerId);
                _lights.Clear();
                _lightSig.Clear();
                // The published device list is emptied before the sub-controllers are removed.
                ManagedDevices = new Dictionary<string, Definitions.PlatformManagedDevice>();
                NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
                UpdateSubControllers(null, remove);
            }
        }

        // Unique message id for each request sent to the controller.
        private string NextId()
        {
            // Produces ids such as "ff1" and "ff2"; Interlocked keeps concurrent callers from
            // getting the same id.
            return "ff" + Interlocked.Increment(ref _messageCounter);
        }

        /// <summary>
        /// Escapes backslashes before quotes, so the backslashes added for quotes are not doubled;
        /// null becomes an empty string.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // Sends a raw JSON request over the controller connection.
        private void SendRaw(string json)
        {
            IcStream st;
            // The stream is read under the lock but sent on outside it; with no stream the request
            // is dropped.
            lock (_stateLock) { st = _stream; }
            if (st != null) st.Send(json);
        }

        /// <summary>
        /// Called with status text from the stream.
        /// </summary>
        private void OnStreamStatus(string status)
        {
            // "Connected" is the normal state and gets a plain log line,
            // every other status is logged as a connection event.
            if (status == "Connected") { FfLog.Write(ProductCode, DriverName, "Connected to IntelliCenter " + _host + ":" + _port); }
            else { FfLog.Connection(ProductCode, DriverName, "IntelliCenter " + _host + ":" + _port, status); }
        }

        /// <summary>
        /// Each connect clears _subscribed and starts a fresh first read.
        /// </summary>
        private void OnConnected()
        {
            lock (_stateLock) { _subscribed = false; }
            QueryAll(true);
        }

        // Reads everything the tile needs. The controller answers GetParamList
        // with the objects it holds. Every answer uses the original message id,
        // which is how each one maps back to its type.
        private void QueryAll(bool initial)
        {
            // An initial read also tracks its ids in _pendingQueries and arms the fallback timer.
            // A poll just sends the same requests again.
            int gen;
            lock (_stateLock)
            {
                // A poll or settle timer that fires after a stop sends nothing.
                if (_stream == null) return;
                if (initial)
                {
                    // Ids left over from an earlier connection are forgotten, so only this
                    // connection's answers can complete the first read.
                    _pendingQueries.Clear();
                    if (_firstTimer != null) _firstTimer.Dispose();
                    // The generation is captured so the fallback can tell whether this connection
                    // is still the current one.
                    gen = _generation;
                    // Fallback in case some query types never answer. After 7 s the tile is built
                    // from whatever has arrived and pushes are asked for, unless no tile could be
                    // built for this connection. If every type answers first, EnsureTile disposes
                    // this timer.
                    _firstTimer = new Timer(delegate
                    {
                        EnsureTile(gen);
                        bool built;
                        // Subscribes only if the connection is unchanged and EnsureTile actually
                        // produced a tile.
                        lock (_stateLock) { built = _generation == gen && _tile != null; }
                        if (built) Subscribe();
                    }, null, 7000, Timeout.Infinite);
                }
            }
            // One GetParamList is sent per row of Queries.
            foreach (var d in Queries)
            {
                var id = NextId();
                lock (_stateLock)
                {
                    // The id is recorded before sending, so even a very fast answer can be matched
                    // to its type.
                    _queryTypes[id] = d[0];
                    if (initial) _pendingQueries.Add(id);
                }
                var keys = new StringBuilder();
                // Turns the key list into quoted JSON strings; for example "SUBTYP,SNAME" becomes
                // "SUBTYP","SNAME".
                foreach (var k in d[1].Split(','))
                {
                    if (keys.Length > 0) keys.Append(',');
                    keys.Append('"').Append(k).Append('"');
                }
                // The condition limits the answer to the row's object type.
                SendRaw("{\"messageID\":\"" + id + "\",\"command\":\"GetParamList\"," +
                    "\"condition\":\"OBJTYP=" + d[0] + "\"," +
                    "\"objectList\":[{\"objnam\":\"INCR\",\"keys\":[" + keys + "]}]}");
            }
        }

        /// <summary>
        /// Handles every message from the stream: query answers, command answers and pushes.
        /// </summary>
        private void OnMessage(string json)
        {
            object msg;
            // Text that cannot be parsed is dropped.
            try { msg = MiniJson.Parse(json); }
            catch { return; }
            // Anything that is not a JSON object is ignored.
            if (MiniJson.AsObject(msg) == null) return;

            string id = MiniJson.GetString(msg, "messageID");
            string response = MiniJson.GetString(msg, "response");
            bool changed = false;

            string type = null;
            if (id != null)
            {
                lock (_stateLock)
                {
                    // Pushes carry no tracked id, so their type stays null.
                    if (_queryTypes.TryGetValue(id, out type)) _queryTypes.Remove(id);
                }
            }

            // Both the objectList and the answer fields are merged into the model; a change in
            // either counts.
            changed |= _model.Ingest(MiniJson.Get(msg, "objectList"), type);
            changed |= _model.Ingest(MiniJson.Get(msg, "answer"), type);

            Action<string> setReport = null;
            bool initialDone = false;
            if (id != null)
            {
                lock (_stateLock)
                {
                    if (_setCallbacks.TryGetValue(id, out setReport)) _setCallbacks.Remove(id);
                    // initialDone is set only by the message that removes the last pending id, so
                    // it happens once per first read.
                    if (_pendingQueries.Remove(id) && _pendingQueries.Count == 0) initialDone = true;
                }
            }

            if (setReport != null)
            {
                // A missing response or "200" counts as success.
                bool ok = response == null || response == "200";
                Dbg("Controller answered " + (response ?? "(none)") + " to a command");
                if (!ok) FfLog.Write(ProductCode, DriverName, "Controller refused a command, response " + response);
                // An exception thrown by the callback is swallowed so message handling goes on.
                try { setReport(ok ? "ok" : "controller said " + response); } catch { }
                // Every answered command is followed by a full refresh shortly afterwards.
                ScheduleSettle();
            }

            int gen;
            lock (_stateLock) { gen = _generation; }
            // On the first completed read, EnsureTile pushes the model itself, so the batched
            // update is skipped.
            if (initialDone)
            {
                // Every type has answered the first read: build the tile and
                // ask for pushes from here on.
                Dbg("Initial read finished, " + _model.Count + " objects");
                EnsureTile(gen);
                Subscribe();
            }
            else if (changed) SchedulePush();
        }

        // Refreshes everything a little after a command, so anything a change
        // altered elsewhere also shows up.
        private void ScheduleSettle()
        {
            // Replaces any pending settle timer, so a burst of answers yields one refresh 1.2 s
            // after the last of them.
            lock (_stateLock)
            {
                if (_stream == null) return;
                if (_settleTimer != null) _settleTimer.Dispose();
                _settleTimer = new Timer(delegate { QueryAll(false); }, null, 1200, Timeout.Infinite);
            }
        }

        // Asks the controller to push every change from here on.
        private void Subscribe()
        {
            // Sets the flag under the lock, so only one request is sent per connection even if the
            // fallback and the first read race.
            lock (_stateLock)
            {
                if (_subscribed || _stream == null) return;
                _subscribed = true;
            }
            var keys = new StringBuilder();
            // Only the types listed below are requested, and only circuits whose names start with
            // C or F; light circuits also report USE.
            foreach (var o in _model.Snapshot())
            {
                string add = null;
                if (o.Type == "BODY")
                    add = "\"STATUS\",\"TEMP\",\"LOTMP\",\"HTMODE\",\"HEATER\"";
                else if (o.Type == "CIRCUIT" && (o.Name.StartsWith("C") || o.Name.StartsWith("F")))
                    add = IcLights.IsLight(o) ? "\"STATUS\",\"USE\"" : "\"STATUS\"";
                else if (o.Type == "PUMP")
                    add = "\"RPM\",\"PWR\",\"GPM\"";
                else if (o.Type == "SENSE")
                    add = "\"PROBE\"";
                else if (o.Type == "HEATER" || o.Type == "CHEM")
                    add = "\"STATUS\"";
                if (add != null)
                {
                    if (keys.Length > 0) keys.Append(',');
                    keys.Append("{\"objnam\":\"").Append(Esc(o.Name)).Append("\",\"keys\":[").Append(add).Append("]}");
                }
            }
            // When the model holds no matching objects, no request is sent, yet _subscribed stays
            // set for this connection.
            if (keys.Length == 0) return;
            SendRaw("{\"messageID\":\"" + NextId() + "\",\"command\":\"RequestParamList\"," +
                "\"objectList\":[" + keys + "]}");
        }

        // Sends a change and waits for the controller to confirm it. Report
        // receives the outcome.
        private void SendChange(string objnam, string paramsJson, Action<string> report)
        {
            // Without a licence nothing is sent; the tile shows the locked note and the report
            // receives it as the outcome.
            if (!Allowed())
            {
                var tile = _tile;
                if (tile != null) { try { tile.SetLicenceNote(LockedNote); } catch { } }
                if (report != null) report(LockedNote);
                return;
            }
            var id = NextId();
            Dbg("Send " + objnam + " " + paramsJson);
            // The callback is registered before sending, so a quick answer still finds it; with no
            // report there is no entry, and the answer does not trigger a settle.
            if (report != null) { lock (_stateLock) { _setCallbacks[id] = report; } }
            SendRaw("{\"messageID\":\"" + id + "\",\"command\":\"SetParamList\"," +
                "\"objectList\":[{\"objnam\":\"" + Esc(objnam) + "\",\"params\":" + paramsJson + "}]}");
        }

        // Creates the tile once the model holds something, or refreshes it
        // if it already exists. Ignored when a newer connection has started.
        private void EnsureTile(int generation)
        {
            // Called from the first-read completion and from the 7 s fallback; whichever runs
            // first disposes the fallback timer.
            lock (_stateLock)
            {
                if (_generation != generation) return;
                if (_firstTimer != null) { _firstTimer.Dispose(); _firstTimer = null; }
                // An empty model produces no tile.
                if (_model.Count == 0) return;
                if (_tile != null)
                {
                    // A tile that already exists is just refreshed.
                    PushToTileLocked();
                    return;
                }
                // The tile sends its commands through SendChange, so they pass the licence gate
                // and use the callback table.
                _tile = new IcTile(TileControllerId, _baseConfigArgs, SendChange, _model);
                _tile.Update(_model.Snapshot(), _unit);
                var add = new List<ConfigurableDriverEntity>();
                add.Add(new ConfigurableDriverEntity(TileControllerId, _tile, _tile.ConfigurationController));
                // The tile is attached as a sub-controller before MarkAttached is called, then the
                // lights and the device list follow.
                UpdateSubControllers(add, null);
                _tile.MarkAttached();
                SyncLightsLocked();
                RebuildManagedLocked();
            }
        }

        // Publishes the tile and the light children as managed devices.
        // Call while holding _stateLock.
        private void RebuildManagedLocked()
        {
            // Caller holds _stateLock.
            if (_tile == null) return;
            var devices = new Dictionary<string, Definitions.PlatformManagedDevice>();
            // A category of 1 publishes the tile as Other; anything else publishes it as Pool.
            var category = _category == 1 ? Definitions.DeviceUxCategory.Other : Definitions.DeviceUxCategory.Pool;
            devices[TileControllerId] = new Definitions.PlatformManagedDevice(category, "Pool", "Pentair", DriverName, _host);
            // Only lights that still have a model object are listed.
            foreach (var o in _model.Snapshot())
            {
                IcLight lt;
                if (_lights.TryGetValue(o.Name, out lt))
                    devices[lt.ControllerId] = new Definitions.PlatformManagedDevice(Definitions.DeviceUxCategory.Light, o.DisplayName, "Pentair", IcLights.Model(o), o.Name);
            }
            ManagedDevices = devices;
            NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
        }

        /// <summary>
        /// Passes a non-null callback that does nothing, so the answer still triggers the settle
        /// refresh.
        /// </summary>
        private void SendLight(string objnam, string paramsJson)
        {
            SendChange(objnam, paramsJson, delegate(string outcome) { /* Updates flow back through the feed. */ });
        }

        // Creates, updates and removes the driver's light children to
        // match the CIRCUIT objects used as lights. Call while holding _stateLock.
        private void SyncLightsLocked()
        {
            // Removes children that are no longer wanted, then adds new ones and updates the rest,
            // and rebuilds the device list only when something changed.
            if (_tile == null) return;
            var wanted = new Dictionary<string, IcObject>();
            // With light mode 0 nothing is wanted, so every existing light child is removed.
            if (_lightMode > 0)
            {
                foreach (var o in _model.Snapshot())
                    if (IcLights.IsLight(o) && o.Get("SNAME").Length > 0) wanted[o.Name] = o;
            }
            bool changed = false;
            var remove = new List<string>();
            var removeNames = new List<string>();
            foreach (var kv in _lights)
            {
                // Names are collected first, because _lights cannot be changed while it is being
                // iterated.
                if (!wanted.ContainsKey(kv.Key)) { remove.Add(kv.Value.ControllerId); removeNames.Add(kv.Key); }
            }
            foreach (var name in removeNames)
            {
                _lights.Remove(name);
                _lightSig.Remove(name);
                changed = true;
            }
            // Removals are sent before additions.
            if (remove.Count > 0) UpdateSubControllers(null, remove);
            var add = new List<ConfigurableDriverEntity>();
            var created = new List<IcLight>();
            foreach (var kv in wanted)
            {
                var o = kv.Value;
                IcLight lt;
                if (!_lights.TryGetValue(kv.Key, out lt))
                {
                    // The id keeps only letters and digits, so "C0003" gives "ic_light_C0003" and
                    // "C-01" gives "ic_light_C01".
                    var cid = "ic_light_" + Id(kv.Key);
                    lt = new IcLight(cid, kv.Key, SendLight);
                    // A new light gets its on state before it is attached.
                    lt.Update(o.IsOn);
                    _lights[kv.Key] = lt;
                    add.Add(new ConfigurableDriverEntity(cid, lt, null));
                    created.Add(lt);
                    changed = true;
                }
                else lt.Update(o.IsOn);
                // A changed label or model refreshes the managed device entry.
                var sig = o.DisplayName + "|" + IcLights.Model(o);
                string prev;
                // A light seen for the first time has no stored signature, so it always counts as
                // changed.
                if (!_lightSig.TryGetValue(kv.Key, out prev) || prev != sig) { _lightSig[kv.Key] = sig; changed = true; }
            }
            if (add.Count > 0)
            {
                UpdateSubControllers(add, null);
                // MarkAttached runs only after UpdateSubControllers has added the children.
                foreach (var lt in created) lt.MarkAttached();
            }
            if (changed && _tile != null) RebuildManagedLocked();
        }

        // Keeps only the letters and digits of an object name, for use in a controller id.
        private static string Id(string objnam)
        {
            // For example "C-01" gives "C01" and null gives an empty string.
            var sb = new StringBuilder();
            var s = objnam ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The first change starts a 1 s timer; later changes inside that second are only counted,
        /// so a burst of pushes gives one tile update.
        /// </summary>
        private void SchedulePush()
        {
            lock (_stateLock)
            {
                _msgCount++;
                if (_uiPending) return;
                _uiPending = true;
                _uiTimer = new Timer(delegate
                {
                    try
                    {
                        lock (_stateLock)
                        {
                            _uiPending = false;
                            // The callback disposes its own timer and clears the flag, so the next
                            // change can schedule another update.
                            if (_uiTimer != null) { _uiTimer.Dispose(); _uiTimer = null; }
                            DateTime t0 = DateTime.UtcNow;
                            PushToTileLocked();
                            _pushCount++;
                            double ms = (DateTime.UtcNow - t0).TotalMilliseconds;
                            // A slow tile update is worth knowing about in the core log.
                            if (ms > 500) FfLog.Write(ProductCode, DriverName, "Slow tile update: " + (int)ms + " ms");
                            // Statistics are written and reset only when debug is on and more than
                            // a minute has passed since the last window began.
                            if (_debug == 1 && DateTime.UtcNow - _statAt > TimeSpan.FromMinutes(1))
                            {
                                Dbg("Last minute: " + _msgCount + " controller changes, " + _pushCount + " tile updates, last update " + (int)ms + " ms");
                                _msgCount = 0;
                                _pushCount = 0;
                                _statAt = DateTime.UtcNow;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and swallowed so they do not escape the timer
                        // thread.
                        FfLog.Write(ProductCode, DriverName, "Tile update failed: " + ex.GetType().Name + " " + ex.Message);
                    }
                }, null, 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Takes _stateLock around PushToTileLocked for callers that do not already hold it.
        /// </summary>
        private void PushToTile()
        {
            lock (_stateLock) { PushToTileLocked(); }
        }

        /// <summary>
        /// Caller holds _stateLock; the tile is redrawn from a model snapshot, then the light
        /// children are synced.
        /// </summary>
        private void PushToTileLocked()
        {
            if (_tile == null) return;
            _tile.Update(_model.Snapshot(), _unit);
            SyncLightsLocked();
        }

        /// <summary>
        /// The licence gate is disposed first, then the stream and all timers are stopped under the
        /// lock.
        /// </summary>
        public override void Dispose()
        {
            try { if (_gate != null) _gate.Dispose(); } catch { }
            lock (_stateLock) { StopConnections(); }
            base.Dispose();
        }

        // Every object the tile draws, with the fields to read.
        private static readonly string[][] Queries = new string[][]
        {
            new string[] { "BODY", "SUBTYP,SNAME,STATUS,TEMP,LSTTMP,LOTMP,HITMP,HTMODE,HTSRC,HEATER,ACT,VOL,SHOMNU" },
            new string[] { "CIRCUIT", "SUBTYP,SNAME,STATUS,FEATR,SHOMNU,USE,ACT,FREEZE,LISTORD,BODY" },
            new string[] { "PUMP", "SUBTYP,SNAME,STATUS,RPM,GPM,PWR" },
            new string[] { "HEATER", "SUBTYP,SNAME,STATUS,BODY,HTMODE,READY,SHOMNU" },
            new string[] { "SENSE", "SUBTYP,SNAME,PROBE,STATUS" },
            new string[] { "CHEM", "SUBTYP,SNAME,PHVAL,ORPVAL,SALT,STATUS" },
        };

    }
}
