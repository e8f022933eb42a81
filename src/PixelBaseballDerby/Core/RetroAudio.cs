using System;
using UnityEngine;

namespace PixelBaseballDerby.Core
{
    /// <summary>
    /// Synthesized chiptune cues, built at startup so there are no audio assets to ship.
    /// Noise-based cues use a fixed seed so they come out the same every time.
    /// </summary>
    public sealed class RetroAudio : MonoBehaviour
    {
        /// <summary>
        /// 22050 Hz halves the sample count against 44.1 kHz, enough for square-wave cues; all clip
        /// lengths are derived from it.
        /// </summary>
        private const int SampleRate = 22050;

        private AudioSource _source;
        private AudioClip _pitch;
        private AudioClip _swing;
        private AudioClip _crack;
        private AudioClip _miss;
        private AudioClip _out;
        private AudioClip _homeRun;

        /// <summary>
        /// Builds the cue set and the playback source.
        /// </summary>
        public void Initialize()
        {
            // Initialize adds a new AudioSource every time it runs, so it is meant to be called
            // once per object.
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;

            _pitch = Sweep("Pitch", 900f, 500f, 0.08f, 0.25f);
            _swing = Noise("Swing", 0.09f, 0.18f, 0.5f);
            _crack = Crack();
            _miss = Sweep("Miss", 300f, 120f, 0.25f, 0.3f);
            _out = Notes("Out", new[] { 330f, 220f }, 0.14f, 0.3f);
            _homeRun = Notes("HomeRun", new[] { 523f, 659f, 784f, 1047f, 784f, 1047f }, 0.09f, 0.3f);
        }

        /// <summary>
        /// Pitch leaving the hand.
        /// </summary>
        public void PlayPitch() => Play(_pitch, 1f);

        /// <summary>
        /// Swing attempt.
        /// </summary>
        public void PlaySwing() => Play(_swing, 1f);

        /// <summary>
        /// Swing past the ball.
        /// </summary>
        public void PlayMiss() => Play(_miss, 1f);

        /// <summary>
        /// Out cue.
        /// </summary>
        public void PlayOut() => Play(_out, 1f);

        /// <summary>
        /// Home run fanfare.
        /// </summary>
        public void PlayHomeRun() => Play(_homeRun, 1f);

        /// <summary>
        /// Contact crack, volume scaled by how clean the hit was.
        /// </summary>
        public void PlayContact(float quality)
        {
            // Quality is expected in 0..1; Mathf.Lerp clamps it, so 0 plays at 0.4 volume and 1 at
            // full.
            Play(_crack, Mathf.Lerp(0.4f, 1f, quality));
        }

        /// <summary>
        /// Plays one shot if valid.
        /// </summary>
        private void Play(AudioClip clip, float volume)
        {
            if (clip != null)
            {
                // PlayOneShot lets cues overlap instead of cutting off the one already playing.
                _source.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// Sharp crack: a noise burst over a low tone, fading fast.
        /// </summary>
        private static AudioClip Crack()
        {
            // 0.12 s at 22050 Hz is 2646 samples.
            int count = Mathf.CeilToInt(SampleRate * 0.12f);
            float[] data = new float[count];
            // The fixed seed makes the noise identical on every run.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / SampleRate;
                // The noise dies out faster (rate 60) than the tone (rate 35), so the click comes
                // first and the low body trails it.
                float burst = ((float)(rng.NextDouble() * 2d - 1d)) * Mathf.Exp(-t * 60f);
                float drop = Square(180f * t) * Mathf.Exp(-t * 35f) * 0.5f;
                data[i] = (burst + drop) * 0.6f;
            }

            return CreateClip("Crack", data);
        }

        /// <summary>
        /// Single tone swept between two frequencies.
        /// </summary>
        private static AudioClip Sweep(string clipName, float fromHz, float toHz, float duration, float volume)
        {
            int count = Mathf.CeilToInt(duration * SampleRate);
            float[] data = new float[count];
            float phase = 0f;
            for (int i = 0; i < count; i++)
            {
                float progress = (float)i / count;
                // Phase accumulates the per-sample frequency, so the pitch glides without jumps;
                // computing freq * t directly would warp the sweep.
                phase += Mathf.Lerp(fromHz, toHz, progress) / SampleRate;
                // The linear fade from full to silence removes the click at the end of the clip.
                data[i] = Square(phase) * volume * (1f - progress);
            }

            return CreateClip(clipName, data);
        }

        /// <summary>
        /// Low-passed noise burst, used for the swing whoosh.
        /// </summary>
        private static AudioClip Noise(string clipName, float duration, float volume, float smoothing)
        {
            int count = Mathf.CeilToInt(duration * SampleRate);
            float[] data = new float[count];
            System.Random rng = new System.Random(3);
            float filtered = 0f;
            for (int i = 0; i < count; i++)
            {
                float progress = (float)i / count;
                // Higher smoothing keeps more of the previous sample, giving a duller whoosh; 0.5
                // weights new and old noise equally.
                filtered = Mathf.Lerp((float)(rng.NextDouble() * 2d - 1d), filtered, smoothing);
                // The half-sine envelope starts and ends at zero, so the burst swells and fades
                // with no edge click.
                float shape = Mathf.Sin(progress * Mathf.PI);
                data[i] = filtered * volume * shape;
            }

            return CreateClip(clipName, data);
        }

        /// <summary>
        /// Plays a sequence of notes back to back.
        /// </summary>
        private static AudioClip Notes(string clipName, float[] frequencies, float noteDuration, float volume)
        {
            // Each note is rounded up to whole samples; 0.09 s gives 1985 samples per note.
            int perNote = Mathf.CeilToInt(noteDuration * SampleRate);
            float[] data = new float[perNote * frequencies.Length];
            for (int note = 0; note < frequencies.Length; note++)
            {
                for (int i = 0; i < perNote; i++)
                {
                    // Time restarts at each note, so every note begins at phase zero.
                    float t = (float)i / SampleRate;
                    // Each note fades to 40% of its volume before the next one starts, which
                    // separates the notes audibly.
                    float decay = 1f - ((float)i / perNote) * 0.6f;
                    data[(note * perNote) + i] = Square(frequencies[note] * t) * volume * decay;
                }
            }

            return CreateClip(clipName, data);
        }

        /// <summary>
        /// 50% duty-cycle square wave.
        /// </summary>
        private static float Square(float cycles)
        {
            // The wave is high for the first half of each cycle and low for the second, using only
            // the fractional part of the argument.
            return cycles - Mathf.Floor(cycles) < 0.5f ? 1f : -1f;
        }

        /// <summary>
        /// Wraps a sample buffer in a mono clip.
        /// </summary>
        private static AudioClip CreateClip(string clipName, float[] data)
        {
            // The clip is mono and not streamed; the whole buffer is set up front.
            AudioClip clip = AudioClip.Create(clipName, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
