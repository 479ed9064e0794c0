// Stand-in for Unity's AssetBundle, AssetBundleManifest, Caching and Hash128 (no engine here): no
// bundle format can be read, so loads give no bundle and the bundle cache is always empty.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        AssetBundle() { }

        /// <summary>Bundles can't be read here: always null, as Unity gives for a file it can't load.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogWarning("Unable to open archive file: " + path + " (asset bundles are not supported here)");
            return null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));

        public bool Contains(string name) => false;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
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
