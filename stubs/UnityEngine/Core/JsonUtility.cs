// Stand-in for UnityEngine (Unity engine): JsonUtility on top of Newtonsoft.Json with Unity's field rules.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// JSON of plain objects: fields only (public and [SerializeField]); objects made without a constructor.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Serializes instance fields that are public or marked SerializeField and not
        /// NonSerialized, base class fields first. Unlike Unity, this stub does not skip readonly
        /// fields or require [Serializable] on nested classes.
        /// </summary>
        private sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                List<Type> chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    chain.Insert(0, t);
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null))
                            members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (!objectType.IsAbstract && !objectType.IsInterface)
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        /// <summary>Object to JSON ("" for null).</summary>
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null)
                return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }

        /// <summary>JSON to a new object.</summary>
        public static T FromJson<T>(string json)
        {
            // Unlike Unity, which throws for types derived from UnityEngine.Object, this stub has
            // no such check.
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
