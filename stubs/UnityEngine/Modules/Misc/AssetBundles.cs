// Stand-in for Unity's AssetBundle, AssetBundleManifest, Caching and Hash128 (no engine here): a bundle file is a
// zip archive of assets in the Resources placeholder format (a .prefab lists its GameObject's components, a text
// file is a TextAsset; see Resources), named in the archive's order; a file that is no such archive gives no
// bundle. The bundle cache is always empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<(string name, byte[] data)> assets = new List<(string, byte[])>();

        AssetBundle() { }

        /// <summary>The bundle in the file, or null (as Unity gives) for a file that is no bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    using var s = e.Open();
                    var data = new MemoryStream();
                    s.CopyTo(data);
                    bundle.assets.Add((e.FullName, data.ToArray()));
                }
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Unable to open archive file: " + path);
                return null;
            }
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));

        public bool Contains(string name) => Find(name).data != null;

        /// <summary>The asset by its path or name: a prefab as a GameObject, a text file as a TextAsset; else null.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            var (path, data) = Find(name);
            if (data == null) return null;
            if (typeof(T) == typeof(GameObject) && path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                return Resources.Prefab(Path.GetFileNameWithoutExtension(path), Encoding.UTF8.GetString(data).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) as T;
            return typeof(T) == typeof(TextAsset) && !path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) ? new TextAsset(data) { name = Path.GetFileNameWithoutExtension(path) } as T : null;
        }

        (string path, byte[] data) Find(string name) => assets.FirstOrDefault(a =>
            string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(a.name), name, StringComparison.OrdinalIgnoreCase));

        public string[] GetAllAssetNames() => assets.Select(a => a.name.ToLowerInvariant()).ToArray();
        public void Unload(bool unloadAllLoadedObjects) { DestroyImmediate(this); }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) : base(true) { assetBundle = bundle; }
        public AssetBundle assetBundle { get; }
        public int priority { get; set; }
    }

    public class AssetBundleManifest : Object
    {
        AssetBundleManifest() { }
        public string[] GetAllAssetBundles() => new string[0];
    }

    /// <summary>The bundle cache: nothing is ever cached here.</summary>
    public static class Caching
    {
        public static bool ClearCache() => true;
        public static bool ClearAllCachedVersions(string assetBundleName) => true;
        public static bool ClearCachedVersion(string assetBundleName, Hash128 hash) => true;
        public static void GetCachedVersions(string assetBundleName, List<Hash128> outCachedVersions) { outCachedVersions?.Clear(); }
        public static bool IsVersionCached(string url, Hash128 hash) => false;
    }

    /// <summary>A 128-bit hash kept as 32 hex digits.</summary>
    public struct Hash128 : IEquatable<Hash128>
    {
        readonly ulong hi, lo;

        Hash128(ulong hi, ulong lo) { this.hi = hi; this.lo = lo; }

        public static Hash128 Parse(string hashString)
        {
            string s = (hashString ?? "").Trim();
            if (s.Length > 32) s = s.Substring(0, 32);
            s = s.PadRight(32, '0');
            ulong.TryParse(s.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h);
            ulong.TryParse(s.Substring(16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong l);
            return new Hash128(h, l);
        }

        public override string ToString() => hi.ToString("x16") + lo.ToString("x16");
        public bool Equals(Hash128 other) => hi == other.hi && lo == other.lo;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => (hi ^ lo).GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }
}
