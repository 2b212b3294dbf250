/*
 * Keeps one light entity's on/off state and sends commands to the controller through the injected
 * send delegate. Commands update the local state before sending, so the entity shows the requested
 * value even if the send throws. Update feeds states reported by the controller through the same
 * Show path. Property-change notifications start only after MarkAttached; before that, only the
 * stored value changes.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace TorvaNex
{
    // One IntelliCenter light circuit, on/off: sends STATUS ON / STATUS OFF for its object
    // and exposes light:isOn.
    public sealed class IcLight : ReflectedAttributeDriverEntity
    {
        private readonly string _obj;
        private readonly IcLightSend _send;
        private readonly object _lock = new object();
        private bool _attached;

        internal IcLight(string controllerId, string obj, IcLightSend send) : base(controllerId)
        {
            _obj = obj;
            _send = send;
        }

        [EntityProperty(Id = "light:isOn")]
        public bool LightIsOn { get; private set; }

        [EntityCommand(Id = "light:on")]
        public void LightOn() { Set(true); }

        [EntityCommand(Id = "light:off")]
        public void LightOff() { Set(false); }

        private void Set(bool on)
        {
            Show(on);
            // Any exception from the send delegate is swallowed, and the state already shown is
            // not rolled back.
            try { _send(_obj, "{\"STATUS\":\"" + (on ? "ON" : "OFF") + "\"}"); }
            catch (Exception) { }
        }

        // Records the state on the entity and, once attached, notifies the SDK.
        private void Show(bool on)
        {
            lock (_lock)
            {
                // An equal value returns early, so repeated reports of the same state raise no
                // notification.
                if (LightIsOn == on) return;
                LightIsOn = on;
                if (_attached)
                    try { NotifyPropertyChanged("light:isOn", new DriverEntityValue(on)); }
                    catch (Exception) { }
            }
        }

        internal void Update(bool on) { Show(on); }

        internal void MarkAttached()
        {
            lock (_lock) _attached = true;
        }
    }
}
