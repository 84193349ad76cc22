// Drives the lobby as the start program joins it: the same scene object, frames and typed lines.
// A host or another player runs as a second process of the start program.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Driver : IDisposable
{
    /// <summary>What the address lookup answers: http_proxy points at this loopback responder.</summary>
    protected static string Reply = string.Empty;

    /// <summary>Every screen drawn so far.</summary>
    protected readonly StringBuilder seen = new StringBuilder();

    /// <summary>The lobby scene object, made as the start program makes it.</summary>
    protected readonly GameObject lobby;

    static Driver()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("http_proxy", "http://" + listener.LocalEndpoint);
        new Thread(() =>
        {
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                try
                {
                    var reader = new StreamReader(client.GetStream());
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    var body = Encoding.UTF8.GetBytes(Reply);
                    client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n"));
                    client.GetStream().Write(body);
                }
                catch (IOException)
                {
                }
            }
        }) { IsBackground = true }.Start();
    }

    protected Driver()
    {
        Dispose();
        lobby = Program.MakeScene();
    }

    public virtual void Dispose()
    {
        BoltLauncher.Shutdown();
        foreach (var o in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(o);
        Engine.Frame(null);
        TitleScreen.StartGameSetup.Type = TitleScreen.GameSetup.InitType.New;
        LevelSerializer.CanResume = LevelSerializer.IsDeserializing = false;
        BoltNetwork.NatDevicesUPnP.Clear();
    }

    protected string Frame(string line)
    {
        Thread.Sleep(20);
        var screen = Engine.Frame(line);
        seen.AppendLine(screen);
        return screen;
    }

    /// <summary>Types the lines, one a frame; returns the last screen.</summary>
    protected string Type(params string[] lines)
    {
        var screen = string.Empty;
        foreach (var line in lines) screen = Frame(line);
        return screen;
    }

    /// <summary>Runs frames until the screen shows the text.</summary>
    protected string Until(string text, double seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        for (var screen = Frame(null); ; screen = Frame(null))
        {
            if (screen.Contains(text)) return screen;
            Assert.True(DateTime.Now < end, "Never showed " + text + " on:\n" + screen);
        }
    }

    /// <summary>Runs frames until the lobby object has handed off and destroyed itself.</summary>
    protected void UntilHandedOff()
    {
        for (var i = 0; lobby && i < 100; i++) Frame(null);
        Assert.False(lobby, "The lobby did not hand off");
    }
}

/// <summary>The start program as another process, in a folder of its own, driven by typed lines.</summary>
public sealed class Peer : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Peer(string folder, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\"")
        {
            WorkingDirectory = folder ?? Directory.CreateTempSubdirectory().FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        foreach (var line in lines) Type(line);
    }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    public void WaitFor(string text, double seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            Assert.True(DateTime.Now < end, "The other process never showed " + text + " in:\n" + Output);
            Thread.Sleep(50);
        }
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public bool Ended => process.WaitForExit(10000);

    public void Dispose() => process.Kill();
}
