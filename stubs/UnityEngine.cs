// Stand-in for Unity, the engine of Risk of Rain 2: objects, components and assets, with no rendering or animation
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

        /// <summary>
        /// Copies only the names and the child hierarchy, with no components; Unity clones every
        /// component and adds (Clone) to the root's name.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var instance = new GameObject(original.name);
            foreach (Transform child in original.transform)
            {
                Instantiate(child.gameObject, instance.transform);
            }
            instance.transform.SetParent(parent);
            return instance;
        }

        /// <summary>
        /// Takes effect at once and detaches the object, whereas Unity destroys it at the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            (obj as GameObject)?.transform.SetParent(null);
        }

        internal static void SendMessage(object target, string methodName) => target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Start runs right away here; Unity calls it later, before the component's first
            // Update.
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
        }
    }

    public enum WrapMode
    {
        ClampForever
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
        }

        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z)
        {
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> boneChains = new();
        private readonly Dictionary<string, Object> assets = new();

        /// <summary>
        /// Reads text lines, each an asset name followed by a space-separated bone chain, in place
        /// of Unity's binary bundle format.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                bundle.boneChains[line.Split(' ')[0]] = line.Split(' ').Skip(1).ToArray();
            }
            return bundle;
        }

        // A prefab is a root named after its file, holding the bone chain that its line names
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.ContainsKey(name) && boneChains.TryGetValue(name, out var boneChain))
            {
                var fileName = Path.GetFileNameWithoutExtension(name.Replace('\\', '/'));
                var asset = assets[name] = typeof(T) == typeof(GameObject) ? new GameObject(fileName) : (Object)System.Activator.CreateInstance(typeof(T));
                asset.name = fileName;
                var parent = (asset as GameObject)?.transform;
                foreach (var boneName in boneChain)
                {
                    var bone = new GameObject(boneName).transform;
                    bone.SetParent(parent);
                    parent = bone;
                }
            }
            return assets.TryGetValue(name, out var loaded) ? loaded as T : null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new();

        /// <summary>
        /// Makes an empty asset named after the key on its first request, rather than loading it
        /// from a catalog.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.ContainsKey(key))
            {
                assets[key] = new T { name = key.ToString() };
            }
            return new AsyncOperationHandle<T> { Result = (T)assets[key] };
        }
    }

    public class AsyncOperationHandle<T>
    {
        public T Result;

        public T WaitForCompletion() => Result;
    }
}
