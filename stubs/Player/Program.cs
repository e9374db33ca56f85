// The engine's player, a stand-in: runs the game's starts and its frame loop through the engine stand-in,
// and takes the input commands from standard input (see README.md).
using System;
using System.Reflection;
using UnityEngine;

public static class Player
{
    public static int Main()
    {
        Engine.Boot(Assembly.Load("Game"));
        Engine.Step();
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] word = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (word.Length == 0) continue;
            try { Run(word); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("? " + line.Trim()); }
        }
        Engine.Shutdown();
        return Engine.ExitCode;
    }

    static void Run(string[] word)
    {
        switch (word[0])
        {
            case "quit": Application.Quit(); break;
            case "screen": foreach (string text in GUIFrame.LastRecord) Console.WriteLine("| " + text.Replace("\n", " ")); break;
            case "wait": Frames(int.Parse(word[1])); break;
            case "hold": Press(word[1], int.Parse(word[2])); break;
            default: Press(word[0], 1); Frames(1); break;
        }
    }

    // KEY or KEY+KEY (a chord such as LeftAlt+Return): down for the given number of frames, then up.
    static void Press(string keys, int frames)
    {
        var codes = Array.ConvertAll(keys.Split('+'), k => Enum.Parse<KeyCode>(k, true));
        foreach (var key in codes) PlayerKeyboard.SetKey(key, true);
        Frames(frames);
        foreach (var key in codes) PlayerKeyboard.SetKey(key, false);
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count && !Engine.QuitRequested; i++) Engine.Step();
    }
}
