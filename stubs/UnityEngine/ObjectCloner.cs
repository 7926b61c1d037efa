// Part of the Unity stand-in: Instantiate's copy. Like Unity's serializer, a script's public and
// [SerializeField] fields are copied (lists, arrays and [Serializable] classes deeply; references
// to objects inside the cloned hierarchy point at their clones); other fields keep the values
// the clone's constructor gave them. The engine stand-in's own components copy all their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const int MaxDepth = 8;

        internal static object NewInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            GameObject root = CreateShell(source, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            return root;
        }

        private static GameObject CreateShell(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed) continue;
                if (c is Transform && c.GetType() == typeof(Transform)) { map[c] = go.transform; continue; }
                var clone = (Component)NewInstance(c.GetType());
                go.AddComponentSilently(clone);
                map[c] = clone;
            }
            Transform t = source.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject child = CreateShell(t.GetChild(i).gameObject, map);
                child.transform.SetParentSilently(go.transform, false);
            }
            return go;
        }

        private static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        internal static void CopyFields(object source, object target, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (CloneValue(f.GetValue(source), f.FieldType, map, depth, engine, out object value))
                        f.SetValue(target, value);
                }
            }
        }

        /// <summary>False when the serializer would not keep the value (the clone keeps its own).</summary>
        private static bool CloneValue(object value, Type declared, Dictionary<object, object> map, int depth, bool engine, out object result)
        {
            result = value;
            // A null list, array or [Serializable] class field stays null in the clone. Unity's
            // serializer would give the clone an empty collection or a new instance instead.
            if (value == null || value is string || declared.IsPrimitive || declared.IsEnum) return true;
            if (value is Object o) { result = map.TryGetValue(o, out object mapped) ? mapped : o; return true; }
            Type type = value.GetType();
            // Every struct is copied whole here, private fields and all. That includes a struct
            // without [Serializable], which Unity would not serialize, leaving the clone its
            // constructor's value.
            if (type.IsValueType) return true;
            if (depth >= MaxDepth) return false;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (CloneValue(array.GetValue(i), element, map, depth + 1, engine, out object item)) copy.SetValue(item, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)value)
                    copy.Add(CloneValue(e, element, map, depth + 1, engine, out object item) ? item : null);
                result = copy;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type))
            {
                // The copy takes the value's runtime type, so a subclass instance stays a
                // subclass. Unity's serializer writes by the field's declared type and drops the
                // subclass part.
                object copy = NewInstance(type);
                CopyFields(value, copy, map, depth + 1);
                result = copy;
                return true;
            }
            return engine;
        }
    }
}
