// Stand-in for Unity's Input System package (UnityEngine.InputSystem), which src/ reaches only by name
// through reflection: a list of devices, and state events that are queued and then applied by Update.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_devices = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> s_queue = new List<(InputDevice, object)>();
        internal static IReadOnlyList<InputDevice> devices => s_devices;
        public static InputSettings settings { get; set; } = new InputSettings();
        public static InputDevice AddDevice(string layout, string name = null, string variants = null)
        {
            var device = new InputDevice(layout, string.IsNullOrEmpty(name) ? layout : name);
            s_devices.Add(device);
            return device;
        }
        public static void RemoveDevice(InputDevice device)
        {
            s_devices.Remove(device);
            s_queue.RemoveAll(e => e.device == device);
        }
        public static void EnableDevice(InputDevice device) { device.enabled = true; }
        /// <summary>
        /// The time argument is ignored here: the event keeps no timestamp and is only held until
        /// Update, unlike the package, which stamps each event with that time, or with the current
        /// time for -1.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            s_queue.Add((device, state));
        }
        public static void Update()
        {
            foreach (var (device, state) in s_queue)
                if (device.enabled && s_devices.Contains(device)) device.state = state;
            s_queue.Clear();
        }
    }
    // A device holds the last state that Update applied to it.
    public class InputDevice
    {
        internal readonly string layout, name;
        internal bool enabled = true;
        internal object state;
        internal InputDevice(string layout, string name) { this.layout = layout; this.name = name; }
    }
    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices = 0, IgnoreFocus = 2 }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }
}
namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton { East = 5 }
    public struct GamepadState
    {
        public uint buttons;
        public Vector2 rightStick;
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            uint bit = 1u << (int)button;
            buttons = value ? buttons | bit : buttons & ~bit;
            return this;
        }
    }
}
