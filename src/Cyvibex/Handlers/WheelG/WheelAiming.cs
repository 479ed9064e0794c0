using System;
using System.Collections;
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers.WheelG
{
	/// <summary>
	/// A selection wheel: a ring of points (texts, or given sprites) around the object's local y axis, the
	/// ring's x and z radii half the wheel size's x and z; the point facing the camera (-z) is the selected
	/// one. A drag turns it, a release snaps to the nearest point, a click on a point turns that point to
	/// the front. The list of items may be longer than the ring: a point passing the back takes the item
	/// that comes next in the turning direction, so the ring scrolls through the whole list.
	/// </summary>
	public class WheelAiming : CyvibexController
	{
		Vector3 size;
		bool isRingScale, isFadeBack, singleSelection, isTextPoints;
		float selectedScale = 1f;
		float angle;                  // degrees the ring is turned: item k faces the camera at k * step
		int slotCount, itemCount;
		string[] texts, images;
		Transform[] points;
		ISunText[] pointTexts;
		SunSprite[] pointImages, objs;
		bool[] clickHandled;
		Color textColor;
		SunSprite frame;
		Action<int> onSelectItem;
		int lastReported = -1;
		bool mouseDown;
		Vector3 lastMousePos;
		Tweener turnTw;

		public PointButton[] PointButtons { get; private set; }
		/// <summary>True while a press on the wheel has moved it.</summary>
		public bool IsWheelDrag { get; private set; }
		/// <summary>True while the wheel turns to a point by itself.</summary>
		public bool isAnimating { get; private set; }

		float Step => 360f / Mathf.Max(slotCount, 1);
		int FrontPos => Mathf.RoundToInt(angle / Step);
		int ItemIdx => itemCount > 0 ? Mod(FrontPos, itemCount) : -1;

		/// <summary>The index of the selected item; a text repeated in the list gives its first index.</summary>
		public int SelectedItemIndex => texts != null && ItemIdx >= 0 ? Array.IndexOf(texts, texts[ItemIdx]) : Mathf.Max(ItemIdx, 0);
		public string strSelected => texts != null && ItemIdx >= 0 ? texts[ItemIdx] : null;

		public Vector2 WheelFrameSize
		{
			get { return frame != null ? frame.Size : Vector2.zero; }
			set { if (frame != null) frame.Size = value; }
		}

		public void SubscribeOnSelectItem(Action<int> callback) { onSelectItem = callback; }

		/// <summary>
		/// A wheel under the parent turned by the euler angles. isWheelMesh draws the ring's drum with the meter
		/// material; wheelFrame names the frame sprite around the front; clickProt keeps clicks from going
		/// through the wheel's area.
		/// </summary>
		public static WheelAiming CreateNewInstance(string name, Transform parent, Vector3 size, Vector3 eulerAngles,
			bool isRingScale = false, bool isWheelMesh = false, Material matMeter = null, bool clickProt = true, string wheelFrame = null)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localEulerAngles = eulerAngles;
			var wheel = go.AddComponent<WheelAiming>();
			wheel.size = size;
			wheel.isRingScale = isRingScale;
			// The wheel's view rectangle: the drum's width along its axis, its diameter across.
			Vector3 axis = go.transform.localRotation * Vector3.up;
			Vector2 view = Mathf.Abs(axis.x) > Mathf.Abs(axis.y) ? new Vector2(size.y, size.x) : new Vector2(size.x, size.y);
			var box = go.AddComponent<BoxCollider>();
			// The drum's section through its axis: a press between the points starts a drag; the points of
			// the front half lie in front of it and take their own taps.
			box.size = new Vector3(size.x, size.y, 0f);
			if (isWheelMesh) wheel.CreateDrum(matMeter);
			if (!string.IsNullOrEmpty(wheelFrame))
			{
				wheel.frame = TaskUtils.CreateCustomPanel(go.transform, new Vector3(0f, 0f, -size.z / 2f - 1f), view, wheelFrame);
				wheel.frame.transform.rotation = parent != null ? parent.rotation : Quaternion.identity;
				wheel.frame.Collider3d.enabled = false; // drawn over the points: taps go through it to them and the drum
			}
			if (clickProt) ClickProtection2d.Set2DProtection(go.transform, view);
			return wheel;
		}

		/// <summary>A drum of 32 faces around the axis, size.y wide, the meter material repeating once a face.</summary>
		void CreateDrum(Material mat)
		{
			const int seg = 32;
			var verts = new Vector3[(seg + 1) * 2];
			var uv = new Vector2[verts.Length];
			var tris = new int[seg * 6];
			for (int i = 0; i <= seg; i++)
			{
				float a = i * Mathf.PI * 2f / seg;
				var p = new Vector3(Mathf.Sin(a) * size.x / 2f, 0f, -Mathf.Cos(a) * size.z / 2f);
				verts[i * 2] = p + Vector3.down * size.y / 2f;
				verts[i * 2 + 1] = p + Vector3.up * size.y / 2f;
				uv[i * 2] = new Vector2(i, 0f);
				uv[i * 2 + 1] = new Vector2(i, 1f);
				if (i == seg) break;
				int t = i * 6, v = i * 2;
				tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
				tris[t + 3] = v + 1; tris[t + 4] = v + 3; tris[t + 5] = v + 2;
			}
			var drum = new GameObject("Drum");
			drum.transform.SetParent(transform, false);
			drum.AddComponent<MeshFilter>().mesh = new Mesh { vertices = verts, uv = uv, triangles = tris };
			var mr = drum.AddComponent<MeshRenderer>();
			if (mat != null) mr.material = mat;
		}

		/// <summary>
		/// pointsCount text points showing the texts (flags of imagesNames, language codes, beside them when
		/// given). The selected point's text grows by selectedScale; singleSelection dims all other texts.
		/// </summary>
		public void CreatePointsW(int pointsCount, string[] pointsText, Color color, int fontSize, bool isBold,
			string[] imagesNames, float selectedScale = 1f, bool singleSelection = false)
		{
			texts = pointsText ?? new string[0];
			images = imagesNames;
			textColor = color;
			this.selectedScale = selectedScale;
			this.singleSelection = singleSelection;
			isTextPoints = true;
			CreateSlots(pointsCount, texts.Length, "point_");
			pointTexts = new ISunText[slotCount];
			pointImages = new SunSprite[slotCount];
			float chord = Mathf.PI * size.x / slotCount;
			for (int i = 0; i < slotCount; i++)
			{
				pointTexts[i] = UTextCreate.CreateUiTextGO(points[i].gameObject, "Text");
				pointTexts[i].Init(new Vector2(size.y, chord), fontSize, color, "");
				if (isBold) pointTexts[i].fontStyle = FontStyle.Bold;
				if (images != null)
					pointImages[i] = SunSprite.CreateSpriteFromTexture("Image", points[i], Vector2.one * chord * 0.6f, (Texture2D)null,
						false, false, 0f, 0f, TaskUtils.Anchor.MiddleRight);
				if (pointImages[i] != null) pointImages[i].transform.localPosition = new Vector3(-size.y / 2f, 0f, -1f);
			}
			Layout();
		}

		/// <summary>
		/// One point per given sprite (pointsCount of them), scaled by objScale, named namePrefix_index.
		/// isClickable turns a clicked point to the front; isRingScale shrinks and isFadeBack fades the points
		/// as they go back.
		/// </summary>
		public void CreatePointsObjW(int pointsCount, SunSprite[] sprites, float objScale, bool isClickable, string namePrefix,
			bool isRingScale, bool isFadeBack)
		{
			objs = sprites;
			this.isRingScale = isRingScale;
			this.isFadeBack = isFadeBack;
			CreateSlots(pointsCount, pointsCount, namePrefix + "_");
			for (int i = 0; i < slotCount; i++)
			{
				if (i >= objs.Length || objs[i] == null) continue;
				objs[i].transform.SetParent(points[i], false);
				objs[i].transform.localPosition = Vector3.zero;
				objs[i].transform.localScale = Vector3.one * objScale;
				if (!isClickable) continue;
				var box = points[i].gameObject.AddComponent<BoxCollider>();
				box.size = new Vector3(objs[i].Size.x * objScale, objs[i].Size.y * objScale, 1f);
			}
			if (!isClickable) PointButtons = new PointButton[0];
			Layout();
		}

		void CreateSlots(int count, int items, string prefix)
		{
			if (points != null) foreach (var p in points) if (p != null) Destroy(p.gameObject);
			slotCount = Mathf.Max(count, 1);
			itemCount = items;
			points = new Transform[slotCount];
			PointButtons = new PointButton[slotCount];
			clickHandled = new bool[slotCount];
			for (int i = 0; i < slotCount; i++)
			{
				var go = new GameObject(prefix + i);
				go.transform.SetParent(transform, false);
				points[i] = go.transform;
				PointButtons[i] = go.AddComponent<PointButton>();
				PointButtons[i].Id = i;
				if (isTextPoints) go.AddComponent<BoxCollider>().size = new Vector3(size.y, Mathf.PI * size.x / slotCount, 1f);
			}
		}

		/// <summary>Shows the first item with this text at the front at once.</summary>
		public void SetPoint(string text)
		{
			int idx = texts != null ? Array.IndexOf(texts, text) : -1;
			if (idx >= 0) SetToItemIdx(idx);
		}

		/// <summary>Shows the item at the front at once; a negative index keeps the wheel where it is.</summary>
		public void SetToItemIdx(int idx)
		{
			if (idx < 0 || itemCount == 0) return;
			KillTurn();
			angle = idx * Step;
			Layout();
		}

		/// <summary>Turns the wheel on by one point.</summary>
		public void NextPoint()
		{
			TurnTo(FrontPos + 1);
		}

		/// <summary>After a second, the hand drags across the wheel over and over, until stopped.</summary>
		public IEnumerator ShowHandHelper()
		{
			yield return new WaitForSeconds(1f);
			Vector3 pos = transform.position;
			Vector3 dir = (transform.rotation * Vector3.right).normalized * size.x * 0.25f;
			HandHelper.Instance.Show(pos + dir);
			HandHelper.Instance.AnimHelper(pos + dir, pos - dir, pos + dir, "move1(0.5);move2(1);pause(0.5);move3(0.5)", true);
		}

		void TurnTo(int pos)
		{
			KillTurn();
			isAnimating = true;
			turnTw = DOTween.To(() => angle, a => { angle = a; Layout(); }, pos * Step, 0.3f).SetEase(Ease.OutSine)
				.SetTarget(this).OnComplete(() => { isAnimating = false; turnTw = null; });
		}

		void KillTurn()
		{
			if (turnTw != null) turnTw.Kill();
			turnTw = null;
			isAnimating = false;
		}

		void Update()
		{
			if (points == null) return;
			// A press on the drum or on a point may start a drag.
			if (!mouseDown && Input.GetMouseButtonDown(0) && Camera.main != null
				&& Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit) && hit.transform.IsChildOf(transform))
			{
				KillTurn();
				mouseDown = true;
				IsWheelDrag = false;
				lastMousePos = Input.mousePosition;
			}
			if (mouseDown)
			{
				if (Input.GetMouseButton(0))
				{
					// The drag along the ring's front tangent (local x, on screen) turns it by the arc dragged.
					Vector3 delta = Input.mousePosition - lastMousePos;
					lastMousePos = Input.mousePosition;
					Vector3 t = (transform.rotation * Vector3.right);
					var axis = new Vector2(t.x, t.y).normalized;
					float units = (delta.x * axis.x + delta.y * axis.y) * (Screen.height > 0 ? ScreenHeight / Screen.height : 1f);
					// A drag is no tap: the pressed point forgets its press.
					if (Mathf.Abs(units) > 0f && !IsWheelDrag) { IsWheelDrag = true; foreach (var pb in PointButtons) pb?.ResetDown(); }
					angle -= units / Mathf.Max(size.x / 2f, 1f) * Mathf.Rad2Deg;
					Layout();
				}
				else
				{
					mouseDown = false;
					IsWheelDrag = false;
					TurnTo(FrontPos);
				}
			}
			else
			{
				// A click on a point turns it to the front; text points leave their click flag to the scene.
				for (int i = 0; i < PointButtons.Length; i++)
				{
					var pb = PointButtons[i];
					if (pb == null) continue;
					bool up = isTextPoints ? pb.IsUp : pb.IsUpCheckOnce;
					if (up && !clickHandled[i]) TurnTo(FrontPos + SlotDistance(i));
					clickHandled[i] = isTextPoints && up;
				}
			}
			if (!IsWheelDrag && !isAnimating && ItemIdx >= 0 && ItemIdx != lastReported)
			{
				lastReported = ItemIdx;
				if (onSelectItem != null) onSelectItem(SelectedItemIndex);
			}
		}

		/// <summary>How many points slot i is from the front one, from -slots/2 up to slots/2.</summary>
		int SlotDistance(int i)
		{
			int d = Mod(i - Mod(FrontPos, slotCount), slotCount);
			return d >= (slotCount + 1) / 2 ? d - slotCount : d;
		}

		void Layout()
		{
			if (points == null) return;
			Quaternion upright = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
			for (int i = 0; i < slotCount; i++)
			{
				int d = SlotDistance(i);
				int item = itemCount > 0 ? Mod(FrontPos + d, itemCount) : -1;
				float a = (i * Step - angle) * Mathf.Deg2Rad;
				float depth = (Mathf.Cos(a) + 1f) / 2f;    // 1 at the front, 0 at the back
				points[i].localPosition = new Vector3(Mathf.Sin(a) * size.x / 2f, 0f, -Mathf.Cos(a) * size.z / 2f);
				points[i].rotation = upright;
				float scale = isRingScale ? Mathf.Lerp(0.5f, 1f, depth) : 1f;
				bool front = d == 0;
				if (isTextPoints)
				{
					// A drum shows its front half only.
					points[i].gameObject.SetActive(Mathf.Cos(a) > 0f);
					pointTexts[i].text = item >= 0 ? texts[item] : "";
					var c = textColor;
					if (singleSelection && !front) c.a *= 0.5f;
					pointTexts[i].color = c;
					if (front) scale *= selectedScale;
					if (pointImages[i] != null && item >= 0 && item < images.Length)
						pointImages[i].SetTexture(TaskUtils.GetLangFlagTexture(images[item]));
				}
				else if (objs != null && i < objs.Length && objs[i] != null && isFadeBack)
					objs[i].Alpha = Mathf.Lerp(0.3f, 1f, depth);
				points[i].localScale = Vector3.one * scale;
			}
		}

		static int Mod(int a, int m) { return m <= 0 ? 0 : ((a % m) + m) % m; }

		void OnDestroy()
		{
			KillTurn();
		}
	}
}
