/*
 * Stand-in for Unity's engine (UnityEngine), which can't be had here: only the members that src/ and
 * the example call. Objects live in plain memory; AddComponent and Destroy send the Awake and
 * OnDestroy messages as the engine does, and AudioClip only holds its samples.
 */
using System;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, DontUnloadUnusedAsset }
    public class Object
    {
        static int count;
        readonly int id = ++count;
        public string name;
        public HideFlags hideFlags;
        public int GetInstanceID() { return id; }
        /// <summary>
        /// Only sends OnDestroy, at once; Unity also destroys the object after the current frame,
        /// and there a destroyed object then compares equal to null.
        /// </summary>
        public static void Destroy(Object obj) { Send(obj, "OnDestroy"); }
        internal static void Send(Object obj, string message)
        {
            MethodInfo m = obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(obj, null);
        }
    }
    public sealed class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        public GameObject(string name) { this.name = name; }
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T{gameObject = this};
            Send(component, "Awake");
            return component;
        }
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }
    public class MonoBehaviour : Component { }
    public sealed class Transform { public Vector3 position; }
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float f) { return new Vector2(v.x * f, v.y * f); }
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
    public sealed class AudioClip : Object
    {
        private float[] samples;
        private int channels, frequency;
        public float length { get { return (float)samples.Length / channels / frequency; } }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip{name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency};
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + data.Length > samples.Length) return false;
            Array.Copy(data, 0, samples, offsetSamples * channels, data.Length);
            return true;
        }
    }
    /// <summary>
    /// unscaledTime can be set here; in Unity it is read-only.
    /// </summary>
    public static class Time
    {
        /// <summary>The game's clock in seconds; the example sets it for each shot.</summary>
        public static float unscaledTime { get; set; }
    }
    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }
}
