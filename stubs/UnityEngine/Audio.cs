// Stand-in for the Unity engine: audio sources and clips, and the web request that loads a WAV file as a clip.
// No sound is played: a source keeps its place in the clip as frames go by.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { WAV }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    /// <summary>
    /// Plays from Play until the clip's length has run at pitch speed; paused or stopped, it is not playing.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip loaded;
        bool playing, held;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public bool isPlaying => playing && !held;

        /// <summary>
        /// A new clip stops what was playing.
        /// </summary>
        public AudioClip clip
        {
            get => loaded;
            set { loaded = value; Stop(); }
        }

        public void Play()
        {
            playing = loaded != null;
            held = false;
            time = 0f;
        }

        public void Pause() => held = playing;
        public void UnPause() => held = false;

        public void Stop()
        {
            playing = held = false;
            time = 0f;
        }

        internal void Advance(float step)
        {
            if (!isPlaying || AudioListener.pause) return;
            time += step * pitch;
            if (time >= loaded.length) Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        internal string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Reads the file that the URI names; the clip's length comes from the WAV's RIFF header.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                clip = new AudioClip { length = WaveLength(File.ReadAllBytes(new Uri(uri).LocalPath)) };
                result = Result.Success;
            }
            catch (IOException exception) { Fail(Result.ConnectionError, exception.Message); }
            catch (UnauthorizedAccessException exception) { Fail(Result.ConnectionError, exception.Message); }
            catch (FormatException exception) { Fail(Result.DataProcessingError, exception.Message); }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        static float WaveLength(byte[] wave)
        {
            if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
                throw new FormatException("Not a RIFF WAVE file.");
            int channels = 0, rate = 0, bits = 0, chunk = 12;
            while (chunk + 8 <= wave.Length)
            {
                string id = Encoding.ASCII.GetString(wave, chunk, 4);
                uint size = BitConverter.ToUInt32(wave, chunk + 4);
                if (id == "fmt " && chunk + 24 <= wave.Length)
                {
                    channels = BitConverter.ToInt16(wave, chunk + 10);
                    rate = BitConverter.ToInt32(wave, chunk + 12);
                    bits = BitConverter.ToInt16(wave, chunk + 22);
                }
                else if (id == "data" && channels > 0 && rate > 0 && bits > 0)
                {
                    // A streamed WAV may leave the size unset; the bytes that are there count.
                    return (float)Math.Min(size, wave.Length - chunk - 8) / (channels * bits / 8) / rate;
                }
                chunk += 8 + (int)size + (int)(size & 1);
            }
            throw new FormatException("The WAV file has no format or data chunk.");
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.clip;
    }
}
