/*
 * Loads MP3 and OGG files from a Music folder beside the plugin assembly into audio clips once at
 * startup, then roughly once a second attaches an emitter to each active RailLocomotive that lacks
 * one. Each emitter plays a 3D audio source on its locomotive while the absolute speed read from
 * its network object is above the configured threshold. It stops when the speed drops, the mod is
 * disabled or no tracks exist. The plugin owns the clips and settings, and emitters read them each
 * frame through the internal accessors. Until loading finishes, TrackCount is zero, so emitters
 * stay silent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Blackforge;
using UnityEngine;
using UnityEngine.Networking;

namespace TrainTunes
{
    [BepInPlugin(PluginGuid, "Train Tunes", "0.2.0")]
    [BepInDependency("vladasz.railroads", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class TrainTunesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.traintunes";

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _volume;
        private ConfigEntry<float> _minDistance;
        private ConfigEntry<float> _maxDistance;
        private ConfigEntry<float> _speedThreshold;
        /// <summary>
        /// Starts empty so TrackCount is zero until LoadPlaylist replaces the array.
        /// </summary>
        private AudioClip[] _clips = new AudioClip[0];

        /// <summary>
        /// Real time at which Update may scan again; zero lets the first frame scan.
        /// </summary>
        private float _nextScan;

        internal int TrackCount => _clips.Length;
        internal AudioClip GetTrack(int index) => _clips[index];
        internal bool Enabled => _enabled.Value;
        internal float Volume => Mathf.Clamp01(_volume.Value);
        internal float MinDistance => Mathf.Max(0.1f, _minDistance.Value);
        /// <summary>
        /// Keeps the maximum at least one meter past the minimum: with min 8 and max 5, MaxDistance
        /// is 9.
        /// </summary>
        internal float MaxDistance => Mathf.Max(MinDistance + 1f, _maxDistance.Value);
        internal float SpeedThreshold => Mathf.Max(0f, _speedThreshold.Value);

        private void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true, "Enable train-mounted music.");
            _volume = Config.Bind("Audio", "Volume", 0.6f, "Volume from 0.0 to 1.0.");
            _minDistance = Config.Bind("Audio", "MinDistance", 8f, "Distance in meters at which music is full volume.");
            _maxDistance = Config.Bind("Audio", "MaxDistance", 75f, "Distance in meters at which music is inaudible.");
            _speedThreshold = Config.Bind("General", "SpeedThreshold", 0.1f,
                "Absolute Railroads locomotive speed (m/s) above which music plays.");

            string modFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string musicFolder = Path.Combine(modFolder, "Music");
            // Makes sure the folder exists, so Directory.GetFiles in LoadPlaylist has a folder to
            // read on first run.
            Directory.CreateDirectory(musicFolder);
            // Runs as a coroutine because each clip loads through an asynchronous web request
            // spread over frames.
            StartCoroutine(LoadPlaylist(musicFolder));

            Logger.LogInfo("Train Tunes v0.2.0 loaded: train-mounted shuffled playlists (local audio only).");
        }

        private IEnumerator LoadPlaylist(string folder)
        {
            List<string> paths = new List<string>();
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly))
            {
                string ext = Path.GetExtension(path);
                if (string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".ogg", StringComparison.OrdinalIgnoreCase))
                    paths.Add(path);
            }
            // Sorting fixes the load order, so track indices match the file names in order.
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            if (paths.Count == 0)
            {
                Logger.LogWarning("Train Tunes: no MP3 or OGG files found in " + folder);
                yield break;
            }

            List<AudioClip> loaded = new List<AudioClip>();
            foreach (string path in paths)
            {
                string ext = Path.GetExtension(path);
                AudioType audioType = string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG : AudioType.OGGVORBIS;

                // UnityWebRequest needs a URI, so the full local path is turned into a file URI.
                string url = new Uri(Path.GetFullPath(path)).AbsoluteUri;
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Logger.LogWarning("Train Tunes: skipping " + Path.GetFileName(path) + ": " + request.error);
                        // Leaving through continue still disposes the request before the next file
                        // is tried.
                        continue;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null)
                    {
                        Logger.LogWarning("Train Tunes: Unity could not load " + Path.GetFileName(path));
                        continue;
                    }
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    loaded.Add(clip);
                    Logger.LogInfo("Train Tunes: loaded " + Path.GetFileName(path));
                }
            }

            // Assigned once at the end, so emitters see either no tracks or the whole list.
            // Skipped files leave no gaps in the indices.
            _clips = loaded.ToArray();
            Logger.LogInfo("Train Tunes: ready with " + _clips.Length + " song(s).");
        }

        private void Update()
        {
            // Limits scans to once per second of unscaled time, so a changed time scale does not
            // change the rate.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 1.0f;

            RailLocomotive[] locomotives = UnityEngine.Object.FindObjectsOfType<RailLocomotive>();
            foreach (RailLocomotive locomotive in locomotives)
            {
                // Inactive locomotives are skipped here and picked up on a later scan once they
                // become active.
                if (locomotive == null || !locomotive.gameObject.activeInHierarchy) continue;
                TrainTunesEmitter emitter = locomotive.GetComponent<TrainTunesEmitter>();
                if (emitter == null)
                {
                    emitter = locomotive.gameObject.AddComponent<TrainTunesEmitter>();
                    // The emitter's Update silences it until this call gives it the plugin.
                    emitter.Initialize(this);
                }
            }
        }

        private void OnDestroy()
        {
            // Clips created at runtime are destroyed here along with the plugin.
            foreach (AudioClip clip in _clips)
                if (clip != null) UnityEngine.Object.Destroy(clip);
        }
    }

    internal sealed class TrainTunesEmitter : MonoBehaviour
    {
        private TrainTunesPlugin _plugin;
        private ZNetView _networkView;
        private AudioSource _source;
        /// <summary>
        /// Shuffled track indices, used up in order before a reshuffle.
        /// </summary>
        private readonly List<int> _shuffleBag = new List<int>();
        /// <summary>
        /// Index of the last track drawn, or -1 before any; it keeps a new bag from opening with
        /// the same song.
        /// </summary>
        private int _lastTrack = -1;
        private int _nextInBag;
        private bool _trackStarted;

        private void Awake()
        {
            _networkView = GetComponent<ZNetView>();
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            // Fully 3D with linear rolloff, so volume falls from full at MinDistance to silent at
            // MaxDistance.
            _source.spatialBlend = 1.0f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.dopplerLevel = 0f;
        }

        internal void Initialize(TrainTunesPlugin plugin)
        {
            _plugin = plugin;
        }

        private void Update()
        {
            // If any of these conditions is missing, the emitter goes silent instead of playing.
            if (_plugin == null || !_plugin.Enabled || _plugin.TrackCount == 0 || _networkView == null || !_networkView.IsValid())
            {
                StopMusic();
                return;
            }

            _source.volume = _plugin.Volume;
            _source.minDistance = _plugin.MinDistance;
            _source.maxDistance = _plugin.MaxDistance;

            ZDO zdo = _networkView.GetZDO();
            if (zdo == null)
            {
                StopMusic();
                return;
            }
            // The absolute value makes reverse travel count as moving; a missing key reads as 0,
            // which stops music.
            float speed = Mathf.Abs(zdo.GetFloat("bf_speed", 0f));
            if (speed <= _plugin.SpeedThreshold)
            {
                StopMusic();
                return;
            }

            // A new track starts after a stop, because StopMusic clears _trackStarted, and again
            // when the current clip ends and isPlaying turns false.
            if (!_trackStarted || !_source.isPlaying)
                PlayNextTrack();
        }

        private void PlayNextTrack()
        {
            int count = _plugin.TrackCount;
            if (count < 1) return;
            int index = DrawTrack(count);
            _source.Stop();
            _source.clip = _plugin.GetTrack(index);
            // A single track loops. With more tracks, looping is off so the end of a clip lets
            // Update draw the next one.
            _source.loop = count == 1;
            _source.Play();
            _trackStarted = true;
        }

        private int DrawTrack(int count)
        {
            // Rebuilds the bag when the track count changes, such as from zero after loading, or
            // when every entry has been drawn.
            if (_shuffleBag.Count != count || _nextInBag >= _shuffleBag.Count)
            {
                _shuffleBag.Clear();
                for (int i = 0; i < count; i++) _shuffleBag.Add(i);
                // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so j
                // runs from 0 to i.
                for (int i = count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    int tmp = _shuffleBag[i]; _shuffleBag[i] = _shuffleBag[j]; _shuffleBag[j] = tmp;
                }
                // For example, bag [2,0,1] with last track 2 swaps slot 0 with a random slot from
                // 1 to count-1, so no song plays twice in a row across bags.
                if (count > 1 && _shuffleBag[0] == _lastTrack)
                {
                    int j = UnityEngine.Random.Range(1, count);
                    int tmp = _shuffleBag[0]; _shuffleBag[0] = _shuffleBag[j]; _shuffleBag[j] = tmp;
                }
                _nextInBag = 0;
            }
            // Records the drawn index as the last track and advances the bag position.
            return _lastTrack = _shuffleBag[_nextInBag++];
        }

        private void StopMusic()
        {
            if (_source != null && _source.isPlaying) _source.Stop();
            // Cleared even if nothing was playing, so the next moving frame draws a fresh track
            // instead of resuming.
            _trackStarted = false;
        }

        private void OnDisable()
        {
            // Silences the music when the locomotive object is disabled or destroyed.
            StopMusic();
        }
    }
}
