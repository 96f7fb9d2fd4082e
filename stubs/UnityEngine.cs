// Stand-in for the Unity engine: a plain tree of objects and components; it draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        bool destroyed;
        public static implicit operator bool(Object o) => o is not null&&!o.destroyed;
        internal static void Run(Object o,string method) => o.GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(o,BindingFlags.DoNotWrapExceptions,null,null,null);
        public static void DestroyImmediate(Object o)
        {
            o.destroyed=true;
            if(o is not GameObject go) return;
            foreach(var c in go.GetComponentsInChildren<Component>(true)){if(c is MonoBehaviour)Run(c,"OnDestroy");c.destroyed=c.gameObject.destroyed=true;}
            go.transform.SetParent(null,false);
        }
        /// <summary>
        /// Stands in for Instantiate, but keeps the name without a (Clone) suffix and runs no
        /// Awake. It copies components shallowly, so reference fields such as item data stay shared
        /// with the original, where Unity copies serialized ones.
        /// </summary>
        internal static GameObject Clone(GameObject original,Transform parent)
        {
            var copy=new GameObject(original.name);copy.transform.SetParent(parent,false);
            foreach(var c in original.components.Skip(1)){var clone=(Component)c.MemberwiseClone();clone.gameObject=copy;copy.components.Add(clone);}
            foreach(var child in original.transform.children) Clone(child.gameObject,copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components=new();
        public Transform transform { get; }
        public GameObject(string name){this.name=name;transform=new Transform{gameObject=this};components.Add(transform);}
        public T AddComponent<T>() where T:Component,new(){var c=new T{gameObject=this,name=name};components.Add(c);Run(c,"Awake");return c;}
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().Concat(transform.children.SelectMany(c=>c.gameObject.GetComponentsInChildren<T>(true))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children=new();
        Transform parent;
        public Vector3 localPosition;
        public void SetParent(Transform parent,bool worldPositionStays){this.parent?.children.Remove(this);this.parent=parent;parent?.children.Add(this);}
        /// <summary>
        /// Matches direct children by name only, while Unity's Find also takes a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c=>c.gameObject.name==name);
    }

    public class MonoBehaviour : Component { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public Material sharedMaterial; public Rendering.ShadowCastingMode shadowCastingMode; public bool receiveShadows; }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices,normals; public Vector2[] uv; public int[] triangles;
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string,Texture2D> textures;
        internal Material(params string[] properties){textures=properties.ToDictionary(p=>p,p=>(Texture2D)null);}
        public Material(Material source){textures=new(source.textures);}
        public bool HasProperty(string name) => textures.ContainsKey(name);
        public void SetTexture(string name,Texture2D value) => textures[name]=value;
        /// <summary>
        /// A name the material lacks throws here, while Unity returns null.
        /// </summary>
        public Texture2D GetTexture(string name) => textures[name];
    }

    public sealed class Texture2D : Object
    {
        internal Color32[] pixels;
        public TextureWrapMode wrapMode; public FilterMode filterMode; public int anisoLevel;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width,int height,TextureFormat format,bool mipChain,bool linear){this.width=width;this.height=height;}
        public Color32[] GetPixels32() => pixels;
        public void SetPixels32(Color32[] colors) => pixels=colors;
        public void Apply(bool updateMipmaps,bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture,byte[] data,bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try{image=StbImageSharp.ImageResult.FromMemory(data,StbImageSharp.ColorComponents.RedGreenBlueAlpha);}catch(Exception){return false;}
            texture.width=image.Width;texture.height=image.Height;
            // Rows stay in the file's top-down order, while Unity stores them from the bottom row
            // up.
            texture.pixels=image.Data.Chunk(4).Select(p=>new Color32(p[0],p[1],p[2],p[3])).ToArray();
            return true;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; }=Environment.GetCommandLineArgs().Contains("-nographics")?Rendering.GraphicsDeviceType.Null:Rendering.GraphicsDeviceType.Vulkan;
    }

    public record struct Color32(byte r,byte g,byte b,byte a);
    public record struct Vector2(float x,float y);
    public record struct Vector3(float x,float y,float z);
    public record struct Keyframe(float time,float value);
    public sealed record AnimationCurve(params Keyframe[] keys);
    public static class Mathf { public static float Lerp(float a,float b,float t) => a+(b-a)*Math.Clamp(t,0f,1f); }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On }
    public enum GraphicsDeviceType { Null, Vulkan }
}
