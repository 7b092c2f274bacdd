// Stand-in for the engine's (Unity's) web requests, for "file://" URLs only: the request reads the
// file; a missing file (or a link to one) is a network error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private readonly string path;
        internal byte[] data;

        internal UnityWebRequest(string url) { path = url.Substring("file://".Length); }

        public bool isDone { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get { return error != null; } }
        public bool isHttpError { get { return false; } }
        internal string fileName { get { return Path.GetFileName(path); } }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                error = "Cannot connect to destination host";
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { data = null; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) { return new UnityWebRequest(uri); }
    }

    public static class DownloadHandlerAssetBundle
    {
        /// <summary>
        /// The bundle the request read, named after its file; null for a file that is no bundle.
        /// </summary>
        public static AssetBundle GetContent(UnityWebRequest www) { return AssetBundle.Open(www.fileName, www.data); }
    }
}
