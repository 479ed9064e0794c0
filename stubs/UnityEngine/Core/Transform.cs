// Stand-in for Unity's UnityEngine.Transform and RectTransform (no engine here): a real parent/child hierarchy
// with local position/rotation/scale composed through the parents.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		static readonly List<Transform> roots = new List<Transform>();
		internal static void ClearRoots() => roots.Clear();

		Transform parentField;
		readonly List<Transform> children = new List<Transform>();
		Vector3 localPos = Vector3.zero;
		Quaternion localRot = Quaternion.identity;
		Vector3 localScl = Vector3.one;

		internal void AttachAsRoot() { if (!gameObjectField.isAsset) roots.Add(this); }
		internal Transform[] ChildrenSnapshot() => children.ToArray();

		// ---- local values ----
		public Vector3 localPosition { get => localPos; set => localPos = value; }
		public Quaternion localRotation { get => localRot; set => localRot = value; }
		public Vector3 localScale { get => localScl; set => localScl = value; }
		public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

		// ---- world values ----
		public Vector3 position
		{
			get => parentField == null ? localPos : parentField.TransformPoint(localPos);
			set => localPos = parentField == null ? value : parentField.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => parentField == null ? localRot : parentField.rotation * localRot;
			set => localRot = parentField == null ? value : Inv(parentField.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		/// <summary>
		/// Multiplies the scales axis by axis and leaves rotation out, while Unity's lossyScale
		/// takes the parents' rotations into account, so under a rotated parent with non-uniform
		/// scale the world size kept by SetParent differs from Unity's.
		/// </summary>
		Vector3 lossyScale => parentField == null ? localScl : Mul(parentField.lossyScale, localScl);

		public Vector3 TransformPoint(Vector3 p)
		{
			var v = localPos + localRot * Mul(localScl, p);
			return parentField == null ? v : parentField.TransformPoint(v);
		}
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			var v = parentField == null ? p : parentField.InverseTransformPoint(p);
			return Div(Inv(localRot) * (v - localPos), localScl);
		}

		static Quaternion Inv(Quaternion q) { float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return n == 0 ? q : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
		static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

		public void Rotate(float x, float y, float z) => localRot = localRot * Quaternion.Euler(x, y, z);

		// ---- hierarchy ----
		public Transform parent { get => parentField; set => SetParent(value, true); }
		public int childCount => children.Count;
		public Transform GetChild(int index)
		{
			if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
			return children[index];
		}
		public bool IsChildOf(Transform p)
		{
			for (var t = this; t != null; t = t.parentField) if (t == p) return true;
			return false;
		}

		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (ReferenceEquals(p, null) == false && p.destroyed) p = null;
			if (p == parentField) return;
			if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set the parent of '" + name + "' to one of its children."); return; }
			Vector3 wp = default, ws = default; Quaternion wr = default;
			if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
			Unlink();
			parentField = p;
			if (p != null) p.children.Add(this);
			else if (!gameObjectField.isAsset) roots.Add(this);
			if (worldPositionStays)
			{
				position = wp; rotation = wr;
				localScl = p == null ? ws : Div(ws, p.lossyScale);
			}
			gameObjectField.SyncTree();
		}

		void Unlink()
		{
			if (parentField != null) parentField.children.Remove(this);
			else roots.Remove(this);
			parentField = null;
		}

		internal void DetachForDestroy() => Unlink();

		public Transform Find(string n)
		{
			if (n == null) return null;
			var t = this;
			foreach (var part in n.Split('/'))
			{
				if (part.Length == 0) continue;
				Transform found = null;
				foreach (var c in t.children) if (c.name == part) { found = c; break; }
				if (found == null) return null;
				t = found;
			}
			return t;
		}

		List<Transform> Siblings => parentField != null ? parentField.children : roots;
		void SetSiblingIndex(int index)
		{
			var s = Siblings;
			s.Remove(this);
			s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
		}
		public void SetAsFirstSibling() => SetSiblingIndex(0);

		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		// ---- used by GameObject ----
		internal virtual void CopyLocalFrom(Transform src)
		{
			localPos = src.localPos; localRot = src.localRot; localScl = src.localScl;
		}

		// Takes the place of another transform of the same object (AddComponent<RectTransform>).
		internal void TakeOver(Transform old)
		{
			CopyLocalFrom(old);
			parentField = old.parentField;
			var s = old.Siblings;
			int i = s.IndexOf(old);
			if (i >= 0) s[i] = this;
			children.AddRange(old.children);
			foreach (var c in children) c.parentField = this;
			old.children.Clear();
			old.parentField = null;
		}
	}

	public class RectTransform : Transform
	{
		Vector2 anchorMinField = new Vector2(0.5f, 0.5f), anchorMaxField = new Vector2(0.5f, 0.5f), pivotField = new Vector2(0.5f, 0.5f);
		Vector2 size = new Vector2(100f, 100f);

		// The point of the parent rect (in its local space) that anchoredPosition is measured from.
		Vector2 AnchorReference()
		{
			if (!(parent is RectTransform p)) return Vector2.zero;
			var pr = p.rect;
			float ax = anchorMinField.x + (anchorMaxField.x - anchorMinField.x) * pivotField.x;
			float ay = anchorMinField.y + (anchorMaxField.y - anchorMinField.y) * pivotField.y;
			return new Vector2(pr.x + ax * pr.width, pr.y + ay * pr.height);
		}
		Vector2 ParentSize() => parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

		public Vector2 anchoredPosition
		{
			get { var r = AnchorReference(); var lp = localPosition; return new Vector2(lp.x - r.x, lp.y - r.y); }
			set { var r = AnchorReference(); localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
		}
		public Vector2 sizeDelta { get => size; set => size = value; }
		public Vector2 anchorMin { get => anchorMinField; set { var a = anchoredPosition; anchorMinField = value; anchoredPosition = a; } }
		public Vector2 anchorMax { get => anchorMaxField; set { var a = anchoredPosition; anchorMaxField = value; anchoredPosition = a; } }
		public Vector2 pivot { get => pivotField; set { var a = anchoredPosition; pivotField = value; anchoredPosition = a; } }

		public Rect rect
		{
			get
			{
				var ps = ParentSize();
				float w = (anchorMaxField.x - anchorMinField.x) * ps.x + size.x;
				float h = (anchorMaxField.y - anchorMinField.y) * ps.y + size.y;
				return new Rect(-pivotField.x * w, -pivotField.y * h, w, h);
			}
		}

		internal override void CopyLocalFrom(Transform src)
		{
			base.CopyLocalFrom(src);
			if (src is RectTransform r) { anchorMinField = r.anchorMinField; anchorMaxField = r.anchorMaxField; pivotField = r.pivotField; size = r.size; }
		}
	}
}
