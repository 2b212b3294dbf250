// Stand-in for Crestron Home (not the real host): creates the driver through its EntryPoint as
// the host does, then reads commands from standard input, one a line:
//   set KEY VALUE                          records a root setting; nothing is sent yet
//   save | cancel | setvalue               sends the recorded settings as Save, Cancel or SetValue
//   devices                                platform:managedDevices
//   show ID [PROPERTY]                     an entity's properties, or one of them in full
//   run ID COMMAND [VALUE | NAME=VALUE ...]  a command; a lone VALUE is its "value" argument
//   tile KEY VALUE | apply | revert        the tile's own settings
//   quit
// Every property change the driver notifies is printed as ID PROPERTY = VALUE.
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

DispatchingDeviceController driver = (DispatchingDeviceController)new TorvaNex.EntryPoint()
    .CreateDriverControllerInstance(new DriverControllerCreationArgs { DeviceModel = "IntelliCenter" });
driver.PropertyChanged += (id, property, value) => Console.WriteLine(id + " " + property + " = " + Short(value.ToString()));
Dictionary<string, DriverEntityValue?> rootValues = new Dictionary<string, DriverEntityValue?>();
Dictionary<string, DriverEntityValue?> tileValues = new Dictionary<string, DriverEntityValue?>();
Console.WriteLine("Driver loaded. Commands: set, save, cancel, setvalue, devices, show, run, tile, apply, revert, quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    string rest = w.Length > 2 ? w[2] : "";
    switch (w[0])
    {
        case "set" when w.Length > 1:
            rootValues[w[1]] = Typed(driver.Root.ConfigurationController, w[1], rest);
            break;
        case "save": Apply(driver.Root.ConfigurationController, Action.Save, rootValues); rootValues.Clear(); break;
        case "cancel": Apply(driver.Root.ConfigurationController, Action.Cancel, rootValues); rootValues.Clear(); break;
        case "setvalue": Apply(driver.Root.ConfigurationController, Action.SetValue, rootValues); rootValues.Clear(); break;
        case "devices":
            driver.Root.Entity.TryGetPropertyValue("platform:managedDevices", out DriverEntityValue devices);
            if (devices.TryGetValue(out IDictionary<string, DriverEntityValue> map))
                foreach (KeyValuePair<string, DriverEntityValue> d in map)
                {
                    IDictionary<string, DriverEntityValue> f = d.Value.GetValue<IDictionary<string, DriverEntityValue>>();
                    Console.WriteLine(d.Key + "  " + f["Category"] + "  " + f["Name"] + "  " + f["Model"]);
                }
            break;
        case "show" when w.Length > 1:
            ReflectedAttributeDriverEntity e = Entity(w[1]);
            if (e == null) break;
            if (w.Length > 2) Console.WriteLine(e.TryGetPropertyValue(rest, out DriverEntityValue v) ? v.ToString() : "no property " + rest);
            else foreach (string p in e.PropertyIds) { e.TryGetPropertyValue(p, out DriverEntityValue pv); Console.WriteLine(p + " = " + Short(pv.ToString())); }
            break;
        case "run" when w.Length > 2:
            string[] c = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, DriverEntityValue> commandArgs = new Dictionary<string, DriverEntityValue>();
            string argText = c.Length > 1 ? c[1] : "";
            if (argText.Contains('='))
                foreach (string a in argText.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    commandArgs[a.Split('=', 2)[0]] = new DriverEntityValue(a.Split('=', 2).ElementAtOrDefault(1) ?? "");
            else if (argText.Length > 0) commandArgs["value"] = new DriverEntityValue(argText);
            DriverEntityCommandResult? result = Entity(w[1])?.ExecuteCommand(c[0], commandArgs);
            Console.WriteLine(result == null ? "no command " + c[0] : c[0] + ": " + result);
            break;
        case "tile" when w.Length > 1:
            tileValues[w[1]] = Typed(driver.Find("ic_pool")?.ConfigurationController, w[1], rest);
            break;
        case "apply":
        case "revert":
            Apply(driver.Find("ic_pool")?.ConfigurationController, w[0] == "apply" ? Action.Apply : Action.Revert, tileValues);
            tileValues.Clear();
            break;
        case "quit": driver.Dispose(); return;
        default: Console.WriteLine("unknown command: " + line); break;
    }
}
driver.Dispose();

ReflectedAttributeDriverEntity Entity(string id)
{
    ConfigurableDriverEntity found = driver.Find(id);
    if (found == null) Console.WriteLine("no entity " + id);
    return found?.Entity;
}

// The value typed as the settings item says: Number as a whole number, Boolean as true/false.
DriverEntityValue? Typed(DataDrivenConfigurationController config, string key, string text)
{
    ConfigurationItemDefinition item = config?.Args.Steps.Items.FirstOrDefault(i => i.Id == key);
    if (item == null) { Console.WriteLine("no setting " + key); return null; }
    if (item.ValueType == "Number") return new DriverEntityValue(long.Parse(text));
    if (item.ValueType == "Boolean") return new DriverEntityValue(bool.Parse(text));
    return new DriverEntityValue(text);
}

void Apply(DataDrivenConfigurationController config, Action action, Dictionary<string, DriverEntityValue?> values)
{
    if (config == null) { Console.WriteLine("no settings here yet"); return; }
    ConfigurationItemErrors errors = config.Apply(action, config.Args.Steps.FirstStep, new Dictionary<string, DriverEntityValue?>(values));
    if (errors == null) Console.WriteLine(action + ": ok");
    else Console.WriteLine(action + ": " + errors.Message + " (" + string.Join(", ", errors.ItemErrors.Keys) + ")");
}

static string Short(string s) => s.Length <= 100 ? s : s.Substring(0, 80) + "... (" + s.Length + " chars)";
