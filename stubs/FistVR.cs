/*
 * Stand-in for the game's own classes (namespace FistVR), which can't be had here: only the members
 * that src/ and the example call. PlayAudioEvent keeps the game's shape for the main shot, which the
 * plug-in patches; SM stands in for the sound manager and the audio device and prints what plays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FistVR
{
    public enum FVRSoundEnvironment { None, InsideSmall, InsideLarge, OpenBridge, Forest, Desert, Alps, BridgeBunker, BlueZone, Alpine_Valley }
    public enum FirearmAudioEventType { Shots_Main }
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f), PitchRange = new Vector2(1f, 1f), ClipLengthRange;
        public void SetLengthRange()
        {
            float min = float.MaxValue, max = 0f;
            foreach (AudioClip c in Clips) { min = Math.Min(min, c.length); max = Math.Max(max, c.length); }
            ClipLengthRange = new Vector2(min, max);
        }
    }
    public class FVRObject { public string ItemID; }
    public class FVRFirearmAudioSet { public AudioEvent Shots_Main; }
    public class FVRFireArm : MonoBehaviour
    {
        public FVRObject ObjectWrapper;
        public FVRFirearmAudioSet AudioClipSet;
        public Transform GetMuzzle() { return transform; }
        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod)
        {
            if (eType == FirearmAudioEventType.Shots_Main) SM.PlayCoreSound(AudioClipSet.Shots_Main, GetMuzzle().position, pitchmod);
        }
    }
    public static class SM
    {
        /// <summary>The loaded level's sound environment; null while no level is loaded.</summary>
        public static FVRSoundEnvironment? Level;
        public static FVRSoundEnvironment GetSoundEnvironment(Vector3 position)
        {
            if (Level == null) throw new InvalidOperationException("No level is loaded");
            return Level.Value;
        }
        public static void PlayCoreSound(AudioEvent audio, Vector3 position, float pitchmod)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Play {0} volume {1:0.00}-{2:0.00} pitch {3:0.00}-{4:0.00}",
                audio.Clips[0].name, audio.VolumeRange.x, audio.VolumeRange.y, audio.PitchRange.x * pitchmod, audio.PitchRange.y * pitchmod));
        }
    }
}
