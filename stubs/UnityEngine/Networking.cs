// Stand-in for the Unity engine's web requests (a file by URL read into a sound clip), particle systems, joints and its scene management namespace.
using System;
using System.IO;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        /// <summary>
        /// Both arguments are ignored and only isPlaying is cleared. Unity stops the child systems
        /// when withChildren is true, and clears live particles under StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class Joint : Component { }

    public partial class Collider
    {
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
    }
}

namespace UnityEngine.Networking
{
    // A request: SendWebRequest reads the file the URL names at once; the handler makes its content.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; internal set; }
        public string error { get; internal set; }

        /// <summary>
        /// Reads the local file at the URL synchronously and returns an operation that is already
        /// done, with the result set. Unity sends the request in the background, and the operation
        /// completes on a later frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                downloadHandler.Receive(File.ReadAllBytes(new Uri(url).LocalPath), Path.GetFileNameWithoutExtension(url));
                result = Result.Success;
            }
            catch (IOException e) { result = Result.ConnectionError; error = e.Message; }
            catch (InvalidDataException e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Dispose does nothing here. Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(byte[] data, string name);
    }

    // Reads an Ogg Vorbis file: channels and rate from its first header, length from its last page; the clip is silent.
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed;
        public bool streamAudio;
        AudioClip clip;

        internal override void Receive(byte[] data, string name)
        {
            if (data.Length < 58 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S' || data[29] != 'v')
                throw new InvalidDataException("not an Ogg Vorbis file");
            int channels = data[39];
            int rate = BitConverter.ToInt32(data, 40);
            int last = data.Length - 4;
            while (last > 0 && !(data[last] == 'O' && data[last + 1] == 'g' && data[last + 2] == 'g' && data[last + 3] == 'S')) last--;
            long samples = BitConverter.ToInt64(data, last + 6);
            clip = AudioClip.Create(name, (int)Math.Max(0L, samples), channels, rate, streamAudio);
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored: the handler always parses the data as Ogg Vorbis. Unity passes the
        /// type to the handler to choose its decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
