// Stand-in for the Unity engine (UnityEngine.Networking UnityWebRequest, AssetBundle): web requests run on HttpClient
// (file:// URLs read the file); a request is done when its task is, observed from the main thread. Asset bundles are
// Unity's own format and are not read: a downloaded bundle holds no assets.
using System.Net.Http;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sending starts a task on HttpClient right away. The results reach the request only when
    /// isDone is read: Finish copies the code, error and headers into the request, hands the body
    /// to the download handler, and completes the async operation, all once. Until isDone is
    /// polled, the result, responseCode and handler data keep their initial values.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest != null && webRequest.isDone;
        internal void Poll() { if (isDone) Complete(); }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE", kHttpVerbCREATE = "CREATE";
        static readonly HttpClient s_Client = new HttpClient();

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        Task<(long code, byte[] body, string error, Result result, Dictionary<string, string> headers)> m_Task;
        UnityWebRequestAsyncOperation m_Op;
        bool m_Finished;
        Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>();

        public UnityWebRequest() { }
        public UnityWebRequest(string url) => this.url = url;
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        /// <summary>
        /// redirectLimit is stored but never passed to the client, so HttpClient's own redirect
        /// handling applies whatever value is set.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        /// <summary>
        /// Progress jumps from 0 to 1 when the request finishes, unlike Unity, which reports
        /// fractional progress during the transfer.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes { get; private set; }
        /// <summary>
        /// Reading isDone is what moves a finished task's result into the request and its handler,
        /// unlike Unity, where the engine updates the request by itself each frame.
        /// </summary>
        public bool isDone { get { Finish(); return m_Finished; } }
        public bool isModifiable => m_Task == null;

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>(m_ResponseHeaders);

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest PostWwwForm(string uri, string form)
            => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(form ?? "")) { contentType = "application/x-www-form-urlencoded" });
        public static UnityWebRequest Post(string uri, string postData, string contentType)
            => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData ?? ""));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its fields cannot be altered");
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Task = Run(url, method, uploadHandler?.data, uploadHandler?.contentType, new Dictionary<string, string>(m_Headers), timeout, m_Cancel.Token);
            return m_Op;
        }

        static async Task<(long, byte[], string, Result, Dictionary<string, string>)> Run(string url, string method, byte[] body, string contentType, Dictionary<string, string> headers, int timeoutSeconds, CancellationToken cancel)
        {
            try
            {
                if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = new Uri(url).LocalPath;
                    return File.Exists(path)
                        ? (200, await File.ReadAllBytesAsync(path, cancel), null, Result.Success, new Dictionary<string, string>())
                        : (0, Array.Empty<byte>(), "Cannot connect to destination host", Result.ConnectionError, new Dictionary<string, string>());
                }
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                // Content-Type set on the request is the body's header (it overrides the upload handler's, as in Unity)
                foreach (var kv in headers)
                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = kv.Value;
                    else msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                if (body != null)
                {
                    msg.Content = new ByteArrayContent(body);
                    if (!string.IsNullOrEmpty(contentType)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                using var response = await s_Client.SendAsync(msg, cts.Token);
                var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
                var rh = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
                int code = (int)response.StatusCode;
                return code >= 400
                    ? (code, bytes, $"HTTP/1.1 {code} {response.ReasonPhrase}", Result.ProtocolError, rh)
                    : (code, bytes, null, Result.Success, rh);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return (0, Array.Empty<byte>(), "Request aborted", Result.ConnectionError, new Dictionary<string, string>()); }
            catch (OperationCanceledException) { return (0, Array.Empty<byte>(), "Request timeout", Result.ConnectionError, new Dictionary<string, string>()); }
            catch (Exception e) { return (0, Array.Empty<byte>(), e.InnerException?.Message ?? e.Message, Result.ConnectionError, new Dictionary<string, string>()); }
        }

        void Finish()
        {
            if (m_Finished || m_Task == null || !m_Task.IsCompleted) return;
            m_Finished = true;
            var (code, body, err, res, headers) = m_Task.Result;
            responseCode = code; error = err; result = res; m_ResponseHeaders = headers;
            downloadedBytes = (ulong)body.Length;
            if (downloadHandler != null)
            {
                downloadHandler.Receive(body);
                downloadHandler.Complete(this);
            }
            m_Op?.Complete();
        }

        public void Abort() { m_Cancel.Cancel(); }
        public void Dispose()
        {
            m_Cancel.Cancel();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        protected byte[] m_Data = Array.Empty<byte>();
        public bool isDone { get; private set; }
        public string error { get; protected set; }
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText() => System.Text.Encoding.UTF8.GetString(GetData() ?? Array.Empty<byte>());
        protected virtual bool ReceiveData(byte[] data, int dataLength) { m_Data = data; return true; }
        protected virtual void CompleteContent() { }
        internal void Receive(byte[] body) => ReceiveData(body, body.Length);
        internal virtual void Complete(UnityWebRequest request) { isDone = true; CompleteContent(); }
        public virtual void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }
    public abstract class DownloadHandlerScript : DownloadHandler
    {
        protected DownloadHandlerScript() { }
        protected DownloadHandlerScript(byte[] preallocatedBuffer) { }
        protected override bool ReceiveData(byte[] data, int dataLength) => true;
    }
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        public DownloadHandlerFile(string path) => m_Path = path;
        public bool removeFileOnAbort { get; set; }
        /// <summary>
        /// The whole body is written in one call when the response arrives, rather than streamed to
        /// disk, and removeFileOnAbort is never read.
        /// </summary>
        protected override bool ReceiveData(byte[] data, int dataLength) { File.WriteAllBytes(m_Path, data); return true; }
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Url;
        AudioClip m_Clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Url = url; this.audioType = audioType; }
        public AudioType audioType { get; }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => m_Clip;
        internal override void Complete(UnityWebRequest request)
        {
            if (request.result == UnityWebRequest.Result.Success)
            {
                float length = 0f; var b = m_Data;
                if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
                {
                    int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bits = BitConverter.ToInt16(b, 34);
                    if (channels > 0 && rate > 0 && bits > 0) length = (b.Length - 44) / (float)(channels * rate * bits / 8);
                }
                // The clip holds no samples. Only its length comes from a RIFF header, as the
                // bytes after the 44-byte header divided by channels × rate × bits / 8; for
                // example, 2 channels at 44100 Hz and 16 bits give 176400 bytes a second, so
                // 1764044 bytes make 10 seconds.
                m_Clip = b.Length == 0 ? null : AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(m_Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(m_Url).LocalPath : m_Url), 0, 1, 44100, false, length);
            }
            base.Complete(request);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_Clip;
    }
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle m_Bundle;
        public DownloadHandlerAssetBundle(string url, uint crc) { }
        public AssetBundle assetBundle => m_Bundle;
        internal override void Complete(UnityWebRequest request)
        {
            if (request.result == UnityWebRequest.Result.Success) m_Bundle = new AssetBundle();
            base.Complete(request);
        }
        public static AssetBundle GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAssetBundle)?.m_Bundle;
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; contentType = "application/octet-stream"; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri, uint crc = 0)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
    }
    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// No texture is decoded: this uses a buffer handler instead of Unity's
        /// DownloadHandlerTexture, so callers get raw bytes and no Texture2D.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerBuffer(), null);
    }
}

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> m_Assets = new List<Object>();
        public bool isStreamedSceneAssetBundle => false;
        public AssetBundleRequest LoadAllAssetsAsync() => Done(m_Assets.ToArray());
        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => Done(m_Assets.OfType<T>().ToArray());
        public AssetBundleRequest LoadAllAssetsAsync(Type type) => Done(m_Assets.Where(type.IsInstanceOfType).ToArray());
        public Object[] LoadAllAssets() => m_Assets.ToArray();
        public T[] LoadAllAssets<T>() where T : Object => m_Assets.OfType<T>().ToArray();
        public T LoadAsset<T>(string name) where T : Object => m_Assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public string[] GetAllAssetNames() => m_Assets.Select(a => a.name).ToArray();
        public bool Contains(string name) => m_Assets.Any(a => a.name == name);
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (var a in m_Assets) Destroy(a); m_Assets.Clear(); Destroy(this); }
        public AsyncOperation UnloadAsync(bool unloadAllLoadedObjects) { Unload(unloadAllLoadedObjects); var op = new AsyncOperation(); op.Complete(); return op; }
        static AssetBundleRequest Done(Object[] assets) { var r = new AssetBundleRequest { allAssets = assets, asset = assets.FirstOrDefault() }; r.Complete(); return r; }
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileNameWithoutExtension(path) } : null;
        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle();
    }
    public class AssetBundleRequest : ResourceRequest
    {
        public Object[] allAssets { get; internal set; } = Array.Empty<Object>();
        public new Object asset { get => base.asset; internal set => base.asset = value; }
    }
}
