// Stand-in for FishNet (networking): notices changed [SyncVar] fields once a frame and calls their OnChange.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Keeps the last seen values of one behaviour's SyncVar fields.
    /// </summary>
    internal sealed class SyncVarTracker
    {
        private sealed class Entry
        {
            public FieldInfo Field;
            public MethodInfo OnChange;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, Entry[]> _entriesByType = new Dictionary<Type, Entry[]>();

        private readonly NetworkBehaviour _behaviour;
        private readonly Entry[] _entries;
        private readonly object[] _values;

        private SyncVarTracker(NetworkBehaviour behaviour, Entry[] entries)
        {
            _behaviour = behaviour;
            _entries = entries;
            _values = new object[entries.Length];
            for (int i = 0; i < entries.Length; i++)
                _values[i] = entries[i].Field.GetValue(behaviour);
        }

        /// <summary>
        /// A tracker for the behaviour, or null when it has no SyncVars.
        /// </summary>
        internal static SyncVarTracker Create(NetworkBehaviour behaviour)
        {
            Entry[] entries = EntriesOf(behaviour.GetType());
            return entries.Length == 0 ? null : new SyncVarTracker(behaviour, entries);
        }

        /// <summary>
        /// Calls OnChange (old, new, true) on the server, then (old, new, false) on the client, for each changed field.
        /// </summary>
        internal void Check()
        {
            if (_behaviour == null)
                return;
            for (int i = 0; i < _entries.Length; i++)
            {
                object current = _entries[i].Field.GetValue(_behaviour);
                if (Equals(current, _values[i]))
                    continue;
                object previous = _values[i];
                _values[i] = current;
                MethodInfo onChange = _entries[i].OnChange;
                if (onChange == null)
                    continue;
                if (_behaviour.IsServer)
                    Invoke(onChange, previous, current, true);
                if (_behaviour.IsClient)
                    Invoke(onChange, previous, current, false);
            }
        }

        private void Invoke(MethodInfo method, object previous, object current, bool asServer)
        {
            try
            {
                method.Invoke(_behaviour, new object[] { previous, current, asServer });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"[SyncVar] {method.Name}: {e.InnerException}");
            }
        }

        private static Entry[] EntriesOf(Type type)
        {
            if (_entriesByType.TryGetValue(type, out Entry[] cached))
                return cached;
            List<Entry> entries = new List<Entry>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Flags))
                {
                    SyncVarAttribute attribute = field.GetCustomAttribute<SyncVarAttribute>();
                    if (attribute == null)
                        continue;
                    entries.Add(new Entry { Field = field, OnChange = FindOnChange(type, attribute.OnChange, field.FieldType) });
                }
            }
            Entry[] result = entries.ToArray();
            _entriesByType[type] = result;
            return result;
        }

        private static MethodInfo FindOnChange(Type type, string name, Type valueType)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(Flags))
                {
                    if (method.Name != name)
                        continue;
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 3 && p[0].ParameterType == valueType && p[1].ParameterType == valueType && p[2].ParameterType == typeof(bool))
                        return method;
                }
            }
            // A missing or mismatched OnChange method only logs an error here, and the field is
            // still tracked without a callback. FishNet's code generation instead reports this as
            // an error when the project is built.
            Debug.LogError($"[SyncVar] {type.Name}: no OnChange method {name}({valueType.Name}, {valueType.Name}, bool).");
            return null;
        }
    }
}
