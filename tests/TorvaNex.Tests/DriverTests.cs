/*
 * Drives the driver end to end through a Rig that hosts it and serves a controller device from a
 * data file on a local port. DriverJobTests checks each job a user sees: loading and saving
 * settings, the connect reads, pushes, the published devices, the page slots, and commands for
 * bodies, setpoints, heaters, circuits and lights. DriverRuleTests checks limits and failure
 * paths. Most tests call Connect first, then Run a command and poll with Until, because the
 * driver's updates arrive asynchronously.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using CyteVo.Licensing;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace TorvaNex.Tests;

/// <summary>One test a driver job, run as the host runs the driver.</summary>
public class DriverJobTests
{
    [Fact]
    public void Load_offers_the_settings_of_the_driver_resource()
    {
        using Rig r = new Rig();
        // The settings must appear in exactly this order, with host and port first, so adding or
        // reordering a setting in the driver resource breaks this assertion.
        Assert.Equal(new[] { "_Host_", "_Port_", "TempUnit", "PollSeconds", "DebugLog", "DeviceCategory", "LightMode" },
            r.Driver.Root.ConfigurationController.Args.Steps.Items.Select(i => i.Id));
        // Later tests read the device list through this root property with r.Value("$root", ...),
        // so the root entity must expose it.
        Assert.Contains("platform:managedDevices", r.Driver.Root.Entity.PropertyIds);
    }

    [Fact]
    public void Save_connects_and_cancel_of_the_address_stops_and_clears()
    {
        using Rig r = new Rig();
        // Settings returns null when the action succeeds. Numeric settings are always passed as
        // long in these tests.
        Assert.Null(r.Settings(Save, ("_Host_", "127.0.0.1"), ("_Port_", (long)r.Port)));
        // The light device is published only after the connect reads finish, so waiting for it
        // shows the connection is complete.
        Rig.Until(() => r.Driver.Find("ic_light_C0003") != null);
        // Cancel is sent with the host alone. It is expected to remove the tile and leave the
        // device list as an empty object.
        Assert.Null(r.Settings(Cancel, ("_Host_", "127.0.0.1")));
        Assert.Null(r.Driver.Find("ic_pool"));
        Assert.Equal("{}", r.Value("$root", "platform:managedDevices"));
    }

    [Fact]
    public void Connect_reads_six_types_and_publishes_the_tile_and_lights()
    {
        using Rig r = new Rig().Connect();
        Assert.Equal("Connected", r.Value("ic_pool", "ConnLabel"));
        // The connect makes one read per object type. Other tests count in rounds of six, so 12
        // means one full refresh after the connect.
        Assert.Equal(6, r.Requests("GetParamList"));
        string devices = r.Value("$root", "platform:managedDevices");
        // Each entry in the device list has the form "id: {Category: ..., Name: ..., Manufacturer:
        // ..., Model: ...", with the tile first and one entry per light.
        Assert.Contains("ic_pool: {Category: Pool, Name: Pool, Manufacturer: Pentair, Model: IntelliCenter", devices);
        Assert.Contains("ic_light_C0003: {Category: Light, Name: Pool Light, Manufacturer: Pentair, Model: IntelliBrite", devices);
        Assert.Contains("ic_light_C0004: {Category: Light, Name: Spa Light, Manufacturer: Pentair, Model: GloBrite", devices);
        // The status line joins pool, spa and air temperatures with middle dots. A body's on or
        // off state follows its temperature.
        Assert.Equal("Pool 78\u00b0F off \u00b7 Spa 80\u00b0F off \u00b7 Air 75\u00b0F", r.Value("ic_pool", "mainStatus"));
    }

    [Fact]
    public void Live_state_follows_pushes_and_a_command_brings_a_refresh()
    {
        using Rig r = new Rig().Connect();
        // SetElsewhere changes the device state from outside the driver, so the driver can learn
        // of it only through a push. Circuit slot 3 is bound to C0005.
        r.SetElsewhere("C0005", "STATUS", "ON");
        Rig.Until(() => r.Value("ic_pool", "CircuitStatus3") == "On");
        // The count is still six, which shows that the push updated the slot without a re-read.
        Assert.Equal(6, r.Requests("GetParamList"));
        // A command brings a full refresh, so the count reaches 12 within the 4000 ms wait.
        r.Run("ic_pool", "c_C0007");
        Rig.Until(() => r.Requests("GetParamList") == 12, 4000);
    }

    [Fact]
    public void Modern_page_slots_show_the_pool()
    {
        using Rig r = new Rig().Connect();
        string ui = r.Value("ic_pool", "extension:uiDefinition");
        // Version 3.0 marks the modern page, whose controls bind to slot names in braces.
        Assert.Contains("<version ver=\"3.0\"/>", ui);
        Assert.Contains("value=\"{Setpoint1}\"", ui);
        Dictionary<string, string> slots = new Dictionary<string, string>
        {
            ["BodyName1"] = "Pool", ["BodyName2"] = "Spa", ["BodyTempLabel1"] = "78\u00b0F", ["Setpoint1"] = "82",
            ["HeaterBtnLabel1_1"] = "Gas Heater", ["HeaterBtnVisible1_2"] = "false", ["HeaterBtnLabel2_2"] = "Solar",
            ["CircuitName3"] = "Cleaner", ["FeatureName1"] = "Waterfall", ["ColorName1"] = "Pool Light - White",
            ["AirLabel"] = "75\u00b0F", ["SysLine1"] = "2400 RPM, 850 W, 60 GPM", ["SysLine5"] = "pH 7.4, ORP 700, Salt 3200 ppm",
        };
        // The key is prefixed to both sides so that a failing assertion names the slot that
        // differs.
        foreach (KeyValuePair<string, string> s in slots) Assert.Equal(s.Key + "=" + s.Value, s.Key + "=" + r.Value("ic_pool", s.Key));
    }

    [Fact]
    public void Tile_settings_give_the_classic_page()
    {
        using Rig r = new Rig().Connect();
        // These settings go to the tile's own configuration controller, not the driver root.
        // ClassicStyle switches the page to version 1.0.
        Assert.Null(Rig.Apply(r.Driver.Find("ic_pool").ConfigurationController, Apply, ("ClassicStyle", true),
            ("TileLabel", "Back Yard"), ("TileIcon", "icPool"), ("ShowInHome", true), ("ShowInRoom", false)));
        string ui = r.Value("ic_pool", "extension:uiDefinition");
        Assert.Contains("<version ver=\"1.0\"/><tile icon=\"icPool\"", ui);
        // The classic page writes the home and room flags as "#true" and "#false".
        Assert.Contains("showinhomepage=\"#true\" showinroompage=\"#false\"", ui);
        Assert.Contains("label=\"Back Yard\"", ui);
        // On the classic page, circuit buttons bind to commands of the form c_ followed by the
        // object name.
        Assert.Contains("action=\"command:c_C0005\"", ui);
        Assert.Equal("icPool", r.Value("ic_pool", "mainIcon"));
    }

    [Fact]
    public void Body_on_goes_through_the_circuit_of_its_subtype()
    {
        using Rig r = new Rig().Connect();
        // Body B1202 fills body slot 2. Turning it on is expected to set circuit C0001 to ON
        // rather than write to the body itself.
        r.Run("ic_pool", "b_B1202_on");
        Rig.Until(() => r.Value("ic_pool", "BodyOn2") == "true");
        Assert.Equal("ON", r.Device.Get("C0001", "STATUS"));
    }

    [Fact]
    public void Setpoint_raise_and_slot_reach_the_controller()
    {
        using Rig r = new Rig().Connect();
        // Setpoint1 starts at 82, so "up" is expected to give 83.
        r.Run("ic_pool", "b_B1101_up");
        Rig.Until(() => r.Value("ic_pool", "Setpoint1") == "83");
        // The slot command carries the value as a string, and it lands on the body's LOTMP
        // parameter.
        r.Run("ic_pool", "setSetpoint2", ("value", "95"));
        Rig.Until(() => r.Device.Get("B1202", "LOTMP") == "95");
    }

    [Fact]
    public void Heater_button_picks_a_heater_and_the_toggle_turns_it_off()
    {
        using Rig r = new Rig().Connect();
        // Body2Heater2 is the second heater button of body 2, labelled Solar. Pressing it writes
        // heater H0002 to the body.
        r.Run("ic_pool", "Body2Heater2");
        Rig.Until(() => r.Value("ic_pool", "HeaterSecondary2") == "Solar");
        Assert.Equal("H0002", r.Device.Get("B1202", "HEATER"));
        // Turning the toggle off writes "00000" as the body's heater.
        r.Run("ic_pool", "setHeaterToggle2", ("value", "false"));
        Rig.Until(() => r.Device.Get("B1202", "HEATER") == "00000");
    }

    [Fact]
    public void Circuit_slot_and_classic_command_toggle_circuits()
    {
        using Rig r = new Rig().Connect();
        // Two commands are queued together. Waiting on the later one's result before checking the
        // earlier one's write covers both.
        r.Run("ic_pool", "setCircuitOn3", ("value", "true"));
        r.Run("ic_pool", "c_FTR01");
        Rig.Until(() => r.Value("ic_pool", "FeatureOn1") == "true");
        Assert.Equal("ON", r.Device.Get("C0005", "STATUS"));
    }

    [Fact]
    public void Colour_on_a_light_that_is_off_switches_it_on_first()
    {
        using Rig r = new Rig().Connect();
        // The light is off, so two SetParamList messages are expected in the device log: STATUS ON
        // first, then the colour action.
        r.Run("ic_pool", "Color1_11");
        Rig.Until(() => r.Value("ic_pool", "ColorName1") == "Pool Light - Party");
        List<string> sets = r.DeviceLog.Where(l => l.StartsWith("SetParamList")).ToList();
        Assert.Contains("\"STATUS\":\"ON\"", sets[0]);
        Assert.Contains("\"ACT\":\"PARTY\"", sets[1]);
    }

    [Fact]
    public void Light_device_switches_and_follows_the_controller()
    {
        using Rig r = new Rig().Connect();
        // The same light is driven from its own device in both directions: a light command writes
        // STATUS, and an outside change sets light:isOn.
        r.Run("ic_light_C0004", "light:on");
        Rig.Until(() => r.Device.Get("C0004", "STATUS") == "ON");
        r.SetElsewhere("C0003", "STATUS", "ON");
        Rig.Until(() => r.Value("ic_light_C0003", "light:isOn") == "true");
    }

    [Fact]
    public void Extension_commands_reach_the_tile_handlers()
    {
        using Rig r = new Rig().Connect();
        // The extension commands go to the same handlers as the direct slot and command ids. Here
        // CircuitOn4 is expected to switch C0007, and pool body B1101 on is expected to switch
        // C0006.
        r.Run("ic_pool", "extension:setPropertyValue", ("propertyId", "CircuitOn4"), ("value", "true"));
        r.Run("ic_pool", "extension:doCommand", ("commandId", "b_B1101_on"));
        Rig.Until(() => r.Device.Get("C0007", "STATUS") == "ON" && r.Device.Get("C0006", "STATUS") == "ON");
    }

    [Fact]
    public void After_the_trial_nothing_is_sent_and_the_tile_says_so()
    {
        using TrialRecord ended = new TrialRecord(31);
        using Rig r = new Rig().Connect();
        // With a trial record 31 days old, the command is refused and the status line says so at
        // once. The sleep gives any send time to appear before the test checks that none was made.
        r.Run("ic_pool", "c_C0005");
        Assert.Contains("Trial ended", r.Value("ic_pool", "mainStatus"));
        Thread.Sleep(300);
        Assert.Equal(0, r.Requests("SetParamList"));
    }

    [Fact]
    public void Version_update_and_connection_problems_are_logged()
    {
        // This seeds the version record with an older version. Loading the driver is expected to
        // rewrite the first line with its own version and log the change.
        string record = "/ftp/.config/sysdata/cache/ud/1.dat";
        Directory.CreateDirectory(Path.GetDirectoryName(record));
        File.WriteAllText(record, "0.9.0.0\n0\n");
        using Rig r = new Rig();
        Assert.Equal("1.0.0.0", File.ReadAllLines(record)[0]);
        // FreePort gives a port with nothing listening, so the connection attempt fails.
        int closed = Rig.FreePort();
        r.Settings(SetValue, ("_Host_", "127.0.0.1"), ("_Port_", (long)closed));
        // ReadAll returns log lines keyed by product number, and key 1 holds this driver's lines.
        Rig.Until(() => FfLog.ReadAll(400)[1].Any(l => l.Contains("CONNECTION PROBLEM: IntelliCenter 127.0.0.1:" + closed)));
        Assert.Contains(FfLog.ReadAll(400)[1], l => l.Contains("Driver updated from version 0.9.0.0 to 1.0.0.0"));
    }
}

/// <summary>The rules and error paths the jobs rest on.</summary>
public class DriverRuleTests
{
    [Fact]
    public void Out_of_range_port_gives_6680_and_the_poll_is_held_to_5_seconds()
    {
        using Rig r = new Rig(6680).Connect(("_Port_", 70000L), ("PollSeconds", 2L));
        // After 3 seconds only the six connect reads have happened, which shows the poll was not
        // run at 2 seconds. The second round then arrives within the next 4 seconds.
        Thread.Sleep(3000);
        Assert.Equal(6, r.Requests("GetParamList"));
        Rig.Until(() => r.Requests("GetParamList") == 12, 4000);
    }

    [Fact]
    public void Save_with_a_closed_port_gives_the_error_on_port()
    {
        using Rig r = new Rig();
        // With nothing listening, Save returns an item error keyed on the port setting, and no
        // tile is created.
        Assert.Contains("_Port_", r.Settings(Save, ("_Host_", "127.0.0.1"), ("_Port_", (long)Rig.FreePort())).ItemErrors.Keys);
        Assert.Null(r.Driver.Find("ic_pool"));
    }

    [Fact]
    public void After_a_drop_it_reconnects_and_a_refused_change_reaches_the_result_line()
    {
        using Rig r = new Rig().Connect();
        string renamed = Path.GetTempFileName();
        // A copy of the data file renames C0007, so after the restart the controller refuses
        // commands for C0007.
        File.WriteAllText(renamed, File.ReadAllText(Rig.Data).Replace("\"C0007\"", "\"C0008\""));
        // Disposing the device drops the connection. The driver then has to reconnect to the new
        // device.
        r.Device.Dispose();
        r.Device = r.StartDevice(renamed);
        // The push subscription is made once at connect, so a second RequestParamList shows the
        // driver subscribed again after reconnecting.
        Rig.Until(() => r.Requests("RequestParamList") == 2);
        r.Run("ic_pool", "c_C0007");
        Rig.Until(() => r.Value("ic_pool", "ResultLabel") == "controller said 400");
        File.Delete(renamed);
    }

    [Fact]
    public void A_type_that_never_answers_still_gives_the_tile_and_the_push_subscription()
    {
        // A controller that answers the BODY read alone, and keeps the commands it gets.
        int port = Rig.FreePort();
        // Every command name the driver sends is queued here, in the order received.
        ConcurrentQueue<string> got = new ConcurrentQueue<string>();
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            // Only one connection is accepted, and each message is handled once it is read.
            WebSocket ws = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            byte[] buffer = new byte[65536];
            while (true)
            {
                WebSocketReceiveResult read = await ws.ReceiveAsync(buffer, default);
                object msg = MiniJson.Parse(Encoding.UTF8.GetString(buffer, 0, read.Count));
                got.Enqueue(MiniJson.GetString(msg, "command"));
                // Only the BODY read gets an answer. Reads of every other type stay unanswered, so
                // the driver has to carry on without them.
                if (MiniJson.GetString(msg, "condition") == "OBJTYP=BODY")
                    await ws.SendAsync(Encoding.UTF8.GetBytes("{\"messageID\":\"" + MiniJson.GetString(msg, "messageID") +
                        "\",\"response\":\"200\",\"objectList\":[{\"objnam\":\"B1101\",\"params\":{\"SUBTYP\":\"POOL\",\"SNAME\":\"Pool\"}}]}"),
                        WebSocketMessageType.Text, true, default);
            }
        });
        using Rig r = new Rig();
        r.Settings(SetValue, ("_Host_", "127.0.0.1"), ("_Port_", (long)port));
        // The 12-second wait allows for the unanswered reads before the subscription is sent.
        Rig.Until(() => got.Contains("RequestParamList"), 12000);
        Assert.NotNull(r.Driver.Find("ic_pool"));
    }

    [Fact]
    public void Setpoints_are_held_to_40_104_in_F_and_4_40_in_C()
    {
        // Each unit is paired with its upper limit: 104 for °F and 40 for °C.
        foreach ((string unit, string max) in new[] { ("F", "104"), ("C", "40") })
        {
            using Rig r = new Rig().Connect(("TempUnit", unit));
            // The classic page prints the setpoint the controller reported, which "up" starts from.
            Rig.Apply(r.Driver.Find("ic_pool").ConfigurationController, Apply, ("ClassicStyle", true));
            // 120 is above both limits, so the setpoint is expected to be held at the unit's
            // maximum.
            r.Run("ic_pool", "setSetpoint1", ("value", "120"));
            Rig.Until(() => r.Value("ic_pool", "extension:uiDefinition").Contains("Heat setpoint " + max + "\u00b0" + unit));
            r.Run("ic_pool", "b_B1101_up");
            // Raising a setpoint that is already at the maximum changes nothing and reports "at
            // limit".
            Assert.Equal("at limit", r.Value("ic_pool", "ResultLabel"));
        }
    }

    [Fact]
    public void Light_mode_0_removes_the_light_devices()
    {
        using Rig r = new Rig().Connect();
        // Setting LightMode to 0 is expected to remove the light devices at once and drop them
        // from the device list.
        Assert.Null(r.Settings(SetValue, ("LightMode", 0L)));
        Assert.Null(r.Driver.Find("ic_light_C0003"));
        Assert.DoesNotContain("ic_light", r.Value("$root", "platform:managedDevices"));
    }

    [Fact]
    public void Device_category_1_republishes_the_tile_as_other()
    {
        using Rig r = new Rig().Connect();
        // DeviceCategory 1 publishes the tile again with category Other.
        Assert.Null(r.Settings(SetValue, ("DeviceCategory", 1L)));
        Rig.Until(() => r.Value("$root", "platform:managedDevices").Contains("ic_pool: {Category: Other"));
    }
}
