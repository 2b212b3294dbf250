using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using IntelliCenterStandIn;
using TorvaNex;
using Xunit;

// The cache folders are shared, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaNex.Tests;

/// <summary>
/// The driver as the host runs it (created through EntryPoint, set up through the root's
/// settings) against the IntelliCenter stand-in on a free loopback port.
/// </summary>
sealed class Rig : IDisposable
{
    public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "intellicenter.json");
    public readonly int Port;
    public readonly ConcurrentQueue<string> DeviceLog = new ConcurrentQueue<string>();
    public readonly DispatchingDeviceController Driver;
    public Controller Device;

    public Rig(int port = 0, string data = null)
    {
        Port = port > 0 ? port : FreePort();
        Device = StartDevice(data ?? Data);
        Driver = (DispatchingDeviceController)new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
    }

    public Controller StartDevice(string data)
    {
        Controller c = new Controller(data, DeviceLog.Enqueue);
        c.Start(Port);
        return c;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Points the driver at the stand-in and waits for the tile.</summary>
    public Rig Connect(params (string, object)[] more)
    {
        Assert.Null(Settings(DataDrivenConfigurationController.ApplyConfigurationAction.SetValue,
            new (string, object)[] { ("_Host_", "127.0.0.1"), ("_Port_", (long)Port) }.Concat(more).ToArray()));
        Until(() => Value("$root", "platform:managedDevices").Contains("ic_pool"));
        return this;
    }

    public ConfigurationItemErrors Settings(DataDrivenConfigurationController.ApplyConfigurationAction action, params (string, object)[] values)
    {
        return Apply(Driver.Root.ConfigurationController, action, values);
    }

    public static ConfigurationItemErrors Apply(DataDrivenConfigurationController config,
        DataDrivenConfigurationController.ApplyConfigurationAction action, params (string, object)[] values)
    {
        Dictionary<string, DriverEntityValue?> d = new Dictionary<string, DriverEntityValue?>();
        foreach ((string key, object v) in values)
            d[key] = v is long l ? new DriverEntityValue(l) : v is bool b ? new DriverEntityValue(b) : new DriverEntityValue((string)v);
        return config.Apply(action, config.Args.Steps.FirstStep, d);
    }

    /// <summary>A property's value as text, or null when the entity or property is missing.</summary>
    public string Value(string id, string property)
    {
        ConfigurableDriverEntity e = Driver.Find(id);
        return e != null && e.Entity.TryGetPropertyValue(property, out DriverEntityValue v) ? v.ToString() : null;
    }

    public DriverEntityCommandResult? Run(string id, string command, params (string, string)[] args)
    {
        return Driver.Find(id).Entity.ExecuteCommand(command, args.ToDictionary(a => a.Item1, a => new DriverEntityValue(a.Item2)));
    }

    /// <summary>A change made by another client of the controller, as another panel would.</summary>
    public void SetElsewhere(string objnam, string key, string value)
    {
        using ClientWebSocket ws = new ClientWebSocket();
        ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Port + "/"), default).Wait();
        string msg = "{\"messageID\":\"other1\",\"command\":\"SetParamList\",\"objectList\":[{\"objnam\":\"" + objnam +
            "\",\"params\":{\"" + key + "\":\"" + value + "\"}}]}";
        ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, default).Wait();
        ws.ReceiveAsync(new byte[4096], default).Wait();
    }

    public int Requests(string command) { return DeviceLog.Count(l => l.StartsWith(command + " ")); }

    public static void Until(Func<bool> done, int ms = 10000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Driver.Dispose();
        Device.Dispose();
    }
}

/// <summary>Keeps the trial record files as they were, and puts them back on Dispose.</summary>
sealed class TrialRecord : IDisposable
{
    static readonly string[] Paths = { "/ftp/.config/sysdata/cache/tr/1.dat", "/temp/sysdata/cache/tr/1.dat" };
    readonly string[] _kept = Paths.Select(p => File.Exists(p) ? File.ReadAllText(p) : null).ToArray();

    /// <summary>Writes a trial that began this many days ago, or removes the record when null.</summary>
    public TrialRecord(double? daysAgo)
    {
        foreach (string p in Paths)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            if (daysAgo == null) File.Delete(p);
            else File.WriteAllText(p, DateTime.UtcNow.AddDays(-daysAgo.Value).Ticks + "\n");
        }
    }

    public void Dispose()
    {
        for (int i = 0; i < Paths.Length; i++)
            if (_kept[i] == null) File.Delete(Paths[i]); else File.WriteAllText(Paths[i], _kept[i]);
    }
}
