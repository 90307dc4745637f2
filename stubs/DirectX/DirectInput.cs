// Stand-in for Managed DirectX 1.1, namespace Microsoft.DirectX.DirectInput: the input devices.
// The keyboard and the mouse take their state from the key and mouse messages of the window given to
// SetCooperativeLevel and hand it out as a snapshot when polled (mouse axes as deltas since the last
// poll, buttons as 0x80 bytes, the wheel as Z). Key keeps DirectInput's scan-code values and names.
// One game controller with force feedback is attached: its state is neutral until a caller sets
// StandInGameControl.State, and its effects are accepted and do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput
{
    public class InputException : DirectXException { }
    public class InputLostException : InputException { }
    public class NotAcquiredException : InputException { }
    public class OtherApplicationHasPriorityException : InputException { }

    public enum Key
    {
        Escape = 1, D1 = 2, D2 = 3, D3 = 4, D4 = 5, D5 = 6, D6 = 7, D7 = 8, D8 = 9, D9 = 10, D0 = 11,
        Minus = 12, Equals = 13, Back = 14, Tab = 15,
        Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25,
        LeftBracket = 26, RightBracket = 27, Return = 28, LeftControl = 29,
        A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38,
        SemiColon = 39, Apostrophe = 40, Grave = 41, LeftShift = 42, BackSlash = 43,
        Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50, Comma = 51, Period = 52, Slash = 53,
        RightShift = 54, Multiply = 55, LeftAlt = 56, Space = 57, CapsLock = 58,
        F1 = 59, F2 = 60, F3 = 61, F4 = 62, F5 = 63, F6 = 64, F7 = 65, F8 = 66, F9 = 67, F10 = 68,
        Numlock = 69, Scroll = 70, NumPad7 = 71, NumPad8 = 72, NumPad9 = 73, Subtract = 74,
        NumPad4 = 75, NumPad5 = 76, NumPad6 = 77, Add = 78, NumPad1 = 79, NumPad2 = 80, NumPad3 = 81,
        NumPad0 = 82, Decimal = 83, OEM102 = 86, F11 = 87, F12 = 88,
        NumPadEnter = 156, RightControl = 157, Divide = 181, SysRq = 183, RightAlt = 184, Pause = 197,
        Home = 199, UpArrow = 200, PageUp = 201, LeftArrow = 203, RightArrow = 205, End = 207,
        DownArrow = 208, PageDown = 209, Insert = 210, Delete = 211, LeftWindows = 219, RightWindows = 220, Apps = 221
    }

    [Flags] public enum CooperativeLevelFlags { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8 }
    public enum DeviceClass { GameControl = 4 }
    public enum EnumDevicesFlags { AttachedOnly = 1 }
    public enum DeviceDataFormat { Keyboard, Mouse, Joystick }
    [Flags] public enum DeviceObjectTypeFlags { Axis = 3, Button = 12 }
    [Flags] public enum ObjectInstanceFlags { ForceFeedback = 1 }
    public enum ParameterHow { ById = 1 }
    public enum EffectType { All = 0, ConstantForce = 1 }
    [Flags] public enum EffectFlags { ObjectIds = 1, Cartesian = 0x10 }

    public static class SystemGuid
    {
        public static Guid Keyboard { get; } = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");
        public static Guid Mouse { get; } = new Guid("6f1d2b60-d5a0-11cf-bfc7-444553540000");
    }

    public static class DInputHelper
    {
        public static int GetTypeCode(int n) => n & 0xff;
    }

    public struct InputRange
    {
        public int Min, Max;
        public InputRange(int min, int max) { Min = min; Max = max; }
    }

    public class KeyboardState
    {
        readonly bool[] keys;
        internal KeyboardState(bool[] keys) { this.keys = keys; }
        public bool this[Key key] => keys[(int)key & 0xff];
    }

    public struct MouseState
    {
        readonly byte[] buttons;
        internal MouseState(int x, int y, int z, byte[] buttons) { X = x; Y = y; Z = z; this.buttons = buttons; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public byte[] GetMouseButtons() => buttons;
    }

    public struct JoystickState
    {
        readonly byte[] buttons;
        public JoystickState(int x, int y, int z, int rz, byte[] buttons) { X = x; Y = y; Z = z; Rz = rz; this.buttons = buttons; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Rz { get; }
        public byte[] GetButtons() => buttons ?? new byte[StandInGameControl.NumberButtons];
    }

    // The one attached game controller: a caller sets State (axes -100..100, buttons 0x80 = pressed).
    public static class StandInGameControl
    {
        public const int NumberButtons = 10;
        public static readonly Guid InstanceGuid = new Guid("3b6b2a60-7a5e-4c1e-9a51-5d2f1b0c0a01");
        public static JoystickState State = new JoystickState(0, 0, 0, 0, new byte[NumberButtons]);
    }

    public struct DeviceInstance
    {
        public Guid InstanceGuid { get; internal set; }
    }

    public class DeviceList : IEnumerable
    {
        readonly List<DeviceInstance> devices = new List<DeviceInstance>();
        internal DeviceList(IEnumerable<DeviceInstance> devices) { this.devices.AddRange(devices); }
        public IEnumerator GetEnumerator() => devices.GetEnumerator();
    }

    public static class Manager
    {
        /// <summary>
        /// This hands back the one controller whatever device class and flags are asked for.
        /// DirectInput enumerates only the attached devices of the requested class.
        /// </summary>
        public static DeviceList GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags) =>
            new DeviceList(new[] { new DeviceInstance { InstanceGuid = StandInGameControl.InstanceGuid } });
    }

    public struct DeviceCaps
    {
        public bool ForceFeedback { get; internal set; }
        public int NumberButtons { get; internal set; }
    }

    public class DeviceProperties
    {
        public bool AutoCenter { get; set; }
        public bool AxisModeAbsolute { get; set; }
        /// <summary>
        /// The range is ignored: StandInGameControl.State is handed out unscaled. DirectInput maps
        /// axis readings into the range set here.
        /// </summary>
        public void SetRange(ParameterHow how, int obj, InputRange range) { }
    }

    public struct DeviceObjectInstance
    {
        public int ObjectId { get; internal set; }
        public int Flags { get; internal set; }
        public int Offset { get; internal set; }
    }

    public class DeviceObjectList : IEnumerable
    {
        readonly List<DeviceObjectInstance> objects = new List<DeviceObjectInstance>();
        internal DeviceObjectList(IEnumerable<DeviceObjectInstance> objects) { this.objects.AddRange(objects); }
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public struct Condition { }

    public struct ConstantForce
    {
        public int Magnitude { get; set; }
    }

    public struct Effect
    {
        public ConstantForce Constant;
        public Condition[] ConditionStruct { get; set; }
        public EffectType EffectType { get; set; }
        public int Duration { get; set; }
        public int Gain { get; set; }
        public int SamplePeriod { get; set; }
        public int TriggerButton { get; set; }
        public int TriggerRepeatInterval { get; set; }
        public EffectFlags Flags { get; set; }
        public bool UsesEnvelope { get; set; }
        public void SetDirection(int[] direction) { }
        public void SetAxes(int[] axes) { }
    }

    public struct EffectInformation
    {
        public Guid EffectGuid { get; internal set; }
        public int EffectType { get; internal set; }
    }

    public class EffectList : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            yield return new EffectInformation { EffectGuid = new Guid("13541c20-8e33-11d0-9ad0-00a0c9a06e35"), EffectType = (int)DirectInput.EffectType.ConstantForce };
        }
    }

    public class EffectObject
    {
        public EffectObject(Guid eff, Effect effectParameters, Device dev) { }
        public void Start(int iterations) { }
    }

    public class Device : IDisposable
    {
        readonly Guid deviceGuid;
        Control window;
        WindowInput input;

        public Device(Guid deviceGuid)
        {
            this.deviceGuid = deviceGuid;
            bool isGameControl = deviceGuid == StandInGameControl.InstanceGuid;
            Caps = new DeviceCaps { ForceFeedback = isGameControl, NumberButtons = isGameControl ? StandInGameControl.NumberButtons : 3 };
        }

        public DeviceCaps Caps { get; }
        public DeviceProperties Properties { get; } = new DeviceProperties();

        // Two force-feedback axes (X, Y) and two plain ones (Z, Rz).
        public DeviceObjectList Objects => new DeviceObjectList(new[]
        {
            new DeviceObjectInstance { ObjectId = 0x102, Flags = (int)ObjectInstanceFlags.ForceFeedback, Offset = 0 },
            new DeviceObjectInstance { ObjectId = 0x202, Flags = (int)ObjectInstanceFlags.ForceFeedback, Offset = 4 },
            new DeviceObjectInstance { ObjectId = 0x302, Offset = 8 },
            new DeviceObjectInstance { ObjectId = 0x502, Offset = 20 }
        });

        public void SetDataFormat(DeviceDataFormat df) { }

        /// <summary>
        /// The flags are ignored, and input comes from this window's messages whatever access is
        /// asked for. DirectInput applies the exclusive or non-exclusive and foreground or
        /// background access requested.
        /// </summary>
        public void SetCooperativeLevel(Control control, CooperativeLevelFlags flags)
        {
            if (window == control) return;
            input?.Detach();
            window = control;
            input = new WindowInput(control);
        }

        /// <summary>
        /// Acquire, Unacquire and Poll do nothing in this stub; state is read whether or not
        /// Acquire was called. DirectInput hands out state only from an acquired device.
        /// </summary>
        public void Acquire() { }
        public void Unacquire() { }
        public void Poll() { }

        public void Dispose()
        {
            input?.Detach();
            input = null;
            window = null;
        }

        public KeyboardState GetCurrentKeyboardState()
        {
            // This throws only when no window was ever set or the device was disposed, not when
            // the device is unacquired as in DirectInput.
            if (input == null) throw new NotAcquiredException();
            return new KeyboardState((bool[])input.Pressed.Clone());
        }

        public MouseState CurrentMouseState
        {
            get
            {
                if (input == null) throw new NotAcquiredException();
                return input.TakeMouseState();
            }
        }

        /// <summary>
        /// This returns StandInGameControl.State without any acquire check. DirectInput throws
        /// NotAcquiredException for a device that is not acquired.
        /// </summary>
        public JoystickState CurrentJoystickState => StandInGameControl.State;

        public EffectList GetEffects(EffectType effType) => new EffectList();
    }

    // Collects one window's key and mouse messages between polls.
    class WindowInput : IMessageFilter
    {
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        static readonly Dictionary<Keys, Key> keyNames = new Dictionary<Keys, Key>
        {
            { Keys.Enter, Key.Return }, { Keys.Up, Key.UpArrow }, { Keys.Down, Key.DownArrow }, { Keys.Left, Key.LeftArrow },
            { Keys.Right, Key.RightArrow }, { Keys.PageUp, Key.PageUp }, { Keys.PageDown, Key.PageDown }, { Keys.CapsLock, Key.CapsLock },
            { Keys.NumLock, Key.Numlock }, { Keys.OemMinus, Key.Minus }, { Keys.Oemplus, Key.Equals }, { Keys.OemOpenBrackets, Key.LeftBracket },
            { Keys.Oem6, Key.RightBracket }, { Keys.Oem1, Key.SemiColon }, { Keys.Oem7, Key.Apostrophe }, { Keys.Oem3, Key.Grave },
            { Keys.Oem5, Key.BackSlash }, { Keys.Oemcomma, Key.Comma }, { Keys.OemPeriod, Key.Period }, { Keys.Oem2, Key.Slash },
            { Keys.LWin, Key.LeftWindows }, { Keys.RWin, Key.RightWindows }, { Keys.Apps, Key.Apps }
        };

        readonly Control window;
        public readonly bool[] Pressed = new bool[256];
        readonly byte[] buttons = new byte[3];
        Point lastPosition;
        int dx, dy, dz;

        public WindowInput(Control window)
        {
            this.window = window;
            lastPosition = window.PointToClient(Cursor.Position);
            Application.AddMessageFilter(this);
            window.MouseMove += OnMouseMove;
            window.MouseDown += OnMouseDown;
            window.MouseUp += OnMouseUp;
            window.MouseWheel += OnMouseWheel;
            window.LostFocus += OnLostFocus;
            window.Disposed += OnDisposed;
        }

        void OnDisposed(object sender, EventArgs e) { Detach(); }

        public void Detach()
        {
            Application.RemoveMessageFilter(this);
            window.MouseMove -= OnMouseMove;
            window.MouseDown -= OnMouseDown;
            window.MouseUp -= OnMouseUp;
            window.MouseWheel -= OnMouseWheel;
            window.LostFocus -= OnLostFocus;
            window.Disposed -= OnDisposed;
        }

        public MouseState TakeMouseState()
        {
            MouseState state = new MouseState(dx, dy, dz, (byte[])buttons.Clone());
            dx = dy = dz = 0;
            return state;
        }

        // Foreground access: a window that loses the focus (to another program or to a dialog of its
        // own, which Mono opens without deactivating the window) holds no keys.
        void OnLostFocus(object sender, EventArgs e) { Array.Clear(Pressed, 0, Pressed.Length); Array.Clear(buttons, 0, buttons.Length); }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            dx += e.X - lastPosition.X;
            dy += e.Y - lastPosition.Y;
            lastPosition = e.Location;
        }

        void OnMouseWheel(object sender, MouseEventArgs e) { dz += e.Delta; }

        void OnMouseDown(object sender, MouseEventArgs e) { SetButton(e.Button, 0x80); }
        void OnMouseUp(object sender, MouseEventArgs e) { SetButton(e.Button, 0); }

        void SetButton(MouseButtons button, byte state)
        {
            if (button == MouseButtons.Left) buttons[0] = state;
            else if (button == MouseButtons.Right) buttons[1] = state;
            else if (button == MouseButtons.Middle) buttons[2] = state;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg < WM_KEYDOWN || m.Msg > WM_SYSKEYUP || m.Msg == 0x102 || m.Msg == 0x103 || m.HWnd != window.Handle) return false;
            Key? key = ToKey((Keys)(long)m.WParam, (long)m.LParam);
            if (key.HasValue) Pressed[(int)key.Value] = m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN;
            return false;
        }

        // The right-hand modifier keys are told apart by the scan code in lParam (bits 16-23, and the
        // extended bit 24): Windows gives the PC scan code, Mono under X11 the X key code (scan code + 8).
        static Key? ToKey(Keys virtualKey, long lParam)
        {
            int code = (int)(lParam >> 16) & 0xff;
            bool extended = ((lParam >> 24) & 1) != 0;
            switch (virtualKey)
            {
                case Keys.ShiftKey: return code == 0x36 || code == 0x3e ? Key.RightShift : Key.LeftShift;
                case Keys.ControlKey: return extended && code == 0x1d || code == 0x69 ? Key.RightControl : Key.LeftControl;
                case Keys.Menu: return extended && code == 0x38 || code == 0x6c ? Key.RightAlt : Key.LeftAlt;
            }
            if (keyNames.TryGetValue(virtualKey, out Key named)) return named;
            if (Enum.TryParse(virtualKey.ToString(), out Key sameName)) return sameName;
            return null;
        }
    }
}
