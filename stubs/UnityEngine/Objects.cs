// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour. Only what the plugin and the other stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string m_objectName = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get => m_objectName;
            set => m_objectName = value;
        }

        private static bool IsNull(Object obj) => obj is null || obj.m_destroyed;

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && IsNull(this);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject clone = source.Clone(position, rotation);
            if (original is GameObject)
            {
                return clone as T;
            }

            return clone.m_components[source.m_components.IndexOf((Component)(Object)original)] as T;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            return Instantiate(original, source.transform.position, source.transform.rotation);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.s_objects.Where(o => o.m_live).SelectMany(o => o.m_components).OfType<T>().Where(c => !c.m_destroyed).ToArray();

        /// <summary>Destroys the object at the end of the frame that is t seconds away.</summary>
        public static void Destroy(Object obj, float t) => Engine.s_pendingDestroy.Add((obj, Time.time + t));

        /// <summary>
        /// Without a delay, this stub destroys at once and removes the components straight away,
        /// unlike Unity, whose Destroy waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList())
                {
                    Destroy(child.gameObject);
                }

                foreach (Component component in go.m_components.ToList())
                {
                    Destroy(component);
                }

                go.m_destroyed = true;
                Engine.s_objects.Remove(go);
                return;
            }

            if (obj is Component c)
            {
                if (c.gameObject.m_live)
                {
                    if (c is Behaviour { enabled: true })
                    {
                        Engine.Call(c, "OnDisable");
                    }

                    Engine.Call(c, "OnDestroy");
                }

                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
                return;
            }

            obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_isPrefab;
        private bool m_active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, false, components)
        {
        }

        private GameObject(string name, bool isPrefab, Type[] components)
        {
            this.name = name;
            m_isPrefab = isPrefab;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            if (!isPrefab)
            {
                Engine.s_objects.Add(this);
            }

            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        /// <summary>An asset: its components do not wake, and it is not part of the running world.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components) => new(name, true, components);

        public Transform transform { get; }

        /// <summary>
        /// Only an exact name on a live object matches here, unlike Unity, where a name with "/" is
        /// a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.s_objects.FirstOrDefault(o => o.m_live && o.name == name);

        public GameObject gameObject => this;

        /// <summary>
        /// Only this object's own state counts, not its parent's. A child of an inactive object
        /// stays live, unlike Unity's activeInHierarchy.
        /// </summary>
        internal bool m_live => !m_isPrefab && m_active && !m_destroyed;

        public void SetActive(bool value)
        {
            if (m_active == value)
            {
                return;
            }

            m_active = value;
            if (m_isPrefab)
            {
                return;
            }

            foreach (Component component in m_components.ToList())
            {
                if (value)
                {
                    Engine.Wake(component);
                }
                else if (component is Behaviour { enabled: true })
                {
                    Engine.Call(component, "OnDisable");
                }
            }
        }

        private Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (m_live)
            {
                Engine.Wake(component);
            }

            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.gameObject.TryGetComponent(out T found))
                {
                    return found;
                }
            }

            return default;
        }

        internal GameObject Clone(Vector3 position, Quaternion rotation)
        {
            // Unity appends "(Clone)" every time, so cloning a clone gives "(Clone)(Clone)". This
            // stub adds it only when the name doesn't already end with it. Only this one object is
            // copied, not its child transforms, unlike Unity, which copies the whole hierarchy.
            GameObject clone = new(name.EndsWith("(Clone)") ? name : name + "(Clone)", true, Type.EmptyTypes);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.m_active = m_active;
            var map = new Dictionary<object, object> { [this] = clone, [transform] = clone.transform };
            foreach (Component component in m_components.Skip(1))
            {
                map[component] = clone.Attach(component.GetType());
            }

            foreach (Component component in m_components.Skip(1))
            {
                Component copy = (Component)map[component];
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    // Every non-readonly field is copied, private and unserialized ones too,
                    // unlike Unity, which copies only serialized fields. References to the source
                    // object or its components are pointed at the copies, lists become new lists
                    // with the same items, and all else is shared as is.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly))
                    {
                        object value = field.GetValue(component);
                        field.SetValue(copy, value != null && map.TryGetValue(value, out object mapped) ? mapped : value is IList list ? Activator.CreateInstance(value.GetType(), list) : value);
                    }
                }
            }

            Engine.s_objects.Add(clone);
            clone.m_isPrefab = false;
            foreach (Component component in clone.m_components.Skip(1).Where(_ => clone.m_live).ToList())
            {
                Engine.Wake(component);
            }

            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored. Positions here are world values with no local offset, so
        /// unlike Unity, moving the parent never moves the child.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }

                m_enabled = value;
                if (gameObject != null && gameObject.m_live && m_awoken)
                {
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Engine.Schedule(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Schedule(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => Engine.s_invokes.RemoveAll(i => i.Target == this && i.Method == methodName);

        public void CancelInvoke() => Engine.s_invokes.RemoveAll(i => i.Target == this);

        public bool IsInvoking(string methodName) => Engine.s_invokes.Any(i => i.Target == this && i.Method == methodName);
    }

    public class Collider : Component
    {
    }

    public class Sprite : Object
    {
    }
}
