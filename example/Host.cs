// The host's part, a stand-in for the game and BepInEx's loader: it loads the plugin as the loader
// does, creates the game's Photon Voice recorder, feeds it the microphone and runs Unity's frames
// and audio on the stand-ins in stubs/.
using System;
using BepInEx;
using Photon.Voice.Unity;
using UnityEngine;

public sealed class Host
{
    public const int FramesPerSecond = 60;

    readonly GameObject pluginObject;
    readonly float[] output = new float[2 * AudioSettings.outputSampleRate / FramesPerSecond];
    double phase;

    public Recorder Recorder { get; private set; }
    /// <summary>The microphone: a 440 Hz tone at this amplitude, 0 for silence.</summary>
    public float MicAmp { get; set; }
    /// <summary>The peak of the output audio since it was last reset.</summary>
    public float OutputPeak { get; set; }

    public Host(string bepInExRoot)
    {
        Paths.BepInExRootPath = bepInExRoot;
        // In a game Photon Voice's assembly is loaded before the plugins.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Recorder).TypeHandle);
        pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent<MicGate.Plugin>();
    }

    /// <summary>The game creates its recorder if it has none, and starts a new recording (a new voice).</summary>
    public void StartRecording(Type sampleType, int samplingRate, int channels)
    {
        if (Recorder == null) Recorder = new GameObject("VoiceRecorder").AddComponent<Recorder>();
        Recorder.StartRecording(sampleType, samplingRate, channels);
    }

    /// <summary>The game destroys its recorder.</summary>
    public void DestroyRecorder()
    {
        if (Recorder != null) UnityEngine.Object.Destroy(Recorder.gameObject);
        Recorder = null;
    }

    /// <summary>One frame: the microphone's samples into the recorder, the behaviours, then the output audio.</summary>
    public void Frame()
    {
        if (Recorder != null && Recorder.LocalVoice != null)
        {
            var info = Recorder.LocalVoice.Info;
            var samples = new float[info.SamplingRate / FramesPerSecond * info.Channels];
            for (int i = 0; i < samples.Length; i += info.Channels)
            {
                for (int c = 0; c < info.Channels; c++) samples[i + c] = (float)(MicAmp * Math.Sin(phase));
                phase += 2 * Math.PI * 440 / info.SamplingRate;
            }
            Recorder.PushFrame(samples);
        }
        Engine.RunFrame(1f / FramesPerSecond);
        Engine.FillAudio(output, 2);
        foreach (var s in output) OutputPeak = Math.Max(OutputPeak, Math.Abs(s));
    }

    public void Wait(double seconds)
    {
        for (int i = 0; i < Math.Round(seconds * FramesPerSecond); i++) Frame();
    }

    /// <summary>The key is pressed in the next frame, which runs at once.</summary>
    public void Key(KeyCode key)
    {
        Engine.PressKey(key);
        Frame();
    }

    /// <summary>The mouse is pressed at that screen point in one frame and released in the next.</summary>
    public void Click(float x, float y)
    {
        Engine.SetMouse(x, y, true);
        Frame();
        Engine.SetMouse(x, y, false);
        Frame();
    }

    /// <summary>The loader unloads the plugin (OnDestroy).</summary>
    public void Quit() => UnityEngine.Object.Destroy(pluginObject);

    public string RecorderValues() => Recorder == null ? "no recorder"
        : FormattableString.Invariant($"VoiceDetection={Recorder.VoiceDetection} Threshold={Recorder.VoiceDetectionThreshold:0.#####} DelayMs={Recorder.VoiceDetectionDelayMs} Sending={Recorder.IsCurrentlyTransmitting}");
}
