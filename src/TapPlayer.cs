using System;
using UnityEngine;

namespace MicGate
{
    /// <summary>
    /// Plays audio that is pushed in from outside Unity's audio thread.
    ///
    /// The writers only copy into a ring buffer under a lock, and the AudioSource
    /// pulls from it inside OnAudioFilterRead, which runs on Unity's audio thread.
    /// </summary>
    internal sealed class TapPlayer : MonoBehaviour
    {
        private readonly object sync = new object();
        private readonly float[] ring = new float[48000 * 4];
        private long writePos;
        private double readPos;
        private bool playing;
        private int outRate = 48000;

        public volatile bool Active;
        public int FramesReceived;

        private void Awake()
        {
            // Resampling targets the device rate, read once here.
            outRate = AudioSettings.outputSampleRate;
            AudioSource src = gameObject.AddComponent<AudioSource>();

            // A clip must be playing or OnAudioFilterRead is never called. The clip
            // content does not matter since the filter overwrites it.
            var silence = AudioClip.Create("MicGate_silence", 4096, 1, outRate, false);
            src.clip = silence;
            src.loop = true;
            src.spatialBlend = 0f;   // 0 = 2D, straight into the headphones, no positioning
            src.playOnAwake = false;
            src.Play();
        }

        private int sourceRate = 24000;
        private int channels = 1;
        public float Volume = 1f;

        public void Configure(int rate, int ch)
        {
            lock (sync)
            {
                // Rates below 8000 are raised to 8000 so the step and the reserve never reach
                // zero.
                sourceRate = Mathf.Max(8000, rate);
                channels = Mathf.Max(1, ch);
            }
            // Old samples were mixed at the previous rate and channel count, so they are
            // discarded.
            ResetBuffer();
        }

        /// <summary>
        /// Discards everything buffered and restarts reading from the beginning.
        /// </summary>
        public void ResetBuffer()
        {
            lock (sync)
            {
                writePos = 0;
                readPos = 0;
                playing = false;
                FramesReceived = 0;
            }
        }

        private void Push(float s)
        {
            ring[(int)(writePos % ring.Length)] = s;
            writePos++;
        }

        public void WriteFloat(float[] buf)
        {
            if (!Active || buf == null) return;
            lock (sync)
            {
                FramesReceived++;
                // Only whole frames are mixed; a trailing partial frame is dropped, and channels
                // are averaged to keep mono within the input range.
                for (int i = 0; i + channels <= buf.Length; i += channels)
                {
                    float s = 0;
                    for (int c = 0; c < channels; c++) s += buf[i + c];
                    Push(s / channels);
                }
                // Never let the buffer race ahead. If the backlog nearly fills the
                // ring, drop back so only half of it is left to play.
                if (writePos - readPos > ring.Length - 8) readPos = writePos - ring.Length / 2;
            }
        }

        public void WriteShort(short[] buf)
        {
            if (!Active || buf == null) return;
            lock (sync)
            {
                FramesReceived++;
                for (int i = 0; i + channels <= buf.Length; i += channels)
                {
                    float s = 0;
                    // Maps the short range -32768..32767 to about -1..1.
                    for (int c = 0; c < channels; c++) s += buf[i + c] / 32768f;
                    Push(s / channels);
                }
                if (writePos - readPos > ring.Length - 8) readPos = writePos - ring.Length / 2;
            }
        }

        /// <summary>
        /// Pulls what is owed this buffer out of the ring and resamples it from the
        /// source rate to the output rate by linear interpolation, writing the same
        /// sample to every output channel.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int ch)
        {
            // Output is zeroed so the silent clip or stale data never plays.
            if (!Active) { Array.Clear(data, 0, data.Length); return; }
            float vol = Volume;
            int frames = data.Length / ch;
            lock (sync)
            {
                // Source samples consumed per output frame, e.g. 24000 / 48000 = 0.5, so each
                // input sample covers two output frames.
                double step = (double)sourceRate / outRate;
                // Reserve is a tenth of a second of source audio, e.g. 2400 samples at 24000 Hz,
                // before playback starts or resumes.
                int reserve = sourceRate / 10;
                for (int f = 0; f < frames; f++)
                {
                    float s = 0;
                    // Wait until we have a little to read, so a gap plays as silence
                    // for an instant instead of as a click when the data catches up.
                    if (!playing && writePos - readPos >= reserve) playing = true;

                    if (playing)
                    {
                        long i = (long)readPos;
                        // Interpolation needs sample i+1 too; if it is not written yet, stop and
                        // wait for the reserve again rather than read stale ring data.
                        if (i + 1 >= writePos) { playing = false; }
                        else
                        {
                            float a = ring[(int)(i % ring.Length)];
                            float b = ring[(int)((i + 1) % ring.Length)];
                            // Fraction of readPos between i and i+1 weights the blend, e.g.
                            // readPos 10.25 gives a + 0.25*(b-a).
                            s = (a + (b - a) * (float)(readPos - i)) * vol;
                            readPos += step;
                        }
                    }
                    for (int c = 0; c < ch; c++) data[f * ch + c] = s;
                }
            }
        }
    }
}
