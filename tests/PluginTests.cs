/*
 * The plug-in's jobs, run as the example joins it: loaded through AddComponent<Plugin>() with its
 * settings in BepInEx/config/<GUID>.cfg, shots fired through the patched PlayAudioEvent, and what SM
 * plays read from standard output. The plug-in holds static state, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using FistVR;
using HarmonyLib;
using ScarfaceAudio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Relative to the working folder and built as the stub BaseUnityPlugin builds its path, so the
    /// file Load writes is the one the plug-in's Bind reads.
    /// </summary>
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Id + ".cfg");
    readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Kept so Dispose can put standard output back after the test has captured it.
    /// </summary>
    readonly TextWriter console = Console.Out;
    Plugin plugin;

    /// <summary>
    /// The settings file and the output capture are set up before AddComponent, because Awake runs
    /// inside AddComponent; anything logged while loading, such as "audio ready", lands in output.
    /// </summary>
    void Load(string settings = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Mix]\n" + settings + "\n");
        Console.SetOut(output);
        plugin = new GameObject("Manager").AddComponent<Plugin>();
    }
    /// <summary>
    /// Destroying the plug-in takes its patch off, so that the next test, which shares the same
    /// static state, starts unpatched.
    /// </summary>
    public void Dispose()
    {
        if (plugin != null) UnityEngine.Object.Destroy(plugin);
        Console.SetOut(console);
        File.Delete(ConfigPath);
    }
    /// <summary>
    /// One channel of 480 samples at 48000 Hz, a clip of 0.01 s; each gun gets its own clip, named
    /// after the object.
    /// </summary>
    static FVRFireArm Gun(string name, string id = "M16A1")
    {
        var gun = new GameObject(name).AddComponent<FVRFireArm>();
        gun.ObjectWrapper = new FVRObject{ItemID = id};
        gun.AudioClipSet = new FVRFirearmAudioSet{Shots_Main = new AudioEvent{Clips = new List<AudioClip>{AudioClip.Create(name, 480, 1, 48000, false)},
            VolumeRange = new Vector2(.8f, .4f), PitchRange = new Vector2(.95f, 1.05f)}};
        return gun;
    }
    /// <summary>Fires one shot as the game does and returns the line that SM printed.</summary>
    string Fire(FVRFireArm gun, float time, FVRSoundEnvironment? level = FVRSoundEnvironment.InsideSmall)
    {
        Time.unscaledTime = time;
        SM.Level = level;
        gun.PlayAudioEvent(FirearmAudioEventType.Shots_Main, 1f);
        // output keeps every line printed so far, so the last line is the one from this shot's
        // PlayCoreSound.
        string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        return lines[lines.Length - 1];
    }
    /// <summary>
    /// In "Play &lt;clip&gt; volume ...", word 1 is the clip's name.
    /// </summary>
    string Clip(FVRFireArm gun, float time, FVRSoundEnvironment? level = FVRSoundEnvironment.InsideSmall) { return Fire(gun, time, level).Split(' ')[1]; }

    [Fact]
    public void ReplacesMatchingShotAndKeepsOthers()
    {
        Load();
        Assert.Contains("audio ready", output.ToString());
        // An M16A1 at InsideSmall plays the plug-in's clip with the game's volume and pitch; an
        // AK47 keeps its own clip.
        Assert.Equal("Play Scarface_Open0_Inside volume 0.80-0.40 pitch 0.95-1.05", Fire(Gun("M16"), 10f));
        Assert.Equal("Play AK47 volume 0.80-0.40 pitch 0.95-1.05", Fire(Gun("AK47", "AK47"), 10f));
    }

    [Fact]
    public void MatchesItemIdFirstThenObjectName()
    {
        Load();
        // "m16a2" matches by item ID regardless of case; with an ID of "Other", the object name
        // "M16-A1 (Clone)" matches instead.
        Assert.Equal("Scarface_Open0_Inside", Clip(Gun("Rifle", "m16a2"), 10f));
        Assert.Equal("Scarface_Open0_Inside", Clip(Gun("M16-A1 (Clone)", "Other"), 10f));
        Assert.Contains("matched m16a2", output.ToString());
        Assert.Contains("matched M16-A1 (Clone)", output.ToString());
        foreach (string name in new[]{"M16A1 (Clone)", "M16-A3", "m16 a2", "M16"}) Assert.True(Routing.Matches(name), name);
        foreach (string name in new[]{"M16A4", null, "", "AK47"}) Assert.False(Routing.Matches(name), name);
    }

    [Fact]
    public void BurstTimingKeepsASequencePerGun()
    {
        Load();
        // Each gun keeps its own sequence: A goes Open0, Run0 (0.1 s later), Run1, while B's first
        // shot between them is still Open0. A 0.2 s gap, or a time earlier than A's last shot,
        // starts a new open.
        FVRFireArm a = Gun("A"), b = Gun("B");
        Assert.Equal("Scarface_Open0_Inside", Clip(a, 10f));
        Assert.Equal("Scarface_Run0_Inside", Clip(a, 10.1f));
        Assert.Equal("Scarface_Open0_Inside", Clip(b, 10.15f));
        Assert.Equal("Scarface_Run1_Inside", Clip(a, 10.2f));
        Assert.Equal("Scarface_Open1_Inside", Clip(a, 10.4f));
        Assert.Equal("Scarface_Open2_Inside", Clip(a, 10.35f));
    }

    [Fact]
    public void SequenceCyclesRoundRobinAndDryShotsKeepTime()
    {
        var sequence = new Routing.Sequence();
        // Shots 1 s apart are all opens, cycling through the Opens clips; the shots from 4.1 s on,
        // 0.1 s apart, are runs cycling through the Runs clips.
        for (int i = 0; i < 5; i++) Assert.Equal(i % Routing.Opens, sequence.Index(i, false));
        for (int i = 1; i <= 33; i++) Assert.Equal(Routing.Opens + (i - 1) % Routing.Runs, sequence.Index(4f + i * .1f, false));
        // The dry shot still sets the time of the last shot, so a shot 0.1 s later is a run, not
        // an open.
        Assert.Equal(Routing.Dry, sequence.Index(100f, true));
        Assert.Equal(Routing.Opens + 1, sequence.Index(100.1f, false));
    }

    [Fact]
    public void SoundEnvironmentPicksTheMix()
    {
        Load();
        FVRFireArm gun = Gun("M16");
        // Forest gives the Open mix, BlueZone Partial and InsideLarge Inside; with no level SM
        // throws, and the shot falls back to Inside. The sequence goes on across levels, and the
        // fifth open wraps to Open0.
        Assert.Equal("Scarface_Open0_Open", Clip(gun, 10f, FVRSoundEnvironment.Forest));
        Assert.Equal("Scarface_Open1_Partial", Clip(gun, 11f, FVRSoundEnvironment.BlueZone));
        Assert.Equal("Scarface_Open2_Inside", Clip(gun, 12f, FVRSoundEnvironment.InsideLarge));
        Assert.Equal("Scarface_Open3_Inside", Clip(gun, 13f, null));
        Assert.Equal("Scarface_Open0_Inside", Clip(gun, 14f, null));
        // The warning is printed once, although two shots had no level.
        Assert.Single(Regex.Matches(output.ToString(), "Sound environment unavailable"));
    }

    [Fact]
    public void DryOnlyAndGainApplyPerShot()
    {
        Load("DryOnly = true\nGain = 1.5");
        // DryOnly turns the shot into the dry clip; Gain changes only the volume, not the pitch.
        Assert.Equal("Play Scarface_Dry_Inside volume 1.00-0.50 pitch 0.95-1.05", Fire(Gun("M16"), 10f));
    }

    [Fact]
    public void NaNGainCountsAsOne()
    {
        Load("Gain = NaN");
        // "NaN" parses as a float, and the volume stays as the game set it.
        Assert.Equal("Play Scarface_Open0_Inside volume 0.80-0.40 pitch 0.95-1.05", Fire(Gun("M16"), 10f));
    }

    [Fact]
    public void RenderGivesThreeMixesOfTheClipLength()
    {
        foreach (int index in new[]{0, Routing.Opens, Routing.Dry}) {
            float[][] mixes = Mix.Render(index, 1f, 1f, 5.25f);
            Assert.Equal(3, mixes.Length);
            // Every mix is as long as Routing.Frames gives for the clip's index.
            Assert.All(mixes, m => Assert.Equal(Routing.Frames(index), m.Length));
        }
        Assert.Equal(1f, Mix.Clamp(float.NaN, 1f, 1.6f));
        Assert.Equal(0f, Mix.Clamp(-2f, 1f, 1f));
        Assert.Equal(6f, Mix.Clamp(9f, 5.25f, 6f));
    }

    [Fact]
    public void InsertAudioNeedsTheSequenceExactlyOnce()
    {
        var load = new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(FVRFirearmAudioSet), "Shots_Main"));
        var muzzle = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FVRFireArm), "GetMuzzle"));
        var once = new List<CodeInstruction>{load, new CodeInstruction(OpCodes.Ldarg_0), muzzle};
        // Given ldfld Shots_Main, ldarg_0 and call GetMuzzle, ldarg_0 and call SelectSound are put
        // after the ldfld, so the event and the gun pass through SelectSound before the muzzle is
        // read.
        var code = new List<CodeInstruction>(Plugin.InsertAudio(once));
        Assert.Equal(new[]{load.opcode, OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Ldarg_0, OpCodes.Call}, code.ConvertAll(c => c.opcode));
        Assert.Equal(AccessTools.Method(typeof(Plugin), "SelectSound"), code[2].operand);
        // The game's own instructions are kept as the same objects, not copied.
        Assert.Same(muzzle, code[4]);
        // Both a missing sequence and a sequence found twice throw.
        Assert.Throws<InvalidOperationException>(() => Plugin.InsertAudio(once.GetRange(0, 2)));
        Assert.Throws<InvalidOperationException>(() => Plugin.InsertAudio(once.Concat(once)));
    }

    [Fact]
    public void DestroyRemovesThePatch()
    {
        Load();
        FVRFireArm gun = Gun("M16");
        Assert.Equal("Scarface_Open0_Inside", Clip(gun, 10f));
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
        // Destroy takes off every patch under the plug-in's ID, and the gun plays its own clip
        // again.
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        Assert.Equal("M16", Clip(gun, 11f));
    }

    [Fact]
    public void FaultInAShotHandsBackTheGameEventAndStaysInactive()
    {
        Load();
        var original = new AudioEvent();
        // This gun is made without AddComponent, so it has no GameObject and no ObjectWrapper.
        // SelectSound returns the game's event unchanged and logs an error, and after that even a
        // matching M16 keeps its own clip.
        Assert.Same(original, Plugin.SelectSound(original, new FVRFireArm()));
        Assert.Contains("[Error", output.ToString());
        Assert.Equal("M16", Clip(Gun("M16"), 10f));
    }
}
