// Stand-in for the game engine: audio sources and clips. Nothing is heard; what is started is
// raised through AudioSource.Started for the host, and GetSpectrumData computes a real spectrum.
using System;
using System.Numerics;

namespace UnityEngine
{
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public class AudioClip : Object
    {
        internal float[] Samples;
        internal int Position;

        public int frequency { get; private set; }

        /// <summary>
        /// The channels and stream arguments are ignored, so a clip always holds lengthSamples
        /// values in a single channel.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, Samples = new float[lengthSamples], frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>The stand-in's own: raised whenever a source starts a clip.</summary>
        public static event Action<AudioSource, AudioClip> Started;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool isPlaying { get; private set; }

        public bool ignoreListenerVolume { get; set; }

        public bool ignoreListenerPause { get; set; }

        public int priority { get; set; } = 128;

        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying)
            {
                Started?.Invoke(this, clip);
            }
        }

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip oneShot) => Started?.Invoke(this, oneShot);

        /// <summary>
        /// Magnitudes of the latest 2n samples of the playing clip in n bins up to half the sample
        /// rate, windowed and scaled so that a sine of amplitude a reads about a at its bin.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || clip == null)
            {
                return;
            }
            // The channel argument is ignored and the length is not checked here, whereas Unity
            // accepts only powers of two from 64 to 8192 and reports an error otherwise.
            var n = samples.Length * 2;
            var data = new Complex[n];
            var windowSum = 0.0;
            for (var i = 0; i < n; i++)
            {
                var w = Window(window, i, n);
                var index = ((clip.Position - n + i) % clip.Samples.Length + clip.Samples.Length) % clip.Samples.Length;
                data[i] = clip.Samples[index] * w;
                windowSum += w;
            }
            Fft(data);
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = (float)(data[i].Magnitude * 2 / windowSum);
            }
        }

        private static double Window(FFTWindow window, int i, int n)
        {
            var x = 2 * Math.PI * i / (n - 1);
            switch (window)
            {
                case FFTWindow.Triangle: return 1 - Math.Abs((i - (n - 1) / 2.0) / ((n - 1) / 2.0));
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                default: return 1;
            }
        }

        /// <summary>In-place radix-2 FFT; the length is a power of two.</summary>
        private static void Fft(Complex[] data)
        {
            var n = data.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    (data[i], data[j]) = (data[j], data[i]);
                }
            }
            for (var length = 2; length <= n; length <<= 1)
            {
                var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / length);
                for (var start = 0; start < n; start += length)
                {
                    var w = Complex.One;
                    for (var k = 0; k < length / 2; k++)
                    {
                        var even = data[start + k];
                        var odd = data[start + k + length / 2] * w;
                        data[start + k] = even + odd;
                        data[start + k + length / 2] = even - odd;
                        w *= step;
                    }
                }
            }
        }
    }
}
