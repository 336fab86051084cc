// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, time,
// physics queries, text, and the frame loop that the stand-in game drives. Not Unity itself:
// nothing is rendered and the only physics is the sphere sweep below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }
    public enum TextAnchor { LowerCenter = 7 }
    public enum TextAlignment { Center = 1 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        // The first component of type T on a live, active object.
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        {
            return GameObject.all.Where(go => includeInactive || go.activeSelf)
                                 .SelectMany(go => go.components).OfType<T>().FirstOrDefault();
        }

        // Destroys at once, not at the end of the frame; OnDestroy runs first.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                GameObject.all.Remove(go);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                EngineLoop.Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        // Adds the component and runs its Awake.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // A TextMesh brings its MeshRenderer, as its RequireComponent does in Unity.
            if (c is TextMesh) AddComponent<MeshRenderer>();
            EngineLoop.Send(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => activeSelf = value;

        // A unit cube with a BoxCollider, on the Default layer.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    // Children follow their parent's position; rotation is each transform's own.
    public class Transform : Component
    {
        private Transform parentTransform;
        private Vector3 localPosition;

        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        // Keeps the world position, as SetParent does by default.
        public Transform parent
        {
            get => parentTransform;
            set { Vector3 p = position; parentTransform = value; position = p; }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
    }

    public class Collider : Component { }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    // An axis-aligned unit cube scaled by the transform's localScale.
    public class BoxCollider : Collider { }

    public static class Physics
    {
        // Sweeps the sphere against the BoxColliders on the mask's layers, as a ray against each
        // box grown by the radius. A box that the sphere starts inside is not hit, as in Unity.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (var go in GameObject.all)
            {
                if (!go.activeSelf || (layerMask & (1 << go.layer)) == 0 || go.GetComponent<BoxCollider>() == null)
                    continue;
                Vector3 half = go.transform.localScale * 0.5f + Vector3.one * radius;
                Vector3 from = origin - go.transform.position;
                float near = 0f, far = maxDistance;
                bool inside = true;
                for (int i = 0; i < 3; i++)
                {
                    inside &= Math.Abs(from[i]) < half[i];
                    float t1 = (-half[i] - from[i]) / direction[i], t2 = (half[i] - from[i]) / direction[i];
                    // A zero direction gives infinities, or NaN on a face, which leave the slab as it is.
                    if (float.IsNaN(t1) || float.IsNaN(t2)) continue;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (inside || near > far || (found && near >= hitInfo.distance)) continue;
                hitInfo.distance = near;
                found = true;
            }
            return found;
        }
    }

    public class Material : Object { }

    public class Font : Object
    {
        public Material material { get; } = new Material();
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    // Keeps what is set on it; nothing is drawn.
    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }

    public static class Resources
    {
        // A blank placeholder stands in for the engine's built-in resource.
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    // The stand-in game's frame loop.
    public static class EngineLoop
    {
        // The numbered controls of the last GUI pass.
        public static IReadOnlyList<string> Controls => GUILayout.drawn;

        // Control n of the window acts in the next frame's GUI pass; a slider or a grid takes value.
        public static void Click(int n, float value)
        {
            GUILayout.click = n;
            GUILayout.clickValue = value;
        }

        // Sets Time, calls Update on every behaviour of an active object, then LateUpdate,
        // then OnGUI.
        public static void Frame(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            SendAll("Update");
            SendAll("LateUpdate");
            GUILayout.BeginPass();
            SendAll("OnGUI");
            GUILayout.click = 0;
        }

        public static void Quit() => SendAll("OnApplicationQuit");

        private static void SendAll(string message)
        {
            foreach (var go in GameObject.all.ToArray())
                foreach (var c in go.components.ToArray())
                    if (go.activeSelf && !c.destroyed && c is Behaviour) Send(c, message);
        }

        // Unity's message methods are private and may sit on a base class.
        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }
}
