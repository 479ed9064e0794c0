/*
 * Per-bundle record the manager shares across loading and lookup: location, cache keys, status
 * flags, loaded bundle and pending callbacks.
 */
using System;
using UnityEngine;

namespace AssetBundleUtils{
  public class AssetConfig
  {
    public string name;
    public string path;
    public uint crc;
    public Hash128 hash;
    public bool succeeded;
    public bool failed;
    public bool isLoaded;
    public float progress;
    public AssetBundle bundle;
    public Action<AssetBundle> onComplete;
    public Action onFailure;
  }
}
