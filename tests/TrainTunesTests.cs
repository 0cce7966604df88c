using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Blackforge;
using TrainTunes;
using UnityEngine;
using Xunit;

// The engine stand-in is static, so every test lives in this one class, which xunit runs in sequence.
public sealed class TrainTunesTests : IDisposable
{
    private static readonly string Dir = AppContext.BaseDirectory;
    private static readonly string Music = Path.Combine(Dir, "Music");
    /// <summary>
    /// The stub AudioSource reports Play and Stop only through the console, so output goes to
    /// _audio while this holds the writer to put back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _audio = new StringWriter();
    private readonly List<GameObject> _objects = new List<GameObject>();
    private TrainTunesPlugin _plugin;

    public TrainTunesTests()
    {
        Reset();
        Console.SetOut(_audio);
    }

    public void Dispose()
    {
        Reset();
        Console.SetOut(_console);
    }

    private void Reset()
    {
        foreach (GameObject o in _objects) UnityEngine.Object.Destroy(o);
        _objects.Clear();
        if (Directory.Exists(Music)) Directory.Delete(Music, true);
        _audio.GetStringBuilder().Clear();
    }

    private static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.Step(0.1f);
    }

    private GameObject Spawn(float speed, bool network = true)
    {
        GameObject locomotive = new GameObject("Locomotive");
        _objects.Add(locomotive);
        if (network) locomotive.AddComponent<ZNetView>().GetZDO().Set("bf_speed", speed);
        locomotive.AddComponent<RailLocomotive>();
        return locomotive;
    }

    // Starts the plug-in with this config and these tracks (.mp3 names get the MP3, others the
    // OGG) beside one locomotive at 5 m/s, and returns that locomotive's AudioSource.
    private AudioSource Play(string config, params string[] tracks)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        // The stub builds the config path from the plug-in's GUID plus .cfg under the base
        // directory, so this file name must match that GUID to be read.
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "local.traintunes.cfg"), config);
        Directory.CreateDirectory(Music);
        foreach (string track in tracks)
            File.Copy(Path.Combine(Dir, "data", track.EndsWith(".mp3") ? "tone.mp3" : "tone.ogg"), Path.Combine(Music, track));
        GameObject locomotive = Spawn(5f);
        GameObject host = new GameObject("Host");
        _objects.Add(host);
        _plugin = host.AddComponent<TrainTunesPlugin>();
        Run(10);
        return locomotive.GetComponent<AudioSource>();
    }

    /// <summary>
    /// Pulls each started clip's name from lines such as "1.0s Locomotive: play a (volume ...)";
    /// \w+ stops at the space after the name.
    /// </summary>
    private string[] Played() => Regex.Matches(_audio.ToString(), @": play (\w+)").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void PlaylistTakesMp3AndOggSortedAndSkipsBrokenFiles()
    {
        Assert.False(Play("").isPlaying);
        Reset();
        Directory.CreateDirectory(Music);
        // This file has an .mp3 name but no audio, so it must fail to decode and stay out of the
        // playlist; b.wav stays out for its extension.
        File.WriteAllText(Path.Combine(Music, "c.mp3"), "not audio");
        AudioSource source = Play("", "e.ogg", "b.wav", "d.mp3", "a.ogg");
        Assert.Equal(new[] { "a", "d", "e" }, Enumerable.Range(0, _plugin.TrackCount).Select(i => _plugin.GetTrack(i).name));
        Assert.True(source.isPlaying);
    }

    [Fact]
    public void ScanGivesEachActiveLocomotiveOneEmitter()
    {
        GameObject inactive = Spawn(5f);
        // Deactivated before the plug-in starts, and FindObjectsOfType skips inactive objects, so
        // this locomotive must get no emitter.
        inactive.SetActive(false);
        Play("", "a.ogg");
        Run(30);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<TrainTunesEmitter>());
        Assert.Null(inactive.GetComponent<TrainTunesEmitter>());
    }

    [Fact]
    public void MusicFollowsSpeed()
    {
        GameObject bare = Spawn(5f, network: false);
        AudioSource source = Play("", "a.ogg");
        Assert.True(source.isPlaying);
        Assert.False(bare.GetComponent<AudioSource>().isPlaying);
        // Each speed is set and one frame run: stopped silences the music, a negative speed still
        // plays, and 0.1 m/s counts as stopped.
        foreach ((float speed, bool plays) in new[] { (0f, false), (-5f, true), (0.1f, false) })
        {
            source.GetComponent<ZNetView>().GetZDO().Set("bf_speed", speed);
            Run(1);
            Assert.Equal(plays, source.isPlaying);
        }
    }

    [Fact]
    public void SettingsReachTheSourceClamped()
    {
        AudioSource source = Play("[Audio]\nVolume = 2\nMinDistance = 8\nMaxDistance = 5", "a.ogg");
        // Volume 2 is clamped to 1, and a MaxDistance below MinDistance becomes MinDistance plus
        // one, here 8 + 1 = 9.
        Assert.Equal((1f, 8f, 9f), (source.volume, source.minDistance, source.maxDistance));
        Reset();
        source = Play("[Audio]\nMinDistance = 0", "a.ogg");
        Assert.Equal((0.6f, 0.1f, 75f), (source.volume, source.minDistance, source.maxDistance));
        Reset();
        Assert.False(Play("[General]\nEnabled = false", "a.ogg").isPlaying);
    }

    [Fact]
    public void ShufflePlaysEachTrackOncePerRoundNeverTwiceInARow()
    {
        Play("", "a.ogg", "b.ogg", "c.mp3");
        Run(300);
        string[] played = Played();
        Assert.True(played.Length > 30);
        // Every aligned group of three plays holds each track once, so a shuffle round finishes
        // before any track repeats.
        for (int i = 0; i + 3 <= played.Length; i += 3)
            Assert.Equal(new[] { "a", "b", "c" }, played.Skip(i).Take(3).OrderBy(t => t));
        for (int i = 1; i < played.Length; i++) Assert.NotEqual(played[i - 1], played[i]);

        Reset();
        AudioSource source = Play("", "a.ogg");
        Run(30);
        Assert.True(source.isPlaying);
        // With one track, the clip started once keeps playing through three more seconds without a
        // second play line.
        Assert.Single(Played());
    }

    [Fact]
    public void DestroyingStopsMusicAndFreesClips()
    {
        GameObject other = Spawn(5f);
        AudioSource source = Play("", "a.ogg", "b.ogg");
        AudioClip clip = _plugin.GetTrack(0);
        UnityEngine.Object.Destroy(source.gameObject);
        Assert.False(source.isPlaying);
        UnityEngine.Object.Destroy(_plugin.gameObject);
        Run(1);
        // The == here uses the engine equality, so this holds only if the plug-in destroyed its
        // clip when it was itself destroyed.
        Assert.True(clip == null);
        Assert.False(other.GetComponent<AudioSource>().isPlaying);
    }
}
