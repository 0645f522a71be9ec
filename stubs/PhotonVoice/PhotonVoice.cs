// Stand-in for the Photon Voice library, which no registry serves: the game's recorder with its
// voice detection, level meter and local voice with post processors, doing that work for real on
// the frames of microphone samples that the host's part hands in. No network: a sent frame only
// goes through the post processors.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable
    {
        T[] Process(T[] buf);
    }

    /// <summary>Average and peak absolute amplitude of the last frame.</summary>
    public sealed class LevelMeter
    {
        public float CurrentAvgAmp { get; private set; }
        public float CurrentPeakAmp { get; private set; }

        internal void Measure(float[] frame)
        {
            float sum = 0f, peak = 0f;
            foreach (var s in frame) { sum += Math.Abs(s); peak = Math.Max(peak, Math.Abs(s)); }
            CurrentAvgAmp = frame.Length > 0 ? sum / frame.Length : 0f;
            CurrentPeakAmp = peak;
        }
    }

    public sealed class VoiceInfo
    {
        public VoiceInfo(int samplingRate, int channels) { SamplingRate = samplingRate; Channels = channels; }
        public int SamplingRate { get; }
        public int Channels { get; }
    }

    /// <summary>The voice of one recording.</summary>
    public abstract class LocalVoice
    {
        protected LocalVoice(VoiceInfo info) { Info = info; }
        public VoiceInfo Info { get; }
        internal abstract void Send(float[] frame);
    }

    /// <summary>A voice of T samples (float, or short for 16-bit); frames go through the post processors in the order they were added.</summary>
    public sealed class LocalVoice<T> : LocalVoice
    {
        readonly List<IProcessor<T>> postProcessors = new List<IProcessor<T>>();

        public LocalVoice(VoiceInfo info) : base(info) { }

        public void AddPostProcessor(params IProcessor<T>[] processors) { postProcessors.AddRange(processors); }

        internal override void Send(float[] frame)
        {
            var buf = typeof(T) == typeof(short)
                ? (T[])(object)Array.ConvertAll(frame, s => (short)Math.Round(Math.Max(-1f, Math.Min(1f, s)) * short.MaxValue))
                : (T[])(object)frame;
            foreach (var p in postProcessors) buf = p.Process(buf);
        }
    }
}

namespace Photon.Voice.Unity
{
    public sealed class Recorder : MonoBehaviour
    {
        double holdMs;   // how long sending goes on after the level dropped

        // The game's own values.
        public bool VoiceDetection { get; set; }
        public float VoiceDetectionThreshold { get; set; } = 0.05f;
        public int VoiceDetectionDelayMs { get; set; } = 500;

        public bool IsRecording => LocalVoice != null;
        public bool IsCurrentlyTransmitting { get; private set; }
        public LevelMeter LevelMeter { get; } = new LevelMeter();
        public LocalVoice LocalVoice { get; private set; }

        /// <summary>For the host's part: starts a new recording, with a new voice of float or short samples.</summary>
        public void StartRecording(Type sampleType, int samplingRate, int channels)
        {
            var info = new VoiceInfo(samplingRate, channels);
            LocalVoice = sampleType == typeof(short) ? new LocalVoice<short>(info) : (LocalVoice)new LocalVoice<float>(info);
        }

        /// <summary>
        /// For the host's part: one frame of microphone samples (interleaved, -1..1). With voice
        /// detection on it is sent only while its level is above the threshold, and for the delay
        /// after the level drops.
        /// </summary>
        public void PushFrame(float[] frame)
        {
            if (LocalVoice == null) return;
            LevelMeter.Measure(frame);
            bool above = LevelMeter.CurrentAvgAmp > VoiceDetectionThreshold;
            if (above) holdMs = VoiceDetectionDelayMs;
            else holdMs -= 1000.0 * frame.Length / (LocalVoice.Info.SamplingRate * LocalVoice.Info.Channels);
            IsCurrentlyTransmitting = !VoiceDetection || above || holdMs > 0;
            if (IsCurrentlyTransmitting) LocalVoice.Send(frame);
        }
    }
}
