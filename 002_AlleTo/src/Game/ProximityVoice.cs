/*
 * Captures microphone audio into a looping clip, cuts it into frames and hands each one to the
 * send callback as a base64 string. It also turns received frames into short-lived audio sources.
 * Toggle has to open the device before Tick does anything; Tick then reads the ring buffer with
 * _read as a cursor chasing the device's write position. Receive does not depend on capture: it
 * checks the frame length, decodes the samples and queues playback per sender through _next. Stop
 * releases the device and clears that queue, and Dispose also destroys the root object that
 * parents every playback object.
 */
using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;
using UnityEngine;

namespace AlleTo.Game
{
    /// <summary>Toggleable push-to-talk proximity voice. Holding B while enabled sends
    /// 100 ms frames of 16 kHz 16-bit PCM. Nearby clients scale the volume of each frame
    /// and schedule the frames back to back for continuous playback.</summary>
    public sealed class ProximityVoice : IDisposable
    {
        private readonly Action<object> _send;
        private AudioClip _microphone;
        private string _device;
        /// <summary>
        /// Read cursor in samples into the looping clip, always wrapped to the clip's sample count.
        /// </summary>
        private int _read;
        private float[] _samples;
        /// <summary>
        /// One 100 ms frame per channel, frequency / 10; _samples holds one frame of interleaved
        /// channels.
        /// </summary>
        private int _frameSamples;
        public bool Enabled { get; private set; }
        private readonly GameObject _root = new GameObject("ProximityVoice");
        /// <summary>
        /// Per-sender DSP time at which that sender's next frame should start.
        /// </summary>
        private readonly Dictionary<string, double> _next = new Dictionary<string, double>();
        public string Status { get; private set; } = "Voice off";
        public bool Listening = true;
        public float Volume = 1f;
        public ProximityVoice(Action<object> send) { _send = send; }
        public void Toggle()
        {
            if (Enabled) { Stop(); return; }
            try
            {
                if (Microphone.devices.Length == 0) { Status = "No microphone available"; return; }
                _device = Microphone.devices[0];
                // The device may grant a rate other than the one requested, so the frame size
                // below reads the clip's actual frequency.
                _microphone = Microphone.Start(_device, true, 2, SocialRules.VoiceSampleRate);
                Enabled = _microphone != null;
                _read = 0;
                if (Enabled)
                {
                    _frameSamples = _microphone.frequency / 10;
                    _samples = new float[_frameSamples * _microphone.channels];
                }
                Status = Enabled ? "Voice on · hold B to talk" : "Microphone unavailable";
            }
            catch { Stop(); Status = "Microphone permission required"; }
        }
        public void Tick(bool mayTalk)
        {
            if (!Enabled || _microphone == null) return;
            int write = Microphone.GetPosition(_device);
            // A negative write position means the device is gone, so capture shuts down.
            if (write < 0) { Stop(); return; }
            // Releasing the key or losing focus drops the buffered microphone samples
            // instead of sending stale speech. A backlog of more than three frames
            // skips to the newest frame.
            if (!mayTalk || !Input.GetKey(KeyCode.B) || !Application.isFocused) { _read = write; return; }
            // Adding the clip length before the modulo keeps the distance non-negative after the
            // write head wraps: with 32000 samples, read 31000 and write 600, available is 1600.
            int available = (write - _read + _microphone.samples) % _microphone.samples;
            if (available > _frameSamples * 3)
            {
                // Moves the cursor to exactly one frame behind the write head.
                _read = (write - _frameSamples + _microphone.samples) % _microphone.samples;
                available = _frameSamples;
            }
            if (available < _frameSamples) return;
            _microphone.GetData(_samples, _read);
            _read = (_read + _frameSamples) % _microphone.samples;
            // At most one frame is sent per tick. A held key sends the next frame on a
            // later tick. Each frame is resampled to 1600 mono 16-bit samples.
            var bytes = new byte[SocialRules.VoiceFrameBytes];
            for (int i = 0; i < SocialRules.VoiceFrameSamples; i++)
            {
                // Maps each output sample into the captured frame; at 48 kHz _frameSamples is
                // 4800, so position is 3i, and second is clamped to the frame's last sample.
                float position = i * _frameSamples / (float)SocialRules.VoiceFrameSamples;
                int first = (int)position, second = Math.Min(first + 1, _frameSamples - 1);
                float sum = 0f;
                int channels = _microphone.channels;
                for (int c = 0; c < channels; c++)
                    sum += Mathf.Lerp(_samples[first * channels + c],
                        _samples[second * channels + c], position - first);
                // Channels are averaged and clamped before scaling, and the low byte is written
                // first.
                short pcm = (short)(Mathf.Clamp(sum / channels, -1f, 1f) * 32767f);
                bytes[i * 2] = (byte)pcm;
                bytes[i * 2 + 1] = (byte)(pcm >> 8);
            }
            _send(new VoiceSendMsg { data = Convert.ToBase64String(bytes) });
        }
        public void Receive(VoiceMsg message)
        {
            // Checking the encoded length first rejects a malformed frame without decoding it.
            if (!Listening || message.data == null || message.data.Length != SocialRules.VoiceEncodedLength) return;
            try
            {
                byte[] bytes = Convert.FromBase64String(message.data);
                if (bytes.Length != SocialRules.VoiceFrameBytes) return;
                var samples = new float[SocialRules.VoiceFrameSamples];
                // The short cast restores the sign of the little-endian pair before scaling to
                // -1..1.
                for (int i = 0; i < SocialRules.VoiceFrameSamples; i++) samples[i] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8)) / 32768f;
                var clip = AudioClip.Create("Nearby voice", SocialRules.VoiceFrameSamples, 1, SocialRules.VoiceSampleRate, false);
                clip.SetData(samples, 0);
                var speaker = new GameObject("Voice frame") { transform = { parent = _root.transform } };
                var player = speaker.AddComponent<AudioSource>();
                player.clip = clip;
                player.volume = Mathf.Clamp01(message.gain) * Volume;
                player.spatialBlend = 0f;
                _next.TryGetValue(message.from, out double previous);
                // Start follows the sender's previous frame end but stays 30 to 300 ms ahead; an
                // unknown sender reads 0 and starts at now + 0.03. With dspTime 10.0 and previous
                // 10.05, start is 10.05 and the next one is 10.15.
                double start = Math.Max(AudioSettings.dspTime + 0.03,
                    Math.Min(previous, AudioSettings.dspTime + 0.3));
                player.PlayScheduled(start);
                _next[message.from] = start + 0.1;
                // 0.5 s outlasts the latest start, 0.3 s ahead, plus the 0.1 s frame.
                UnityEngine.Object.Destroy(speaker, 0.5f);
                UnityEngine.Object.Destroy(clip, 0.5f);
            }
            catch (FormatException) { }
        }
        public void Stop()
        {
            if (_device != null) Microphone.End(_device);
            if (_microphone != null) UnityEngine.Object.Destroy(_microphone);
            _microphone = null; Enabled = false; _next.Clear(); Status = "Voice off";
        }
        public void Dispose() { Stop(); UnityEngine.Object.Destroy(_root); }
    }
}
