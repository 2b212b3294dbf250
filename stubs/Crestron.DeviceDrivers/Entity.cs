// Stand-in for the Crestron Home driver SDK (not the real SDK): the entity base that keeps
// what an entity declares (properties, commands, child controllers) and lets a host read
// its properties, run its commands and hear its changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>A command a host can run on an entity.</summary>
    public abstract class DriverEntityCommandInstance
    {
        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args,
            Action<DriverEntityCommandResult> resultCallback);
    }

    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, Func<DriverEntityValue>> _properties = new Dictionary<string, Func<DriverEntityValue>>();
        private readonly Dictionary<string, DriverEntityCommandInstance> _commands = new Dictionary<string, DriverEntityCommandInstance>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers = new Dictionary<string, ConfigurableDriverEntity>();

        /// <summary>The controller id, the property id and the new value.</summary>
        public event Action<string, string, DriverEntityValue> PropertyChanged;
        /// <summary>The child controllers added by one UpdateSubControllers call.</summary>
        public event Action<IList<ConfigurableDriverEntity>> SubControllersAdded;

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                EntityPropertyAttribute a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) _properties[a.Id] = delegate { return ToValue(p.GetValue(this)); };
            }
            foreach (MethodInfo m in GetType().GetMethods())
            {
                EntityCommandAttribute a = m.GetCustomAttribute<EntityCommandAttribute>();
                if (a == null) continue;
                _commands[a.Id] = new DelegateCommandInstance(a.Id, null, null,
                    delegate (string id, object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
                        Action<DriverEntityCommandResult> callback)
                    {
                        m.Invoke(this, null);
                        if (callback != null) callback(DriverEntityCommandResult.Completed);
                    }, new string[0]);
            }
        }

        public string ControllerId { get; private set; }

        protected void AddProperty(object instance, string id, CachedPropertyInstance property)
        {
            lock (_lock) _properties.Add(id, delegate { return property.Value; });
        }

        /// <summary>Throws when the id is already taken.</summary>
        protected void AddCommand(object instance, string id, DriverEntityCommandInstance command)
        {
            lock (_lock) _commands.Add(id, command);
        }

        public DriverEntityCommandInstance GetCommand(string id)
        {
            DriverEntityCommandInstance c;
            lock (_lock) return _commands.TryGetValue(id ?? "", out c) ? c : null;
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            Action<string, string, DriverEntityValue> h = PropertyChanged;
            if (h != null) h(ControllerId, id, value);
        }

        protected void UpdateSubControllers(IList<ConfigurableDriverEntity> add, IList<string> remove)
        {
            lock (_lock)
            {
                if (remove != null) foreach (string id in remove) _subControllers.Remove(id);
                if (add != null) foreach (ConfigurableDriverEntity c in add) _subControllers[c.ControllerId] = c;
            }
            Action<IList<ConfigurableDriverEntity>> h = SubControllersAdded;
            if (h != null && add != null && add.Count > 0) h(add);
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return ToValue(entries);
        }

        public IList<string> PropertyIds { get { lock (_lock) return _properties.Keys.ToList(); } }

        public bool TryGetPropertyValue(string id, out DriverEntityValue value)
        {
            Func<DriverEntityValue> read;
            lock (_lock) if (!_properties.TryGetValue(id, out read)) { value = default(DriverEntityValue); return false; }
            value = read();
            return true;
        }

        public IList<ConfigurableDriverEntity> SubControllers { get { lock (_lock) return _subControllers.Values.ToList(); } }

        /// <summary>Runs a command and gives its result, or null when there is no such command.</summary>
        public DriverEntityCommandResult? ExecuteCommand(string id, IDictionary<string, DriverEntityValue> args)
        {
            DriverEntityCommandInstance c = GetCommand(id);
            if (c == null) return null;
            DriverEntityCommandResult result = DriverEntityCommandResult.Failed;
            c.Execute(this, args ?? new Dictionary<string, DriverEntityValue>(), delegate (DriverEntityCommandResult r) { result = r; });
            return result;
        }

        public virtual void Dispose() { }

        // Plain values stay as they are, enums become their names, maps and other objects
        // become maps (an object's public properties by name).
        private static DriverEntityValue ToValue(object o)
        {
            if (o is bool) return new DriverEntityValue((bool)o);
            if (o is int || o is long) return new DriverEntityValue(Convert.ToInt64(o));
            if (o == null || o is string || o is Enum) return new DriverEntityValue(o == null ? null : o.ToString());
            Dictionary<string, DriverEntityValue> map = new Dictionary<string, DriverEntityValue>();
            IDictionary dict = o as IDictionary;
            if (dict != null)
                foreach (DictionaryEntry e in dict) map[e.Key.ToString()] = ToValue(e.Value);
            else
                foreach (PropertyInfo p in o.GetType().GetProperties()) map[p.Name] = ToValue(p.GetValue(o));
            return new DriverEntityValue(map);
        }
    }
}
