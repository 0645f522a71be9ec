/*
 * Finds a Photon Voice Recorder by reflection and every half second writes its voice-detection
 * flag, threshold amplitude and detection delay from persisted config. The recorder's first-seen
 * values are kept so OnDestroy can restore them. Each frame it also reads the recorder's level
 * meter into a slowly falling dB value, which an on-screen window shows next to sliders for the
 * threshold, the delay and the test volume. The microphone test attaches a FloatTap or ShortTap
 * post-processor to the recorder's voice object, and that processor passes each outgoing buffer to
 * a TapPlayer for playback. F9 writes a reflection report of voice-related types to a text file.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Reflection;
using UnityEngine;

namespace MicGate
{
    /// <summary>
    /// Gates the microphone: when the player's voice drops below a chosen level,
    /// nothing is sent at all. Implemented by driving Photon Voice's own voice
    /// detection setting (found by reflection).
    /// F8 opens a slider window to set how loud the voice has to be.
    /// </summary>
    [BepInPlugin("micgate", "Mic Gate", "0.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// internal static, so other types in this assembly can reach the same log source that
        /// Awake assigns.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Config (persisted)
        ConfigEntry<bool> gateEnabled;
        /// <summary>
        /// Stored in dB. ApplySettings converts it with DbToAmp before writing it to the recorder,
        /// so -40 is written as an amplitude of 0.01.
        /// </summary>
        ConfigEntry<float> thresholdDb;   // -80 (very sensitive) .. -10 (only loud)
        /// <summary>
        /// Written to the recorder's VoiceDetectionDelayMs only while the gate is enabled. The
        /// window slider snaps it to 10 ms steps.
        /// </summary>
        ConfigEntry<int> releaseMs;       // how long the mic stays open after your voice drops
        ConfigEntry<float> testVolume;    // playback volume of the microphone test
        ConfigEntry<KeyCode> menuKey;

        /// <summary>
        /// These bounds serve the config range, the clamp in SetThreshold, both sliders and the
        /// level-bar mapping. A level below -80 dB shows as an empty bar.
        /// </summary>
        const float MinDb = -80f, MaxDb = -10f;   // slider range, so the bar fills well
        const int MinDelay = 0, MaxDelay = 2000;

        // Photon Voice Unity recorder, found by reflection
        Type recorderType;
        /// <summary>
        /// Declared as UnityEngine.Object, so the null comparison in RecorderAlive uses Unity's
        /// overloaded operator. A recorder destroyed by the game therefore counts as gone, and the
        /// lazy search starts again.
        /// </summary>
        UnityEngine.Object recorder;
        /// <summary>
        /// Each of these stays null when the type lacks that member, and every use checks it first.
        /// pLevel belongs to the level meter's type, not to the recorder.
        /// </summary>
        PropertyInfo pVoiceDetection, pThreshold, pLevelMeter, pTransmitting, pRecording, pDelay, pLevel;
        /// <summary>
        /// Caches the meter's runtime type, so pLevel is looked up again only when a meter of a
        /// different type shows up.
        /// </summary>
        Type levelType;

        // original network settings, restored on unload
        bool origSaved;
        /// <summary>
        /// Cleared by FindRecorder, so the next ApplySettings takes a fresh snapshot from a newly
        /// found recorder.
        /// </summary>
        bool origVoiceDetection;
        float origThreshold;
        int origDelay;

        // voice level meter (dB)
        float levelDb = -100f;
        bool transmitting;
        /// <summary>
        /// Limits the missing-type warning in FindRecorder to a single log entry.
        /// </summary>
        bool warnedNoType;

        // timers for the lazy recorder search and for re-applying the settings
        float findTimer;
        /// <summary>
        /// Both timers count down with unscaled time. The search repeats every 2 s while no
        /// recorder is held, and ApplySettings runs every 0.5 s.
        /// </summary>
        float applyTimer;

        // menu
        bool open;
        /// <summary>
        /// Set whenever a config value changes. Saving is manual because Awake turns off
        /// SaveOnConfigSet.
        /// </summary>
        bool dirty;
        /// <summary>
        /// GUI.Window hands back the rect after DragWindow moves it, and OnGUI stores it here so
        /// the position carries over between frames.
        /// </summary>
        Rect win = new Rect(20f, 20f, 390f, 375f);

        // microphone test (hear yourself through the tap point)
        bool testing;
        /// <summary>
        /// The voice object the current tap processor was added to. It is compared by reference to
        /// notice when the recorder switches to a new voice.
        /// </summary>
        object tappedVoice;
        TapPlayer tap;
        string testError;
        /// <summary>
        /// Countdown for UpdateTest's check for a changed voice object.
        /// </summary>
        float tapCheck;

        void Awake()
        {
            Log = Logger;
            gateEnabled = Config.Bind("General", "Enabled", true,
                "Noise gate: only send voice when the microphone level is above the threshold.");
            // The AcceptableValueRange makes BepInEx clamp values that come from the file or are
            // set in code to the slider bounds.
            thresholdDb = Config.Bind("General", "ThresholdDb", -40f,
                new ConfigDescription("Send threshold in dB (about -80 = very sensitive, -10 = only loud sounds).",
                    new AcceptableValueRange<float>(MinDb, MaxDb)));
            releaseMs = Config.Bind("General", "ReleaseDelayMs", 250,
                new ConfigDescription("How long (in ms) the microphone stays open after your voice drops below the threshold. Prevents cut-off word endings.",
                    new AcceptableValueRange<int>(MinDelay, MaxDelay)));
            testVolume = Config.Bind("Test", "TestVolume", 0.8f,
                new ConfigDescription("Volume of the microphone test playback (hear yourself).",
                    new AcceptableValueRange<float>(0f, 1f)));
            menuKey = Config.Bind("General", "MenuKey", KeyCode.F8, "Key that opens the sensitivity window.");

            // Fast UI: don't write the config file on every slider tick
            Config.SaveOnConfigSet = false;

            // Only the type lookup here; the recorder itself is searched for later in Update.
            recorderType = AccessTools.TypeByName("Photon.Voice.Unity.Recorder");
            // Only the type is resolved here, because the recorder instance usually does not exist
            // yet when plugins load.
            Log.LogInfo("Mic Gate 0.3.1 geladen. Recorder-Typ gefunden: " + (recorderType != null));
        }

        /// <summary>
        /// Also false once Unity has destroyed the recorder, thanks to the overloaded null check.
        /// </summary>
        bool RecorderAlive()
        {
            return recorder != null;
        }

        /// <summary>
        /// Called from Update every 2 s while no recorder is held. The PropertyInfos are fetched
        /// again on each successful search, and any missing ones stay null.
        /// </summary>
        void FindRecorder()
        {
            if (recorderType == null)
            {
                if (!warnedNoType) { warnedNoType = true; Log.LogWarning("Photon.Voice.Unity.Recorder nicht gefunden. F9 drücken für eine Diagnose."); }
                return;
            }
            // FindObjectsOfType returns only active objects from loaded scenes, so a recorder that
            // has not been created or enabled yet is picked up on a later attempt.
            var found = FindObjectsOfType(recorderType);
            if (found == null || found.Length == 0) return;

            pVoiceDetection = recorderType.GetProperty("VoiceDetection");
            pThreshold = recorderType.GetProperty("VoiceDetectionThreshold");
            pLevelMeter = recorderType.GetProperty("LevelMeter");
            pTransmitting = recorderType.GetProperty("IsCurrentlyTransmitting");
            pRecording = recorderType.GetProperty("IsRecording");
            pDelay = recorderType.GetProperty("VoiceDetectionDelayMs");
            // Prefers the first instance whose IsRecording reads true. If none does, or the
            // property is missing, the first one found is kept.
            UnityEngine.Object best = found[0];
            foreach (var o in found)
            {
                if (pRecording != null && pRecording.GetValue(o, null) is bool rec && rec) { best = o; break; }
            }
            recorder = best;
            origSaved = false;
            Log.LogInfo("Recorder gefunden (" + found.Length + " Stück). VoiceDetection-Property: " + (pVoiceDetection != null) + ", "
                + "Threshold-Property: " + (pThreshold != null) + ", LevelMeter-Property: " + (pLevelMeter != null) + ", "
                + "Delay-Property: " + (pDelay != null));
        }

        /// <summary>
        /// Inverse of 20·log10. For example, -40 dB gives 10^-2 = 0.01, -20 dB gives 0.1 and -10 dB
        /// gives about 0.316.
        /// </summary>
        static float DbToAmp(float db)
        {
            return Mathf.Pow(10f, db / 20f);
        }

        /// <summary>
        /// Runs on the half-second timer, and Update catches any exception it throws. The first
        /// successful call for a recorder snapshots its settings. After that it writes only the
        /// values that differ from the wanted state, so a game that resets them is overridden
        /// within 0.5 s.
        /// </summary>
        void ApplySettings()
        {
            if (!RecorderAlive() || pVoiceDetection == null || pThreshold == null) return;

            bool nowVD = (bool)pVoiceDetection.GetValue(recorder, null);
            float nowTh = (float)pThreshold.GetValue(recorder, null);
            if (!origSaved)
            {
                origVoiceDetection = nowVD;
                origThreshold = nowTh;
                // When the delay property is missing or does not hold an int, 500 is stored as the
                // original delay.
                origDelay = pDelay != null && pDelay.GetValue(recorder, null) is int delay ? delay : 500;
                origSaved = true;
                Log.LogInfo("Ursprüngliche Werte: VoiceDetection=" + origVoiceDetection + ", Threshold=" + origThreshold + ", DelayMs=" + origDelay);
            }

            // With the gate off, detection goes back to the recorder's own original setting
            // instead of being forced off.
            bool wantVD = gateEnabled.Value || origVoiceDetection;
            float wantTh = gateEnabled.Value ? DbToAmp(thresholdDb.Value) : origThreshold;
            if (nowVD != wantVD) pVoiceDetection.SetValue(recorder, wantVD, null);
            // Uses a 1% relative tolerance, which avoids rewriting on float round-off. At a wanted
            // threshold of 0.01, a write happens only when the current value is more than 0.0001
            // away.
            if (Mathf.Abs(nowTh - wantTh) > wantTh * 0.01f) pThreshold.SetValue(recorder, wantTh, null);
            if (pDelay != null && pDelay.GetValue(recorder, null) is int nowDelay)
            {
                int wantDelay = gateEnabled.Value ? releaseMs.Value : origDelay;
                if (nowDelay != wantDelay) pDelay.SetValue(recorder, wantDelay, null);
            }
        }

        /// <summary>
        /// Does nothing until ApplySettings has taken a snapshot. In that case the recorder was
        /// never changed.
        /// </summary>
        void RestoreOriginal()
        {
            if (!RecorderAlive() || !origSaved || pVoiceDetection == null || pThreshold == null) return;
            pVoiceDetection.SetValue(recorder, origVoiceDetection, null);
            pThreshold.SetValue(recorder, origThreshold, null);
            if (pDelay != null) pDelay.SetValue(recorder, origDelay, null);
        }

        /// <summary>
        /// Runs every frame. The reading is held against a decay of 60 dB per second, so peaks stay
        /// visible. With no recorder, the value just falls to the -100 floor.
        /// </summary>
        void ReadLevel(float dt)
        {
            // Cleared on each call so the window does not show a stale SENDING after the recorder
            // goes away.
            transmitting = false;
            if (!RecorderAlive()) { levelDb = Mathf.Max(-100f, levelDb - 60f * dt); return; }
            if (pTransmitting != null && pTransmitting.GetValue(recorder, null) is bool v) transmitting = v;
            var meter = pLevelMeter != null ? pLevelMeter.GetValue(recorder, null) : null;
            float amp = 0f;
            if (meter != null)
            {
                if (levelType != meter.GetType())
                {
                    levelType = meter.GetType();
                    // Prefers the average amplitude and falls back to the peak amplitude when the
                    // meter type has no average.
                    pLevel = levelType.GetProperty("CurrentAvgAmp") ?? levelType.GetProperty("CurrentPeakAmp");
                }
                if (pLevel != null && pLevel.GetValue(meter, null) is float f) amp = f;
            }
            // amplitude (0..1) -> dB; guard against log(0)
            float db = amp > 1e-5f ? 20f * Mathf.Log10(amp) : -100f;
            // Example: the previous value is -20 dB, the new reading is -50 dB and dt is 0.1 s.
            // The result is max(-50, -26) = -26.
            levelDb = Mathf.Max(db, levelDb - 60f * dt); // slow release so the meter is readable
        }

        void Update()
        {
            // Unscaled time keeps the timers and the meter decay running while the game's time
            // scale is 0.
            float dt = Time.unscaledDeltaTime;
            if (Input.GetKeyDown(menuKey.Value))
            {
                open = !open;
                // Closing the window also ends any running test and writes the config straight
                // away.
                if (!open) { StopTest(); Config.Save(); }
            }
            if (Input.GetKeyDown(KeyCode.F9))
            {
                try { Dump(); }
                catch (Exception e) { Log.LogError("Dump fehlgeschlagen: " + e); }
            }

            // find the recorder lazily: only once the game has set it up
            findTimer -= dt;
            // While a recorder is held, findTimer keeps falling below zero. If the recorder is
            // lost, the search therefore runs on the very next frame.
            if (!RecorderAlive() && findTimer <= 0f) { findTimer = 2f; FindRecorder(); }

            applyTimer -= dt;
            if (applyTimer <= 0f)
            {
                applyTimer = 0.5f;
                try { ApplySettings(); } catch (Exception e) { Log.LogError("Einstellungen setzen fehlgeschlagen: " + e.Message); }
            }
            ReadLevel(dt);

            UpdateTest();

            // keyboard adjust while the window is open
            if (open)
            {
                // Shift makes the threshold steps 5 dB instead of 1 dB. Below, it makes the delay
                // steps 200 ms instead of 50 ms.
                float step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 5f : 1f;
                if (Input.GetKeyDown(KeyCode.LeftArrow)) SetThreshold(thresholdDb.Value - step);
                if (Input.GetKeyDown(KeyCode.RightArrow)) SetThreshold(thresholdDb.Value + step);
                // delay
                int dStep = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 200 : 50;
                // Down lowers the delay and Up raises it. SetDelay clamps both to 0..2000 ms.
                if (Input.GetKeyDown(KeyCode.DownArrow)) SetDelay(releaseMs.Value - dStep);
                if (Input.GetKeyDown(KeyCode.UpArrow)) SetDelay(releaseMs.Value + dStep);
            }

            // save only after the mouse button is released, so dragging stays smooth
            if (dirty && !Input.GetMouseButton(0))
            {
                // Keyboard and toggle changes are saved on the next frame, since the mouse is up
                // then. Slider drags are saved once the button is released.
                dirty = false;
                Config.Save();
            }
        }

        /// <summary>
        /// LateUpdate runs after the frame's Update calls, so any cursor lock set there is undone
        /// every frame while the window is open.
        /// </summary>
        void LateUpdate()
        {
            // keep the cursor free while the window is open
            if (!open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Stops playback before restoring the recorder's original detection settings.
        /// </summary>
        void OnDestroy()
        {
            StopTest();
            RestoreOriginal();
        }

        /// <summary>
        /// DrawWindow calls this on every GUI event. The equality check keeps an untouched slider
        /// from marking the config dirty.
        /// </summary>
        void SetDelay(int v)
        {
            v = Mathf.Clamp(v, MinDelay, MaxDelay);
            if (v == releaseMs.Value) return;
            releaseMs.Value = v;
            dirty = true;
        }

        void SetThreshold(float v)
        {
            // Rounds to whole dB before clamping. A slider value of -37.6 becomes -38.
            v = Mathf.Clamp(Mathf.Round(v), MinDb, MaxDb);
            if (Mathf.Approximately(v, thresholdDb.Value)) return;
            thresholdDb.Value = v;
            dirty = true;
        }

        // ---------------- microphone test (tap the outgoing voice, play it back) ----------------

        object GetLocalVoice()
        {
            // Tries the LocalVoice and Voice properties first, then the voice and localVoice
            // fields, at any visibility. The first non-null value wins. Exceptions from property
            // getters are swallowed.
            if (!RecorderAlive()) return null;
            string[] names = { "LocalVoice", "Voice" };
            foreach (var n in names)
            {
                var p = recorderType.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null) { try { var v = p.GetValue(recorder, null); if (v != null) return v; } catch { } }
            }
            string[] fieldNames = { "voice", "localVoice" };
            foreach (var n in fieldNames)
            {
                var voiceF = AccessTools.Field(recorderType, n);
                if (voiceF != null) { var v = voiceF.GetValue(recorder); if (v != null) return v; }
            }
            return null;
        }

        /// <summary>
        /// Returns fallback for a null object, a missing member or a failed read. Convert.ToInt32
        /// also accepts other numeric types, such as a long sampling rate.
        /// </summary>
        static int ReadInt(object obj, string name, int fallback)
        {
            if (obj == null) return fallback;
            try
            {
                var p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null) return Convert.ToInt32(p.GetValue(obj, null));
                var f = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return Convert.ToInt32(f.GetValue(obj));
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns true at once when a tap exists for this same voice. Otherwise it checks that
        /// AddPostProcessor takes exactly one array parameter, picks the processor class by its
        /// element type and installs it. On failure it leaves a message in testError for the
        /// window.
        /// </summary>
        bool EnsureTap()
        {
            object voice = GetLocalVoice();
            if (voice == null) { testError = "No active voice yet (is the microphone recording?)"; return false; }
            if (tap != null && tappedVoice == voice) return true;

            var addPP = voice.GetType().GetMethod("AddPostProcessor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (addPP == null) { testError = "Test not supported (no AddPostProcessor on " + voice.GetType().Name + ")"; Log.LogWarning(testError); return false; }
            var ppParams = addPP.GetParameters();
            // arrType is null unless there is exactly one parameter, and elem is null unless that
            // parameter is an array. Both cases fall through to the unsupported branch.
            Type arrType = ppParams.Length == 1 ? ppParams[0].ParameterType : null;
            Type elem = (arrType != null && arrType.IsArray) ? arrType.GetElementType() : null;

            if (tap == null)
            {
                var go = new GameObject("MicGate_TestPlayback");
                // The playback object is created only once and survives scene loads, so later
                // reinstalls reuse the same TapPlayer.
                UnityEngine.Object.DontDestroyOnLoad(go);
                tap = go.AddComponent<TapPlayer>();
            }

            object info = null;
            var pInfo = voice.GetType().GetProperty("Info", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pInfo != null) { try { info = pInfo.GetValue(voice, null); } catch { } }
            // Falls back to 24000 Hz and 1 channel when Info or its members cannot be read.
            int sr = ReadInt(info, "SamplingRate", 24000);
            int ch = ReadInt(info, "Channels", 1);
            tap.Configure(sr, ch);

            object inst;
            if (elem == typeof(Photon.Voice.IProcessor<float>)) inst = new FloatTap(tap);
            else if (elem == typeof(Photon.Voice.IProcessor<short>)) inst = new ShortTap(tap);
            else { testError = "Test not supported (unknown processor type " + (elem != null ? elem.Name : "?") + ")"; Log.LogWarning(testError); return false; }

            // The array has to have the exact element type. A plain object[] would not match the
            // parameter, and reflection's Invoke would reject it.
            var arr = Array.CreateInstance(elem, 1);
            arr.SetValue(inst, 0);
            addPP.Invoke(voice, new object[] { arr });
            tappedVoice = voice;
            Log.LogInfo("Mikrofon-Test: Abgriff installiert (" + voice.GetType().Name + ", " + sr + " Hz, " + ch + " Kanal/Kanäle, " + elem.Name + ").");
            return true;
        }

        /// <summary>
        /// testError is cleared first so an earlier failure message does not stay on screen after a
        /// successful start.
        /// </summary>
        void StartTest()
        {
            if (testing) return;
            testError = null;
            if (!EnsureTap()) return;
            tap.ResetBuffer();
            tap.Volume = testVolume.Value;
            tap.Active = true;
            testing = true;
        }

        /// <summary>
        /// Only turns playback off. The processor stays attached to the voice, so a later start
        /// reuses it through EnsureTap's early return.
        /// </summary>
        void StopTest()
        {
            if (!testing) return;
            testing = false;
            if (tap != null) tap.Active = false;
        }

        /// <summary>
        /// Runs each frame from Update. It stops the test when the window is closed and applies the
        /// current volume slider value. Every 0.5 s it reinstalls the tap if the recorder now
        /// exposes a different voice object.
        /// </summary>
        void UpdateTest()
        {
            if (!testing) return;
            if (!open) { StopTest(); return; }
            tap.Volume = testVolume.Value;

            tapCheck -= Time.unscaledDeltaTime;
            if (tapCheck <= 0f)
            {
                tapCheck = 0.5f;
                // re-install if the voice object changed (e.g. a new recording session)
                if (GetLocalVoice() != tappedVoice) EnsureTap();
            }
        }

        // ---------------- window ----------------

        void OnGUI()
        {
            if (!open) return;
            // A more negative depth draws this OnGUI's output above other scripts' GUI.
            GUI.depth = -500; // draw on top
            win = GUI.Window(84210, win, DrawWindow, "Mic Gate - send sensitivity");
        }

        /// <summary>
        /// Tints the built-in white texture. GUI.color is reset afterwards so later controls are
        /// not tinted too.
        /// </summary>
        static void DrawRect(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// GUI.Window calls this for each GUI event. Each control reads the live config value and
        /// writes back only real changes.
        /// </summary>
        void DrawWindow(int id)
        {
            bool en = GUI.Toggle(new Rect(15f, 26f, 250f, 20f), gateEnabled.Value, " Enable noise gate");
            if (en != gateEnabled.Value) { gateEnabled.Value = en; dirty = true; }

            GUI.Label(new Rect(15f, 50f, 360f, 20f), "Send threshold: " + thresholdDb.Value.ToString("0") + " dB");
            float slider = GUI.HorizontalSlider(new Rect(15f, 76f, 360f, 18f), thresholdDb.Value, MinDb, MaxDb);
            SetThreshold(slider);

            // level bar with the threshold drawn inside it
            Rect bar = new Rect(15f, 104f, 360f, 18f);
            DrawRect(bar, new Color(0.12f, 0.12f, 0.12f, 1f));
            // Green means the metered level has reached the threshold. The text below shows the
            // recorder's own transmitting flag, which also takes the release delay into account.
            bool aboveThreshold = levelDb >= thresholdDb.Value;
            // InverseLerp clamps to 0..1. Example: -45 dB maps to (−45+80)/70 = 0.5, which is 180
            // of the bar's 360 px.
            float f = Mathf.InverseLerp(MinDb, MaxDb, levelDb);
            DrawRect(new Rect(bar.x, bar.y, bar.width * f, bar.height), aboveThreshold ? new Color(0.25f, 0.85f, 0.4f, 1f) : new Color(0.55f, 0.55f, 0.55f, 1f));
            // threshold marker
            float tx = Mathf.InverseLerp(MinDb, MaxDb, thresholdDb.Value);
            // A 3 px marker centred on the threshold and sticking out 3 px above and below the
            // bar. At -40 dB it sits about 206 px in.
            DrawRect(new Rect(bar.x + bar.width * tx - 1f, bar.y - 3f, 3f, bar.height + 6f), new Color(1f, 0.8f, 0.1f, 1f));

            string info = !RecorderAlive() ? "Microphone recorder not found"
                : (transmitting ? "SENDING" : "silent");
            GUI.Label(new Rect(15f, 128f, 360f, 20f), "Level: " + levelDb.ToString("0") + " dB   -   " + info);

            // release delay
            GUI.Label(new Rect(15f, 154f, 360f, 20f), "Release delay: " + releaseMs.Value.ToString() + " ms" + (pDelay == null ? "  (not supported)" : ""));
            float dSlider = GUI.HorizontalSlider(new Rect(15f, 180f, 360f, 18f), releaseMs.Value, MinDelay, MaxDelay);
            // Snaps to 10 ms. A slider value of 263.4 becomes 26.34, rounds to 26, and gives 260.
            SetDelay(Mathf.RoundToInt(dSlider / 10f) * 10);

            // The text matches the unshifted steps used in Update.
            GUI.Label(new Rect(15f, 206f, 360f, 20f), "Left/Right: threshold -/+ 1 dB   Up/Down: delay +/- 50 ms");
            GUI.Label(new Rect(15f, 226f, 360f, 20f), "Hold Shift for bigger steps   |   " + menuKey.Value.ToString() + ": close and save");

            // microphone test
            if (GUI.Button(new Rect(15f, 256f, 360f, 28f), testing ? "Stop microphone test" : "Test microphone (hear yourself)")) {
                if (testing) StopTest(); else StartTest();
            }
            GUI.Label(new Rect(15f, 290f, 360f, 20f), "Test volume: " + Mathf.RoundToInt(testVolume.Value * 100f) + " %");
            float tv = GUI.HorizontalSlider(new Rect(15f, 314f, 360f, 18f), testVolume.Value, 0f, 1f);
            // Written to config here, and UpdateTest passes it on to the tap every frame while
            // testing.
            if (!Mathf.Approximately(tv, testVolume.Value)) { testVolume.Value = tv; dirty = true; }
            // While testing, the frame count from the tap shows whether outgoing buffers are
            // arriving at all.
            string status = testing
                ? "Listening to what is sent (frames: " + (tap != null ? tap.FramesReceived : 0) + "). Use headphones!"
                : (testError != null ? testError : "Use headphones to avoid feedback.");
            GUI.Label(new Rect(15f, 340f, 360f, 20f), status);

            // Only the top 22 px act as the drag handle. The large width covers the whole title
            // bar.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        // ---------------- diagnostic dump (F9) ----------------

        void Dump()
        {
            // Builds the whole report in memory and writes it in one go at the end.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("== Status ==");
            sb.AppendLine("Recorder-Typ: " + (recorderType != null));
            sb.AppendLine("Recorder-Objekt gefunden: " + RecorderAlive());
            if (RecorderAlive())
            {
                string[] names = { "VoiceDetection", "VoiceDetectionThreshold", "IsRecording", "VoiceDetectionDelayMs", "IsCurrentlyTransmitting", "TransmitEnabled", "RecordingEnabled", "MicrophoneType" };
                foreach (var n in names)
                {
                    var p = recorderType.GetProperty(n);
                    object v = null;
                    // A missing property or a throwing getter is written into the report instead
                    // of ending the dump.
                    try { v = p != null ? p.GetValue(recorder, null) : "(Property fehlt)"; } catch (Exception e) { v = "Fehler: " + e.Message; }
                    sb.AppendLine("  " + n + " = " + v?.ToString());
                }
            }
            sb.AppendLine("Pegel jetzt: " + levelDb.ToString("0.0") + " dB");
            var voice = GetLocalVoice();
            sb.AppendLine("LocalVoice-Typ: " + (voice != null ? voice.GetType().FullName : "(keine)"));

            sb.AppendLine();
            sb.AppendLine("== Typen mit Voice / Recorder / Microphone / Speaker / Menu im Namen ==");
            int typeCount = 0;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name;
                // Only assemblies whose names start with Assembly-CSharp or Photon are scanned.
                if (!(an.StartsWith("Assembly-CSharp") || an.StartsWith("Photon"))) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, x => x != null); }
                foreach (var t in types)
                {
                    string n = t.Name;
                    if (n.IndexOf("Voice", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Recorder", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Microphone", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Speaker", StringComparison.OrdinalIgnoreCase) < 0 && !n.StartsWith("MenuPage", StringComparison.Ordinal) && !n.StartsWith("MenuSlider", StringComparison.Ordinal)) continue;
                    sb.AppendLine("  [" + an + "] " + t.FullName);
                    // The counter is shared across assemblies, and break leaves only the current
                    // assembly's loop.
                    if (++typeCount > 400) break;
                }
            }

            DumpType(sb, AccessTools.TypeByName("PlayerVoiceChat"));
            DumpType(sb, AccessTools.TypeByName("Photon.Voice.Unity.Recorder"));
            DumpType(sb, AccessTools.TypeByName("Photon.Voice.LevelMeter"));
            DumpType(sb, AccessTools.TypeByName("Photon.Voice.PUN.PhotonVoiceNetwork"));
            if (voice != null) DumpType(sb, voice.GetType());

            // Written to the BepInEx root folder. WriteAllText replaces any earlier dump.
            string file = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "MicGate_dump.txt");
            System.IO.File.WriteAllText(file, sb.ToString());
            Log.LogInfo("Diagnose geschrieben: " + file);
        }

        /// <summary>
        /// Lists only members declared on the type itself, at all visibilities, both static and
        /// instance. A null type writes a placeholder header instead.
        /// </summary>
        static void DumpType(System.Text.StringBuilder sb, Type t)
        {
            sb.AppendLine();
            if (t == null) { sb.AppendLine("== (Typ nicht gefunden) =="); return; }
            sb.AppendLine("== " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : "-") + " ==");
            sb.AppendLine("-- Felder --");
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                sb.AppendLine("  " + f.FieldType.Name + " " + f.Name);
            sb.AppendLine("-- Properties --");
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                sb.AppendLine("  " + p.PropertyType.Name + " " + p.Name + (p.CanWrite ? " {get;set;}" : " {get;}"));
            sb.AppendLine("-- Methoden --");
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // Skips special-name methods such as property accessors, event add and remove
                // methods, and operators, since the sections above already cover properties.
                if (m.IsSpecialName) continue;
                sb.AppendLine("  " + m.ReturnType.Name + " " + m.Name + "(" + string.Join(", ", Array.ConvertAll(m.GetParameters(), p => p.ParameterType.Name + " " + p.Name)) + ")");
            }
        }
    }

    /// <summary>Photon Voice outgoing-audio processors (forward captured audio to the playback tap).</summary>
    sealed class FloatTap : Photon.Voice.IProcessor<float>, System.IDisposable
    {
        /// <summary>
        /// Shared with the Plugin, which configures and switches this TapPlayer. The processor only
        /// forwards buffers to it.
        /// </summary>
        readonly TapPlayer tap;
        public FloatTap(TapPlayer t) { tap = t; }
        /// <summary>
        /// Hands the buffer to the tap and returns the same array, so the voice pipeline carries on
        /// with it.
        /// </summary>
        public float[] Process(float[] buf) { tap.WriteFloat(buf); return buf; }
        public void Dispose() { }
    }

    /// <summary>
    /// The 16-bit counterpart of FloatTap. EnsureTap picks it when AddPostProcessor expects
    /// IProcessor&lt;short&gt; elements.
    /// </summary>
    sealed class ShortTap : Photon.Voice.IProcessor<short>, System.IDisposable
    {
        readonly TapPlayer tap;
        public ShortTap(TapPlayer t) { tap = t; }
        /// <summary>
        /// Forwards the 16-bit samples to WriteShort and passes on the same array.
        /// </summary>
        public short[] Process(short[] buf) { tap.WriteShort(buf); return buf; }
        public void Dispose() { }
    }
}
