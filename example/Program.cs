// The start: does the engine's part for the lobby scene. Prints the text screen whenever it
// changes and takes one typed line a frame; ends when input closes or no object is left.
using System;
using System.Collections.Concurrent;
using System.Threading;
using TheForest.Save;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// The lobby scene object, and level 1: a blank placeholder holding the game's LoadSave.
    /// </summary>
    public static GameObject MakeScene()
    {
        Application.levels[1] = () => new GameObject("LoadSave").AddComponent<LoadSave>();
        var lobby = new GameObject("BoltDebugStartRemote");
        lobby.AddComponent<Camera>();
        lobby.AddComponent<LoadAsync>().enabled = false;
        lobby.AddComponent<BoltDebugStartRemote>();
        return lobby;
    }

    public static void Main()
    {
        MakeScene();
        var input = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (var line = Console.ReadLine(); line != null; line = Console.ReadLine()) input.Add(line);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        string shown = null;
        while (Engine.alive && !input.IsCompleted)
        {
            input.TryTake(out var line);
            var screen = Engine.Frame(line);
            if (screen != shown) Console.WriteLine((shown = screen) + "\n----");
            Thread.Sleep(50);
        }

        PlayerPrefs.Save();
    }
}
