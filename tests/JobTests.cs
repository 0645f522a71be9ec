// One test a job of ../shared/JOBS.md, through the plugin as the host's part (example/Host.cs) joins
// it, then the rules the jobs rest on. The stand-ins hold static state, so tests run one at a time.
using System;
using System.IO;
using MicGate;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class JobTests : IDisposable
{
    // The window sits at (20,20); its controls' rects are relative to it.
    const float ToggleX = 40, ToggleY = 50, ButtonX = 40, ButtonY = 280;

    /// <summary>
    /// A new root per test keeps one test's config file and dump away from the next.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "micgate-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();
    Host host;

    public JobTests()
    {
        // The plugin's log lines go to the console, so capturing it lets the tests assert on them.
        Console.SetOut(log);
        host = new Host(root);
    }

    public void Dispose()
    {
        // UnityEngine.Object's list of live objects is static; emptying it here, which also calls
        // any plugin's OnDestroy, gives the next test a clean engine.
        foreach (var o in UnityEngine.Object.FindObjectsOfType(typeof(GameObject))) UnityEngine.Object.Destroy(o);
        Directory.Delete(root, true);
    }

    string ConfigPath => Path.Combine(root, "config", "micgate.cfg");
    string Cfg => File.ReadAllText(ConfigPath);
    static string Screen => Engine.ScreenText;

    Recorder Record(Type sampleType, int rate = 24000, int channels = 1)
    {
        host.StartRecording(sampleType, rate, channels);
        host.Wait(2.1);   // found (searched every 2 s) and the settings applied
        return host.Recorder;
    }

    [Fact]
    public void Load_BindsTheFiveSettings_ReadsBackAndClampsEditedValues()
    {
        // The load message is logged while the host's constructor adds the plugin, before any
        // frame runs.
        Assert.Contains("Mic Gate 0.3.1 geladen. Recorder-Typ gefunden: True", log.ToString());
        foreach (var line in new[] { "[General]", "## Noise gate: only send voice", "Enabled = true", "ThresholdDb = -40",
            "ReleaseDelayMs = 250", "## Key that opens the sensitivity window.", "MenuKey = F8", "[Test]", "TestVolume = 0.8" })
            Assert.Contains(line, Cfg);

        // The plugin is unloaded before the file is edited, and a new host then loads it again and
        // binds the edited values.
        host.Quit();
        File.WriteAllText(ConfigPath, Cfg.Replace("ThresholdDb = -40", "ThresholdDb = -25").Replace("ReleaseDelayMs = 250", "ReleaseDelayMs = 9000"));
        host = new Host(root);
        host.Key(KeyCode.F8);
        Assert.Contains("Send threshold: -25 dB", Screen);
        // 9000 comes back as 2000, the top of the delay's range, while -25 lies inside the
        // threshold's range and is kept.
        Assert.Contains("Release delay: 2000 ms", Screen);
    }

    [Fact]
    public void FindRecorder_PrefersTheRecordingOne_AndFindsTheNextAfterTheGameDestroysIt()
    {
        host.Wait(1);
        // An idle recorder exists before the recording one, so both are found and only the
        // recording one is expected to get the gate.
        var idle = new GameObject("idle").AddComponent<Recorder>();
        var recording = Record(typeof(float));
        host.Wait(2);
        Assert.Contains("Recorder gefunden (2 Stück)", log.ToString());
        Assert.True(recording.VoiceDetection);
        Assert.False(idle.VoiceDetection);

        // Destroyed objects compare equal to null, so the plugin has to notice that its recorder
        // is gone and find the next one.
        host.DestroyRecorder();
        UnityEngine.Object.Destroy(idle.gameObject);
        host.Wait(1);
        var next = Record(typeof(float));
        host.Wait(2);
        Assert.True(next.VoiceDetection);
    }

    [Fact]
    public void Gate_On_SendsAboveTheThresholdAndHoldsForTheDelay_Off_PutsTheOriginalsBack()
    {
        var r = Record(typeof(float));
        Assert.True(r.VoiceDetection);
        Assert.Equal(0.01f, r.VoiceDetectionThreshold, 6);   // 10^(-40/20)
        Assert.Equal(250, r.VoiceDetectionDelayMs);

        host.MicAmp = 0.01f;   // average 0.0064, below
        host.Wait(0.1);
        Assert.False(r.IsCurrentlyTransmitting);
        // 0.1 gives an average of 0.0637, above 0.01, in the very first frame.
        host.MicAmp = 0.1f;
        host.Frame();
        Assert.True(r.IsCurrentlyTransmitting);
        host.MicAmp = 0f;
        // At 24000 Hz a frame is 400 samples, or 16.67 ms, so 12 silent frames use 200 of the 250
        // ms delay and sending goes on; 6 more frames bring it to -50 and sending stops.
        host.Wait(0.2);
        Assert.True(r.IsCurrentlyTransmitting);
        host.Wait(0.1);
        Assert.False(r.IsCurrentlyTransmitting);

        host.Key(KeyCode.F8);
        // The toggle turns the gate off; 0.5 and 500 are the recorder's own values from before the
        // plugin changed them.
        host.Click(ToggleX, ToggleY);
        host.Wait(0.6);
        Assert.Contains("Enabled = false", Cfg);
        Assert.False(r.VoiceDetection);
        Assert.Equal(0.05f, r.VoiceDetectionThreshold);
        Assert.Equal(500, r.VoiceDetectionDelayMs);
    }

    [Fact]
    public void Gate_LeavesAThresholdWithinOnePercentAlone()
    {
        var r = Record(typeof(float));
        // 0.01009 is 0.9 % from the gate's 0.01 and is left as it is; 0.0102 is 2 % off and is set
        // back to 0.01.
        r.VoiceDetectionThreshold = 0.01009f;
        host.Wait(0.6);
        Assert.Equal(0.01009f, r.VoiceDetectionThreshold);
        r.VoiceDetectionThreshold = 0.0102f;
        host.Wait(0.6);
        Assert.Equal(0.01f, r.VoiceDetectionThreshold, 6);
    }

    [Fact]
    public void Unload_StopsTheTestAndRestoresTheOriginals()
    {
        var r = Record(typeof(float));
        host.Key(KeyCode.F8);
        host.Click(ButtonX, ButtonY);
        host.MicAmp = 0.5f;
        host.Wait(0.5);
        // The test plays the microphone back, and 0.5 at the default test volume of 0.8 peaks near
        // 0.4.
        Assert.True(host.OutputPeak > 0.3f);

        host.Quit();
        Assert.False(r.VoiceDetection);
        Assert.Equal(0.05f, r.VoiceDetectionThreshold);
        Assert.Equal(500, r.VoiceDetectionDelayMs);
        host.OutputPeak = 0f;
        host.Wait(0.3);
        // After the unload nothing plays any more, so the mixed output stays at zero.
        Assert.Equal(0f, host.OutputPeak);
    }

    [Fact]
    public void LevelMeter_ShowsDbAndSendingState_FallsSixtyDbPerSecond()
    {
        host.Key(KeyCode.F8);
        // The window opens before any recorder exists and says so.
        Assert.Contains("Microphone recorder not found", Screen);
        Record(typeof(float));
        host.MicAmp = 0.1f;   // average 0.0637 = -24 dB
        host.Wait(0.1);
        // 20 times log10(0.0637) is about -24 dB.
        Assert.Contains("Level: -24 dB   -   SENDING", Screen);
        host.MicAmp = 0f;
        host.Wait(0.5);
        // In 0.5 s of silence the meter falls 30 dB, from -24 to -54.
        Assert.Contains("Level: -54 dB   -   silent", Screen);
    }

    [Fact]
    public void Window_FreesTheCursor_SlidersChangeTheSettings_SavedOnReleaseAndOnClose()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        host.Key(KeyCode.F8);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        // The slider spans 70 dB from -80 to -10, so 60/70 of its 360-pixel width is -80 + 60 =
        // -20 dB; y = 100 lies inside 96..114.
        float sliderX = 35 + 360f * 60 / 70 + 0.3f;   // -20 dB on the threshold slider at (35,96 360x18)
        Engine.SetMouse(sliderX, 100, true);
        host.Frame();
        // While the mouse is still held the file keeps -40; the new value is written on release.
        Assert.Contains("ThresholdDb = -40", Cfg);
        Engine.SetMouse(sliderX, 100, false);
        host.Frame();
        Assert.Contains("Send threshold: -20 dB", Screen);
        Assert.Contains("ThresholdDb = -20", Cfg);

        host.Click(35 + 360f * 0.3015f, 205);   // 603 ms on the delay slider, in 10 ms steps
        Assert.Contains("ReleaseDelayMs = 600", Cfg);
        host.Click(35 + 180, 340);   // the test volume slider's middle
        Assert.Contains("TestVolume = 0.5", Cfg);

        Engine.SetMouse(0, 0, true);   // held outside the window: a key's change waits for the close
        // RightArrow raises the threshold by 1 dB to -19, but with the mouse held the file keeps
        // -20 until F8 closes the window.
        host.Key(KeyCode.RightArrow);
        Assert.Contains("ThresholdDb = -20", Cfg);
        host.Key(KeyCode.F8);
        Engine.SetMouse(0, 0, false);
        // With the window closed, nothing is drawn.
        Assert.Equal("", Screen);
        Assert.Contains("ThresholdDb = -19", Cfg);
    }

    [Fact]
    public void Keys_AdjustOnlyWhileTheWindowIsOpen_ShiftForBigSteps_KeptInRange()
    {
        // This first RightArrow comes while the window is closed and changes nothing; after F8,
        // RightArrow gives -40 + 1 = -39 dB and UpArrow gives 250 + 50 = 300 ms.
        host.Key(KeyCode.RightArrow);
        host.Key(KeyCode.F8);
        host.Key(KeyCode.RightArrow);
        host.Key(KeyCode.UpArrow);
        Assert.Contains("Send threshold: -39 dB", Screen);
        Assert.Contains("Release delay: 300 ms", Screen);

        // With Shift the steps are 5 dB and 200 ms: -39 - 5 = -44 and 300 - 200 = 100; one more
        // DownArrow stops at 0, and seven RightArrows, -44 + 35 = -9, stop at the top of -10.
        Engine.HoldKey(KeyCode.LeftShift, true);
        host.Key(KeyCode.LeftArrow);
        host.Key(KeyCode.DownArrow);
        Assert.Contains("Send threshold: -44 dB", Screen);
        Assert.Contains("Release delay: 100 ms", Screen);
        host.Key(KeyCode.DownArrow);
        for (int i = 0; i < 7; i++) host.Key(KeyCode.RightArrow);
        Engine.HoldKey(KeyCode.LeftShift, false);
        Assert.Contains("Send threshold: -10 dB", Screen);
        Assert.Contains("Release delay: 0 ms", Screen);
    }

    [Fact]
    public void MicrophoneTest_PlaysWhatIsSentAtTestVolume_TapsANewVoiceAgain_StopsWhenTheWindowCloses()
    {
        host.Key(KeyCode.F8);
        host.Click(ButtonX, ButtonY);
        // Without a recording there is no voice to listen to yet.
        Assert.Contains("No active voice yet (is the microphone recording?)", Screen);

        Record(typeof(float), 16000, 2);
        host.MicAmp = 0.5f;
        host.Click(ButtonX, ButtonY);
        host.Wait(0.5);
        Assert.Contains("Listening to what is sent (frames: 31)", Screen);
        host.OutputPeak = 0f;
        host.Wait(0.5);
        Assert.InRange(host.OutputPeak, 0.38f, 0.41f);   // 0.5 at 80 %

        // A new recording of 16-bit samples makes a new voice, which the test has to pick up
        // again; the log shows the voice it found and the peak stays near 0.4.
        host.StartRecording(typeof(short), 24000, 1);
        host.Wait(1);
        Assert.Contains("(LocalVoice`1, 24000 Hz, 1 Kanal/Kanäle, IProcessor`1)", log.ToString());
        host.OutputPeak = 0f;
        host.Wait(0.5);
        Assert.InRange(host.OutputPeak, 0.38f, 0.41f);

        // Closing the window stops the test, so the output falls silent.
        host.Key(KeyCode.F8);
        host.OutputPeak = 0f;
        host.Wait(0.3);
        Assert.Equal(0f, host.OutputPeak);
    }

    [Fact]
    public void F9_WritesTheDump()
    {
        Record(typeof(float));
        host.Key(KeyCode.F9);
        // The dump is written to the BepInEx root, and it shows the delay the gate set (250), not
        // the recorder's own 500.
        var dump = File.ReadAllText(Path.Combine(root, "MicGate_dump.txt"));
        Assert.Contains("Recorder-Objekt gefunden: True", dump);
        Assert.Contains("  VoiceDetectionDelayMs = 250", dump);
        Assert.Contains("[PhotonVoice] Photon.Voice.Unity.Recorder", dump);
        Assert.Contains("== Photon.Voice.LevelMeter : Object ==", dump);
        Assert.Contains("Single CurrentAvgAmp", dump);
    }

    [Fact]
    public void TapPlayer_AveragesChannels_Interpolates_DropsTheBacklogToHalf()
    {
        var tap = new GameObject("tap").AddComponent<TapPlayer>();
        tap.Configure(24000, 2);
        tap.Active = true;
        var stereo = new float[2 * 2401];   // the reserve of 2400 samples and one more
        // The two channels of each pair differ by 0.01 and average to 0.01 + i * 0.0001.
        for (int i = 0; i < 2401; i++) { stereo[2 * i] = 0.01f + i * 0.0001f - 0.005f; stereo[2 * i + 1] = 0.01f + i * 0.0001f + 0.005f; }
        tap.WriteFloat(stereo);
        var output = new float[8];
        Engine.FillAudio(output, 2);   // 24000 Hz to 48000 Hz: halfway samples between
        // Each output frame carries the same value on both channels, and every second frame lies
        // halfway between two input samples: 0.01, 0.01005, 0.0101.
        Assert.Equal(new[] { 0.01f, 0.01f, 0.01005f, 0.01005f, 0.0101f, 0.0101f, 0.01015f, 0.01015f }, output, new FloatNear());

        // 4 s of a mono ramp, 192000 samples, are queued at once; the first output reads 0.5, the
        // ramp's value at sample 96000, so playback resumes at the half of the backlog.
        tap.Configure(48000, 1);
        var ramp = new float[48000 * 4];
        for (int i = 0; i < ramp.Length; i++) ramp[i] = (float)i / ramp.Length;
        tap.WriteFloat(ramp);
        Engine.FillAudio(output, 2);
        Assert.Equal(0.5f, output[0], 5);
    }

    /// <summary>
    /// GetHashCode is always 0, so the comparison rests only on Equals, which allows a difference
    /// below 1e-6.
    /// </summary>
    sealed class FloatNear : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-6f;
        public int GetHashCode(float f) => 0;
    }
}
