using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SpearCombo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComboSpear.Tests;

/// <summary>
/// The plugin loaded once as the BepInEx stand-in loads it, with another spear mod listed, then
/// the game's ObjectDB and a fresh local player and peer for each test.
/// </summary>
public static class World
{
    public const float Step = 1f / 60f;
    public static readonly List<string> Log = new List<string>();
    public static Player Local, Peer;

    static World()
    {
        if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
        Chainloader.PluginInfos["fennetia.ProperSpears"] = new PluginInfo();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Log.AddRange(File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
        SpearCombo.Plugin.Log.LogEvent += (_, e) => Log.Add(e.Data.ToString());
        Game.CreateObjectDB();
    }

    /// <summary>A new local player and peer after every timer of the last test has run out.</summary>
    public static void Fresh()
    {
        ZInput.Hold("Block", false);
        if (Local != null) { UnityEngine.Object.Destroy(Local.gameObject); UnityEngine.Object.Destroy(Peer.gameObject); }
        Run(5f);
        Local = Game.SpawnPlayer("Player", Vector3.zero, true);
        Peer = Game.SpawnPlayer("Peer", new Vector3(3f, 0f, 0f), false);
        Run(0.1f);
        Log.Clear();
    }

    public static void Run(float seconds) => EngineLoop.Run(seconds, Step);

    public static void Equip(Humanoid who, string prefab)
        => who.EquipItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

    /// <summary>Presses a button of the local player for one frame.</summary>
    public static void Press(string button)
    {
        ZInput.Press(button);
        EngineLoop.Step(Step);
    }

    public static Animator AnimatorOf(Character c) => c.GetComponentInChildren<Animator>();

    public static string Clip(Character c)
    {
        var clips = AnimatorOf(c).GetCurrentAnimatorClipInfo(0);
        return clips.Length > 0 ? clips[0].clip.name : null;
    }

    public static string State(Character c)
    {
        int hash = AnimatorOf(c).GetCurrentAnimatorStateInfo(0).shortNameHash;
        return Game.PlayerController().states.First(s => Animator.StringToHash(s.name) == hash).name;
    }

    /// <summary>Runs frames until the condition holds; fails after the given time.</summary>
    public static void Until(Func<bool> done, float seconds = 3f)
    {
        for (float t = 0f; !done(); t += Step)
        {
            Assert.True(t < seconds, "timed out");
            EngineLoop.Step(Step);
        }
    }

    /// <summary>Every distinct (state, clip) the player shows while frames run.</summary>
    public static List<string> Watch(Character c, float seconds)
    {
        var seen = new List<string>();
        for (float t = 0f; t < seconds; t += Step)
        {
            EngineLoop.Step(Step);
            string now = State(c) + ":" + Clip(c);
            if (seen.Count == 0 || seen[^1] != now) seen.Add(now);
        }
        return seen;
    }

    public static GameObject Spear(Humanoid h) => SpearFlip.RightItemOf(h);
}

/// <summary>Runs the start (example/) in a folder of its own, as a user does.</summary>
public static class Start
{
    public static string Run(string script, string flags = "", Action<string> prepare = null)
    {
        string bin = AppContext.BaseDirectory;
        string config = new DirectoryInfo(bin).Parent.Name;
        string example = Path.GetFullPath(Path.Combine(bin, "../../../../example/bin", config, "net10.0"));
        string dir = Path.Combine(Path.GetTempPath(), "combospear-" + Guid.NewGuid().ToString("N"));
        string app = Path.Combine(dir, "app");
        Directory.CreateDirectory(app);
        foreach (string f in Directory.GetFiles(example)) File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(dir, "script.txt"), script);
        prepare?.Invoke(dir);
        var psi = new ProcessStartInfo("dotnet", $"exec app/example.dll {flags} script.txt")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Directory.Delete(dir, true);
        Assert.Equal(0, p.ExitCode);
        return output;
    }
}
