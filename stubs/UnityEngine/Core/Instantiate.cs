// Stand-in for Unity's Object.Instantiate (UnityEngine): hierarchy copy with references remapped; written for this plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public static Object Instantiate(Object original) => Clone(original, null, false);

        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, true);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, true);

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        private static Object Clone(Object original, Transform parent, bool hasParent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original is Component comp)
            {
                CloneHierarchy(comp.gameObject, parent, hasParent, map);
                return map[comp];
            }
            if (original is GameObject source) return CloneHierarchy(source, parent, hasParent, map);
            // Other objects, such as ScriptableObjects, get a shallow memberwise copy here, so
            // lists and nested objects are shared with the original, whereas Unity copies their
            // serialized data.
            var copy = (Object)original.MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.destroyed = false;
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, bool hasParent, Dictionary<Object, Object> map)
        {
            var root = CopyObject(source, map);
            root.m_Active = false;
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component oc) CopyFields(oc, (Component)pair.Value, map);
            var rt = root.transform;
            if (hasParent)
            {
                rt.AttachTo(parent);
            }
            else
            {
                rt.localPosition = source.transform.position;
                rt.localRotation = source.transform.rotation;
            }
            root.m_Active = source.activeSelf;
            root.SyncTree();
            return root;
        }

        private static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.m_Active = false;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = go.AddComponent(c.GetType());
            }
            foreach (Transform child in source.transform)
            {
                var copy = CopyObject(child.gameObject, map);
                copy.transform.AttachTo(go.transform);
            }
            go.m_Active = source.activeSelf;
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
            if (from is Transform) return;
            // Every instance field is copied here, private and non-serialized ones included,
            // except delegate fields. Unity copies only serialized fields and leaves the rest at
            // their defaults.
            foreach (var f in Fields(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            if (value is Array array && array.Rank == 1)
            {
                var clone = (Array)array.Clone();
                for (int i = 0; i < clone.Length; i++)
                    if (clone.GetValue(i) is Object e && map.TryGetValue(e, out var ce)) clone.SetValue(ce, i);
                return clone;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var clone = (IList)Activator.CreateInstance(value.GetType(), value);
                for (int i = 0; i < clone.Count; i++)
                    if (clone[i] is Object e && map.TryGetValue(e, out var ce)) clone[i] = ce;
                return clone;
            }
            // Any other value, including a plain class instance, is returned as is and so is
            // shared with the original, while Unity deep-copies serializable class fields.
            return value;
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && !IsBookkeeping(t); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f); // events aren't serialized
                return fieldCache[type] = list.ToArray();
            }
        }

        private static bool IsBookkeeping(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);
    }
}
