/*
 * Replaces the main shot sound of matching rifles with pre-mixed clips. Awake renders all 37 clips
 * in three environment mixes and then patches FVRFireArm.PlayAudioEvent so that the main shot
 * event passes through SelectSound. SelectSound matches the weapon by item ID or object name and
 * keeps a timing Sequence per firearm instance. It chooses the zone from the muzzle position and
 * copies the game's volume and pitch onto the chosen clip. The static field active links the
 * static hook to the plugin instance; while it is null, every call returns the game's own sound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace ScarfaceAudio
{
    public static class Routing
    {
        /// <summary>
        /// Clip index layout: 0–3 are opening shots, 4–35 are sustained-fire shots, 36 is the dry
        /// clip, and 37 clips in all.
        /// </summary>
        public const int Opens = 4, Runs = 32, Dry = 36, Total = 37;
        public static bool Matches(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Example: "M16-A1 (Clone)" becomes "M16A1" and matches.
            string n = name.Replace("(Clone)", "").Replace("-", "").Replace(" ", "")
                .Trim().ToUpperInvariant();
            return n == "M16" || n == "M16A1" || n == "M16A2" || n == "M16A3";
        }
        /// <summary>
        /// Example: index 2 gives "Open2", index 5 gives "Run1", index 36 gives "Dry".
        /// </summary>
        public static string Resource(int i) { return i == Dry ? "Dry" : i < Opens ? "Open" + i : "Run" + (i - Opens); }
        public static int Frames(int i) { return i == Dry ? 8640 : i < Opens ? 20640 : 18480; }
        public sealed class Sequence
        {
            private int nextOpen, nextRun;
            private float previous = -100f;
            /// <summary>
            /// A shot within 0.165 s of the previous one takes the next run clip; a longer gap or a
            /// clock that went backwards takes the next opening clip. Both cycle round-robin.
            /// Example: shots at 10.0 and 10.1 give an opening clip, then run index nextRun + 4.
            /// The first shot sees a huge gap from -100, so it always opens. Dry shots still update
            /// previous.
            /// </summary>
            public int Index(float time, bool dry)
            {
                float gap = time - previous;
                previous = time;
                if (dry) { return Dry; }
                if (!(gap < 0f || gap > .165f)) { int run = nextRun; nextRun = (run + 1) % Runs; return run + Opens; }
                int open = nextOpen;
                nextOpen = (open + 1) % Opens;
                return open;
            }
        }
    }

    [BepInPlugin(Id, "Scarface M16 Audio", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.scarface.m16audio";
        static Plugin active;
        /// <summary>
        /// Indexed [zone, clip index]; zone follows the order of the Zone enum.
        /// </summary>
        private readonly AudioEvent[,] sounds = new AudioEvent[3, Routing.Total];
        /// <summary>
        /// Keyed by Unity instance ID, so each firearm keeps its own burst timing.
        /// </summary>
        private readonly Dictionary<int, Routing.Sequence> streams = new Dictionary<int, Routing.Sequence>();
        private readonly HashSet<string> logged = new HashSet<string>();
        private ConfigEntry<bool> dry;
        private ConfigEntry<float> gain;
        private Harmony harmony;
        private bool zoneWarning;

        private void Awake()
        {
            try {
                dry = Config.Bind("Mix", "DryOnly", false, "Use only the short dry recording for all matching events.");
                gain = Config.Bind("Mix", "Gain", 1f, "Volume multiplier from 0 to 1.25.");
                // Room, detail and boost are baked into the clips here, so changes need a restart;
                // DryOnly and Gain are read on every shot.
                float room = Config.Bind("Mix", "RoomLevel", 1f, "Movie ambience from 0 to 1. Restart the game to apply. Leaves H3VR room effects unchanged.").Value;
                float detail = Config.Bind("Mix", "MechanicalLevel", 1f, "Extra mechanical sound between events from 0 to 1.6. Restart after changing.").Value;
                float boost = Config.Bind("Mix", "OutdoorBoostDb", 5.25f, "Open-air emphasis in dB from 0 to 6 before peak control. Partially enclosed areas use half. Restart after changing.").Value;
                for (int i = 0; i < Routing.Total; i++) {
                    float[][] mixed = Mix.Render(i, room, detail, boost);
                    for (int zone = 0; zone < 3; zone++)
                        sounds[zone, i] = LoadClip(Routing.Resource(i) + "_" + (Zone)zone, mixed[zone]);
                }
                harmony = new Harmony(Id);
                var method = AccessTools.Method(typeof(FVRFireArm), "PlayAudioEvent", new[]{typeof(FirearmAudioEventType), typeof(float)});
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Plugin), "InsertAudio"));
                // This is set only after the patch succeeds, so if anything above throws,
                // SelectSound keeps returning the original sound.
                active = this;
                Logger.LogInfo("Scarface M16 audio ready. Version 1.2.0 loaded 37 sounds in 3 environments.");
            } catch (Exception ex) { Logger.LogError(ex); }
        }

        private static AudioEvent LoadClip(string id, float[] data)
        {
            // Mono, 48 kHz, and not streamed, so all samples are set at once.
            AudioClip clip = AudioClip.Create("Scarface_" + id, data.Length, 1, 48000, false);
            if (!clip.SetData(data, 0)) throw new System.IO.IOException("AudioClip.SetData " + id);
            // Keeps Unity's unused-asset cleanup from freeing clips that the cached AudioEvents
            // still reference.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var audio = new AudioEvent{Clips = new List<AudioClip>{clip}};
            audio.SetLengthRange();
            return audio;
        }
        private Zone ZoneAt(FVRFireArm source)
        {
            // Any failure falls back to the indoor mix and is logged only once.
            try { return Mix.EnvironmentFor(SM.GetSoundEnvironment(source.transform.position)); }
            catch (Exception ex) { if (!zoneWarning) { Logger.LogWarning("Sound environment unavailable. Using indoor mix. " + ex.Message); zoneWarning = true; } return Zone.Inside; }
        }
        /// <summary>
        /// Finds the single sequence ldfld Shots_Main, ldarg.0, call GetMuzzle and inserts ldarg.0
        /// and call SelectSound right after the ldfld. SelectSound then consumes the loaded
        /// AudioEvent and the firearm and leaves its returned AudioEvent on the stack for the
        /// original code. If no match or more than one is found, it throws; the throw reaches
        /// Awake's catch and leaves the plugin inactive.
        /// </summary>
        public static IEnumerable<CodeInstruction> InsertAudio(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo field = AccessTools.Field(typeof(FVRFirearmAudioSet), "Shots_Main");
            int index = -1;
            for (int i = 0; i + 2 < code.Count; i++) {
                if (code[i].opcode != OpCodes.Ldfld || !field.Equals(code[i].operand)) continue;
                if (code[i + 1].opcode != OpCodes.Ldarg_0) continue;
                var call = code[i + 2].operand as MethodInfo;
                if (call == null || call.Name != "GetMuzzle") continue;
                if (index != -1) throw new InvalidOperationException("Ambiguous H3VR audio hook");
                index = i;
            }
            if (index < 0) throw new InvalidOperationException("H3VR main audio hook not found");
            code.Insert(index + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(index + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), "SelectSound")));
            return code;
        }
        public static AudioEvent SelectSound(AudioEvent original, FVRFireArm source)
        {
            Plugin p = active;
            if (p == null || original == null || source == null) return original;
            try {
                // The item ID is tried first and the GameObject name is the fallback.
                string id = source.ObjectWrapper == null ? null : source.ObjectWrapper.ItemID;
                if (!Routing.Matches(id)) {
                    id = source.gameObject.name;
                    if (!Routing.Matches(id)) return original;
                }
                if (p.logged.Add(id)) p.Logger.LogInfo("Scarface audio matched " + id);
                int instance = source.GetInstanceID();
                Routing.Sequence sequence;
                if (!p.streams.TryGetValue(instance, out sequence)) {
                    // Bounds memory by dropping all sequences at once; affected guns restart with
                    // an opening clip.
                    if (p.streams.Count >= 256) p.streams.Clear();
                    p.streams[instance] = sequence = new Routing.Sequence();
                }
                // The cached AudioEvent is shared, so its volume and pitch are overwritten on each
                // call.
                AudioEvent replacement = p.sounds[(int)p.ZoneAt(source), sequence.Index(Time.unscaledTime, p.dry.Value)];
                float requested = p.gain.Value;
                // Example: original volume 0.8 with Gain 1.5 is clamped to 1.25, giving 1.0. A NaN
                // gain counts as 1.
                replacement.VolumeRange = original.VolumeRange * (float.IsNaN(requested) ? 1f : Mathf.Clamp(requested, 0f, 1.25f));
                replacement.PitchRange = original.PitchRange;
                return replacement;
            } catch (Exception ex) { p.Logger.LogError(ex); active = null; return original; }
        }
        private void OnDestroy()
        {
            if (active == this) active = null;
            if (harmony != null) harmony.UnpatchAll(Id);
            // Each AudioEvent holds exactly the one clip created in LoadClip.
            foreach (AudioEvent e in sounds)
                if (e != null) Destroy(e.Clips[0]);
        }
    }
}
