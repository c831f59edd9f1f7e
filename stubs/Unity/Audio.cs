// Stand-in for Unity's audio (UnityEngine.AudioSource/AudioClip, UnityEngine.Audio mixers) and the web request that
// loads an audio file (UnityEngine.Networking). OGG files are decoded by NVorbis into a clip of their real length;
// nothing is heard, but a playing source advances in unscaled time and stops at its clip's end.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { Resources.assets.Add(this); }   // loaded clips are assets Resources can list
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int samples { get; internal set; }
        public int frequency { get; internal set; }
        public int channels { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        double position;   // seconds into the clip
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get => (float)position; set => position = value; }
        public int timeSamples
        {
            get => clip != null ? (int)(position * clip.frequency) : 0;
            set => position = clip != null && clip.frequency > 0 ? (double)value / clip.frequency : 0;
        }
        bool paused;
        public void Play() { position = 0; isPlaying = clip != null; paused = false; }
        public void Pause() { paused = isPlaying; isPlaying = false; }
        public void UnPause() { isPlaying |= paused; paused = false; }
        public void Stop() { isPlaying = paused = false; position = 0; }
        /// <summary>
        /// Does nothing in this stub, leaving isPlaying, time and clip as they were; Unity plays
        /// the clip once.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) return;
            position += dt;
            if (position >= clip.length) { position = 0; isPlaying = false; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Any name is stored and true returned in this stub; Unity returns false and changes
        /// nothing unless the mixer exposes a parameter of that name.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool compressed { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }

        // Reads a file:// URL; an audio handler gets the decoded clip.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Here the file is read and decoded before this returns, and isDone is already true;
            // Unity's request runs over later frames.
            string path = Uri.UnescapeDataString(url.Substring("file:".Length)).TrimStart('/');
            if (!(path.Length > 1 && path[1] == ':')) path = "/" + path;
            try
            {
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else
                {
                    using (var vorbis = new NVorbis.VorbisReader(path))
                        ((DownloadHandlerAudioClip)downloadHandler).clip = new AudioClip
                        {
                            name = Path.GetFileNameWithoutExtension(path), frequency = vorbis.SampleRate,
                            channels = vorbis.Channels, samples = (int)vorbis.TotalSamples,
                        };
                    result = Result.Success;
                }
            }
            catch (Exception e) { result = Result.DataProcessingError; error = "Error: Cannot create FMOD::Sound instance for clip \"" + url + "\" (" + e.Message + ")"; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored here, so every file goes through the OGG decoder; Unity picks the
        /// decoder from it.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }
}
