using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;

/// <summary>
/// Runs the game's own Main, as a player starts it, on the test thread, while a script plays it
/// from a second thread: it presses keys and mouse buttons by posting window messages to the game
/// window (the stand-in DirectInput reads those), waits for what the game shows, and closes the
/// window at the end. A message box is closed and recorded, so a test fails instead of hanging.
/// </summary>
class GameRun
{
    static readonly Type xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
    static readonly Type msgType = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
    static readonly MethodInfo postMessage = xplat.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
        null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);

    public static string DataPath => Path.Combine(GameSetup.executablePath, GameSetup.playerPath);

    public readonly List<string> messageBoxes = new List<string>();
    public GameEngine engine;
    IntPtr handle;

    /// <summary>
    /// Starts the game with the arguments and runs the script; returns when the game has ended.
    /// </summary>
    public static GameRun Play(string[] args, Action<GameRun> script, bool isSetupKept = false)
    {
        GameRun run = new GameRun();
        ResetSession(isSetupKept);
        Exception scriptError = null;
        Thread player = new Thread(() =>
        {
            try
            {
                run.WaitUntil(() => run.FindEngine(), 60, "the game window");
                script(run);
            }
            catch (Exception e) { scriptError = e; }
            finally { if (run.handle != IntPtr.Zero) run.Post(0x10, 0, 0); }    // WM_CLOSE
        });
        System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer { Interval = 100 };
        guard.Tick += (s, e) => run.CloseMessageBoxes();
        guard.Start();
        player.Start();
        try
        {
            typeof(GameEngine).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }
        finally
        {
            guard.Stop();
            if (!player.Join(TimeSpan.FromSeconds(30))) player.Abort();
        }
        if (scriptError != null) throw new Exception("Script failed; message boxes: " + string.Join(" | ", run.messageBoxes), scriptError);
        return run;
    }

    // A game started in this process again begins its session anew, as a new process would.
    static void ResetSession(bool isSetupKept)
    {
        GameSetup.executablePath = Application.StartupPath;
        Directory.CreateDirectory(DataPath);
        if (!isSetupKept) WriteSetup(false);
        GameMenu.isExit = false;
        GameSetup.timesPlayedThisSession = 0;
        GameSetup.isNoLoadWindowed = false;
        GameSetup.isNoLoadScreenSize = false;
        GameSetup.DEBUG = false;
        GameSetup.isWindowed = true;
        KeyboardHandler.keys = null;
        StandInGameControl.State = new JoystickState(0, 0, 0, 0, new byte[StandInGameControl.NumberButtons]);
    }

    /// <summary>
    /// A setup.bin as the game writes it: the default setup, performance grade Mid, and the
    /// automatic grading done or still to do.
    /// </summary>
    public static void WriteSetup(bool isAutoDetectPerformance)
    {
        GameSetup.isAutoDetectPerformance = isAutoDetectPerformance;
        GameSetup.computerPerformance = GameSetup.Grade.Mid;
        GameSetup.isWantFullscreen = false;
        JoystickHandler joystick = new JoystickHandler();
        MouseKeyboardHandler mouse = new MouseKeyboardHandler();
        joystick.DefaultJoystickSetup();
        mouse.DefaultMouseSetup();
        KeyboardHandler.DefaultKeySetup();
        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    public T Field<T>(string name) { return Field<T>(engine, name); }

    bool FindEngine()
    {
        if (Application.OpenForms.Count == 0) return false;
        engine = Application.OpenForms[0] as GameEngine;
        if (engine == null || !engine.IsHandleCreated) return false;
        handle = engine.Handle;
        return true;
    }

    void CloseMessageBoxes()
    {
        foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
        {
            if (form is GameEngine) continue;
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            messageBoxes.Add(text != null ? (string)text.GetValue(form) : form.Text);
            form.Close();
        }
    }

    public void WaitUntil(Func<bool> condition, double seconds, string what)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Waited " + seconds + " s for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Waits until the game has run at least the given number of frames more (each frame moves
    /// the game clock).
    /// </summary>
    public void Frames(int count)
    {
        WaitUntil(() => Field<Counter>("counter") != null, 60, "the game clock");
        Counter counter = Field<Counter>("counter");
        float last = counter.timeSecs;
        int seen = 0;
        DateTime end = DateTime.Now.AddSeconds(60);
        while (seen < count)
        {
            if (DateTime.Now > end) throw new TimeoutException("Waited for " + count + " frames");
            Thread.Sleep(1);
            if (counter.timeSecs != last) { last = counter.timeSecs; seen++; }
        }
    }

    void Post(int message, long wParam, long lParam)
    {
        postMessage.Invoke(null, new object[] { handle, Enum.ToObject(msgType, message), (IntPtr)wParam, (IntPtr)lParam });
    }

    static readonly Dictionary<Key, Keys> virtualKeys = new Dictionary<Key, Keys>
    {
        { Key.Return, Keys.Enter }, { Key.Escape, Keys.Escape }, { Key.Space, Keys.Space }, { Key.Back, Keys.Back },
        { Key.Delete, Keys.Delete }, { Key.UpArrow, Keys.Up }, { Key.DownArrow, Keys.Down }, { Key.LeftArrow, Keys.Left },
        { Key.RightArrow, Keys.Right }, { Key.LeftShift, Keys.ShiftKey }, { Key.RightShift, Keys.ShiftKey },
        { Key.LeftControl, Keys.ControlKey }, { Key.Home, Keys.Home }, { Key.End, Keys.End }
    };

    // The message carries the virtual key and, in lParam bits 16-23, the PC scan code (the Key value).
    public void KeyDown(Key key) { Post(0x100, (long)VirtualKey(key), ((long)key & 0x7f) << 16 | 1); }
    public void KeyUp(Key key) { Post(0x101, (long)VirtualKey(key), ((long)key & 0x7f) << 16 | 0xC0000001L); }

    static Keys VirtualKey(Key key)
    {
        Keys virtualKey;
        if (virtualKeys.TryGetValue(key, out virtualKey)) return virtualKey;
        return (Keys)Enum.Parse(typeof(Keys), key.ToString());
    }

    /// <summary>
    /// Holds the key down for a few frames, then releases it and lets a few frames pass.
    /// </summary>
    public void Tap(Key key)
    {
        KeyDown(key);
        Frames(3);
        KeyUp(key);
        Frames(3);
    }

    public void Type(string text)
    {
        foreach (char c in text) Tap(c == ' ' ? Key.Space : (Key)Enum.Parse(typeof(Key), char.IsDigit(c) ? "D" + c : c.ToString().ToUpper()));
    }

    public void MouseMove(int x, int y) { Post(0x200, 0, y << 16 | x); }
    public void MouseDown(int x, int y) { Post(0x201, 1, y << 16 | x); }
    public void MouseUp(int x, int y) { Post(0x202, 0, y << 16 | x); }
}

static class FormCollectionExtensions
{
    public static IEnumerable<Form> Cast(this FormCollection forms)
    {
        foreach (Form form in forms) yield return form;
    }
}
