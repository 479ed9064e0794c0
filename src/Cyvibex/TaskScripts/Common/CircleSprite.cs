/*
 * A component that adds textured child meshes beneath itself and controls a selection outline. The
 * circle and quad builders each create one child with an unlit transparent material and position
 * it in depth relative to the conturSel object. conturSel therefore has to be assigned before
 * either builder is called.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
	public class CircleSprite : MonoBehaviour
	{
		public GameObject conturSel;

		public GameObject conturObj;

		private Material cusMaterial;

		public bool isSelect;

		public void CreateTexture(float radius, Texture2D texIn, Vector2 pos, Vector3 rotAngle)
		{
			GameObject gameObject = new GameObject();
			gameObject.name = "circleTex";
			gameObject.transform.parent = base.gameObject.transform;
			gameObject.AddComponent<MeshFilter>();
			gameObject.AddComponent<MeshRenderer>();
			gameObject.transform.eulerAngles = rotAngle;
			// A zero position means "place at the outline". The child sits 10 units in front of
			// it, or 10 behind when rotated 180 degrees around y. Any other position sits 4 units
			// in front.
			if (pos == Vector2.zero)
			{
				if (rotAngle.y == 180f)
				{
					gameObject.transform.position = new Vector3(conturSel.transform.position.x, conturSel.transform.position.y, conturSel.transform.position.z + 10f);
				}
				else
				{
					gameObject.transform.position = new Vector3(conturSel.transform.position.x, conturSel.transform.position.y, conturSel.transform.position.z - 10f);
				}
			}
			else
			{
				gameObject.transform.position = new Vector3(pos.x, pos.y, conturSel.transform.position.z - 4f);
			}
			// A texture more than 2 pixels taller than it is wide is cut to a square before it is
			// mapped onto the circle.
			if (texIn.height > texIn.width + 2)
			{
				texIn = cutTexture(texIn);
			}
			// Every call creates a new material, and the field keeps only the latest one.
			cusMaterial = new Material(Shader.Find("Unlit/Transparent"));
			gameObject.GetComponent<MeshRenderer>().material = cusMaterial;
			gameObject.GetComponent<MeshFilter>().mesh = TaskUtils.BuildCircle(60, 0f, radius);
			gameObject.GetComponent<MeshRenderer>().material.mainTextureOffset = new Vector2(0.5f, 0.5f);
			gameObject.GetComponent<MeshRenderer>().material.mainTexture = texIn;
		}

		public void CreateTextureQuad(Vector2 Size, Texture2D texIn, Vector2 pos, float scale)
		{
			GameObject gameObject = new GameObject
			{
				name = "quadTex",
				transform = { parent = base.gameObject.transform }
			};
			gameObject.AddComponent<MeshFilter>();
			gameObject.AddComponent<MeshRenderer>();
			gameObject.transform.position = new Vector3(pos.x, pos.y, conturSel.transform.position.z - 4f);
			cusMaterial = new Material(Shader.Find("Unlit/Transparent"));
			gameObject.GetComponent<MeshRenderer>().material = cusMaterial;
			gameObject.GetComponent<MeshFilter>().mesh = TaskUtils.BuildQuad(Size.x * scale, Size.y * scale, TaskUtils.Anchor.MiddleCenter);
			gameObject.GetComponent<MeshRenderer>().material.mainTextureOffset = new Vector2(0f, 0f);
			gameObject.GetComponent<MeshRenderer>().material.mainTexture = texIn;
		}

		public void SetCounturPos(bool isOpposit)
		{
			Vector3 localPosition = conturObj.transform.localPosition;
			// Moves the outline 15 units in front of or behind this object in local depth.
			localPosition.z = (isOpposit ? 15 : (-15));
			conturObj.transform.localPosition = localPosition;
		}

		public void SelectEffect(bool enabled)
		{
			if (conturSel != null)
			{
				conturSel.GetComponent<MeshRenderer>().enabled = enabled;
			}
			// The flag is recorded even when no outline exists.
			isSelect = enabled;
		}

		/// <summary>
		/// Copies the bottom width-by-width block of pixels, starting at row 0. GetPixel needs the
		/// source texture to be readable.
		/// </summary>
		private Texture2D cutTexture(Texture2D inTex)
		{
			Texture2D texture2D = new Texture2D(inTex.width, inTex.width);
			for (int i = 0; i < texture2D.height; i++)
			{
				for (int j = 0; j < texture2D.width; j++)
				{
					texture2D.SetPixel(j, i, inTex.GetPixel(j, i));
				}
			}
			texture2D.Apply();
			return texture2D;
		}
	}
}
