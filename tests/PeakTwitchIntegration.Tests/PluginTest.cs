using System;
using System.IO;
using BepInEx.Logging;
using PeakHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakTwitchIntegration.Tests;

/// <summary>Loads the plug-in as the loader does, with a fresh config folder, and unloads it after the test.</summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "pti-tests", Guid.NewGuid().ToString("N"));

    protected PluginTest()
    {
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        Host.Start(ConfigDirectory);
    }

    protected static string ConfigPath(string directory) => Path.Combine(directory, Plugin.PluginGuid + ".cfg");

    protected static bool Logged(string part)
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Exists(line => line.Contains(part));
    }

    /// <summary>Runs frames until the condition holds, for up to the given seconds of real time.</summary>
    protected static bool RunUntil(Func<bool> condition, float seconds = 10f)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            EngineLoop.Frame();
            System.Threading.Thread.Sleep(5);
        }
        return true;
    }

    public virtual void Dispose() => Host.Stop();
}
