// Plain stand-in of the Unity engine's player loop, Time, object creation and destruction, and
// Instantiate; written from the mod's calls, not Unity's code. One frame is one fixed step:
// FixedUpdate, the plain physics step, Update, animation, LateUpdate, OnGUI, then pending
// destroys.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static int frameCount { get; internal set; }

        /// <summary>
        /// The step is fixed at 0.02 seconds here and cannot be set. Unity's Time.fixedDeltaTime
        /// also defaults to 0.02 but is settable.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;

        /// <summary>
        /// This always returns the fixed step. In Unity, deltaTime is the measured length of the
        /// last frame, and it equals fixedDeltaTime only when read inside FixedUpdate.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
    }

    internal static class Engine
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Component> Awake = new List<Component>();
        private static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Created(GameObject value)
        {
            Objects.Add(value);
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type node = type; node != null && node != typeof(MonoBehaviour); node = node.BaseType)
            {
                found = node.GetMethod(name, Members, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, name)] = found;
            return found;
        }

        internal static void Send(Component component, string name)
        {
            MethodInfo method = Message(component.GetType(), name);
            if (method == null) return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException error)
            {
                System.Console.WriteLine("[Engine] " + name + " of " + component + " threw: " + error.InnerException);
            }
        }

        internal static void Wake(Component component)
        {
            if (component.awake || component.destroyed) return;
            component.awake = true;
            Awake.Add(component);
            if (component is MonoBehaviour) Send(component, "Awake");
        }

        internal static void Wake(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (Component component in root.components.ToArray()) Wake(component);
            foreach (Transform child in root.transform.children.ToArray()) Wake(child.gameObject);
        }

        /// <summary>
        /// Only Awake, FixedUpdate, Update, LateUpdate, OnGUI and OnDestroy are ever sent in this
        /// stub. Unity also sends Start before a script's first Update, and sends OnEnable and
        /// OnDisable; none of these run here.
        /// </summary>
        internal static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime;
            Broadcast("FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            Broadcast("Update");
            foreach (Animator animator in Live<Animator>()) if (animator.enabled) animator.Animate();
            Broadcast("LateUpdate");
            GUI.Begin();
            // OnGUI is sent once per frame here. Unity calls it at least twice per frame, once for
            // a layout pass and once for a repaint, and again for each input event.
            Broadcast("OnGUI");
            foreach (Object value in Pending.ToArray()) DestroyNow(value);
            Pending.Clear();
            Input.EndFrame();
        }

        private static void Broadcast(string name)
        {
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>()) if (behaviour.enabled) Send(behaviour, name);
        }

        internal static IEnumerable<T> Live<T>() where T : Component
        {
            foreach (Component component in Awake.ToArray()) if (component is T found && !found.destroyed && found.gameObject.activeInHierarchy) yield return found;
        }

        internal static void DestroyLater(Object value)
        {
            if (!Object.Dead(value)) Pending.Add(value);
        }

        internal static void DestroyNow(Object value)
        {
            if (Object.Dead(value)) return;
            if (value is GameObject root)
            {
                List<GameObject> tree = new List<GameObject>();
                Gather(root, tree);
                foreach (GameObject node in tree) foreach (Component component in node.components.ToArray()) Ending(component);
                if (root.transform.parentTransform != null) root.transform.parentTransform.children.Remove(root.transform);
                foreach (GameObject node in tree)
                {
                    foreach (Component component in node.components) Gone(component);
                    node.destroyed = true;
                    Objects.Remove(node);
                }
            }
            else if (value is Transform transform)
            {
                DestroyNow(transform.gameObject);
            }
            else if (value is Component component)
            {
                Ending(component);
                component.gameObject.components.Remove(component);
                Gone(component);
            }
            else
            {
                value.destroyed = true;
            }
        }

        private static void Gather(GameObject node, List<GameObject> tree)
        {
            tree.Add(node);
            foreach (Transform child in node.transform.children) Gather(child.gameObject, tree);
        }

        private static void Ending(Component component)
        {
            if (component.awake && component is MonoBehaviour && !component.destroyed) Send(component, "OnDestroy");
        }

        private static void Gone(Component component)
        {
            component.destroyed = true;
            Awake.Remove(component);
        }

        internal static void Reset()
        {
            foreach (GameObject value in Objects.ToArray()) if (value.transform.parent == null) DestroyNow(value);
            Objects.Clear();
            Awake.Clear();
            Pending.Clear();
            Input.Reset();
            Physics.Reset();
            GUI.Begin();
        }

        // Instantiate: engine components keep all their state, scripts their public and
        // [SerializeField] fields; references into the original point into the copy.
        internal static T Clone<T>(T original, Transform parent, Matrix4x4? pose) where T : Object
        {
            GameObject source = original is Component part ? part.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Only game objects and components can be instantiated.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Copy(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) Fields(from, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (pose.HasValue)
            {
                copy.transform.position = pose.Value.MultiplyPoint3x4(Vector3.zero);
                copy.transform.rotation = pose.Value.rotation;
            }
            Wake(copy);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                Component made = (Component)Activator.CreateInstance(component.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject branch = Copy(child.gameObject, map);
                branch.transform.parentTransform = copy.transform;
                copy.transform.children.Add(branch.transform);
            }
            return copy;
        }

        private static void Fields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Engine).Assembly && type.Namespace == "UnityEngine";
                foreach (FieldInfo field in type.GetFields(Members))
                {
                    if ((field.Attributes & FieldAttributes.NotSerialized) != 0 || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (!engine && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object reference) return map.TryGetValue(reference, out Object copy) ? copy : value;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is System.Collections.IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                System.Collections.IList copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Any other value is copied as the same reference, so a script's public Dictionary,
            // HashSet or plain class field in the clone points at the original's object. Unity
            // does not copy types it cannot serialize, such as Dictionary, so they keep their
            // initial value. Unity also gives fields of a [Serializable] class type their own
            // copy.
            return value;
        }
    }
}
