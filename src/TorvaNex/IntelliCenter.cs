/*
 * Supplies the platform's driver: EntryPoint builds an IcPlatform from the creation arguments and
 * embedded resources, then hands its configurable entity to a DispatchingDeviceController.
 * FfBoundEntity is a base for entities whose properties are declared through DeclareBool,
 * DeclareStr or DeclareInt. Each property is backed by a cached instance plus a string key of its
 * last shown value. The Set methods push a value only when that key changes, and they raise a
 * change notice only once _attached is true. InstallSetters, run after the declarations, turns
 * each declared handler into a "set" command that passes the incoming value to it as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace TorvaNex
{
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            DriverImplementationResources res = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
            IcPlatform p = new IcPlatform(args, res);
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(p.ControllerId, p, p.ConfigurationController), args, null);
        }
    }

    /// <summary>
    /// A bound entity that keeps the driver's own settings, pushes a change to one only when
    /// its value changes, and routes values set from outside to the driver's handlers.
    /// </summary>
    public abstract class FfBoundEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// These three dictionaries are keyed by property id and hold the cached instance, the key
        /// of the last shown value, and the text handler for outside sets. Declare fills them.
        /// </summary>
        readonly Dictionary<string, CachedPropertyInstance> _bound = new Dictionary<string, CachedPropertyInstance>();
        readonly Dictionary<string, string> _shown = new Dictionary<string, string>();
        readonly Dictionary<string, Action<string>> _setters = new Dictionary<string, Action<string>>();
        /// <summary>
        /// Until a subclass sets this, Push updates only the cached values and sends no
        /// notification.
        /// </summary>
        protected bool _attached;

        protected FfBoundEntity(string controllerId) : base(controllerId) { }

        /// <summary>
        /// Builds the definition, adding a range only when one is given, stores the initial value
        /// and key, and registers the property on this entity. The initial key uses the same format
        /// as the matching Set method, so setting the default again pushes nothing.
        /// </summary>
        void Declare(string id, DriverEntityValueType type, DriverEntityValue initial, string key, Action<string> onSet,
            DriverEntityValueRange range = null)
        {
            DriverEntityPropertyDefinition def = (range == null)
                ? DriverEntityPropertyDefinition.Create(type, default(DriverEntityValueType))
                : DriverEntityPropertyDefinition.Create(type, default(DriverEntityValueType), null,
                    default(DriverEntityLocalizedString), range, null, null, null, null, null);
            DriverEntityPropertyMetadata m = new DriverEntityPropertyMetadata(false, true, false);
            CachedPropertyInstance ci = new CachedPropertyInstance(def, m);
            ci.Value = initial;
            _bound[id] = ci;
            _shown[id] = key;
            if (onSet != null) _setters[id] = onSet;
            AddProperty(this, id, ci);
        }

        protected void DeclareBool(string id, bool def, Action<bool> onSet)
        {
            Action<string> set = null;
            // Incoming text goes through ParseBool, so "true", "1", "on" and "yes" in any case
            // become true. Anything else, "off" or "2" included, becomes false.
            if (onSet != null) set = delegate (string t) { onSet(ParseBool(t)); };
            Declare(id, DriverEntityValueType.Bool, new DriverEntityValue(def), def ? "1" : "0", set);
        }

        protected void DeclareStr(string id, string def)
        { Declare(id, DriverEntityValueType.String, new DriverEntityValue(def ?? ""), def ?? "", null); }

        /// <summary>
        /// A range is attached only when max is above min, so the default 0 and 0 leave the
        /// property unbounded.
        /// </summary>
        protected void DeclareInt(string id, int def, Action<int> onSet, int min = 0, int max = 0, int step = 1)
        {
            DriverEntityValueRange range = null;
            if (max > min) range = new DriverEntityValueRange(min, max, step);
            Action<string> set = null;
            if (onSet != null)
                set = delegate (string t) { int v; if (int.TryParse((t ?? "").Split('.')[0], out v)) onSet(v); };
            Declare(id, DriverEntityValueType.Long, new DriverEntityValue((long)def), def.ToString(), set, range);
        }

        static bool ParseBool(string t)
        {
            t = (t ?? "").Trim().ToLowerInvariant();
            return t == "true" || t == "1" || t == "on" || t == "yes";
        }

        /// <summary>
        /// Skips ids that were never declared, and values whose key matches the last one shown:
        /// calling SetInt with 5 twice stores and notifies once. A failing notification is
        /// swallowed after the cache and key are already updated.
        /// </summary>
        void Push(string id, DriverEntityValue v, string key)
        {
            CachedPropertyInstance ci;
            if (!_bound.TryGetValue(id, out ci)) return;
            string cur;
            if (_shown.TryGetValue(id, out cur) && cur == key) return;
            _shown[id] = key;
            ci.Value = v;
            if (_attached) { try { NotifyPropertyChanged(id, v); } catch (Exception) { } }
        }

        protected void SetBool(string id, bool v) { Push(id, new DriverEntityValue(v), v ? "1" : "0"); }
        protected void SetStr(string id, string v) { v = v ?? ""; Push(id, new DriverEntityValue(v), v); }
        protected void SetInt(string id, int v) { Push(id, new DriverEntityValue((long)v), v.ToString()); }

        /// <summary>
        /// Turns an incoming value into the text the handlers parse. A double is rounded first, so
        /// 21.7 arrives as "22", whereas the string "21.7" is cut to 21 by DeclareInt's handler.
        /// Unmatched types give "", which DeclareBool's handler reads as false and DeclareInt's
        /// ignores.
        /// </summary>
        static string Text(DriverEntityValue v)
        {
            string s;
            if (v.TryGetValue<string>(out s)) return s;
            bool b;
            if (v.TryGetValue<bool>(out b)) return b ? "true" : "false";
            long l;
            if (v.TryGetValue<long>(out l)) return l.ToString();
            double d;
            if (v.TryGetValue<double>(out d)) return ((long)Math.Round(d)).ToString();
            return "";
        }

        /// <summary>
        /// Covers only ids already in _setters, so it must run after the Declare calls. Each
        /// command takes one string parameter named value and is registered under "set" plus the id
        /// with its first letter upper-cased.
        /// </summary>
        protected void InstallSetters(IComponentLogger logger)
        {
            foreach (KeyValuePair<string, Action<string>> kv in _setters)
            {
                string id = kv.Key;
                Action<string> handler = kv.Value;
                Dictionary<string, DriverEntityParameterDefinition> pars = new Dictionary<string, DriverEntityParameterDefinition>();
                pars["value"] = new DriverEntityParameterDefinition(default(DriverEntityLocalizedString), null,
                    new DriverEntityTypeDefinition(DriverEntityValueType.String, default(DriverEntityValueType)),
                    null, null, null, null, false, false, default(DriverEntityValue?));
                DriverEntityCommandDefinition cd = new DriverEntityCommandDefinition(pars, null, null,
                    new DriverEntityLocalizedString("Set " + id, null));
                // The metadata flag is true only for ids starting with "Setpoint" or "Heater".
                DelegateCommandInstance cmd = new DelegateCommandInstance("set" + id, cd,
                    new DriverEntityCommandMetadata(id.StartsWith("Setpoint") || id.StartsWith("Heater")),
                    new DelegateCommandInstance.ExecuteMethod(delegate (string commandId, object instance,
                        IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup,
                        Action<DriverEntityCommandResult> resultCallback)
                    {
                        try { DriverEntityValue dv; if (args != null && args.TryGetValue("value", out dv)) handler(Text(dv)); }
                        catch (Exception) { }
                        // The command reports Completed even when the value is missing or the
                        // handler threw.
                        if (resultCallback != null) resultCallback(DriverEntityCommandResult.Completed);
                    }),
                    new string[0]);
                string meth = "set" + char.ToUpperInvariant(id[0]) + id.Substring(1);
                try { AddCommand(this, meth, cmd); } catch (Exception) { }
            }
            // Also adds a generic extension:setPropertyValue command built on GetCommand. A
            // failure to add it, like any failed AddCommand above, is ignored.
            try { AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, logger)); } catch (Exception) { }
        }
    }
}
