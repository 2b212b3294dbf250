// Stand-in for the Crestron Home driver SDK (not the real SDK): the value type and the
// definition types the driver calls. Definitions are accepted and not kept: this host
// neither draws nor checks them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { None, Bool, Long, String, Map }

    /// <summary>One value: a bool, string, long or a map of values.</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(bool value) { _value = value; }
        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(long value) { _value = value; }
        public DriverEntityValue(IDictionary<string, DriverEntityValue> map) { _value = map; }

        public bool TryGetValue<T>(out T value)
        {
            if (_value is T) { value = (T)_value; return true; }
            value = default(T);
            return false;
        }

        /// <summary>An empty value gives the type's default; one of another type throws.</summary>
        public T GetValue<T>()
        {
            if (_value == null) return default(T);
            if (_value is T) return (T)_value;
            throw new InvalidCastException("The value is a " + _value.GetType().Name + ", not a " + typeof(T).Name);
        }

        public override string ToString()
        {
            if (_value is bool) return (bool)_value ? "true" : "false";
            IDictionary<string, DriverEntityValue> map = _value as IDictionary<string, DriverEntityValue>;
            if (map != null) return "{" + string.Join(", ", map.Select(kv => kv.Key + ": " + kv.Value).ToArray()) + "}";
            return _value == null ? "" : _value.ToString();
        }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step) { }
    }

    public struct DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, IDictionary<string, string> translations) { }
    }

    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType) { }
    }

    // The arguments named unused are passed as null by the driver; they keep the calls' shape.
    public sealed class DriverEntityPropertyDefinition
    {
        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType itemType,
            string itemTypeRef = null, DriverEntityLocalizedString label = default(DriverEntityLocalizedString),
            DriverEntityValueRange range = null, object unused1 = null, object unused2 = null, object unused3 = null,
            object unused4 = null, object unused5 = null)
        {
            return new DriverEntityPropertyDefinition();
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isWritable, bool isObservable, bool isDeprecated) { }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString label, object unused1, DriverEntityTypeDefinition type,
            object unused2, object unused3, object unused4, object unused5, bool isRequired, bool isList, DriverEntityValue? defaultValue)
        {
        }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, object unused1,
            object unused2, DriverEntityLocalizedString title)
        {
        }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool isAsync, bool isHidden = false) { }
    }

    public enum DriverEntityCommandResult { Completed, Failed }
}
