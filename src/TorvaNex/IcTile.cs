/*
 * Presents a pool controller as a touch-panel tile with a page of controls, and turns presses on
 * that page into JSON property writes sent to controller objects. The owner creates the tile,
 * calls MarkAttached once change notifications may go out, and then calls Update on each sweep
 * with the current object list and temperature unit. Update remembers the objects, registers any
 * new per-object commands, rebuilds the status text, writes values into the fixed property slots
 * and regenerates the page XML. Page handlers and commands read the slot-to-object maps that the
 * last Update filled and pass requests to the injected send delegate. The send outcome comes back
 * through SetResult into the status line. Shared state is guarded by one lock, and the settings
 * step can switch between the slot-bound page and the classic all-button page at any time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace TorvaNex
{
    /// <summary>
    /// A tile that appears on the touch panel and is bound to a room. It shows what
    /// the pool is doing and opens a page with the pool's controls.
    ///
    /// The page is built from the live object list, so new circuits appear on their
    /// own. The command buttons are registered once, as circuits are first seen, and
    /// only the text the page shows is replaced on each sweep.
    /// </summary>
    public sealed class IcTile : FfBoundEntity
    {
        /// <summary>
        /// Guards every field below, because sweeps, send callbacks and panel handlers can arrive
        /// on different threads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Delegate that takes an object name, a JSON body and a callback that receives the outcome
        /// text; every write in this class goes through Send, which wraps it.
        /// </summary>
        private readonly IcSend _send;
        /// <summary>
        /// Read-only view of the last values the controller reported. It is used where a handler
        /// needs a live parameter, such as a current STATUS or LOTMP.
        /// </summary>
        private readonly IcModel _model;
        /// <summary>
        /// Ids already passed to AddUiCommand. Registration is only ever added to and never undone,
        /// so a command outlives the object that caused it.
        /// </summary>
        private readonly HashSet<string> _registered = new HashSet<string>();
        /// <summary>
        /// Current page XML. It is compared with each rebuild so the panel is notified only when
        /// the text really changes.
        /// </summary>
        private string _ui = "";
        /// <summary>
        /// Tile status without the command result or licence note; PushStatusLocked adds those on
        /// the end.
        /// </summary>
        private string _statusBase = "Connecting...";
        //Outcome of the last command, shown beside the status
        private string _lastResult = "";
        /// <summary>
        /// Unit letter the controller reports, either "F" or "C". It sets the setpoint limits and
        /// the degree suffix in Deg.
        /// </summary>
        private string _unit = "F";

        //Button slots, fixed in number. A changing button count would need a new page
        //definition on every sweep, so the pool's bodies, heater options and objects
        //each map onto a small number of generic slots that get renamed and shown or
        //hidden as the controller allows.
        private const int Bodies = 2;
        /// <summary>
        /// Each body has five heater buttons, plus button 0 for Off, which has no slot of its own.
        /// </summary>
        private const int HeaterButtons = 5;
        /// <summary>
        /// Visible circuits beyond the twentieth get no slot on the slot-bound page; the classic
        /// page lists them all.
        /// </summary>
        private const int CircuitSlots = 20;
        /// <summary>
        /// The same cut-off applies to feature circuits beyond the sixteenth.
        /// </summary>
        private const int FeatureSlots = 16;
        /// <summary>
        /// Pump, heater, sensor and chemistry lines beyond twelve are dropped from the slot-bound
        /// page.
        /// </summary>
        private const int SystemSlots = 12;
        /// <summary>
        /// Only the first four colour-capable lights, in name order, get a colour page.
        /// </summary>
        private const int ColorSlots = 4;

        //Which controller object each slot stands for right now
        private readonly string[] _colorObj = new string[ColorSlots];
        /// <summary>
        /// Object name behind body slot 0 and body slot 1, or null when the slot is empty. Handlers
        /// return early on null.
        /// </summary>
        private readonly string[] _bodyObj = new string[Bodies];
        /// <summary>
        /// Last heater seen active on each body. The heat toggle uses it to turn heating back on
        /// with the same heater.
        /// </summary>
        private readonly string[] _lastHeater = new string[Bodies];
        /// <summary>
        /// Heater object behind each heater button, by body slot and button minus one. It is
        /// cleared and refilled on every sweep.
        /// </summary>
        private readonly string[,] _heaterObj = new string[Bodies, HeaterButtons];
        /// <summary>
        /// Circuit behind each circuit toggle. The toggle handlers look up their index here when
        /// they are pressed, not when they are declared.
        /// </summary>
        private readonly string[] _circuitObj = new string[CircuitSlots];
        private readonly string[] _featureObj = new string[FeatureSlots];
        /// <summary>
        /// Tile visibility flags from the settings step. Head writes them into the tile element.
        /// </summary>
        private bool _showHome;
        private bool _showRoom = true;
        private string _customIcon = "";
        //Classic is the old page made entirely of buttons, off by default. Changing
        //it rebuilds the whole page.
        private bool _classic;
        /// <summary>
        /// Page heading from settings. The slot-bound page shows it through PageTitle and the
        /// classic page as a subheader.
        /// </summary>
        private string _label = "";
        /// <summary>
        /// Objects from the last Update. SetStatus and rebuilds use it between sweeps, and before
        /// the first sweep it is empty.
        /// </summary>
        private List<IcObject> _lastObjs = new List<IcObject>();
        /// <summary>
        /// Signature of the circuit, body and heater names seen at the last registration.
        /// RegisterCommands stops early when it matches.
        /// </summary>
        private string _regSig = "";
        /// <summary>
        /// When not empty, this note takes the place of the last command result in the tile status.
        /// </summary>
        private string _licNote = "";

        /// <summary>
        /// The tile starts online and ready, with a waiting page, and becomes useful once Update
        /// has run.
        /// </summary>
        internal IcTile(string controllerId, DataDrivenConfigurationControllerArgs baseArgs,
            IcSend send, IcModel model)
            : base(controllerId)
        {
            // Both dependencies are stored before any command is registered, because command
            // delegates call Send and read _model.
            _send = send;
            _model = model;

            MainTitle = "Pool";
            MainIcon = "icGenericDevice";
            MainStatus = _statusBase;
            Online = true;
            Ready = true;
            // The placeholder page stays in place until the first Update replaces it.
            _ui = BuildPlaceholderUi();

            // The navigation buttons on both pages name this command as their action, because a
            // button needs one even when it only changes page.
            AddUiCommand("noop", "No Action", delegate { });

            //Every property the page can use is declared once up front, with its
            //handler reading the current slot; later sweeps only write values.
            DeclareSlots();

            //Heater commands are registered per body for a fixed number of slots;
            //slots beyond a body's heaters are hidden rather than removed.
            for (int bi = 1; bi <= Bodies; bi++)
            {
                // Copies are taken inside the loop so that each delegate captures its own body
                // index and button number.
                int bi0 = bi - 1;
                // Runs from 0 to HeaterButtons inclusive, so six commands exist per body. Heater0
                // means Off, and HeaterN picks the heater on button N.
                for (int i = 0; i <= HeaterButtons; i++)
                {
                    int hi = i;
                    // Example: with bi=2 and i=3 the id is "Body2Heater3", and the delegate calls
                    // PickHeater(1, 3), which selects _heaterObj[1, 2].
                    AddUiCommand("Body" + bi + "Heater" + i, "Body " + bi + " heater " + i,
                        delegate { PickHeater(bi0, hi); });
                }
            }

            // Colour commands are registered for every slot and every colour name, whether or not
            // a light fills the slot yet.
            for (int s = 1; s <= ColorSlots; s++)
            {
                int s0 = s - 1;
                // The count matches the ColorFx buttons that BuildModernUi writes, because both
                // loop over IcLights.Names().
                for (int k = 1; k <= IcLights.Names().Count; k++)
                {
                    int k0 = k - 1;
                    // Example: slot 1 and colour 3 give "Color1_3", which calls OnColor(0, 2).
                    AddUiCommand("Color" + s + "_" + k, "Light " + s + " colour " + k,
                        delegate { OnColor(s0, k0); });
                }
            }

            // InstallSetters receives the logger and runs only after DeclareSlots has declared the
            // properties.
            InstallSetters(baseArgs.Logger);

            // Any exception while adding the extension command is swallowed, so the tile is still
            // built without it.
            try
            {
                AddCommand(this, "extension:doCommand",
                    new ExtensionDoCommandExecutor(GetCommand, baseArgs.Logger));
            }
            catch (Exception)
            {
            }

            // The configuration controller is built last, because its apply callback works on
            // fields that the lines above have set.
            ConfigurationController = BuildConfiguration(baseArgs, controllerId);
        }

        /// <summary>
        /// Exposed so the owner can present the Options step; it is set only in the constructor.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool Online { get; private set; }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool Ready { get; private set; }

        [EntityProperty(Id = "extension:uiDefinition")]
        public string UiDefinition { get { lock (_lock) return _ui; } }

        [EntityProperty(Id = "mainIcon")]
        public string MainIcon { get; private set; }

        [EntityProperty(Id = "mainStatus")]
        public string MainStatus { get; private set; }

        [EntityProperty(Id = "mainTitle")]
        public string MainTitle { get; private set; }

        internal void MarkAttached()
        {
            // Until this runs, property changes update the fields but send no notifications.
            lock (_lock) _attached = true;
        }

        //Settings

        private static ConfigurationItemDefinition Item(string id, string title, string description, string valueType, string def, bool required)
        {
            // Each item is persistent and starts with its current value equal to its default, so a
            // new install behaves as if it had been given the defaults.
            return new ConfigurationItemDefinition
            {
                Id = id, Title = title, Description = description, Required = required,
                Persistent = true, DefaultValue = def, CurrentValue = def,
                UsageContext = "Generic.Prompt", ValueType = valueType
            };
        }

        /// <summary>
        /// Builds a one-step configuration whose apply callback is ApplyConfiguration. The item ids
        /// here must match the keys that ApplyConfiguration reads.
        /// </summary>
        private DataDrivenConfigurationController BuildConfiguration(
            DataDrivenConfigurationControllerArgs baseArgs, string controllerId)
        {
            //One step holding every option. Nothing here is required, so the step
            //applies on its own.
            var items = new List<ConfigurationItemDefinition>();
            // Defaults match the field initialisers: shown in the room, hidden from Home, default
            // icon, no label, slot-bound page.
            items.Add(Item("ShowInRoom", "Show on Room Page",
                "Show the pool tile on its room's page.", "Boolean", "true", false));
            items.Add(Item("ShowInHome", "Show on Home Page",
                "Also show the pool tile on the Home page.", "Boolean", "false", false));
            items.Add(Item("TileIcon", "Tile Icon (optional)",
                "Crestron icon name for the tile, for example icGenericDevice. Leave empty for the default.",
                "String", "", false));
            items.Add(Item("ClassicStyle", "Classic button page",
                "Off (recommended): toggles, a +/- setpoint control and circuit lists. On: the older page made only of buttons.",
                "Boolean", "false", false));
            items.Add(Item("TileLabel", "Tile Page Label (optional)",
                "Text shown at the top of the tile page.", "String", "", false));

            // The step lists the same five ids added above. NextStep is null, so this is the only
            // step.
            var options = new ConfigurationStepDefinition();
            options.StepId = "Options";
            options.Items = new List<string> { "ShowInRoom", "ShowInHome", "TileIcon", "TileLabel", "ClassicStyle" };
            options.NextStep = null;

            var steps = new ConfigurationStepsDefinition();
            steps.Items = items;
            steps.Steps = new List<ConfigurationStepDefinition> { options };
            steps.FirstStep = "Options";

            // The three nulls are passed through unchanged; only the steps and the logger are
            // given to the controller.
            var controllerArgs = new DataDrivenConfigurationControllerArgs(
                baseArgs.DeviceModel, controllerId, steps,
                null, null, null, baseArgs.Logger);

            return new DelegateDataDrivenConfigurationController(
                controllerArgs, ApplyConfiguration, null, null);
        }

        /// <summary>
        /// Copies the submitted values into the fields and rebuilds the page only when at least one
        /// value differs. It returns null in every case.
        /// </summary>
        private ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Apply and Revert are handled alike; any other action changes nothing.
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Apply
                && action != DataDrivenConfigurationController.ApplyConfigurationAction.Revert)
            {
                return null;
            }

            // The lock keeps a sweep from building the page while the settings are half changed.
            lock (_lock)
            {
                DriverEntityValue? v;
                bool changed = false;

                // A key that is missing or has no value leaves its field as it is, so a partial
                // submission changes only what it names.
                if (values.TryGetValue("ShowInRoom", out v) && v.HasValue)
                {
                    bool nv = v.Value.GetValue<bool>();
                    if (nv != _showRoom) { _showRoom = nv; changed = true; }
                }
                if (values.TryGetValue("ShowInHome", out v) && v.HasValue)
                {
                    bool nv = v.Value.GetValue<bool>();
                    if (nv != _showHome) { _showHome = nv; changed = true; }
                }
                if (values.TryGetValue("TileIcon", out v) && v.HasValue)
                {
                    // Text values are trimmed, and null becomes empty. A label of spaces therefore
                    // counts as no label.
                    string nv = (v.Value.GetValue<string>() ?? "").Trim();
                    if (nv != _customIcon) { _customIcon = nv; changed = true; }
                }
                if (values.TryGetValue("ClassicStyle", out v) && v.HasValue)
                {
                    bool nv = v.Value.GetValue<bool>();
                    if (nv != _classic) { _classic = nv; changed = true; }
                }
                if (values.TryGetValue("TileLabel", out v) && v.HasValue)
                {
                    string nv = (v.Value.GetValue<string>() ?? "").Trim();
                    if (nv != _label) { _label = nv; changed = true; }
                }

                // When something changed, the icon is worked out again and the whole page rebuilt,
                // because the flags, icon and page style are all written into the XML.
                if (changed)
                {
                    // An empty custom icon falls back to the stock icon, so clearing the setting
                    // restores the default.
                    string icon = string.IsNullOrEmpty(_customIcon) ? "icGenericDevice" : _customIcon;
                    if (MainIcon != icon)
                    {
                        MainIcon = icon;
                        // The notification is skipped before attachment, but MainIcon still holds
                        // the new value and is read when the entity is attached.
                        if (_attached) Notify("mainIcon", icon);
                    }
                    RebuildLocked();
                }
            }

            return null;
        }

        /// <summary>
        /// Registers a parameterless command once per id; a second call with the same id does
        /// nothing, even when the title or action differ.
        /// </summary>
        private void AddUiCommand(string id, string title, Action run)
        {
            if (_registered.Contains(id)) return;
            // Because the id is recorded before the command is added, a failure inside AddCommand
            // would still leave it marked as registered.
            _registered.Add(id);

            var def = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(title, null));

            // The command's run delegate ignores the arguments it receives and just calls the
            // captured action.
            var cmd = new DelegateCommandInstance(
                id, def, new DriverEntityCommandMetadata(true, false),
                delegate(string commandId, object instance,
                    IDictionary<string, DriverEntityValue> args,
                    EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
                {
                    // Exceptions from the action are swallowed, and the caller is always told the
                    // command completed. Failures show only through SetResult.
                    try { run(); } catch (Exception) { }
                    if (resultCallback != null) resultCallback(DriverEntityCommandResult.Completed);
                },
                new string[0]);

            // Added under the id itself, so page XML that names "command:<id>" reaches it.
            AddCommand(this, id, cmd);
        }

        //Letters and digits only, for command names
        private static string Id(string objnam)
        {
            // Removes every character that is not a letter or digit. Example: "C 0-1" becomes
            // "C01", and null becomes empty. Two names that differ only in punctuation give the
            // same id, so the second registration is skipped.
            var b = new StringBuilder();
            string s = objnam ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) b.Append(c);
            }
            return b.ToString();
        }

        //Commands are registered once, one for each circuit and body seen. On a
        //rebuild only the text changes, so nothing changes on a sweep that finds the
        //same objects, and a controller that grows during discovery registers what it
        //learns as it learns it. A signature of names and short names, rather than only
        //the count, so an object replacing another is still seen.
        private void RegisterCommands(List<IcObject> objs)
        {
            // Only circuits, bodies and heaters count toward the signature, because these are the
            // only types that get commands. Example: "C0001:Pool;B1101:Pool;H0001:Gas;".
            var sig = new StringBuilder();
            foreach (IcObject o in objs)
            {
                if (o.Type == "CIRCUIT" || o.Type == "BODY" || o.Type == "HEATER")
                    sig.Append(o.Name).Append(':').Append(o.Get("SNAME")).Append(';');
            }

            string s = sig.ToString();
            // An unchanged signature means every command this pass would register already exists,
            // so the walk below is skipped.
            if (s == _regSig) return;
            _regSig = s;

            // Runs under the lock from Update. AddUiCommand ignores ids that already exist, so
            // only new objects add anything.
            foreach (IcObject o in objs)
            {
                string type = o.Type;
                string name = o.Name;
                string ch = Id(name);

                if (type == "CIRCUIT")
                {
                    // This uses the same filter as VisibleCircuits, so every circuit the classic
                    // page lists has its c_ commands.
                    if (name.StartsWith("X") || name.StartsWith("_") || o.Get("SNAME").Length == 0) continue;
                    // The toggle decides on or off when pressed, from the model, not from the
                    // page.
                    AddUiCommand("c_" + ch, "Toggle " + o.DisplayName, delegate { ToggleCircuit(name); });
                    AddUiCommand("c_" + ch + "_on", o.DisplayName + " On", delegate { Send(name, "{\"STATUS\":\"ON\"}"); });
                    AddUiCommand("c_" + ch + "_off", o.DisplayName + " Off", delegate { Send(name, "{\"STATUS\":\"OFF\"}"); });
                }
                else if (type == "BODY")
                {
                    // Both pages can reach a body's commands through its id, which is the body
                    // name reduced by Id.
                    AddUiCommand("b_" + ch + "_on", o.DisplayName + " On", delegate { SetStatus(name, true); });
                    AddUiCommand("b_" + ch + "_off", o.DisplayName + " Off", delegate { SetStatus(name, false); });
                    AddUiCommand("b_" + ch + "_up", o.DisplayName + " Setpoint Up", delegate { Bump(name, 1); });
                    AddUiCommand("b_" + ch + "_dn", o.DisplayName + " Setpoint Down", delegate { Bump(name, -1); });
                    // "00000" is the heater value that means none, and SelectHeater sends it
                    // unchanged.
                    AddUiCommand("h_" + ch + "_off", o.DisplayName + " Heater Off", delegate { SelectHeater(name, "00000"); });

                    // Every body gets a command for every heater, whether or not the heater serves
                    // it; HeatersFor limits only which of them the pages show.
                    foreach (IcObject h in objs)
                    {
                        if (h.Type != "HEATER") continue;
                        string hn = h.Name;
                        AddUiCommand("h_" + ch + "_" + Id(hn), o.DisplayName + " Heater " + h.DisplayName,
                            delegate { SelectHeater(name, hn); });
                    }
                }
            }
        }

        private void Send(string objnam, string json)
        {
            // The status shows "sending" at once. The outcome callback replaces it, and so does
            // the catch below if the delegate throws.
            SetResult("sending");
            try
            {
                // The outcome may arrive later and on another thread; SetResult takes the lock
                // itself.
                _send(objnam, json, delegate(string outcome) { SetResult(outcome); });
            }
            catch (Exception ex)
            {
                SetResult("send err " + ex.Message);
            }
        }

        private void ToggleCircuit(string obj)
        {
            // Compared without regard to case, so "on" counts as on. Any other value, including
            // empty, sends ON.
            bool on = string.Equals(_model.GetParam(obj, "STATUS"), "ON", StringComparison.OrdinalIgnoreCase);
            Send(obj, "{\"STATUS\":\"" + (on ? "OFF" : "ON") + "\"}");
        }

        //A body is switched through the circuit of the same subtype; without one the
        //body itself gets the STATUS.
        private void SetStatus(string body, bool on)
        {
            // Falls back to the body name when it has no subtype or no matching circuit.
            string obj = body;
            string sub = _model.GetParam(body, "SUBTYP");
            // Example: a body with SUBTYP "SPA" is switched through the first circuit in _lastObjs
            // whose name starts with "C" and whose subtype is "SPA".
            if (sub.Length > 0)
            {
                foreach (IcObject o in _lastObjs)
                {
                    if (o.Type == "CIRCUIT" && o.Name.StartsWith("C") && o.SubType == sub)
                    {
                        obj = o.Name;
                        break;
                    }
                }
            }
            Send(obj, "{\"STATUS\":\"" + (on ? "ON" : "OFF") + "\"}");
        }

        //Setpoints are written in degrees of whatever unit the page shows.
        private void Bump(string body, int delta)
        {
            // The current setpoint comes from the model, not the slot, so two quick presses may
            // both start from the same value.
            int cur;
            if (!int.TryParse(_model.GetParam(body, "LOTMP"), out cur))
            {
                SetResult("no setpoint yet");
                return;
            }

            //The limits follow the unit the page shows, so a Celsius panel cannot ask
            //for a Fahrenheit-sized temperature.
            int min = _unit == "C" ? 4 : 40;
            // Example in Fahrenheit: LOTMP 104 with delta +1 clamps to 104, which equals cur, so
            // "at limit" is shown and nothing is sent. In Celsius, 39 with +1 sends 40.
            int max = _unit == "C" ? 40 : 104;
            int target = Math.Max(min, Math.Min(max, cur + delta));
            if (target == cur)
            {
                SetResult("at limit");
                return;
            }

            // The setpoint is sent as a quoted string, like every other value in these JSON
            // bodies.
            Send(body, "{\"LOTMP\":\"" + target.ToString() + "\"}");
        }

        //Selects one heater for a body, or none with 00000.
        private void SelectHeater(string body, string heaterObj)
        {
            // The heater name is put into the JSON as it stands; object names reach it from the
            // controller's own list.
            Send(body, "{\"HEATER\":\"" + heaterObj + "\"}");
        }

        /// <summary>
        /// Takes the lock, so it must not be called from code that already holds _lock. Send is
        /// therefore called only outside it.
        /// </summary>
        private void SetResult(string text)
        {
            lock (_lock)
            {
                _lastResult = text;
                // A plain "ok" clears the result line on the page; any other text, such as an
                // error, stays shown.
                SetStr("ResultLabel", text == "ok" ? "" : text);
                PushStatusLocked();
            }
        }

        //Pushes new data onto the slots. Nothing is re-declared here: declarations
        //happen once, in the constructor, and everything after is a value change.
        internal void Update(List<IcObject> objs, string unit)
        {
            // Everything below runs as one step, so the page never mixes two sweeps.
            lock (_lock)
            {
                // The unit is set first, because Deg, the setpoint limits and SetpointFormat all
                // read it during this pass.
                _unit = unit;
                // The list is kept by reference. Later handlers such as SetStatus read whatever
                // the last sweep passed in.
                _lastObjs = objs;
                RegisterCommands(objs);
                // _statusBase is rebuilt before the slots are filled, so ConnLabel reads this
                // sweep's status.
                _statusBase = BuildStatus(objs);
                // Slots are filled before the rebuild, so the classic page and the slots show the
                // same sweep.
                FillSlotsLocked(objs);
                RebuildLocked();
            }
        }

        /// <summary>
        /// Must be called with _lock held. The slot-bound page depends only on settings, so on most
        /// sweeps the text does not change and no notification goes out.
        /// </summary>
        private void RebuildLocked()
        {
            // The classic page writes live values into its XML, so it changes on almost every
            // sweep that changes any object.
            string ui = BuildUi(_lastObjs);
            if (ui != _ui)
            {
                _ui = ui;
                if (_attached) Notify("extension:uiDefinition", _ui);
            }
            PushStatusLocked();
        }

        internal void SetLicenceNote(string text)
        {
            lock (_lock)
            {
                // Null is stored as empty, which turns the note off.
                _licNote = text ?? "";
                PushStatusLocked();
            }
        }

        /// <summary>
        /// Must be called with _lock held. Example: base "Pool 82°F" with result "send err x" gives
        /// "Pool 82°F | send err x". A licence note takes the result's place rather than being
        /// added after it.
        /// </summary>
        private void PushStatusLocked()
        {
            string s = string.IsNullOrEmpty(_lastResult) ? _statusBase : _statusBase + " | " + _lastResult;
            if (_licNote.Length > 0) s = _statusBase + " | " + _licNote;
            // Equal text returns early, so repeated pushes cost nothing and do not notify the
            // panel.
            if (MainStatus == s) return;
            MainStatus = s;
            if (_attached) Notify("mainStatus", s);
        }

        private void Notify(string id, string value)
        {
            // Notification errors are swallowed so that a property change never stops a sweep or a
            // handler.
            try { NotifyPropertyChanged(id, new DriverEntityValue(value)); }
            catch (Exception) { }
        }

        //XML cannot contain characters taken from equipment names verbatim
        private static string X(string t)
        {
            // The ampersand is replaced first, so the entities added after it are not escaped a
            // second time. Example: "Spa & Jets" becomes "Spa &amp; Jets".
            return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;")
                .Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        //Whole degrees in the unit the controller reports, or -- when missing.
        private string Deg(string raw)
        {
            // Drops the fraction instead of rounding. Example: "82.7" becomes "82°F", while "0",
            // "-3", empty or non-numeric text becomes "--".
            int v;
            if (!int.TryParse((raw ?? "").Split('.')[0], out v) || v <= 0) return "--";
            return v.ToString() + "\u00b0" + _unit;
        }

        /// <summary>
        /// Prefers the live TEMP and falls back to LSTTMP, which FillSlotsLocked uses for a body
        /// that is off.
        /// </summary>
        private string BodyTemp(IcObject b)
        {
            string t = Deg(b.Get("TEMP"));
            return t == "--" ? Deg(b.Get("LSTTMP")) : t;
        }

        //Objects of one type, sorted by name.
        private static List<IcObject> Of(List<IcObject> objs, string type)
        {
            // Returns a new list, so callers may re-sort it without changing the list they passed
            // in.
            var r = new List<IcObject>();
            foreach (IcObject o in objs) if (o.Type == type) r.Add(o);
            r.Sort(delegate(IcObject a, IcObject b) { return string.Compare(a.Name, b.Name, StringComparison.Ordinal); });
            return r;
        }

        //Display order (LISTORD); objects without one fall to the end.
        private static int Order(IcObject o)
        {
            // Example: LISTORD "3" sorts before "10", and a missing or non-numeric value sorts
            // with 9999, after anything numbered lower.
            int n;
            return int.TryParse(o.Get("LISTORD"), out n) ? n : 9999;
        }

        //Named circuits, sorted by display order and then name. features picks the
        //ones flagged as features, otherwise the rest. Hidden ones (names starting
        //X or _) are left out of both.
        private static List<IcObject> VisibleCircuits(List<IcObject> objs, bool features)
        {
            // Of supplies the circuits in name order, and the sort below reorders them.
            var r = new List<IcObject>();
            foreach (IcObject o in Of(objs, "CIRCUIT"))
            {
                // Names starting with X or _ are skipped, and so are circuits with no short name.
                if (o.Name.StartsWith("X") || o.Name.StartsWith("_")) continue;
                if (o.Get("SNAME").Length == 0) continue;
                // FEATR must be "ON", in any case, for a circuit to count as a feature. Every
                // other circuit goes in the ordinary list, so the two lists never share one.
                bool isFeature = string.Equals(o.Get("FEATR"), "ON", StringComparison.OrdinalIgnoreCase);
                if (isFeature != features) continue;
                r.Add(o);
            }
            r.Sort(delegate(IcObject a, IcObject b)
            {
                int c = Order(a).CompareTo(Order(b));
                // When two circuits share an order, they sort by display name without regard to
                // case. Example: order 2 "spa light" comes before order 2 "Waterfall".
                return c == 0 ? string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase) : c;
            });
            return r;
        }

        //The reading of the first sensor whose subtype or name mentions air
        private string AirTemp(List<IcObject> objs)
        {
            // Sensors are scanned in name order, and the first air sensor with a positive reading
            // wins. A zero or missing probe moves on to the next one.
            foreach (IcObject o in Of(objs, "SENSE"))
            {
                // Both the subtype and the short name are searched, in upper case, so "Air Sensor"
                // and subtype "air" both match.
                string id = (o.SubType + " " + o.Get("SNAME")).ToUpperInvariant();
                if (id.Contains("AIR"))
                {
                    string t = Deg(o.Get("PROBE"));
                    if (t != "--") return t;
                }
            }
            // Null, not "--", signals that there is no air reading, so callers can hide the air
            // line.
            return null;
        }

        //The pool's state as the tile shows it, built from the same objects the page
        //uses.
        private string BuildStatus(List<IcObject> objs)
        {
            // Example: one pool at 82°F that is on, one spa that is off at 98°F and air 75°F give
            // "Pool 82°F · Spa 98°F off · Air 75°F".
            var parts = new List<string>();
            foreach (IcObject b in Of(objs, "BODY"))
            {
                string t = BodyTemp(b);
                parts.Add(b.DisplayName + " " + (b.IsOn ? t : t + " off"));
            }

            string air = AirTemp(objs);
            if (air != null) parts.Add("Air " + air);

            // "Connected" is used when no body or air reading exists, so once a sweep has run the
            // status never stays at "Connecting...".
            if (parts.Count == 0) return "Connected";
            return string.Join(" \u00b7 ", parts.ToArray());
        }

        //Declarations
        //Declares every property the page binds to, once. A property the panel
        //can change gets a handler as its third argument.
        private void DeclareSlots()
        {
            // Runs once, from the constructor. Each name declared here must match a {Name} binding
            // in BuildModernUi and a Set call in FillSlotsLocked.
            DeclareStr("PageTitle", "Pool");
            DeclareStr("ConnLabel", "Connecting...");
            DeclareStr("ResultLabel", "");
            // EnableControls is declared true and never written again in this class.
            DeclareBool("EnableControls", true, null);

            DeclareBool("AirVisible", false, null);
            DeclareStr("AirLabel", "");
            // Starts in Fahrenheit. FillSlotsLocked rewrites it with the reported unit on every
            // sweep.
            DeclareStr("SetpointFormat", "%s\u00b0F");

            //Two bodies at most, and their kinds are not fixed (either may be a spa),
            //so two slots serve either body.
            for (int bi = 1; bi <= Bodies; bi++)
            {
                // The copy keeps each handler on its own slot index instead of the loop's last
                // value.
                int bi0 = bi - 1;
                DeclareStr("BodyName" + bi, "");
                DeclareBool("BodyVisible" + bi, false, null);
                // The handler receives only the slot index; the body behind it is looked up in
                // _bodyObj when the panel changes the value.
                DeclareBool("BodyOn" + bi, false, delegate(bool on) { OnBodyOn(bi0, on); });
                DeclareStr("BodyTempTitle" + bi, "Current Temperature");
                DeclareStr("BodyTempLabel" + bi, "--");
                DeclareBool("HeaterToggle" + bi, false, delegate(bool on) { OnHeaterToggle(bi0, on); });
                DeclareStr("HeaterSecondary" + bi, "OFF");
                DeclareBool("HeaterVisible" + bi, false, null);
                // The declared range of 4 to 104 covers both units, and OnSetpoint narrows it for
                // the unit in use.
                DeclareInt("Setpoint" + bi, 70, delegate(int v) { OnSetpoint(bi0, v); }, 4, 104, 1);
                DeclareBool("SetpointVisible" + bi, false, null);

                for (int i = 1; i <= HeaterButtons; i++)
                {
                    DeclareStr("HeaterBtnLabel" + bi + "_" + i, "");
                    DeclareBool("HeaterBtnVisible" + bi + "_" + i, false, null);
                }
            }

            //Circuit and feature toggles, each with a name and a status beside it.
            for (int s = 1; s <= CircuitSlots; s++)
            {
                // Toggles are bound to a slot, not to a circuit, so a slot can stand for a
                // different circuit after a sweep reorders the list.
                int s0 = s - 1;
                DeclareStr("CircuitName" + s, "");
                DeclareStr("CircuitStatus" + s, "Off");
                DeclareBool("CircuitVisible" + s, false, null);
                DeclareBool("CircuitOn" + s, false,
                    delegate(bool on) { OnSlot(_circuitObj[s0], "CircuitOn" + (s0 + 1), on); });
            }

            for (int s = 1; s <= FeatureSlots; s++)
            {
                int s0 = s - 1;
                DeclareStr("FeatureName" + s, "");
                DeclareStr("FeatureStatus" + s, "Off");
                DeclareBool("FeatureVisible" + s, false, null);
                DeclareBool("FeatureOn" + s, false,
                    delegate(bool on) { OnSlot(_featureObj[s0], "FeatureOn" + (s0 + 1), on); });
            }

            // Colour slots declare no handler, because their buttons use the Color commands
            // registered in the constructor.
            DeclareBool("ColorNavVisible", false, null);
            for (int s = 1; s <= ColorSlots; s++)
            {
                DeclareBool("ColorVisible" + s, false, null);
                DeclareStr("ColorName" + s, "");
            }

            for (int s = 1; s <= SystemSlots; s++)
            {
                DeclareStr("SysTitle" + s, "");
                DeclareStr("SysLine" + s, "");
                DeclareBool("SysVisible" + s, false, null);
            }
        }

        private void OnBodyOn(int i, bool on)
        {
            // A slot with no body, such as an empty second slot, ignores the press.
            string body = _bodyObj[i];
            if (body == null) return;
            SetStatus(body, on);
            // The slot is set to the requested state straight away, and the next sweep writes what
            // the controller actually reports.
            lock (_lock) SetBool("BodyOn" + (i + 1), on);
        }

        private void OnHeaterToggle(int i, bool on)
        {
            string body = _bodyObj[i];
            if (body == null) return;

            //Off means heater 00000; on uses the last heater this body was given, or
            //its first one.
            string heater = on ? (_lastHeater[i] ?? _heaterObj[i, 0]) : "00000";
            // A body with no remembered heater and no heater buttons sends nothing when switched
            // on.
            if (heater == null) return;
            SelectHeater(body, heater);
        }

        private void PickHeater(int i, int button)
        {
            string body = _bodyObj[i];
            if (body == null) return;
            // Button 0 is Off. Button n uses the heater in index n-1, so button 1 maps to
            // _heaterObj[i, 0].
            string heater = button == 0 ? "00000" : _heaterObj[i, button - 1];
            if (heater == null) return;
            SelectHeater(body, heater);
        }

        private void OnSetpoint(int i, int value)
        {
            string body = _bodyObj[i];
            if (body == null) return;

            int min = _unit == "C" ? 4 : 40;
            int max = _unit == "C" ? 40 : 104;
            // Example: 110 from a Fahrenheit panel is sent as 104, and 50 on a Celsius panel is
            // sent as 40.
            int target = Math.Max(min, Math.Min(max, value));
            Send(body, "{\"LOTMP\":\"" + target.ToString() + "\"}");
            // The slot shows the clamped value, so the control snaps back to the number actually
            // sent.
            lock (_lock) SetInt("Setpoint" + (i + 1), target);
        }

        private void OnColor(int i, int k)
        {
            string light = _colorObj[i];
            List<string> names = IcLights.Names();
            // An empty slot or an index outside the name list returns without sending.
            if (string.IsNullOrEmpty(light) || k < 0 || k >= names.Count) return;

            string code = IcLights.CodeFor(names[k]);
            // A colour name with no code sends nothing, not even the STATUS ON below.
            if (code == null) return;

            //A light that is switched off is switched on before its colour is set.
            if (!string.Equals(_model.GetParam(light, "STATUS"), "ON", StringComparison.OrdinalIgnoreCase))
                Send(light, "{\"STATUS\":\"ON\"}");
            // The two writes are sent one after the other, without waiting for the first to
            // finish.
            Send(light, "{\"ACT\":\"" + code + "\"}");
        }

        private void OnSlot(string obj, string prop, bool on)
        {
            // A null or empty slot ignores the press; this covers slots that are hidden but still
            // bound.
            if (string.IsNullOrEmpty(obj)) return;
            Send(obj, "{\"STATUS\":\"" + (on ? "ON" : "OFF") + "\"}");
            // prop names the toggle's own slot, so the page reflects the request until the next
            // sweep overwrites it.
            lock (_lock) SetBool(prop, on);
        }

        //Pool before spa, then the rest, so the controls read the same regardless of
        //the order the controller lists objects.
        private static List<IcObject> OrderedBodies(List<IcObject> objs)
        {
            // Of already sorted by name, and this sort orders by kind first. Example: bodies B2
            // (POOL) and B1 (SPA) fill slot 1 with B2 and slot 2 with B1.
            var b = Of(objs, "BODY");
            b.Sort(delegate(IcObject a, IcObject c)
            {
                int oa = a.SubType == "POOL" ? 0 : a.SubType == "SPA" ? 1 : 2;
                int ob = c.SubType == "POOL" ? 0 : c.SubType == "SPA" ? 1 : 2;
                int d = oa.CompareTo(ob);
                return d == 0 ? string.Compare(a.Name, c.Name, StringComparison.Ordinal) : d;
            });
            return b;
        }

        //Writes the current state into the display's existing slots. Nothing here
        //declares anything, so it is safe to run on every sweep.
        private void FillSlotsLocked(List<IcObject> objs)
        {
            // Every slot is written on every pass, including the empty ones, so a circuit that
            // disappears leaves nothing behind.
            SetStr("PageTitle", string.IsNullOrEmpty(_label) ? "Pool" : _label);
            SetStr("SetpointFormat", "%s\u00b0" + _unit);
            // BuildStatus never returns empty or "Connecting...", so after the first Update this
            // always reads "Connected".
            SetStr("ConnLabel", _statusBase.Length > 0 && _statusBase != "Connecting..." ? "Connected" : "Connecting...");
            SetStr("ResultLabel", _lastResult == "ok" ? "" : _lastResult);

            var heaters = Of(objs, "HEATER");
            var bodies = OrderedBodies(objs);

            // Only the first two ordered bodies get slots; any third body is not shown on the
            // slot-bound page.
            for (int slot = 0; slot < Bodies; slot++)
            {
                int s = slot + 1;
                IcObject body = slot < bodies.Count ? bodies[slot] : null;
                _bodyObj[slot] = body != null ? body.Name : null;
                // The heater map is cleared before refilling, so a button cannot keep a heater
                // left over from the last sweep.
                for (int i = 0; i < HeaterButtons; i++) _heaterObj[slot, i] = null;

                SetBool("BodyVisible" + s, body != null);
                if (body == null)
                {
                    SetBool("HeaterVisible" + s, false);
                    SetBool("SetpointVisible" + s, false);
                    // Hiding the group leaves the old name and temperature text in place; they are
                    // not visible while the body is missing.
                    for (int i = 1; i <= HeaterButtons; i++) SetBool("HeaterBtnVisible" + s + "_" + i, false);
                    continue;
                }

                bool on = body.IsOn;
                // A body that is off shows its last temperature, and falls back to TEMP if that
                // reads "--".
                string temp = on ? Deg(body.Get("TEMP")) : Deg(body.Get("LSTTMP"));
                if (temp == "--") temp = Deg(body.Get("TEMP"));

                SetStr("BodyName" + s, body.DisplayName);
                SetBool("BodyOn" + s, on);
                SetStr("BodyTempTitle" + s, on ? "Current Temperature" : "Last Temperature");
                SetStr("BodyTempLabel" + s, temp);

                var wh = HeatersFor(heaters, body.Name);
                string cur = body.Get("HEATER");
                // Empty and "00000" both mean no heater, and either turns the heat toggle off.
                bool active = cur.Length > 0 && cur != "00000";
                string curName = "OFF";
                for (int i = 0; i < HeaterButtons; i++)
                {
                    bool has = i < wh.Count;
                    if (has) _heaterObj[slot, i] = wh[i].Name;
                    SetBool("HeaterBtnVisible" + s + "_" + (i + 1), has);
                    SetStr("HeaterBtnLabel" + s + "_" + (i + 1), has ? wh[i].DisplayName : "");
                    // curName stays "OFF" when the active heater is not among this body's first
                    // five buttons.
                    if (has && wh[i].Name == cur) curName = wh[i].DisplayName;
                }

                // Only an active heater is remembered, so turning the heater off leaves the
                // previous choice ready for the toggle.
                if (active) _lastHeater[slot] = cur;
                SetBool("HeaterVisible" + s, wh.Count > 0);
                SetBool("HeaterToggle" + s, active);
                SetStr("HeaterSecondary" + s, active ? curName : "OFF");

                int sp;
                bool has_sp = int.TryParse(body.Get("LOTMP"), out sp);
                SetBool("SetpointVisible" + s, has_sp);
                // This clamp uses the range the slot was declared with, not the unit limits that
                // OnSetpoint applies.
                if (has_sp) SetInt("Setpoint" + s, Math.Max(4, Math.Min(104, sp)));
            }

            string air = AirTemp(objs);
            SetBool("AirVisible", air != null);
            // When no air reading exists, the old label text stays but is hidden.
            if (air != null) SetStr("AirLabel", air);

            //Ordinary circuits, then feature circuits, each in its own slot set
            var circuits = VisibleCircuits(objs, false);
            // Extra circuits beyond the slot count are dropped, and missing ones leave hidden
            // slots bound to null.
            for (int s = 0; s < CircuitSlots; s++)
            {
                bool has = s < circuits.Count;
                _circuitObj[s] = has ? circuits[s].Name : null;
                SetBool("CircuitVisible" + (s + 1), has);
                SetStr("CircuitName" + (s + 1), has ? circuits[s].DisplayName : "");
                SetBool("CircuitOn" + (s + 1), has && circuits[s].IsOn);
                SetStr("CircuitStatus" + (s + 1), has && circuits[s].IsOn ? "On" : "Off");
            }

            var features = VisibleCircuits(objs, true);
            for (int s = 0; s < FeatureSlots; s++)
            {
                bool has = s < features.Count;
                _featureObj[s] = has ? features[s].Name : null;
                SetBool("FeatureVisible" + (s + 1), has);
                SetStr("FeatureName" + (s + 1), has ? features[s].DisplayName : "");
                SetBool("FeatureOn" + (s + 1), has && features[s].IsOn);
                SetStr("FeatureStatus" + (s + 1), has && features[s].IsOn ? "On" : "Off");
            }

            //Light colour buttons, one per circuit that can set its colour
            var lights = new List<IcObject>();
            // Colour lights come from all circuits in name order, hidden circuits included;
            // IcLights alone decides which ones qualify.
            foreach (IcObject o in Of(objs, "CIRCUIT"))
                if (IcLights.IsLight(o) && IcLights.IsColor(o)) lights.Add(o);

            SetBool("ColorNavVisible", lights.Count > 0);
            for (int s = 0; s < ColorSlots; s++)
            {
                bool has = s < lights.Count;
                _colorObj[s] = has ? lights[s].Name : null;
                SetBool("ColorVisible" + (s + 1), has);
                if (has)
                {
                    // The colour name is looked up from the circuit's USE value and added after a
                    // dash when known. Example: "Pool Light - Blue".
                    string c = IcLights.NameFor(lights[s].Get("USE"));
                    SetStr("ColorName" + (s + 1), lights[s].DisplayName + (c != null ? " - " + c : ""));
                }
                else SetStr("ColorName" + (s + 1), "");
            }

            //Pumps, chemistry, heaters and sensors have no controls on the page,
            //so they carry a name and a figure rather than a command
            var system = new List<string[]>();

            // A reading of "0" or an empty one is left out, and a pump with no readings shows
            // "Off".
            foreach (IcObject p in Of(objs, "PUMP"))
            {
                var bits = new List<string>();
                if (p.Get("RPM").Length > 0 && p.Get("RPM") != "0") bits.Add(p.Get("RPM") + " RPM");
                if (p.Get("PWR").Length > 0 && p.Get("PWR") != "0") bits.Add(p.Get("PWR") + " W");
                if (p.Get("GPM").Length > 0 && p.Get("GPM") != "0") bits.Add(p.Get("GPM") + " GPM");
                system.Add(new string[] { p.DisplayName, bits.Count > 0 ? string.Join(", ", bits.ToArray()) : "Off" });
            }
            foreach (IcObject h in heaters)
            {
                // When READY is reported, it decides the line: "ON" gives Ready and anything else
                // Not ready. Otherwise the heater's on state is used.
                system.Add(new string[] { h.DisplayName, h.Get("READY").Length > 0
                    ? (h.Get("READY") == "ON" ? "Ready" : "Not ready") : (h.IsOn ? "On" : "Off") });
            }
            foreach (IcObject o in Of(objs, "SENSE"))
            {
                string t = Deg(o.Get("PROBE"));
                if (t != "--") system.Add(new string[] { o.DisplayName, t });
            }
            // A chemistry object with no pH, ORP or salt reading adds no line.
            foreach (IcObject o in Of(objs, "CHEM"))
            {
                var bits = new List<string>();
                if (o.Get("PHVAL").Length > 0) bits.Add("pH " + o.Get("PHVAL"));
                if (o.Get("ORPVAL").Length > 0) bits.Add("ORP " + o.Get("ORPVAL"));
                if (o.Get("SALT").Length > 0) bits.Add("Salt " + o.Get("SALT") + " ppm");
                if (bits.Count > 0) system.Add(new string[] { o.DisplayName, string.Join(", ", bits.ToArray()) });
            }

            // Lines follow a fixed type order: pumps, heaters, sensors, then chemistry. Only the
            // first twelve are shown.
            for (int s = 0; s < SystemSlots; s++)
            {
                bool has = s < system.Count;
                SetBool("SysVisible" + (s + 1), has);
                SetStr("SysTitle" + (s + 1), has ? system[s][0] : "");
                SetStr("SysLine" + (s + 1), has ? system[s][1] : "");
            }
        }

        /// <summary>
        /// Builds the page from fixed slot bindings alone. The text depends only on the settings
        /// and IcLights.Names(), not on the objects.
        /// </summary>
        private string BuildModernUi()
        {
            var sb = new StringBuilder();
            sb.Append(Head(""));

            //The main page: the air, the water bodies and navigation to the circuits,
            //lights, pumps and sensors. Everything is declared once in the
            //constructor, so rebuilding the page costs no slots.
            sb.Append("<layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{PageTitle}\"><controls>");
            // Bindings in braces are replaced by the panel from the declared properties, so the
            // same XML serves every sweep.
            sb.Append("<textdisplay id=\"AirDisplay\" title=\"Air Temperature\" line1label=\"{AirLabel}\" visible=\"{AirVisible}\"/>");

            //The water bodies, each with its own heater and setpoint. A body's
            //heater toggle opens a page that offers the heaters serving that body.
            for (int i = 1; i <= Bodies; i++)
            {
                // Each body slot writes a header and a control group, both hidden by BodyVisible
                // when the slot is empty.
                sb.Append("<subheader id=\"BodyHdr" + i + "\" label=\"{BodyName" + i + "}\" visible=\"{BodyVisible" + i + "}\"/>");
                sb.Append("<controlgroup visible=\"{BodyVisible" + i + "}\">");
                sb.Append("<toggle id=\"BodyToggleCtl" + i + "\" label=\"{BodyName" + i + "}\" value=\"{BodyOn" + i + "}\" enabled=\"{EnableControls}\"/>");
                sb.Append("<textdisplay id=\"BodyTempCtl" + i + "\" title=\"{BodyTempTitle" + i + "}\" line1label=\"{BodyTempLabel" + i + "}\"/>");
                // The heat toggle both sends a value through its handler and navigates to that
                // body's heater page.
                sb.Append("<toggle id=\"HeaterToggleCtl" + i + "\" label=\"Heat Mode\" value=\"{HeaterToggle" + i + "}\" secondarylabel=\"{HeaterSecondary" + i + "}\" ");
                sb.Append("navigation=\"show:HeaterLayout" + i + "\" visible=\"{HeaterVisible" + i + "}\" enabled=\"{EnableControls}\"/>");
                sb.Append("<raiselowerwithtext id=\"SetpointCtl" + i + "\" label=\"Heat Setpoint\" value=\"{Setpoint" + i + "}\" valueformat=\"{SetpointFormat}\" ");
                sb.Append("visible=\"{SetpointVisible" + i + "}\" enabled=\"{EnableControls}\"/>");
                sb.Append("</controlgroup>");
            }

            //One navigation button per group, each opening its own page.
            sb.Append("<subheader id=\"CircuitsHdr\" label=\"Circuits\"/>");
            // Colour navigation hides itself when no light qualifies; the other three buttons are
            // always present.
            sb.Append("<controlgroup>");
            sb.Append("<button id=\"CircuitsNav\" label=\"Circuits\" icon=\"#icQuickAction\" action=\"command:noop\" navigation=\"show:CircuitsLayout\"/>");
            sb.Append("<button id=\"FeaturesNav\" label=\"Feature Circuits\" icon=\"#icQuickAction\" action=\"command:noop\" navigation=\"show:FeaturesLayout\"/>");
            sb.Append("<button id=\"ColorNav\" label=\"Light Colours\" icon=\"#icQuickAction\" action=\"command:noop\" navigation=\"show:ColorsLayout\" visible=\"{ColorNavVisible}\"/>");
            sb.Append("<button id=\"SystemNav\" label=\"Pumps and Sensors\" icon=\"#icQuickAction\" action=\"command:noop\" navigation=\"show:SystemLayout\"/>");
            sb.Append("</controlgroup>");
            sb.Append("<textdisplay id=\"ResultDisplay\" title=\"Status\" line1label=\"{ConnLabel}\" line2label=\"{ResultLabel}\"/>");
            sb.Append("</controls></layout>");

            // One heater page per body slot. Every button goes back after it runs, and the Off
            // button uses command Heater0.
            for (int bi = 1; bi <= Bodies; bi++)
            {
                sb.Append("<layout id=\"HeaterLayout" + bi + "\" isdefaultlayout=\"#false\" title=\"Heater\"><controls>");
                sb.Append("<button id=\"Body" + bi + "HeaterBtn0\" label=\"Off\" action=\"command:Body" + bi + "Heater0\" navigation=\"back\"/>");
                for (int i = 1; i <= HeaterButtons; i++)
                {
                    sb.Append("<button id=\"Body" + bi + "HeaterBtn" + i + "\" label=\"{HeaterBtnLabel" + bi + "_" + i + "}\" ");
                    sb.Append("action=\"command:Body" + bi + "Heater" + i + "\" navigation=\"back\" visible=\"{HeaterBtnVisible" + bi + "_" + i + "}\"/>");
                }
                sb.Append("</controls></layout>");
            }

            // Toggles bind both their value and their label to slots, so no command ids appear
            // here.
            sb.Append("<layout id=\"CircuitsLayout\" isdefaultlayout=\"#false\" title=\"Circuits\"><controls>");
            for (int i = 1; i <= CircuitSlots; i++)
            {
                sb.Append("<toggle id=\"CircuitToggle" + i + "\" label=\"{CircuitName" + i + "}\" secondarylabel=\"{CircuitStatus" + i + "}\" ");
                sb.Append("value=\"{CircuitOn" + i + "}\" visible=\"{CircuitVisible" + i + "}\" enabled=\"{EnableControls}\"/>");
            }
            sb.Append("</controls></layout>");

            sb.Append("<layout id=\"FeaturesLayout\" isdefaultlayout=\"#false\" title=\"Feature Circuits\"><controls>");
            for (int i = 1; i <= FeatureSlots; i++)
            {
                sb.Append("<toggle id=\"FeatureToggle" + i + "\" label=\"{FeatureName" + i + "}\" secondarylabel=\"{FeatureStatus" + i + "}\" ");
                sb.Append("value=\"{FeatureOn" + i + "}\" visible=\"{FeatureVisible" + i + "}\" enabled=\"{EnableControls}\"/>");
            }
            sb.Append("</controls></layout>");

            sb.Append("<layout id=\"ColorsLayout\" isdefaultlayout=\"#false\" title=\"Light Colours\"><controls>");
            for (int s = 1; s <= ColorSlots; s++)
            {
                sb.Append("<button id=\"ColorPick" + s + "\" label=\"{ColorName" + s + "}\" icon=\"#icQuickAction\" ");
                sb.Append("action=\"command:noop\" navigation=\"show:ColorFx" + s + "\" visible=\"{ColorVisible" + s + "}\"/>");
            }
            sb.Append("</controls></layout>");

            // Colour names are escaped because they are written straight into labels, unlike the
            // slot bindings.
            var names = IcLights.Names();
            for (int s = 1; s <= ColorSlots; s++)
            {
                sb.Append("<layout id=\"ColorFx" + s + "\" isdefaultlayout=\"#false\" title=\"Colour\"><controls>");
                for (int k = 1; k <= names.Count; k++)
                {
                    sb.Append("<button id=\"ColorBtn" + s + "_" + k + "\" label=\"" + X(names[k - 1]) + "\" ");
                    sb.Append("action=\"command:Color" + s + "_" + k + "\" navigation=\"back\"/>");
                }
                sb.Append("</controls></layout>");
            }

            // System lines are read-only text displays with no actions.
            sb.Append("<layout id=\"SystemLayout\" isdefaultlayout=\"#false\" title=\"Pumps and Sensors\"><controls>");
            for (int i = 1; i <= SystemSlots; i++)
                sb.Append("<textdisplay id=\"SysDisplay" + i + "\" title=\"{SysTitle" + i + "}\" line1label=\"{SysLine" + i + "}\" visible=\"{SysVisible" + i + "}\"/>");
            sb.Append("</controls></layout>");

            // Closes the layouts and uidefinition elements opened in Head.
            sb.Append("</layouts></uidefinition>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the XML header, version, tile element and opening layouts tag. The caller must
        /// add the layouts and then "&lt;/layouts&gt;&lt;/uidefinition&gt;".
        /// </summary>
        private string Head(string firstLayoutTitle)
        {
            //Version 1.0 pages expand into a flat list of buttons; version 3.0 pages
            //become a real touch screen page.
            string ver = _classic ? "1.0" : "3.0";
            // With no custom icon, the tile binds to the mainIcon property, so icon changes reach
            // it without a page rebuild.
            string icon = string.IsNullOrEmpty(_customIcon) ? "{mainIcon}" : _customIcon;
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\"><version ver=\"" + ver + "\"/><tile icon=\"" + icon + "\" status=\"{mainStatus}\" navigation=\"show:MainPage\" showinhomepage=\"#" + (_showHome ? "true" : "false") + "\" showinroompage=\"#" + (_showRoom ? "true" : "false") + "\"/><layouts>";
        }

        /// <summary>
        /// Shown from construction until the first rebuild. Its title binds to mainTitle.
        /// </summary>
        private string BuildPlaceholderUi()
        {
            return Head("")
                + "<layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\"><controls>"
                + "<subheader id=\"hdrWait\" label=\"Waiting for the IntelliCenter...\"/></controls></layout>"
                + "</layouts></uidefinition>";
        }

        /// <summary>
        /// Escapes the label but not the id, so ids must already be plain, as Id makes them.
        /// </summary>
        private static string Sub(string id, string label)
        {
            return "<subheader id=\"" + id + "\" label=\"" + X(label) + "\"/>";
        }

        /// <summary>
        /// A null icon leaves the attribute out.
        /// </summary>
        private static string Btn(string id, string label, string command, string icon)
        {
            return "<button id=\"" + id + "\" label=\"" + X(label) + "\" action=\"command:" + command + "\""
                + (icon != null ? " icon=\"" + icon + "\"" : "") + "/>";
        }

        /// <summary>
        /// The button runs the noop command and then shows the named layout.
        /// </summary>
        private static string Nav(string id, string label, string layout)
        {
            return "<button id=\"" + id + "\" label=\"" + X(label) + "\" action=\"command:noop\" navigation=\"show:" + layout + "\"/>";
        }

        //A heater names the bodies it serves in its BODY parameter. One that names
        //none serves all of them.
        private static List<IcObject> HeatersFor(List<IcObject> heaters, string bodyName)
        {
            // Example: BODY "B1101 B1202" serves both of those bodies, and an empty BODY serves
            // every body. Names are matched exactly.
            var r = new List<IcObject>();
            foreach (IcObject h in heaters)
            {
                string[] ns = h.Get("BODY").Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (ns.Length == 0 || Array.IndexOf(ns, bodyName) >= 0) r.Add(h);
            }
            return r;
        }

        /// <summary>
        /// Empty and "00000" give "Off". An unknown heater shows its raw object name.
        /// </summary>
        private string HeaterName(List<IcObject> objs, string heaterObj)
        {
            if (string.IsNullOrEmpty(heaterObj) || heaterObj == "00000") return "Off";
            foreach (IcObject o in objs)
                if (o.Name == heaterObj && o.Type == "HEATER") return o.DisplayName;
            return heaterObj;
        }
        /// <summary>
        /// The classic page needs the live objects; the slot-bound page does not use them.
        /// </summary>
        private string BuildUi(List<IcObject> objs)
        {
            if (!_classic) return BuildModernUi();
            return BuildClassicUi(objs);
        }

        /// <summary>
        /// Builds a page whose text carries live values, so it is rebuilt and usually re-sent on
        /// every sweep. Its buttons use the per-object commands from RegisterCommands.
        /// </summary>
        private string BuildClassicUi(List<IcObject> objs)
        {
            var bodies = Of(objs, "BODY");
            var heaters = Of(objs, "HEATER");
            var circuits = VisibleCircuits(objs, false);
            var features = VisibleCircuits(objs, true);

            var main = new StringBuilder();

            //Optional label at the top of the page
            if (!string.IsNullOrEmpty(_label)) main.Append(Sub("hdrLabel", _label));

            //Air temperature, when a sensor reports it
            string air = AirTemp(objs);
            // The air line appears only when AirTemp found a positive reading.
            if (air != null) main.Append(Sub("hdrAir", "Air temperature: " + air));

            // bn counts bodies in name order to make header and group ids unique. Heater pages and
            // commands use the body's Id instead.
            int bn = 0;
            foreach (IcObject b in bodies)
            {
                bn++;
                string ch = Id(b.Name);
                string h = b.Get("HEATER");
                string hn = HeaterName(objs, h);
                // Any HTMODE other than empty or "0" is shown as heating.
                bool heating = b.Get("HTMODE").Length > 0 && b.Get("HTMODE") != "0";

                main.Append(Sub("hdrB" + bn, b.DisplayName + ": " + (b.IsOn ? "ON" : "OFF") + "   Water " + BodyTemp(b)));
                main.Append(Sub("hdrBs" + bn, "Heat setpoint " + Deg(b.Get("LOTMP")) + "   Heater: " + hn + (heating ? " (heating)" : "")));

                main.Append("<buttongroup id=\"bgB" + bn + "\">");
                main.Append(Btn("bOn" + bn, "On", "b_" + ch + "_on", "icPowerOn"));
                main.Append(Btn("bOff" + bn, "Off", "b_" + ch + "_off", "icPowerOff"));
                main.Append("</buttongroup>");

                main.Append("<buttongroup id=\"bgS" + bn + "\">");
                main.Append(Btn("bDn" + bn, "Setpoint -1", "b_" + ch + "_dn", null));
                main.Append(Btn("bUp" + bn, "Setpoint +1", "b_" + ch + "_up", null));
                main.Append("</buttongroup>");

                // Bodies with no serving heater get a note instead of a link, so no link points to
                // a page without choices.
                if (HeatersFor(heaters, b.Name).Count > 0) main.Append(Nav("bHeat" + bn, "Heater options", "Heat_" + ch));
                else main.Append(Sub("hdrNoHeat" + bn, "No heater is configured for " + b.DisplayName));
            }

            // The circuits link is always written, and its page shows "Nothing to show" when the
            // list is empty.
            main.Append(Nav("navCircuits", "Circuits (" + circuits.Count + ")", "CircuitsPage"));
            if (features.Count > 0) main.Append(Nav("navFeatures", "Features (" + features.Count + ")", "FeaturesPage"));
            main.Append(Nav("navSystem", "Pumps, chemistry and sensors", "SystemPage"));

            var sb = new StringBuilder();
            sb.Append(Head(""));
            sb.Append("<layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\"><controls>")
              .Append(main).Append("</controls></layout>");

            sb.Append(ListLayout("CircuitsPage", "Circuits", circuits));
            if (features.Count > 0) sb.Append(ListLayout("FeaturesPage", "Features", features));

            //One heater-selection page per body: the heater to use for it.
            foreach (IcObject b in bodies)
            {
                // This id must match the one used for the Heat_ link above and for the h_ commands
                // in RegisterCommands.
                string ch = Id(b.Name);
                string cur = b.Get("HEATER");
                sb.Append("<layout id=\"Heat_" + ch + "\" title=\"" + X(b.DisplayName) + " Heater\"><controls>");
                sb.Append(Sub("hdrH_" + ch, "Selected: " + HeaterName(objs, cur)));
                // Off is marked selected for both an empty HEATER and "00000", the same rule
                // HeaterName uses.
                sb.Append(Btn("hOff_" + ch, "Heater Off" + (string.IsNullOrEmpty(cur) || cur == "00000" ? "  [selected]" : ""),
                    "h_" + ch + "_off", "icPowerOff"));
                foreach (IcObject h in HeatersFor(heaters, b.Name))
                {
                    bool sel = h.Name == cur;
                    sb.Append(Btn("h_" + ch + "_" + Id(h.Name), h.DisplayName + (sel ? "  [selected]" : ""),
                        "h_" + ch + "_" + Id(h.Name), "icPowerOn"));
                }
                sb.Append("</controls></layout>");
            }

            //Pumps, chemistry and sensors, which have no controls of their own
            var system = new StringBuilder();
            // sn runs on across all four types, so every system line gets a distinct id.
            int sn = 0;
            foreach (IcObject p in Of(objs, "PUMP"))
            {
                sn++;
                var bits = new List<string>();
                if (p.Get("RPM").Length > 0) bits.Add(p.Get("RPM") + " RPM");
                if (p.Get("PWR").Length > 0) bits.Add(p.Get("PWR") + " W");
                if (p.Get("GPM").Length > 0 && p.Get("GPM") != "0") bits.Add(p.Get("GPM") + " GPM");
                system.Append(Sub("sysP" + sn, p.DisplayName + ": " + (bits.Count > 0 ? string.Join(", ", bits.ToArray()) : (p.IsOn ? "running" : "off"))));
            }
            foreach (IcObject c in Of(objs, "CHEM"))
            {
                sn++;
                var bits = new List<string>();
                if (c.Get("PHVAL").Length > 0) bits.Add("pH " + c.Get("PHVAL"));
                if (c.Get("ORPVAL").Length > 0) bits.Add("ORP " + c.Get("ORPVAL"));
                if (c.Get("SALT").Length > 0) bits.Add("Salt " + c.Get("SALT") + " ppm");
                if (bits.Count > 0) system.Append(Sub("sysC" + sn, c.DisplayName + ": " + string.Join(", ", bits.ToArray())));
            }
            foreach (IcObject h in heaters)
            {
                sn++;
                system.Append(Sub("sysH" + sn, h.DisplayName + ": " + (h.Get("READY").Length > 0
                    ? "ready " + h.Get("READY").ToLowerInvariant() : (h.IsOn ? "on" : "off"))));
            }
            foreach (IcObject o in Of(objs, "SENSE"))
            {
                sn++;
                string t = Deg(o.Get("PROBE"));
                if (t != "--") system.Append(Sub("sysS" + sn, o.DisplayName + ": " + t));
            }
            // An empty system page gets one placeholder line instead of no controls.
            if (system.Length == 0) system.Append(Sub("sysNone", "Nothing reported yet"));

            sb.Append("<layout id=\"SystemPage\" title=\"Pumps, chemistry and sensors\"><controls>")
              .Append(system).Append("</controls></layout>");

            sb.Append("</layouts></uidefinition>");
            return sb.ToString();
        }

        /// <summary>
        /// Each item becomes a button bound to its c_ toggle command. The icon and suffix show its
        /// state as of this build.
        /// </summary>
        private string ListLayout(string layoutId, string title, List<IcObject> items)
        {
            var b = new StringBuilder();
            b.Append("<layout id=\"").Append(layoutId).Append("\" title=\"").Append(X(title)).Append("\"><controls>");
            if (items.Count == 0) b.Append(Sub("none_" + layoutId, "Nothing to show"));
            foreach (IcObject o in items)
            {
                string ch = Id(o.Name);
                b.Append(Btn("c_" + ch, o.DisplayName + (o.IsOn ? "  -  ON" : "  -  OFF"),
                    "c_" + ch, o.IsOn ? "icPowerOn" : "icPowerOff"));
            }
            b.Append("</controls></layout>");
            return b.ToString();
        }
    }
}
