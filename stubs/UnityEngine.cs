// Stand-in for the Unity engine (UnityEngine), which does not run here. Only the members that src/
// and the example call: objects, components and the messages Unity sends them, the transform, mesh
// colliders, Resources (JSON assets beside the program), Debug and Application.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Objects are plain C# instances here. Each GameObject joins a static list and keeps its
    /// components in the order they were added. It sends Awake, OnEnable and OnDisable to them by
    /// reflection when a component is added or the object is switched on or off.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceID;

        private readonly int m_instanceID = ++s_nextInstanceID;

        public string name { get; set; }

        public int GetInstanceID()
        {
            return m_instanceID;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_allGameObjects = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_allGameObjects.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public Transform transform { get; }

        /// <summary>
        /// On an active object the new component gets Awake, then OnEnable, as in Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            if (activeSelf)
            {
                Enable(component);
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (value != activeSelf)
            {
                activeSelf = value;
                foreach (var component in m_components.ToArray())
                {
                    if (value)
                    {
                        Enable(component);
                    }
                    else
                    {
                        SendTo(component, "OnDisable");
                    }
                }
            }
        }

        /// <summary>
        /// A component that has no method of this name is skipped silently here. In Unity,
        /// SendMessage requires a receiver by default and logs an error when no component answers.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in m_components.ToArray())
            {
                SendTo(component, methodName);
            }
        }

        private static void Enable(Component component)
        {
            // Awake runs once, the first time the component's object is active.
            if (!component.m_awoken)
            {
                component.m_awoken = true;
                SendTo(component, "Awake");
            }

            SendTo(component, "OnEnable");
        }

        private static void SendTo(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// A position only: nothing here rotates or scales an object.
    /// </summary>
    public class Transform : Component
    {
        public Vector3 position;

        public Matrix4x4 localToWorldMatrix
        {
            get { return Matrix4x4.Translate(position); }
        }
    }

    public class Collider : Component
    {
        public PhysicMaterial material;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;

        public int[] triangles;

        public bool isReadable = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // Only the constructor runs here, unlike Unity, whose CreateInstance also sends the
            // new object Awake and OnEnable.
            return new T();
        }
    }

    public class PhysicMaterial : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
        }
    }

    /// <summary>
    /// Only the translation column (m03, m13, m23) is held, the rest being the identity, since the
    /// Transform here has a position only.
    /// </summary>
    public struct Matrix4x4
    {
        public float m03;
        public float m13;
        public float m23;

        public static Matrix4x4 Translate(Vector3 vector)
        {
            return new Matrix4x4 { m03 = vector.x, m13 = vector.y, m23 = vector.z };
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color green
        {
            get { return new Color(0f, 1f, 0f, 1f); }
        }

        public static Color red
        {
            get { return new Color(1f, 0f, 0f, 1f); }
        }

        public static Color magenta
        {
            get { return new Color(1f, 0f, 1f, 1f); }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }

    public struct RangeInt
    {
        public int start;
        public int length;

        public RangeInt(int start, int length)
        {
            this.start = start;
            this.length = length;
        }

        public int end
        {
            get { return start + length; }
        }
    }

    public struct LayerMask
    {
        private int m_Mask;

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            return new LayerMask { m_Mask = intVal };
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }

    /// <summary>
    /// Log and DrawLine print a line each, to the console.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
            Console.WriteLine($"DrawLine {start} -> {end} {color}");
        }
    }

    /// <summary>
    /// An asset is a JSON file of the object's fields under Resources/ beside the program; its file
    /// name is the asset's name.
    /// </summary>
    public static class Resources
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (!Directory.Exists(folder))
            {
                return new T[0];
            }

            return Directory.GetFiles(folder, "*.json").OrderBy(file => file, StringComparer.Ordinal).Select(file =>
            {
                var asset = (T)JsonSerializer.Deserialize(File.ReadAllText(file), typeof(T), s_options);
                asset.name = Path.GetFileNameWithoutExtension(file);
                return asset;
            }).ToArray();
        }
    }

    public static class Application
    {
        public static event Action quitting;

        /// <summary>
        /// Raises quitting. The process itself goes on, so a caller can still see what is left.
        /// </summary>
        public static void Quit()
        {
            quitting?.Invoke();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is ignored here, so AddComponent adds nothing more. Unity adds the
        /// required component as well when the object lacks it.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
        }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        /// <summary>
        /// The old name is ignored here, so Resources.LoadAll does not fill a field from a JSON
        /// value stored under that name. Unity loads serialized data saved under the old name into
        /// the field.
        /// </summary>
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>
    /// Nothing calls the profiler; the type only gives the namespace that src/ imports.
    /// </summary>
    public static class Profiler
    {
    }
}
