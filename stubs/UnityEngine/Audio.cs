// Stands in for Unity's audio: sources and listeners keep their values and play nothing (a source
// counts as playing for its clip's length); AudioClip keeps its samples; the microphone is one
// stand-in device that records silence.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] _data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

    public bool GetData(float[] data, int offsetSamples)
    {
        for (var i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
        return true;
    }

    public bool SetData(float[] data, int offsetSamples)
    {
        for (var i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    private double _until;
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public bool isPlaying => Time.realtimeSinceStartupAsDouble < _until;
    public void Play() => PlayScheduled(AudioSettings.dspTime);
    public void PlayScheduled(double time) =>
        _until = clip == null ? 0 : loop ? double.MaxValue : time + clip.length / Math.Max(0.01f, Math.Abs(pitch));
    public void Stop() => _until = 0;
}

public sealed class AudioListener : Behaviour { }

public static class AudioSettings
{
    public static double dspTime => Time.realtimeSinceStartupAsDouble;
}

public static class Microphone
{
    private const string Device = "Stand-in microphone";
    private static readonly Dictionary<string, (AudioClip clip, double start)> Recording = new Dictionary<string, (AudioClip, double)>();

    public static string[] devices => new[] { Device };

    /// <summary>
    /// The loop argument is ignored: GetPosition keeps wrapping modulo the clip's sample count. In
    /// Unity a recording with loop false stops once the clip is full.
    /// </summary>
    public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
    {
        var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        Recording[deviceName ?? Device] = (clip, Time.realtimeSinceStartupAsDouble);
        return clip;
    }

    public static void End(string deviceName) => Recording.Remove(deviceName ?? Device);

    // The write position advances with the clock; the samples stay silent.
    public static int GetPosition(string deviceName)
    {
        if (!Recording.TryGetValue(deviceName ?? Device, out var r)) return 0;
        return (int)((Time.realtimeSinceStartupAsDouble - r.start) * r.clip.frequency % r.clip.samples);
    }
}
