using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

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
    volatile bool isEnded;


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
            finally { run.Close(); }
        });
        System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer { Interval = 100 };
        guard.Tick += (s, e) => run.CloseMessageBoxes();
        guard.Start();
        player.Start();
        Exception gameError = null;
        try
        {
            typeof(GameEngine).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException e) { gameError = e.InnerException; }
        run.isEnded = true;
        guard.Stop();
        if (!player.Join(TimeSpan.FromSeconds(30))) player.Abort();
        if (gameError != null) throw new Exception("The game failed; message boxes: " + string.Join(" | ", run.messageBoxes), gameError);
        if (player.IsAlive) throw new TimeoutException("The script did not finish after the game ended");
        if (scriptError != null) throw new Exception("Script failed; message boxes: " + string.Join(" | ", run.messageBoxes), scriptError);
        return run;
    }

    // A game started in this process again begins anew, as a new process would: every static
    // field of the game is cleared and set again by its type's initializer.
    static void ResetSession(bool isSetupKept)
    {
        foreach (Type type in typeof(GameEngine).Assembly.GetTypes())
        {
            if (type.ContainsGenericParameters) continue;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsLiteral && !field.IsInitOnly) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            type.TypeInitializer?.Invoke(null, null);
        }
        Directory.CreateDirectory(DataPath);
        if (!isSetupKept) WriteSetup(false);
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
        mouse.nButtons = 3;     // the button count the game's mouse has once created
        mouse.DefaultMouseSetup();
        KeyboardHandler.DefaultKeySetup();
        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
    }

    public static T Field<T>(object owner, string name)
    {
        for (Type type = owner.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (field != null) return (T)field.GetValue(owner);
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }

    public T Field<T>(string name) { return Field<T>(engine, name); }

    bool FindEngine()
    {
        foreach (Form form in Application.OpenForms.Cast())
        {
            GameEngine candidate = form as GameEngine;
            if (candidate == null || candidate.IsDisposed || !candidate.IsHandleCreated) continue;
            engine = candidate;
            return true;
        }
        return false;
    }

    void CloseMessageBoxes()
    {
        foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
        {
            if (!form.GetType().Name.Contains("MessageBox")) continue;
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            messageBoxes.Add(text != null ? (string)text.GetValue(form) : form.Text);
            form.Close();
        }
    }

    /// <summary>
    /// Closes the game window, as its close button does, unless the game has ended already.
    /// </summary>
    public void Close()
    {
        if (isEnded) return;
        try { engine?.BeginInvoke((Action)engine.Close); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs the action on the game's thread, between two frames.
    /// </summary>
    public void OnGameThread(Action action) { engine.Invoke(action); }

    public void WaitUntil(Func<bool> condition, double seconds, string what)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (isEnded) throw new InvalidOperationException("The game ended while waiting for " + what);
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
        while (seen < count && !isEnded)
        {
            if (DateTime.Now > end) throw new TimeoutException("Waited for " + count + " frames");
            Thread.Sleep(1);
            if (counter.timeSecs != last) { last = counter.timeSecs; seen++; }
        }
    }

    void Post(int message, long wParam, long lParam)
    {
        if (isEnded) return;
        postMessage.Invoke(null, new object[] { engine.Handle, Enum.ToObject(msgType, message), (IntPtr)wParam, (IntPtr)lParam });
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

    /// <summary>
    /// Skips the intro with a key, as a player does once the grading is over.
    /// </summary>
    public void SkipIntro()
    {
        Frames(3);
        Tap(Key.Space);
        WaitMenu(GameMenu.MenuType.PlayerSelect);
        WaitUntil(() => !Field<bool>("isIntro"), 20, "the end of the intro");
    }

    public void WaitMenu(GameMenu.MenuType menu)
    {
        WaitUntil(() => GameMenu.currentMenu == menu, 30, "the menu " + menu);
        Frames(2);
    }

    /// <summary>
    /// Moves the menu cursor to the entry with the arrow keys and selects it with Return.
    /// </summary>
    public void Choose(int entry)
    {
        for (int i = 0; i < 40 && GameMenu.currentEntry != entry; i++)
            Tap(GameMenu.currentEntry < entry ? Key.DownArrow : Key.UpArrow);
        Assert.Equal(entry, GameMenu.currentEntry);
        Tap(Key.Return);
    }

    /// <summary>
    /// A profile as the game writes it, on the given level or else on the first one.
    /// </summary>
    public static void WriteProfile(string name, int totalGold, int currentLevel = 0, params int[] levelsCompleted)
    {
        PlayerData player = new PlayerData();
        player.name = name;
        player.totalGold = totalGold;
        player.currentLevelIndex = currentLevel;
        player.levelsCompleted = levelsCompleted;
        player.CheckCurrent(Level.LoadLevelsFromFile("leveldata_visland.lvl"));
        player.SaveToFile(Path.Combine(DataPath, name + ".plr"));
    }

    public static void DeleteProfiles()
    {
        Directory.CreateDirectory(DataPath);
        foreach (string file in Directory.GetFiles(DataPath, "*.plr")) File.Delete(file);
    }

    /// <summary>
    /// Waits for the game's open or save dialog, types the file name into it and presses its
    /// Open or Save button.
    /// </summary>
    public void AnswerFileDialog(string path)
    {
        Form dialog = null;
        WaitUntil(() => (dialog = Application.OpenForms.Cast().FirstOrDefault(f => f.GetType().Name == "DialogForm")) != null, 10, "a file dialog");
        Thread.Sleep(200);
        dialog.Invoke((Action)(() =>
        {
            // Mono's dialog form knows its FileDialog, which holds the name box and the button.
            object fileDialog = Field<object>(dialog, "owner");
            Field<ComboBox>(fileDialog, "fileNameComboBox").Text = path;
            Field<Button>(fileDialog, "openSaveButton").PerformClick();
        }));
        // The focus comes back to the game window some time after the dialog has closed. A key the
        // player presses goes to the window that has the focus, and a dialog opened before then
        // would take no focus from the game window, which lets go of its keys only when it loses it.
        WaitUntil(() => engine.Focused, 10, "the focus back in the game window");
    }

    public void MouseMove(int x, int y) { Post(0x200, 0, y << 16 | x); }
    public void MouseDown(int x, int y) { Post(0x201, 1, y << 16 | x); }
    public void MouseUp(int x, int y) { Post(0x202, 0, y << 16 | x); }
    public void RightMouseDown(int x, int y) { Post(0x204, 2, y << 16 | x); }
    public void RightMouseUp(int x, int y) { Post(0x205, 0, y << 16 | x); }
    public void Wheel(int delta) { Post(0x20A, (delta & 0xffff) << 16, 0); }
}

static class FormCollectionExtensions
{
    public static IEnumerable<Form> Cast(this FormCollection forms)
    {
        foreach (Form form in forms) yield return form;
    }

    public static Form FirstOrDefault(this IEnumerable<Form> forms, Func<Form, bool> match)
    {
        foreach (Form form in forms) if (match(form)) return form;
        return null;
    }
}
