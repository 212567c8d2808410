// Stand-in for the Unity engine's core (UnityEngine), which these machines can't run: objects with
// components and a parent/child order, the MonoBehaviour calls (Awake when added, Update once a
// frame, OnDestroy when destroyed), the RectTransform layout on a fixed screen, textures decoded
// with StbImageSharp, the real-time clock and the small maths types. Engine is the frame loop that
// the engine itself runs; Object.Destroy is deferred to the end of the frame, as in Unity.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
  public class Object
  {
    bool destroyed;
    public string name { get; set; } = "";
    public static void Destroy(Object obj) { if (obj) Engine.pending.Add(obj); }
    internal virtual void DestroyNow() { destroyed = true; }
    static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    // A destroyed object compares equal to null and is false.
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => base.Equals(other);
    public override int GetHashCode() => base.GetHashCode();
  }

  // The engine's frame loop: the host calls RunFrame about 60 times a second.
  public static class Engine
  {
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static readonly List<Object> pending = new List<Object>();
    public static void RunFrame()
    {
      foreach (var b in behaviours.ToArray())
        if (b && b.gameObject.activeInHierarchy) b.Call("Update");
      EndFrame();
    }
    // Runs the deferred destroys, as the end of a frame does.
    public static void EndFrame()
    {
      var list = pending.ToArray(); pending.Clear();
      foreach (var o in list) if (o) o.DestroyNow();
    }
  }

  public sealed class GameObject : Object
  {
    readonly List<Component> components = new List<Component>();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public GameObject(string name, params Type[] types)
    {
      this.name = name;
      transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
      Attach(transform);
      foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }
    /// <summary>
    /// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable on the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) { activeSelf = value; }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
      var c = (Component)Activator.CreateInstance(type, true);
      Attach(c);
      // In this stub Awake runs at once even on an inactive object, whereas Unity delays it until
      // the object first becomes active.
      if (c is MonoBehaviour b) { Engine.behaviours.Add(b); b.Call("Awake"); }
      return c;
    }
    void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }
    internal void Remove(Component c) { components.Remove(c); }
    internal override void DestroyNow()
    {
      for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
      foreach (var c in components.ToArray()) c.DestroyNow();
      transform.SetParent(null, false);
      base.DestroyNow();
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    internal override void DestroyNow() { gameObject.Remove(this); base.DestroyNow(); }
  }

  public class MonoBehaviour : Component
  {
    internal void Call(string method)
    {
      for (var type = GetType(); type != null; type = type.BaseType)
      {
        var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        if (m == null) continue;
        // As in Unity, an exception in one behaviour is logged and the frame goes on.
        try { m.Invoke(this, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        return;
      }
    }
    internal override void DestroyNow() { Engine.behaviours.Remove(this); Call("OnDestroy"); base.DestroyNow(); }
  }

  public class Transform : Component
  {
    readonly List<Transform> children = new List<Transform>();
    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// worldPositionStays is ignored, since this stub keeps no positions to preserve.
    /// </summary>
    public void SetParent(Transform value, bool worldPositionStays)
    {
      parent?.children.Remove(this);
      parent = value;
      value?.children.Add(this);
    }
    public void SetAsLastSibling() { if (parent != null) { parent.children.Remove(this); parent.children.Add(this); } }
  }

  // The pivot is always the centre. rect is given on the screen: x and y are its lower left corner.
  public sealed class RectTransform : Transform
  {
    public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    public Vector2 offsetMin
    {
      get => anchoredPosition - sizeDelta * .5f;
      set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = (max + value) * .5f; }
    }
    public Vector2 offsetMax
    {
      get => anchoredPosition + sizeDelta * .5f;
      set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = (value + min) * .5f; }
    }
    public Rect rect
    {
      get
      {
        // The top one is the screen.
        if (!(parent is RectTransform r)) return new Rect(0, 0, Screen.width, Screen.height);
        var p = r.rect;
        float x0 = p.x + p.width * anchorMin.x + offsetMin.x, y0 = p.y + p.height * anchorMin.y + offsetMin.y;
        float x1 = p.x + p.width * anchorMax.x + offsetMax.x, y1 = p.y + p.height * anchorMax.y + offsetMax.y;
        return new Rect(x0, y0, x1 - x0, y1 - y0);
      }
    }
  }

  public static class Screen
  {
    /// <summary>
    /// The size is fixed at 1920x1080 in this stub, whereas Unity reports the real screen or window
    /// size.
    /// </summary>
    public static int width = 1920, height = 1080;
  }

  public sealed class CanvasGroup : Component
  {
    public float alpha { get; set; } = 1;
    public bool blocksRaycasts { get; set; } = true;
    public bool interactable { get; set; } = true;
  }

  public enum TextureFormat { RGBA32 }
  public enum TextureWrapMode { Clamp }

  public class Texture : Object
  {
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
  }

  public sealed class Texture2D : Texture
  {
    internal byte[] pixels;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
      this.width = width; this.height = height; pixels = new byte[width * height * 4];
    }
    internal void Load(ImageResult image) { width = image.Width; height = image.Height; pixels = image.Data; }
  }

  public static class ImageConversion
  {
    // Sizes the texture to the decoded PNG or JPEG; false, and the texture unchanged, on bytes it
    // can't decode.
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
      ImageResult image;
      try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
      catch (Exception) { return false; }
      if (image == null) return false;
      tex.Load(image);
      return true;
    }
  }

  public static class Time
  {
    static readonly DateTime started = Process.GetCurrentProcess().StartTime;
    public static float realtimeSinceStartup => (float)(DateTime.Now - started).TotalSeconds;
  }

  public static class Mathf
  {
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f;
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
  }

  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0, 0);
    public static Vector2 one => new Vector2(1, 1);
    public Vector2 normalized { get { float m = (float)Math.Sqrt(x * x + y * y); return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new Color(0, 0, 0);
    public static Color white => new Color(1, 1, 1);
  }

  public struct Rect
  {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }
}
