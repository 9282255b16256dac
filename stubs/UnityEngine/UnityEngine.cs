// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): plain objects, no rendering or sound.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> _objects = new List<Object>();

        public Object() { _objects.Add(this); }

        public virtual string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object => _objects.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name => gameObject.name;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is RectTransform rect)
            {
                // A RectTransform takes the place of the plain Transform
                var old = transform;
                (rect.parent, rect.position, rect.forward) = (old.parent, old.position, old.forward);
                (rect.localPosition, rect.localRotation, rect.localScale) = (old.localPosition, old.localRotation, old.localScale);
                _components.Remove(old);
                _objects.Remove(old);
            }
            _components.Add(component);
            if (component is Canvas) AddComponent<RectTransform>();
            return component;
        }
    }

    // Positions are world positions, set directly; the hierarchy only says what lies under what
    public class Transform : Component
    {
        public Transform parent { get; internal set; }
        /// <summary>
        /// Here forward is a plain field that nothing derives from or feeds into localRotation,
        /// unlike Unity, where forward follows the rotation.
        /// </summary>
        public Vector3 position, localPosition, localScale = Vector3.one, forward = Vector3.forward;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>
        /// Here worldPositionStays is ignored and neither position nor localPosition changes,
        /// unlike Unity, which recomputes them against the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) { parent = newParent; }

        public bool IsChildOf(Transform ancestor) => this == ancestor || (parent != null && parent.IsChildOf(ancestor));

        // The newest child of that name: a rebuilt one is found before the one it replaces
        public Transform Find(string childName) => _objects.OfType<Transform>().LastOrDefault(t => t.parent == this && t.name == childName);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public enum RenderMode { WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Here this returns the first Camera ever made, tagged or not and enabled or not, unlike
        /// Unity, which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public class Rigidbody : Component { }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Object
    {
        private readonly Color[,] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _pixels = new Color[width, height]; }

        public TextureWrapMode wrapMode { get; set; }

        public void SetPixel(int x, int y, Color color) { _pixels[x, y] = color; }
        /// <summary>
        /// An x or y outside the texture throws here, whereas Unity clamps or repeats it according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[x, y];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt(Dot(a - b, a - b));
        /// <summary>
        /// A zero vector becomes NaN here, whereas Unity sets a vector too small to normalize to
        /// zero.
        /// </summary>
        public void Normalize() { this = this * (1f / Mathf.Sqrt(Dot(this, this))); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Log(float f) => MathF.Log(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// When a equals b this divides by zero and gives 1, 0 or NaN, whereas Unity returns 0.
        /// </summary>
        public static float InverseLerp(float a, float b, float value) => Clamp01((value - a) / (b - a));
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
}
