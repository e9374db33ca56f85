using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The game's tests share the engine's and the game's static state: one collection, never in parallel.
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection { }

// Boots the game in this process through the engine stand-in, as the player does, with its saved data in a fresh folder.
public static class GameHarness
{
    public static string DataHome { get; private set; }

    public static void Boot(bool freshData = true)
    {
        // Reset first: the last run's objects may save its prefs as they are destroyed, and must do so in its own folder.
        Engine.Reset();
        if (freshData || DataHome == null)
        {
            DataHome = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
        Engine.Boot(System.Reflection.Assembly.Load("Game"));
        Engine.Step();
    }

    public static void Frames(int count) { for (int i = 0; i < count && !Engine.QuitRequested; i++) Engine.Step(); }

    public static void Press(KeyCode key, int frames = 1)
    {
        PlayerKeyboard.SetKey(key, true);
        Frames(frames);
        PlayerKeyboard.SetKey(key, false);
        Frames(1);
    }

    public static string Screen => string.Join("\n", GUIFrame.LastRecord);

    // Presses keys one after another as the player's commands name them, e.g. "DownArrow Return".
    public static void Keys(string keys) { foreach (string key in keys.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Press(Enum.Parse<KeyCode>(key)); }

    // Boots (on the saved data kept, when asked), skips the title intro and picks NEW GAME or CONTINUE (the default when offered).
    public static void Start(bool freshData = true) { Boot(freshData); Frames(5); Keys("Return Return"); Frames(2); }

    // The game's own object, and its state by field name, for what the screen can't show (the race HUD draws textures, not text).
    public static RashPrototype Game => UnityEngine.Object.FindFirstObjectByType<RashPrototype>();
    public static T Field<T>(string name) => (T)typeof(RashPrototype).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);

    // A new game's first race (Brazil, level 1), past the loading screen and into the countdown.
    public static RashRaceState StartRace(bool freshData = true) { Start(freshData); Keys("Return"); Frames(60); return Field<RashRaceState>("race"); }

    // Leaves an automatic campaign save with this cash and name for the next Start(false).
    public static void SaveCampaign(int cash, string name)
    {
        Boot();
        PlayerPrefs.SetString("RASH_CAMPAIGN_V1", RashSaveGame.Encode(new RashSaveGame.Snapshot
            { garage = new RashGarage.SaveData { cash = cash }, player = new RashPlayerProfile { name = name }, weaponUsesTracked = true }));
        PlayerPrefs.Save();
    }

    // Runs the player as a separate process with the game's own arguments and the given commands; returns its exit code and output.
    public static (int code, string output) RunPlayer(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll") }.Concat(args))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        start.Environment["XDG_DATA_HOME"] = DataHome ?? Path.GetTempPath();
        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
