/*
 * The start: plays the loader's and the game's part for the plug-in. It loads the plug-in as BepInEx
 * does, fires one shot a line of standard input through the game's PlayAudioEvent, and destroys the
 * plug-in at the end as the game does when it quits. A line reads
 * <time in seconds> <sound environment, or - for no level> <item ID, or - for none> <object name>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FistVR;
using ScarfaceAudio;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var guns = new Dictionary<string, FVRFireArm>();
        string line;
        while ((line = Console.ReadLine()) != null) {
            string[] shot = line.Trim().Split(new[]{' '}, 4, StringSplitOptions.RemoveEmptyEntries);
            if (shot.Length < 4) { Console.Error.WriteLine("Expected: <time> <environment or -> <item ID or -> <object name>"); continue; }
            Time.unscaledTime = float.Parse(shot[0], CultureInfo.InvariantCulture);
            SM.Level = shot[1] == "-" ? (FVRSoundEnvironment?)null : (FVRSoundEnvironment)Enum.Parse(typeof(FVRSoundEnvironment), shot[1]);
            FVRFireArm gun;
            if (!guns.TryGetValue(shot[3], out gun)) {
                guns[shot[3]] = gun = new GameObject(shot[3]).AddComponent<FVRFireArm>();
                gun.ObjectWrapper = shot[2] == "-" ? null : new FVRObject{ItemID = shot[2]};
                var clip = AudioClip.Create(shot[3], 48000, 1, 48000, false);
                gun.AudioClipSet = new FVRFirearmAudioSet{Shots_Main = new AudioEvent{Clips = new List<AudioClip>{clip},
                    VolumeRange = new Vector2(.8f, .9f), PitchRange = new Vector2(.95f, 1.05f)}};
            }
            gun.PlayAudioEvent(FirearmAudioEventType.Shots_Main, 1f);
        }
        UnityEngine.Object.Destroy(plugin);
    }
}
