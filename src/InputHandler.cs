/*
 * Turns DirectInput mouse and game-controller input into per-action pressed flags for the game.
 * Each handler's Create opens a device, sets its cooperative level, sizes its button arrays from
 * the device caps, and builds a button-to-action map. That map uses defaults unless
 * GameSetup.isLoadSetup is set. A per-frame poll (GetMouseData or GetJoystickData) then reads the
 * device and, for each mapped button, writes isActionPressed at the index of that button's action.
 * ChangeButtonToPressed rebinds an action to the button currently held, swapping it with the old
 * holder. The joystick side also applies a dead zone to four axes and builds constant-force rumble
 * effects that StartEffect plays.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.DirectInput;
using System.Windows.Forms;

namespace RollinCoaster
{
    /// <summary>
    /// Only a mouse device is opened here. There are three button slots at most, and polling fills
    /// dx/dy/dz, the running totals and the action flags.
    /// </summary>
    public class MouseKeyboardHandler
    {
        /// <summary>
        /// Values double as indexes into isActionPressed, whose nine entries match the nine
        /// members. Accelerate is 0, so any freshly allocated map slot reads as Accelerate.
        /// </summary>
        public enum Action : int { Accelerate = 0, Break, Right, Left, Jump, SpeedBoost, TimeShift, GearUp, GearDown }

        /// <summary>
        /// Cleared and rebuilt on every successful poll, indexed by (int)Action.
        /// </summary>
        public bool[] isActionPressed;
        public bool[] isActionWasPressed;

        /// <summary>
        /// Static, so every instance shares one device, and FreeDirectInput on any instance
        /// releases it for all of them.
        /// </summary>
        private static Device mouse = null;

        /// <summary>
        /// Raw per-button bytes from the last successful read; a set high bit (0x80) means the
        /// button is down.
        /// </summary>
        public byte[] buttonsPressed;
        public Microsoft.DirectX.DirectInput.MouseState mouseState;

        public Action[] buttonActionMap = null;

        /// <summary>
        /// Set to 0 at the start of every poll and then filled with movement since the previous
        /// read, because Create puts the axes in relative mode.
        /// </summary>
        public int dx, dy, dz;
        /// <summary>
        /// Running sums of the deltas with no clamping; Create resets z but keeps x and y.
        /// </summary>
        public int x, y, z;
        public int x0, y0, z0;
        public float xf0, yf0, zf0;
        /// <summary>
        /// Running total minus the truncated float origin. For example, x = 130 and xf0 = 100.7
        /// give xdiff = 130 - 100 = 30.
        /// </summary>
        public int xdiff,     ydiff,     zdiff;

        /// <summary>
        /// Current down state per button from the last poll, sized to nButtons by Create.
        /// </summary>
        public bool[] buttons;
        public bool[] buttonsWasPressed;

        /// <summary>
        /// Clamped to 3 by Create and used as the loop bound everywhere. Before Create it is 0, so
        /// polling and rebinding loops do nothing.
        /// </summary>
        public int    nButtons;
        public bool   useMouse = false;

        /// <summary>
        /// Allocates nine action flags and three button slots before any device exists.
        /// </summary>
        public MouseKeyboardHandler()
        {
            isActionPressed    = new bool[9];
            isActionWasPressed = new bool[9];
            buttons            = new bool[3];

            buttons[0]         = false;
            buttons[1]         = false;
            buttons[2]         = false;

            buttonsWasPressed = new bool[3];

            buttonsWasPressed[0] = false;
            buttonsWasPressed[1] = false;
            buttonsWasPressed[2] = false;
        }

        /// <summary>
        /// Must run before the other device calls. It releases any earlier device first so repeated
        /// calls don't stack devices, and it disposes the previous one. It reallocates the button
        /// arrays, so earlier pressed states are lost. If Acquire fails because another application
        /// has priority, it returns early with the device created but unacquired and z left as it
        /// was.
        /// </summary>
        public void Create(Control parent)
        {
            FreeDirectInput();

            mouse = new Device(SystemGuid.Mouse);
            if(mouse == null)
            {
                MessageBox.Show("No mouse found");
                useMouse = false;
            }
            else useMouse = true;

            // Relative mode makes each CurrentMouseState read report movement since the last read,
            // which GetMouseData adds into x, y and z.
            mouse.Properties.AxisModeAbsolute = false;

            // Foreground means the device delivers data only while the parent window is active.
            mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground);

            nButtons = mouse.Caps.NumberButtons;
            // Buttons past the third are ignored, matching the three bindings DefaultMouseSetup
            // knows.
            if(nButtons > 3) nButtons = 3;

            buttons = new bool[nButtons];
            buttonsWasPressed = new bool[nButtons];

            // Resizes the binding map to the device's button count and keeps the bindings that
            // still fit. New slots default to Accelerate, the enum's zero value. Without a map
            // yet, the defaults are taken.
            if(buttonActionMap == null) DefaultMouseSetup();
            else if(nButtons != buttonActionMap.Length)
            {
                // Example: a stored map [SpeedBoost, Break] with three buttons becomes
                // [SpeedBoost, Break, Accelerate].
                Action[] oldMouseActionMap = new Action[nButtons];
                for(int i = 0; i < nButtons; i++)
                {
                    if(i < buttonActionMap.Length) oldMouseActionMap[i] = buttonActionMap[i];
                }
                buttonActionMap = oldMouseActionMap;
            }

            // When no saved setup is being loaded, defaults overwrite slots 0–2 even if bindings
            // were just carried over above.
            if(!GameSetup.isLoadSetup) DefaultMouseSetup();

            try
            {
                // A lost or unacquired device is picked up again later by GetMouseData's reacquire
                // path.
                mouse.Acquire();
            }
            catch(Microsoft.DirectX.DirectInput.OtherApplicationHasPriorityException)
            {
                return;
            }

            int topDecorationHeight, cursorX, cursorY;

            if(GameSetup.isWindowed)
            {
                // Title-bar height is the outer height minus the client height and top margin. For
                // example, 630 - 600 - 0 = 30. The cursor is then shifted into client coordinates.
                topDecorationHeight = parent.Height - parent.ClientRectangle.Height - parent.Margin.Top;
                cursorX             = Cursor.Position.X - parent.Left - parent.Margin.Left;
                cursorY             = Cursor.Position.Y - parent.Top - topDecorationHeight;
            }
            else
            {
                cursorX = Cursor.Position.X;
                cursorY = Cursor.Position.Y;
            }

            // Wheel total restarts at zero on each Create.
            z = 0;

        }

        /// <summary>
        /// An existing map is reused as is, so it must already hold at least nButtons slots; Create
        /// resizes it before calling here. Only slots below nButtons are written.
        /// </summary>
        public void DefaultMouseSetup()
        {
            if(buttonActionMap == null)
            {
                buttonActionMap = new Action[nButtons];
            }
            if(nButtons > 0) buttonActionMap[0] = Action.Accelerate;
            if(nButtons > 1) buttonActionMap[1] = Action.SpeedBoost;
            if(nButtons > 2) buttonActionMap[2] = Action.Break;
        }

        /// <summary>
        /// Linear scan that returns the lowest button bound to the action, or -1. For example,
        /// [Accelerate, SpeedBoost, Break] gives 2 for Break and -1 for Jump.
        /// </summary>
        public int ButtonMapped(Action action)
        {
            for(int i = 0; i < nButtons; i++)
            {
                if(buttonActionMap[i] == action)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// DirectInput doesn't allow the cooperative level to change while the device is acquired,
        /// hence Unacquire first. Needs a device from Create. A priority failure leaves the device
        /// unacquired until GetMouseData reacquires it.
        /// </summary>
        public void SetExclusive(Control parent)
        {
            mouse.Unacquire();
            mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground);
            try
            {
                mouse.Acquire();
            }
            catch(Microsoft.DirectX.DirectInput.OtherApplicationHasPriorityException) {}
        }

        /// <summary>
        /// Same sequence as SetExclusive but lets other applications use the mouse at the same
        /// time.
        /// </summary>
        public void SetNonExclusive(Control parent)
        {
            mouse.Unacquire();
            mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Foreground);
            try
            {
                mouse.Acquire();
            }
            catch(Microsoft.DirectX.DirectInput.OtherApplicationHasPriorityException) {}
        }

        /// <summary>
        /// Unacquires before disposing. Nulling the static field makes later polls return at once
        /// and a second call do nothing.
        /// </summary>
        public void FreeDirectInput()
        {
            if( null != mouse )
            {
                mouse.Unacquire();
                mouse.Dispose();
                mouse = null;
            }
        }

        /// <summary>
        /// Per-frame poll. Deltas are zeroed first, so a failed read reports no motion. On a failed
        /// read the action flags keep their previous values, because they are only cleared after a
        /// successful read.
        /// </summary>
        public void GetMouseData()
        {
            dx = 0; dy = 0; dz = 0;

            if(mouse == null) return;

            try
            {
                mouseState     = mouse.CurrentMouseState;
                buttonsPressed = mouseState.GetMouseButtons();
            }
            catch (InputException e)
            {
                // A lost or unacquired device is reacquired, and this poll reports no movement
                // instead of the previous mouseState again.
                if ((e is NotAcquiredException) || (e is InputLostException))
                {
                    try
                    {
                        mouse.Acquire();
                    }
                    catch (InputException)
                    {
                        return;
                    }
                }
                return;
            }

            dx = mouseState.X;
            dy = mouseState.Y;
            dz = mouseState.Z;

            x += dx;
            y += dy;
            z += dz;

            // The differences are measured against the float origins, truncated toward zero.
            xdiff = x - (int)xf0;
            ydiff = y - (int)yf0;
            zdiff = z - (int)zf0;

            for(int j = 0; j < isActionPressed.Length; j++)
            {
                isActionPressed[j] = false;
            }

            // If two buttons share an action, the higher-indexed button decides it, since the else
            // branch writes false. For example, with [Accelerate, Accelerate, Break], button 0
            // down and button 1 up, Accelerate ends false.
            if(buttonsPressed != null)
            {
                for(int i = 0; i < nButtons; i++)
                {
                    // Skips indexes the device reported no byte for.
                    if(buttonsPressed.Length < i + 1) continue;

                    if(0 != (buttonsPressed[i] & 0x80))
                    {
                        buttons[i] = true;
                        isActionPressed[(int)buttonActionMap[i]] = true;
                    }
                    else
                    {
                        buttons[i] = false;
                        isActionPressed[(int)buttonActionMap[i]] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reflects the buttons array from the last poll, not the live device. It is false when
        /// nButtons is 0.
        /// </summary>
        public bool IsAnyButtonPressed()
        {
            bool ret = false;

            for (int i = 0; i < nButtons; i++)
            {
                if (buttons[i])
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Binds the action to the first held button and gives that button's old action to the
        /// button that had the action, so no action is lost. For example, with [Accelerate,
        /// SpeedBoost, Break], button 2 held and Accelerate requested, the map becomes [Break,
        /// SpeedBoost, Accelerate]. If several buttons carry the action, only the highest-indexed
        /// one is swapped. It returns false and leaves the map unchanged when nothing is held.
        /// </summary>
        public bool ChangeButtonToPressed(Action action)
        {
            if( mouse == null) return false;

            for (int i = 0; i < nButtons; i++)
            {
                if (buttons[i])
                {
                    Action oldAction = buttonActionMap[i];

                    bool found = false;
                    int oldButton = 0;

                    for (int j = 0; j < nButtons; j++)
                    {
                        if (buttonActionMap[j] == action)
                        {
                            found = true;
                            oldButton = j;
                        }
                    }

                    if (found)
                    {
                        buttonActionMap[oldButton] = oldAction;
                    }

                    buttonActionMap[i] = action;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Game-controller counterpart of the mouse handler, adding absolute axes with a dead zone and
    /// force-feedback effects.
    /// </summary>
    public class JoystickHandler
    {
        /// <summary>
        /// None is 0, so unbound slots route to flag 0; the ten flags cover 0 through 9.
        /// </summary>
        public enum Action : int { None = 0, Acc = 1, Break = 2, Right = 3, Left = 4, Jump = 5, Speed = 6, Time = 7, GearUp = 8, GearDown = 9 }
        public bool[] isActionPressed;
        public bool[] isActionWasPressed;

        private Device joystick = null;
        private JoystickState joystickState;

        /// <summary>
        /// Set when a controller is opened and cleared when none is found or joysticks are
        /// disabled. GetJoystickData returns at once while it is false.
        /// </summary>
        public bool isJoystick = false;

        /// <summary>
        /// Dead-zone half-widths in axis units, scaled by range in the constructor.
        /// </summary>
        public float thresholdLeftX;
        public float thresholdLeftY;
        public float thresholdRightY;
        public float thresholdRightX;

        /// <summary>
        /// Axes are given the range [-range, range] in Create, so ±100.
        /// </summary>
        public float range;

        /// <summary>
        /// Left stick comes from X/Y and right stick from Z/Rz, after the dead zone.
        /// </summary>
        public float leftY;
        public float leftX;
        public float rightY;
        public float rightX;

        /// <summary>
        /// Before Create there are 10 buttons and 128-slot arrays; Create resizes both to the
        /// device's count.
        /// </summary>
        public int numButtons;
        public bool[] buttons;
        public bool[] buttonWasPressed;

        public Action[] buttonActionMap = null;

        /// <summary>
        /// Fixed indexes set in the constructor and independent of buttonActionMap.
        /// ChangeButtonToPressed doesn't alter them.
        /// </summary>
        public int jumpButton;
        public int breakButton;
        public int forwardButton;
        public int reverseButton;
        public int magboostButton;
        public int speedboostButton;
        public int gearUpButton;
        public int gearDownButton;
        public int ingameMenuButton;
        public int misc1Button;

        public bool isFFSupported;

        /// <summary>
        /// Built only when force feedback is on and stay null otherwise. Each is one constant-force
        /// effect with its own magnitude and duration.
        /// </summary>
        public EffectObject rumbleBounce        = null;
        public EffectObject rumbleFrictionHigh  = null;
        public EffectObject rumbleRubbing       = null;
        public EffectObject rumbleSpeedUp       = null;
        public EffectObject rumbleFrictionMedium= null;
        public EffectObject rumbleFrictionLow   = null;
        public EffectObject rumbleMagBoost      = null;
        public EffectObject rumbleGear          = null;
        public EffectObject rumbleBounceHard    = null;

        /// <summary>
        /// Object ids of force-feedback axes, gathered by Create and handed to every effect.
        /// </summary>
        private int[] axis = null;

        public JoystickHandler()
        {
            isActionPressed    = new bool[10];
            isActionWasPressed = new bool[10];

            joystickState = new JoystickState();

            numButtons = 10;
            buttons    = new bool[128];
            buttonWasPressed = new bool[128];

            for (int i = 0; i < buttonWasPressed.Length; i++)
            {
                buttonWasPressed[i] = false;
            }

            thresholdLeftX  = 0.2f;
            thresholdLeftY  = 0.2f;
            thresholdRightX = 0.2f;
            thresholdRightY = 0.2f;

            range = 100;

            // 0.2 × 100 = 20, so readings strictly between -20 and 20 become 0.
            thresholdLeftX  *= range;
            thresholdLeftY  *= range;
            thresholdRightX *= range;
            thresholdRightY *= range;

            forwardButton     = 3;
            reverseButton     = 1;
            breakButton       = 0;
            jumpButton        = 4;
            speedboostButton  = 2;
            magboostButton    = 5;
            gearUpButton      = 7;
            gearDownButton    = 6;
            ingameMenuButton  = 8;
            misc1Button       = 9;
        }

        /// <summary>
        /// Opens only the first attached game controller, thanks to the break. It sets the data
        /// format, cooperative level, force-feedback state, absolute axes and per-axis range. It
        /// never calls Acquire; the first poll's NotAcquiredException path acquires the device.
        /// With no device found or joysticks disabled, the global flag is turned off.
        /// </summary>
        public void Create(Control parent)
        {
            if(GameSetup.isUseJoystick)
            {
                foreach(DeviceInstance device in Microsoft.DirectX.DirectInput.Manager.GetDevices(DeviceClass.GameControl, EnumDevicesFlags.AttachedOnly))
                {
                    joystick                     = new Device(device.InstanceGuid);

                    isJoystick = true;

                    joystick.SetDataFormat(DeviceDataFormat.Joystick);

                    CooperativeLevelFlags         flags;
                    flags                        = CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground;
                    joystick.SetCooperativeLevel( parent, flags );

                    // Turning the global flag off here skips effect creation below and makes
                    // StartEffect do nothing.
                    if(!joystick.Caps.ForceFeedback)
                    {
                        GameSetup.isUseForceFeedback = false;
                        isFFSupported                = false;
                    }
                    else
                    {
                        isFFSupported = true;
                    }

                    if(GameSetup.isUseForceFeedback)
                    {
                        try
                        {
                            // Auto-centering would fight the effects. If it can't be turned off,
                            // force feedback is disabled altogether.
                            joystick.Properties.AutoCenter = false;
                        }
                        catch(Exception)
                        {
                            GameSetup.isUseForceFeedback = false;
                            isFFSupported                = false;
                        }
                    }

                    // Absolute mode makes X, Y, Z and Rz stick positions within the range, not
                    // deltas.
                    joystick.Properties.AxisModeAbsolute = true;

                    foreach(DeviceObjectInstance deviceObject in joystick.Objects)
                    {
                        // DirectInput encodes the object type in the id bits, so this picks out
                        // axes only.
                        if(0 != (deviceObject.ObjectId & (int)DeviceObjectTypeFlags.Axis))
                        {
                            joystick.Properties.SetRange(ParameterHow.ById, deviceObject.ObjectId, new InputRange(-(int)range, (int)range));
                        }

                        if(GameSetup.isUseForceFeedback)
                        {
                            if((deviceObject.Flags & (int)ObjectInstanceFlags.ForceFeedback) != 0)
                            {
                                // The axis array grows by one slot for every force-feedback
                                // object, but only the first two slots receive object ids (the
                                // effects name their axes by id). Later
                                // slots keep 0, and the effect still covers axis.Length axes.
                                if(axis != null)
                                {
                                    int[] newAxis = new int[axis.Length + 1];
                                    axis.CopyTo(newAxis, 0);
                                    axis = newAxis;
                                }
                                else
                                {
                                    axis = new int[1];
                                }

                                if(axis.Length <= 2) axis[axis.Length -1] = deviceObject.ObjectId;
                            }
                        }
                    }

                    break;
                }

                if(null == joystick)
                {
                    isJoystick = false;
                    GameSetup.isUseJoystick = false;
                    return;
                }

                if(GameSetup.isUseForceFeedback)
                {
                    // Magnitudes are on DirectInput's nominal ±10000 scale and durations are in
                    // microseconds. For example, rumbleBounceHard is 5000, half strength, for
                    // 100000 µs = 0.1 s.
                    rumbleSpeedUp         = InitializeForce(3500, 100000);
                    rumbleRubbing         = InitializeForce(1000, 100000);
                    rumbleMagBoost        = InitializeForce(1000, 200000);
                    rumbleFrictionLow     = InitializeForce(400, 50000);
                    rumbleFrictionMedium  = InitializeForce(700, 50000);
                    rumbleFrictionHigh    = InitializeForce(1000, 50000);
                    rumbleBounce          = InitializeForce(3000, 100000);
                    rumbleBounceHard      = InitializeForce(5000, 100000);
                    rumbleGear            = InitializeForce(2000, 200000);
                }
            }
            else
            {
                joystick                = null;
                GameSetup.isUseJoystick = false;
                isJoystick              = false;
            }

            if((null == joystick) | (!GameSetup.isUseJoystick))
            {
                isJoystick              = false;
                GameSetup.isUseJoystick = false;
                return;
            }
            else
            {
                // From here on, numButtons and the button arrays match the device.
                numButtons = joystick.Caps.NumberButtons;
                buttons    = new bool[numButtons];
                buttonWasPressed = new bool[numButtons];

                if(buttonActionMap != null)
                {
                    // A map sized for another device is discarded and rebuilt at the new size.
                    if(buttonActionMap.Length != numButtons)
                    {
                        buttonActionMap = null;
                        DefaultJoystickSetup();
                    }
                }

                if(!GameSetup.isLoadSetup) DefaultJoystickSetup();
            }
        }

        /// <summary>
        /// Slots past index 9 stay None. For example, with 12 buttons, slots 10 and 11 are None.
        /// </summary>
        public void DefaultJoystickSetup()
        {
            if(buttonActionMap == null)
            {
                buttonActionMap = new Action[numButtons];
            }

            if(numButtons > 0) buttonActionMap[0] = Action.Break;
            if(numButtons > 1) buttonActionMap[1] = Action.Jump;
            if(numButtons > 2) buttonActionMap[2] = Action.Speed;
            if(numButtons > 3) buttonActionMap[3] = Action.Acc;
            if(numButtons > 4) buttonActionMap[4] = Action.GearUp;
            if(numButtons > 5) buttonActionMap[5] = Action.GearDown;
            if(numButtons > 6) buttonActionMap[6] = Action.None;
            if(numButtons > 7) buttonActionMap[7] = Action.Time;
            if(numButtons > 8) buttonActionMap[8] = Action.None;
            if(numButtons > 9) buttonActionMap[9] = Action.None;
        }

        /// <summary>
        /// Needs the device and the axis ids from Create. Returns null if the device offers no
        /// constant-force effect; if it lists several, the last one found is kept.
        /// </summary>
        public EffectObject InitializeForce(int Magnitude, int Duration)
        {
            EffectObject ret = null;

            foreach(EffectInformation info in joystick.GetEffects(EffectType.All))
            {
                if(DInputHelper.GetTypeCode(info.EffectType) == (int)EffectType.ConstantForce)
                {
                    Effect effect   = new Effect();

                    effect.SetDirection(new int[axis.Length]);
                    effect.SetAxes(axis);
                    effect.ConditionStruct = new Condition[axis.Length];
                    effect.EffectType      = EffectType.ConstantForce;
                    effect.Duration        = Duration;
                    effect.Gain            = GameSetup.FFGain; 
                    effect.Constant        = new ConstantForce();
                    effect.Constant.Magnitude = Magnitude;
                    effect.SamplePeriod    = 0;
                    // Not tied to any button, so it plays only when StartEffect starts it.
                    effect.TriggerButton   = -1;
                    effect.TriggerRepeatInterval = -1;
                    // ObjectIds makes the axes array be read as object ids, and Cartesian applies
                    // to the direction array of zeros, one per axis.
                    effect.Flags           = EffectFlags.Cartesian | EffectFlags.ObjectIds;
                    effect.UsesEnvelope    = false;
                    ret = new EffectObject(info.EffectGuid, effect, joystick);
                }
            }

            return ret;
        }

        /// <summary>
        /// A poll failure from a lost or unacquired device triggers a reacquire; other poll
        /// failures still fall through to the state read. A failed state read returns with the
        /// stick values and action flags from the previous poll.
        /// </summary>
        public void GetJoystickData()
        {
            if(null == joystick | !isJoystick)
            {
                return;
            }
            
            try
            {
                joystick.Poll();
            }
            catch(InputException e)
            {
                if ((e is NotAcquiredException) || (e is InputLostException))
                {
                    try
                    {
                        joystick.Acquire();
                    }
                    catch (InputException)
                    {
                        return;
                    }
                }
            }

            try
            {
                joystickState = joystick.CurrentJoystickState;
            }
            catch(InputException)
            {
                return;
            }

            leftX  = joystickState.X;
            leftY  = joystickState.Y;
            rightX = joystickState.Z;
            rightY = joystickState.Rz;

            CheckDataThresholds();

            byte[] pressedButtons = joystickState.GetButtons();

            // As with the mouse, when two buttons share an action the higher-indexed one decides
            // it. Flag 0 (None) follows whichever unbound button comes last.
            for(int j = 0; j < isActionPressed.Length; j++)
            {
                isActionPressed[j] = false;
            }

            if(pressedButtons != null)
            {
                for(int i = 0; i < numButtons; i++)
                {
                    if(0 != (pressedButtons[i] & 0x80))
                    {
                        buttons[i] = true;
                        isActionPressed[(int)buttonActionMap[i]] = true;
                    }
                    else
                    {
                        buttons[i] = false;
                        isActionPressed[(int)buttonActionMap[i]] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Bounds are strict. With threshold 20, -19.9 becomes 0 but 20 and -25 are kept.
        /// </summary>
        public void CheckDataThresholds()
        {
            if(leftX  > -thresholdLeftX  & leftX  < thresholdLeftX ) leftX  = 0;
            if(leftY  > -thresholdLeftY  & leftY  < thresholdLeftY ) leftY  = 0;
            if(rightX > -thresholdRightX & rightX < thresholdRightX) rightX = 0;
            if(rightY > -thresholdRightY & rightY < thresholdRightY) rightY = 0;
        }

        public int ButtonMapped(Action action)
        {
            for(int i = 0; i < numButtons; i++)
            {
                if(buttonActionMap[i] == action)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Plays the effect once. It does nothing when force feedback or the joystick is off
        /// globally, and any exception is swallowed, including one from a null effect.
        /// </summary>
        public void StartEffect(EffectObject eo)
        {
            if(GameSetup.isUseForceFeedback & GameSetup.isUseJoystick)
            {
                try
                {
                    eo.Start(1);
                }
                catch(Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Same swap rule as the mouse version. For example, with button 4 (GearUp) held and Jump
        /// requested on the default map, slot 1 becomes GearUp and slot 4 becomes Jump.
        /// </summary>
        public bool ChangeButtonToPressed(Action action)
        {
            if( joystick == null ) return false;

            for(int i = 0; i < numButtons; i++)
            {
                if(buttons[i])
                {
                    Action oldAction = buttonActionMap[i];

                    bool   found      = false;
                    int    oldButton  = 0;

                    for(int j = 0; j < numButtons; j++)
                    {
                        if(buttonActionMap[j] == action)
                        {
                            found   = true;
                            oldButton = j;
                        }
                    }

                    if(found)
                    {
                        buttonActionMap[oldButton] = oldAction;
                    }

                    buttonActionMap[i] = action;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the buttons array from the last poll; it is false when numButtons is 0.
        /// </summary>
        public bool IsAnyButtonPressed()
        {
            bool ret = false;

            for (int i = 0; i < numButtons; i++)
            {
                if (buttons[i])
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }
    }
}
