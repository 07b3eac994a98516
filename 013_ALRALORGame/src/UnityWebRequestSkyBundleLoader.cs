/*
 * Fetches sky asset bundles with UnityWebRequest from a "Skies" folder under a root, and keeps
 * each loaded bundle in a dictionary keyed by file name until it is released. Load returns an
 * operation that the caller polls with Update until Status leaves Pending. On success the bundle
 * passes into the loader's dictionary, and the caller can then take the material, objects text and
 * speed content, each once. Prefetch requests the same URL but throws the bytes away. Release and
 * ReleaseAll unload bundles with unloadAllObjects set to true, which destroys any material that
 * was already taken from them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ALRALOR.Game
{
    /// <summary>
    /// Unity AssetBundle/UnityWebRequest адаптер порта <see cref="ISkyBundleLoader"/>.
    /// Конверт неба грузится из <c>&lt;root&gt;/Skies/&lt;file&gt;</c>. Бандл обязан
    /// нести материал неба; опционально он несёт текст <c>.objects</c>, текст
    /// <c>.speed</c> и текстуры. <c>Release</c> выгружает бандл файла, а
    /// <c>ReleaseAll</c> выгружает все загруженные бандлы.
    /// </summary>
    public sealed class UnityWebRequestSkyBundleLoader : ISkyBundleLoader
    {
        private readonly string root;
        /// <summary>
        /// Holds only bundles whose operation succeeded and has passed ownership over. Release and
        /// ReleaseAll remove entries from it.
        /// </summary>
        private readonly Dictionary<string, AssetBundle> loaded =
            new Dictionary<string, AssetBundle>();

        public UnityWebRequestSkyBundleLoader(string streamingAssetsRoot)
        {
            // A null root becomes empty, so BuildUrl then yields a path that starts with
            // "/Skies/".
            root = streamingAssetsRoot ?? string.Empty;
        }

        /// <summary>URL конверта без запроса (тесты/диагностика).</summary>
        public string UrlFor(string fileName)
        {
            return BuildUrl(root, fileName);
        }

        public static string BuildUrl(string streamingRoot, string fileName)
        {
            // Backslashes become slashes and leading slashes are trimmed. Example: root "root/"
            // and file "\night.sky" give "root/Skies/night.sky".
            string relative = (fileName ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return (streamingRoot ?? string.Empty).TrimEnd('/', '\\') + "/Skies/" + relative;
        }

        public ISkyLoadOperation Load(string fileName)
        {
            // Any bundle still held under this file name is unloaded, and its material with it,
            // before the new download starts.
            Release(fileName, null);
            return new UnityWebRequestSkyBundleLoader.BundleOperation(this, fileName, UrlFor(fileName));
        }

        public ISkyLoadOperation Prefetch(string fileName)
        {
            return new UnityWebRequestSkyBundleLoader.PrefetchOperation(UrlFor(fileName));
        }

        /// <summary>
        /// Does nothing for a file name that is not in the dictionary. For a known name the entry
        /// is removed first and the bundle is then unloaded.
        /// </summary>
        public void Release(string fileName, Material material)
        {
            AssetBundle bundle;
            if (!loaded.TryGetValue(fileName, out bundle))
            {
                return;
            }

            loaded.Remove(fileName);
            // unloadAllObjects: материал уходит вместе с бандлом.
            if (bundle != null)
            {
                bundle.Unload(true);
            }
        }

        public void ReleaseAll()
        {
            // The values are copied before Clear, so unloading runs over the copy while the
            // dictionary is already empty.
            List<AssetBundle> snapshot = new List<AssetBundle>(loaded.Values);
            loaded.Clear();
            foreach (AssetBundle bundle in snapshot)
            {
                if (bundle != null)
                {
                    bundle.Unload(true);
                }
            }
        }

        /// <summary>
        /// Загрузка бандла неба: материал, тексты <c>.objects</c>/<c>.speed</c>
        /// (TextAsset) и текстуры.
        /// </summary>
        private sealed class BundleOperation : ISkyLoadOperation
        {
            private readonly UnityWebRequestSkyBundleLoader owner;
            private readonly string fileName;
            /// <summary>
            /// Set to null once the download is consumed. Update then skips the download phase and
            /// only polls assetsRequest.
            /// </summary>
            private UnityWebRequest request;
            private AssetBundle bundle;
            private AssetBundleRequest assetsRequest;
            private UnityEngine.Material material;
            private string objectsText;
            private string speedText;
            /// <summary>
            /// Makes TakeBraraRoContent answer once. Later calls return null even when the first
            /// one found no speed text.
            /// </summary>
            private bool speedTaken;
            private readonly List<UnityEngine.Texture> textures = new List<UnityEngine.Texture>();

            public SkyLoadStatus Status { get; private set; }

            public string Error { get; private set; } = string.Empty;

            public BundleOperation(UnityWebRequestSkyBundleLoader owner, string fileName, string url)
            {
                this.owner = owner;
                this.fileName = fileName;
                request = UnityWebRequestAssetBundle.GetAssetBundle(url);
                request.SendWebRequest();
            }

            /// <summary>
            /// Runs in two phases on successive calls. The first waits for the download and starts
            /// loading every asset, and the second sorts the loaded assets. Once Status leaves
            /// Pending, further calls do nothing.
            /// </summary>
            public void Update()
            {
                if (Status != SkyLoadStatus.Pending)
                {
                    return;
                }

                if (request != null)
                {
                    if (!request.isDone)
                    {
                        return;
                    }

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Fail(request.error);
                        return;
                    }

                    // A download that succeeds but yields no bundle is still treated as a failure.
                    bundle = DownloadHandlerAssetBundle.GetContent(request);
                    DisposeRequest();
                    if (bundle == null)
                    {
                        Fail("asset bundle is empty");
                        return;
                    }

                    assetsRequest = bundle.LoadAllAssetsAsync();
                }

                if (assetsRequest == null || !assetsRequest.isDone)
                {
                    return;
                }

                // The first material, the first TextAsset whose name ends in ".objects" and the
                // first ending in ".speed" are kept. Every texture is kept. A second material or
                // any other text is ignored.
                foreach (UnityEngine.Object loadedAsset in assetsRequest.allAssets)
                {
                    UnityEngine.Material candidate = loadedAsset as UnityEngine.Material;
                    if (candidate != null && material == null)
                    {
                        material = candidate;
                    }
                    else if (loadedAsset is TextAsset text
                        && objectsText == null
                        && text.name.EndsWith(".objects", StringComparison.Ordinal))
                    {
                        objectsText = text.text;
                    }
                    else if (loadedAsset is TextAsset textCaps
                        && speedText == null
                        && textCaps.name.EndsWith(".speed", StringComparison.Ordinal))
                    {
                        speedText = textCaps.text;
                    }
                    else if (loadedAsset is UnityEngine.Texture texture)
                    {
                        textures.Add(texture);
                    }
                }

                // A bundle with no material fails, and Fail unloads it because ownership has not
                // passed to the loader yet.
                if (material == null)
                {
                    Fail("sky material not found in asset bundle");
                    return;
                }

                owner.loaded[fileName] = bundle;
                // With the field cleared, a later Abort or Fail cannot unload the bundle that the
                // loader now holds.
                bundle = null; // владение передано owner (Release выгрузит)
                assetsRequest = null;
                Status = SkyLoadStatus.Succeeded;
            }

            /// <summary>
            /// Returns the material only on the first call after success, and null on every call
            /// after that.
            /// </summary>
            public UnityEngine.Material TakeMaterial()
            {
                if (Status != SkyLoadStatus.Succeeded)
                {
                    return null;
                }

                UnityEngine.Material take = material;
                material = null;
                return take;
            }

            public string TakeObjectsText()
            {
                if (Status != SkyLoadStatus.Succeeded)
                {
                    return null;
                }

                string take = objectsText;
                objectsText = null; // владение передано вызывающему
                return take;
            }

            public BraraRoBundleContent TakeBraraRoContent()
            {
                if (Status != SkyLoadStatus.Succeeded || speedTaken)
                {
                    return null;
                }

                speedTaken = true;
                if (speedText == null)
                {
                    return null; // бандл без speed-текста — контракт «ничего»
                }

                // The textures collected in Update go out with the speed text, and the list is
                // cleared so they are handed over only once.
                BraraRoBundleContent content = new BraraRoBundleContent(speedText, textures.ToArray());
                speedText = null; // владение передано через content
                textures.Clear();
                return content;
            }

            /// <summary>
            /// On an operation that already succeeded, Status stays Succeeded and the loader keeps
            /// its bundle. Only references not yet taken are dropped.
            /// </summary>
            public void Abort()
            {
                if (request != null)
                {
                    request.Abort();
                }

                DisposeRequest();
                DropBundle();
                if (Status == SkyLoadStatus.Pending)
                {
                    Status = SkyLoadStatus.Failed;
                    Error = "aborted";
                }
            }

            private void Fail(string reason)
            {
                // An empty or null reason is replaced by "load failed", so a failed operation
                // always has a non-empty Error.
                Error = string.IsNullOrEmpty(reason) ? "load failed" : reason;
                Status = SkyLoadStatus.Failed;
                DisposeRequest();
                DropBundle();
            }

            private void DisposeRequest()
            {
                if (request != null)
                {
                    request.Dispose();
                    request = null;
                }
            }

            /// <summary>
            /// Unloads only a bundle this operation still owns. It also clears everything collected
            /// so far, so the Take methods have nothing left to return.
            /// </summary>
            private void DropBundle()
            {
                assetsRequest = null;
                material = null;
                objectsText = null;
                speedText = null;
                textures.Clear();
                if (bundle != null)
                {
                    bundle.Unload(true);
                    bundle = null;
                }
            }
        }

        /// <summary>
        /// Прогрев: качает конверт тем же URL, что и Load, отбрасывая байты; бандл
        /// в память не загружается.
        /// </summary>
        private sealed class PrefetchOperation : ISkyLoadOperation
        {
            private UnityWebRequest request;

            public SkyLoadStatus Status { get; private set; }

            public string Error { get; private set; } = string.Empty;

            public PrefetchOperation(string url)
            {
                // Uses a plain GET rather than the asset bundle request, so no AssetBundle is
                // created from the bytes.
                request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
                request.downloadHandler = new UnityWebRequestSkyBundleLoader.DiscardDownloadHandler();
                request.SendWebRequest();
            }

            public void Update()
            {
                if (Status != SkyLoadStatus.Pending || request == null || !request.isDone)
                {
                    return;
                }

                bool success = request.result == UnityWebRequest.Result.Success;
                // A failure with no error text from the request reports "prefetch failed" instead.
                Error = success ? string.Empty : (request.error ?? "prefetch failed");
                Status = success ? SkyLoadStatus.Succeeded : SkyLoadStatus.Failed;
                request.Dispose();
                request = null;
            }

            /// <summary>
            /// A prefetch carries no content, so each Take method returns null whatever the Status
            /// is.
            /// </summary>
            public UnityEngine.Material TakeMaterial()
            {
                return null;
            }

            public string TakeObjectsText()
            {
                return null;
            }

            public BraraRoBundleContent TakeBraraRoContent()
            {
                return null;
            }

            public void Abort()
            {
                if (request != null)
                {
                    request.Abort();
                    request.Dispose();
                    request = null;
                }

                if (Status == SkyLoadStatus.Pending)
                {
                    Status = SkyLoadStatus.Failed;
                    Error = "aborted";
                }
            }
        }

        /// <summary>
        /// Обработчик загрузки без копирования: принятые байты отбрасываются.
        /// </summary>
        private sealed class DiscardDownloadHandler : DownloadHandlerScript
        {
            /// <summary>
            /// Returning true tells Unity to keep receiving. Each chunk is ignored, so no
            /// downloaded bytes are kept.
            /// </summary>
            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                return true;
            }
        }
    }
}
