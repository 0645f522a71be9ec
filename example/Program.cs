// Starts the host's part and reads one command a line from standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

// The plugin is loaded at once, with BepInEx's root, and so the config folder below it, under the
// working directory.
var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines are skipped without being echoed; every other line is echoed first, so the
    // output reads as a transcript of the commands.
    if (w.Length == 0) continue;
    Console.WriteLine("> " + line);
    // Both "quit" and the end of input leave the loop and reach the unload below.
    if (w[0] == "quit") break;
    try
    {
        switch (w[0])
        {
            case "recorder":
                // The defaults are float samples, 24000 Hz and one channel, and any second word
                // but "short" gives float: "recorder short 16000 2" records 16-bit stereo at 16000
                // Hz.
                host.StartRecording(w.Length > 1 && w[1] == "short" ? typeof(short) : typeof(float),
                    w.Length > 2 ? int.Parse(w[2]) : 24000, w.Length > 3 ? int.Parse(w[3]) : 1);
                var info = host.Recorder.LocalVoice.Info;
                Console.WriteLine("recording: " + host.Recorder.LocalVoice.GetType().Name + ", " + info.SamplingRate + " Hz, " + info.Channels + " channel(s); " + host.RecorderValues());
                break;
            case "norecorder": host.DestroyRecorder(); Console.WriteLine("recorder destroyed"); break;
            // Numbers are read with the invariant culture, so "0.5" means the same on every
            // locale.
            case "mic": host.MicAmp = float.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "key": host.Key(Enum.Parse<KeyCode>(w[1], true)); break;
            case "hold": Engine.HoldKey(Enum.Parse<KeyCode>(w[1], true), true); break;
            case "release": Engine.HoldKey(Enum.Parse<KeyCode>(w[1], true), false); break;
            case "click": host.Click(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture)); break;
            case "wait": host.Wait(double.Parse(w[1], CultureInfo.InvariantCulture)); break;
            case "screen":
                // The screen is the text of the last frame's controls, one line each, and is empty
                // when nothing was drawn.
                Console.Write(Engine.ScreenText.Length > 0 ? Engine.ScreenText : "(nothing drawn)\n");
                Console.WriteLine("recorder: " + host.RecorderValues());
                Console.WriteLine(FormattableString.Invariant($"output peak: {host.OutputPeak:0.####}"));
                // The peak is cleared, so the next "screen" reports only the audio played since
                // this one.
                host.OutputPeak = 0f;
                break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        // A missing word, a number that does not parse or an unknown key name ends only that
        // command; any other exception ends the program.
        Console.WriteLine("bad command: " + e.Message);
    }
}
host.Quit();
// Shows what the unloaded plugin left on the recorder.
Console.WriteLine("after unload: " + host.RecorderValues());
