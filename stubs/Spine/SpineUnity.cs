// Stand-in for the spine-unity components and assets (namespace Spine.Unity): no renderer here.
// SkeletonDataAsset reads the skeleton JSON it is given, SkeletonRenderer builds a Skeleton from it,
// and SkeletonAnimation runs its AnimationState each frame (Update, scaled by timeScale), so
// animations, events and Complete follow the data the app built.
using System;
using Spine;
using UnityEngine;

namespace Spine.Unity
{
	public abstract class AtlasAssetBase : ScriptableObject
	{
	}

	public class SpineAtlasAsset : AtlasAssetBase
	{
		public string rawAtlasData;
		public Material[] materials;

		public static SpineAtlasAsset CreateRuntimeInstance(string atlasText, Material[] materials)
		{
			var asset = ScriptableObject.CreateInstance<SpineAtlasAsset>();
			asset.rawAtlasData = atlasText;
			asset.materials = materials;
			return asset;
		}
	}

	public class SkeletonDataAsset : ScriptableObject
	{
		public AtlasAssetBase[] atlasAssets = new AtlasAssetBase[0];
		public float scale = 0.01f;
		public string rawJsonData;
		public string[] fromAnimation = new string[0];
		public string[] toAnimation = new string[0];
		public float[] duration = new float[0];
		// Load notes the app adds to its own log.
		public string sLog = "";

		SkeletonData skeletonData;

		// Reads the JSON once; null (logged unless quiet) when there is none or it can't be read.
		public SkeletonData GetSkeletonData(bool quiet)
		{
			if (skeletonData != null) return skeletonData;
			if (string.IsNullOrEmpty(rawJsonData))
			{
				if (!quiet) Debug.LogError("SkeletonDataAsset '" + name + "': no skeleton JSON.");
				return null;
			}
			try
			{
				skeletonData = SkeletonJsonReader.Read(rawJsonData, scale);
				sLog += "SkeletonData read: " + skeletonData.Animations.Count + " animations\n";
			}
			catch (Exception e)
			{
				if (!quiet) Debug.LogError("SkeletonDataAsset '" + name + "': can't read the skeleton JSON: " + e.Message);
			}
			return skeletonData;
		}
	}

	public class SkeletonRenderer : MonoBehaviour
	{
		public SkeletonDataAsset skeletonDataAsset;
		public Skeleton skeleton;

		public bool valid => skeleton != null;

		public virtual void Initialize(bool overwrite)
		{
			if (valid && !overwrite) return;
			skeleton = null;
			var data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : null;
			if (data == null) return;
			skeleton = new Skeleton(data);
		}
	}

	public class SkeletonAnimation : SkeletonRenderer
	{
		public float timeScale = 1;
		// Whether setting AnimationName plays that animation looping.
		public bool loop;
		public Spine.AnimationState state;
		public Spine.AnimationState AnimationState => state;

		string animationName;

		public override void Initialize(bool overwrite)
		{
			if (valid && !overwrite) return;
			base.Initialize(overwrite);
			state = valid ? new Spine.AnimationState(skeleton.Data) : null;
			if (state != null && !string.IsNullOrEmpty(animationName)) state.SetAnimation(0, animationName, loop);
		}

		// The animation on track 0; setting it plays that one there (an empty name clears the track).
		public string AnimationName
		{
			get
			{
				var entry = state?.GetCurrent(0);
				return entry != null ? entry.Animation.Name : animationName;
			}
			set
			{
				animationName = value;
				if (state == null) return;
				if (string.IsNullOrEmpty(value)) state.ClearTrack(0);
				else state.SetAnimation(0, value, loop);
			}
		}

		void Update()
		{
			if (state != null) state.Update(Time.deltaTime * timeScale);
		}
	}
}
