// Stand-in for the Unity engine: objects and components, the player loop (Engine.Step, called by
// the host), time, math, an audio device that prints what it plays, and file:// audio requests
// decoded by NVorbis and NLayer. Lifecycle methods are private, so they are called by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components).OfType<T>().ToArray();

        /// <summary>
        /// Unity puts off destruction until the end of the current frame, but this stub destroys at
        /// once, calling OnDisable and OnDestroy during the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject owner = obj as GameObject;
            Component[] parts = owner != null ? owner.Components.ToArray() : obj is Component c ? new[] { c } : new Component[0];
            foreach (Component part in parts) Engine.Call(part, "OnDisable");
            foreach (Component part in parts)
            {
                Engine.Call(part, "OnDestroy");
                part._destroyed = true;
                part.gameObject.Components.Remove(part);
            }
            obj._destroyed = true;
            Engine.Objects.Remove(owner);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
        }

        public bool activeInHierarchy { get; private set; } = true;

        public void SetActive(bool value)
        {
            if (activeInHierarchy && !value) foreach (Component c in Components.ToArray()) Engine.Call(c, "OnDisable");
            activeInHierarchy = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            // Unity also calls OnEnable right after Awake and Start before the first Update, but
            // this stub calls only Awake.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // This stub ignores what the coroutine yields and moves it one step per Engine.Step,
            // whereas Unity waits on a yielded WaitForSeconds or web request.
            if (routine.MoveNext()) Engine.Coroutines.Add(Tuple.Create(this, routine));
        }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Tuple<MonoBehaviour, IEnumerator>> Coroutines = new List<Tuple<MonoBehaviour, IEnumerator>>();

        // One frame: time moves on, every behaviour of every active GameObject updates, then each
        // coroutine of a live behaviour runs to its next yield.
        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (GameObject o in Objects.ToArray())
                if (o.activeInHierarchy)
                    foreach (Component c in o.Components.ToArray())
                        if (c != null) Call(c, "Update");
            foreach (var co in Coroutines.ToArray())
                if (co.Item1 == null || !co.Item2.MoveNext()) Coroutines.Remove(co);
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }

    public enum AudioRolloffMode { Linear }

    public enum AudioType { MPEG, OGGVORBIS }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Component
    {
        private bool _playing;
        private float _startTime;

        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; }
        public float volume { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public AudioClip clip { get; set; }

        // The clip plays out on the frame clock; a looping one never ends.
        public bool isPlaying => _playing && (loop || Time.unscaledTime - _startTime < clip.length);

        public void Play()
        {
            _playing = true;
            _startTime = Time.unscaledTime;
            Console.WriteLine($"{_startTime:F1}s {gameObject.name}: play {clip.name} (volume {volume:F2}, {minDistance}-{maxDistance} m{(loop ? ", loop" : "")})");
        }

        public void Stop()
        {
            if (isPlaying) Console.WriteLine($"{Time.unscaledTime:F1}s {gameObject.name}: stop");
            _playing = false;
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError }

        private readonly string _url;
        internal readonly AudioType AudioType;
        internal byte[] Data;

        internal UnityWebRequest(string url, AudioType audioType)
        {
            _url = url;
            AudioType = audioType;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Unity sends the request in the background and returns an async operation, but this stub
        /// reads the local file during the call and returns the request itself.
        /// </summary>
        public UnityWebRequest SendWebRequest()
        {
            try
            {
                Data = File.ReadAllBytes(new Uri(_url).LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return this;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request)
        {
            try
            {
                Stream data = new MemoryStream(request.Data);
                TimeSpan length = request.AudioType == AudioType.MPEG
                    ? new NLayer.MpegFile(data).Duration : new NVorbis.VorbisReader(data, true).TotalTime;
                return length > TimeSpan.Zero ? new AudioClip { length = (float)length.TotalSeconds } : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
