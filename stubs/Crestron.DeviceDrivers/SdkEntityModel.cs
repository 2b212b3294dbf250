// Stand-in for the Crestron Home driver SDK (not the real SDK): controllers, commands and the
// data-driven configuration a host runs a driver's entities through.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class EntityTypeLookup { }

    /// <summary>An entity with its controller id and its settings (null when it has none).</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId; Entity = entity; ConfigurationController = configurationController;
        }
        public string ControllerId { get; private set; }
        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public DataDrivenConfigurationController ConfigurationController { get; private set; }
    }

    /// <summary>
    /// What the host holds of a driver: the root entity, every child controller it has added
    /// (found by id), and one event for the property changes of all of them.
    /// </summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        public event Action<string, string, DriverEntityValue> PropertyChanged;

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object unused)
        {
            Root = root;
            Attach(new[] { root });
        }

        public ConfigurableDriverEntity Root { get; private set; }

        private void Attach(IList<ConfigurableDriverEntity> added)
        {
            foreach (ConfigurableDriverEntity c in added)
            {
                c.Entity.PropertyChanged += delegate (string id, string property, DriverEntityValue value)
                {
                    Action<string, string, DriverEntityValue> h = PropertyChanged;
                    if (h != null) h(id, property, value);
                };
                c.Entity.SubControllersAdded += Attach;
            }
        }

        /// <summary>The controller with this id, the root or any child below it; null when there is none.</summary>
        public ConfigurableDriverEntity Find(string controllerId)
        {
            return Find(Root, controllerId);
        }

        private static ConfigurableDriverEntity Find(ConfigurableDriverEntity at, string controllerId)
        {
            if (at.ControllerId == controllerId) return at;
            foreach (ConfigurableDriverEntity c in at.Entity.SubControllers)
            {
                ConfigurableDriverEntity f = Find(c, controllerId);
                if (f != null) return f;
            }
            return null;
        }

        public override void Dispose() { Root.Entity.Dispose(); }
    }

    public sealed class CachedPropertyInstance
    {
        public CachedPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata) { }
        public DriverEntityValue Value { get; set; }
    }

    public sealed class DelegateCommandInstance : DriverEntityCommandInstance
    {
        public delegate void ExecuteMethod(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);

        private readonly string _id;
        private readonly ExecuteMethod _execute;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            ExecuteMethod execute, string[] unused)
        {
            _id = id;
            _execute = execute;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            _execute(_id, instance, args, null, resultCallback);
        }
    }

    /// <summary>extension:setPropertyValue: runs the entity's "set" + propertyId command with the "value" given.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : DriverEntityCommandInstance
    {
        private readonly Func<string, DriverEntityCommandInstance> _getCommand;

        public ExtensionSetPropertyValueExecutor(Func<string, DriverEntityCommandInstance> getCommand, IComponentLogger logger)
        {
            _getCommand = getCommand;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue property, value;
            DriverEntityCommandInstance setter = args.TryGetValue("propertyId", out property)
                ? _getCommand("set" + property.GetValue<string>()) : null;
            if (setter == null || !args.TryGetValue("value", out value)) { resultCallback(DriverEntityCommandResult.Failed); return; }
            setter.Execute(instance, new Dictionary<string, DriverEntityValue> { { "value", value } }, resultCallback);
        }
    }

    /// <summary>extension:doCommand: runs the command named by "commandId" with the other arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : DriverEntityCommandInstance
    {
        private readonly Func<string, DriverEntityCommandInstance> _getCommand;

        public ExtensionDoCommandExecutor(Func<string, DriverEntityCommandInstance> getCommand, IComponentLogger logger)
        {
            _getCommand = getCommand;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue name;
            DriverEntityCommandInstance command = args.TryGetValue("commandId", out name) ? _getCommand(name.GetValue<string>()) : null;
            if (command == null) { resultCallback(DriverEntityCommandResult.Failed); return; }
            Dictionary<string, DriverEntityValue> rest = new Dictionary<string, DriverEntityValue>(args);
            rest.Remove("commandId");
            command.Execute(instance, rest, resultCallback);
        }
    }

    public sealed class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Persistent { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string UsageContext { get; set; }
        /// <summary>Boolean, Number or String.</summary>
        public string ValueType { get; set; }
    }

    public sealed class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public List<string> Items { get; set; }
        public string NextStep { get; set; }
    }

    public sealed class ConfigurationStepsDefinition
    {
        public List<ConfigurationItemDefinition> Items { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public string FirstStep { get; set; }
    }

    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message) { ItemErrors = itemErrors; Message = message; }
        public IDictionary<string, string> ItemErrors { get; private set; }
        public string Message { get; private set; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition steps,
            object unused1, object unused2, object unused3, IComponentLogger logger)
        {
            DeviceModel = deviceModel; ControllerId = controllerId; Steps = steps; Logger = logger;
        }
        public string DeviceModel { get; private set; }
        public string ControllerId { get; private set; }
        public ConfigurationStepsDefinition Steps { get; private set; }
        public IComponentLogger Logger { get; private set; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(args.DeviceModel, controllerId, resources.Configuration, null, null, null, args.Logger);
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { SetValue, Save, Cancel, Apply, Revert }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

        public DataDrivenConfigurationControllerArgs Args { get; private set; }

        /// <summary>Hands the host's values for one step and action to the driver; null means no errors.</summary>
        public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyMethod(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyMethod _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyMethod apply,
            object unused1, object unused2) : base(args)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
