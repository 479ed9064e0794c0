// Stand-in for Unity's UnityEngine.Camera and Ray (no renderer here): the camera's screen <-> world mapping is
// real arithmetic (orthographic or perspective) from its transform and the screen (or target texture) size.
using System;

namespace UnityEngine
{
    public struct Ray
    {
        Vector3 originField, directionField;

        public Ray(Vector3 origin, Vector3 direction) { originField = origin; directionField = direction.normalized; }

        public Vector3 origin => originField;
        public Vector3 direction => directionField;
    }

    public class Camera : Behaviour
    {
        float? aspectField;

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Unity's cameras draw in the order of their depth (a new camera's is 0); each clears the screen first
        // (Skybox, a new camera's clear flags), so the one drawn last shows what is on screen.
        public float depth { get; set; }

        /// <summary>The active cameras in their drawing order (by depth, then as made).</summary>
        public static Camera[] allCameras =>
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled), c => c.depth));

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        // Unity's defaults for a new camera (not settable here: the app never changes them).
        const float fieldOfView = 60f;
        const float nearClipPlane = 0.3f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => aspectField ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectField = value;
        }

        // Nothing is drawn here.
        public void Render() { }

        Vector3 CamPos => transform != null ? transform.position : Vector3.zero;
        Quaternion CamRot => transform != null ? transform.rotation : Quaternion.identity;

        static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n <= 0f) return Quaternion.identity;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        // Half the view's height at a distance along the view axis.
        float HalfHeight(float depth) =>
            orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        // position: x, y in pixels; z = distance from the camera along its view axis.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float vx = position.x / pixelWidth * 2f - 1f, vy = position.y / pixelHeight * 2f - 1f;
            float hh = HalfHeight(position.z);
            var local = new Vector3(vx * hh * aspect, vy * hh, position.z);
            return CamPos + CamRot * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Inverse(CamRot) * (position - CamPos);
            float hh = HalfHeight(local.z);
            if (hh == 0f) return new Vector3(pixelWidth / 2f, pixelHeight / 2f, local.z);
            float vx = local.x / (hh * aspect), vy = local.y / hh;
            return new Vector3((vx + 1f) / 2f * pixelWidth, (vy + 1f) / 2f * pixelHeight, local.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position) =>
            new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        public Ray ScreenPointToRay(Vector3 position)
        {
            var near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(near, CamRot * new Vector3(0f, 0f, 1f));
            return new Ray(near, near - CamPos);
        }
    }
}
