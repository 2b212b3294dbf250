// Stand-in for the Crestron Home driver SDK (not the real SDK): the entry point and creation
// types a host uses to load a driver, the driver's embedded settings resource, and the
// platform's managed-device definitions.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;

namespace Crestron.DeviceDrivers.SDK
{
    public interface IComponentLogger { }

    public abstract class DriverController : IDisposable
    {
        public abstract void Dispose();
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the host hands the driver when it creates it.</summary>
    public sealed class DriverControllerCreationArgs
    {
        public string DeviceModel { get; set; }
        public IComponentLogger Logger { get; set; }
    }

    /// <summary>The driver's settings, read from the JSON resource embedded in its assembly.</summary>
    public sealed class DriverImplementationResources
    {
        public ConfigurationStepsDefinition Configuration { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint)
        {
            Assembly a = entryPoint.Assembly;
            string name = a.GetManifestResourceNames().First(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            using (StreamReader r = new StreamReader(a.GetManifestResourceStream(name)))
                return new DriverImplementationResources { Configuration = JsonConvert.DeserializeObject<ConfigurationStepsDefinition>(r.ReadToEnd()) };
        }
    }

    public static class Definitions
    {
        public enum DeviceUxCategory { Pool, Other, Light }

        public sealed class PlatformManagedDevice
        {
            public PlatformManagedDevice(DeviceUxCategory category, string name, string manufacturer, string model, string serialNumber)
            {
                Category = category; Name = name; Manufacturer = manufacturer; Model = model; SerialNumber = serialNumber;
            }
            public DeviceUxCategory Category { get; private set; }
            public string Name { get; private set; }
            public string Manufacturer { get; private set; }
            public string Model { get; private set; }
            public string SerialNumber { get; private set; }
        }
    }
}
