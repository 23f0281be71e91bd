/*
 * Builds each clip at load time from embedded 16-bit PCM layers: a direct shot, plus room,
 * mechanical detail and open-air layers for all clips except the dry one. Render blends the layers
 * once per zone, with more gain, detail and air for more open zones. Each sample then goes through
 * a soft limiter whose ceiling falls over time, and a slowly rising output scale. EnvironmentFor
 * maps game sound environments to the three zones used as the first index of Plugin's clip table.
 */
using System;
using System.IO;
using FistVR;

namespace ScarfaceAudio
{
    public enum Zone { Inside, Partial, Open }
    public static class Mix
    {
        public static Zone EnvironmentFor(FVRSoundEnvironment env)
        {
            switch (env) {
                case FVRSoundEnvironment.OpenBridge:
                case FVRSoundEnvironment.Forest:
                case FVRSoundEnvironment.Desert:
                case FVRSoundEnvironment.Alps:
                    return Zone.Open;
                case FVRSoundEnvironment.BridgeBunker:
                case FVRSoundEnvironment.BlueZone:
                case FVRSoundEnvironment.Alpine_Valley:
                    return Zone.Partial;
                default:
                    return Zone.Inside;
            }
        }
        /// <summary>
        /// A NaN input gives the fallback; anything else is clamped to [0, max]. Example: Clamp(-2,
        /// 1, 1) gives 0.
        /// </summary>
        public static float Clamp(float x, float fallback, float max) { return !float.IsNaN(x) ? Math.Max(0f, Math.Min(x, max)) : fallback; }
        /// <summary>
        /// Smoothstep: 0 below 0, 1 above 1, and a smooth S-curve between.
        /// </summary>
        private static float Step(float x) { if (x >= 1f) return 1f; if (x <= 0f) return 0f; return x * x * (3f - 2f * x); }
        /// <summary>
        /// Below 69% of the ceiling the sample passes unchanged; above it, the sample approaches
        /// the ceiling without reaching it. Example: ceiling .65, x .8: threshold .4485, t ≈ 1.744,
        /// y ≈ .623.
        /// </summary>
        private static float Limit(float x, float ceiling)
        {
            float threshold = .69f * ceiling, a = Math.Abs(x);
            if (a <= threshold) return x;
            float t = (a - threshold) / (ceiling - threshold);
            float y = threshold + (ceiling - threshold) * t / (float)Math.Sqrt(1f + t * t);
            return x < 0f ? -y : y;
        }
        private static float[] Load(string name, int frames)
        {
            using (var s = typeof(Mix).Assembly.GetManifestResourceStream(name + ".pcm")) {
                // The resource must be exactly two bytes per frame.
                if (s == null || s.Length != frames * 2L) throw new IOException("Unexpected audio resource " + name);
                byte[] data = new BinaryReader(s).ReadBytes(frames * 2);
                if (data.Length != frames * 2) throw new EndOfStreamException(name);
                float[] f = new float[frames];
                // Little-endian signed 16-bit. Example: bytes 0x00, 0x80 give -32768, which
                // becomes -1.
                for (int i = 0; i < frames; i++) f[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
                return f;
            }
        }
        public static float[][] Render(int index, float room, float detail, float boost)
        {
            string name = Routing.Resource(index);
            int frames = Routing.Frames(index);
            bool dry = index == Routing.Dry;
            // Non-dry clips use only 4224 direct frames; later samples use 0 for this layer.
            float[] direct = Load(name, dry ? frames : 4224);
            float[] roomLayer = dry ? null : Load(name + "Room", frames);
            float[] detailLayer = dry ? null : Load(name + "Detail", 9360);
            float[] air = dry ? null : Load(name + "Air", frames);
            // A NaN setting falls back to the default value.
            room = Clamp(room, 1f, 1f);
            detail = Clamp(detail, 1f, 1.6f);
            boost = Clamp(boost, 5.25f, 6f);
            float[][] result = new float[3][];
            for (int zone = 0; zone < 3; zone++) {
                // Inside, Partial and Open give open = 0, 0.5 and 1.
                float open = zone * .5f;
                // With boost 5.25, Partial gets about ×1.35 and Open about ×1.83; Inside stays ×1.
                float gain = (float)Math.Pow(10.0, open * boost / 20f);
                float detailLevel = detail * (1f + .32f * open);
                result[zone] = new float[frames];
                for (int i = 0; i < frames; i++) {
                    float ms = i / 48f;
                    float x = (i < direct.Length ? direct[i] : 0f) * gain;
                    float ceiling, scale;
                    if (!dry) {
                        if (i < detailLayer.Length) x += detailLayer[i] * detailLevel;
                        // Indoors the room layer stays at full level; in Open it starts at .56 and
                        // eases to .23 between 78 and 228 ms.
                        float tail = 1f - open * (.44f + .33f * Step((ms - 78f) / 150f));
                        x += room * (tail * roomLayer[i] + open * air[i]);
                    }
                    // The limiter ceiling steps down from .65 to .08 over 22–210 ms.
                    ceiling = .65f - .19f * Step((ms - 22f)/25f) - .175f * Step((ms - 47f)/23f)
                        - .135f * Step((ms - 74f)/56f) - .07f * Step((ms - 145f)/65f);
                    // The output scale rises from .9 to 1.0 between 105 and 186 ms.
                    scale = .9f + .1f * Step((ms - 105f)/81f);
                    result[zone][i] = scale * Limit(x, ceiling);
                }
            }
            return result;
        }
    }
}
