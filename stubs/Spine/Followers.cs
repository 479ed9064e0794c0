// Stand-in for spine-unity's BoundingBoxFollower and BoneFollower (no renderer or physics step
// here): a bounding-box follower finds its slot once it has a renderer and a slot name and gives its
// GameObject one PolygonCollider2D per bounding box of that slot, with the box's points; a bone
// follower keeps its settings.
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity
{
	public class BoundingBoxFollower : MonoBehaviour
	{
		public SkeletonRenderer skeletonRenderer;
		public string slotName;

		readonly Dictionary<string, PolygonCollider2D> colliders = new Dictionary<string, PolygonCollider2D>();

		public Slot Slot { get; private set; }

		// The collider of the box the slot shows in its setup pose (null if it shows none).
		public PolygonCollider2D CurrentCollider { get; private set; }

		void Start() { Initialize(false); }

		void LateUpdate()
		{
			if (Slot == null) Initialize(false);
		}

		public void Initialize(bool overwrite)
		{
			if (Slot != null && !overwrite) return;
			if (skeletonRenderer == null || string.IsNullOrEmpty(slotName)) return;
			var skeleton = skeletonRenderer.skeleton;
			if (skeleton == null) return;
			var slot = skeleton.FindSlot(slotName);
			if (slot == null) return;

			foreach (var c in colliders.Values) Destroy(c);
			colliders.Clear();
			CurrentCollider = null;
			int slotIndex = slot.data.index;
			foreach (var skin in skeleton.Data.Skins)
			{
				var names = new List<string>();
				skin.FindNamesForSlot(slotIndex, names);
				foreach (var n in names)
				{
					if (!(skin.GetAttachment(slotIndex, n) is BoundingBoxAttachment box) || colliders.ContainsKey(n)) continue;
					var col = gameObject.AddComponent<PolygonCollider2D>();
					col.isTrigger = true;
					var pts = new Vector2[box.vertices.Length / 2];
					for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2(box.vertices[i * 2], box.vertices[i * 2 + 1]);
					col.points = pts;
					colliders[n] = col;
				}
			}
			string shown = slot.data.attachmentName;
			foreach (var kv in colliders)
			{
				kv.Value.enabled = kv.Key == shown;
				if (kv.Key == shown) CurrentCollider = kv.Value;
			}
			Slot = slot;
		}
	}

	public class BoneFollower : MonoBehaviour
	{
		public SkeletonRenderer skeletonRenderer;
		public string boneName;
		public bool followZPosition = true;
		public bool followLocalScale;
		// A scale factor the app computes for the bone (a field of the app's copy of the plug-in).
		public float boneScaleCoeff = 1;
	}
}
