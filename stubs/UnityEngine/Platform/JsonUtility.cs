// Stand-in for the Unity engine: JsonUtility, following the engine's serialization rules on top of
// Newtonsoft.Json: public and [SerializeField] fields (no properties, no [NonSerialized], no readonly)
// of serializable types ([Serializable] classes and structs, primitives, strings, enums as numbers,
// arrays, List<T>, engine structs, Object references as {"instanceID":N}); a missing key keeps the
// field's initial value, unknown keys are ignored, null strings, lists and nested objects are written
// as empty ones; prettyPrint indents by 4 spaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            DateParseHandling = DateParseHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Culture = CultureInfo.InvariantCulture,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (!IsObjectType(obj.GetType())) return "{}";
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                UnityContractResolver.s_depth = 0;
                JsonSerializer.Create(s_settings).Serialize(w, obj);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            Type type = typeof(T);
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (!IsObjectType(type)) throw new ArgumentException("JSON must represent an object type.");
            if (string.IsNullOrWhiteSpace(json)) return default;
            object obj = Create(type);
            Populate(json, obj);
            return (T)obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Populate(json, objectToOverwrite);
        }

        static void Populate(string json, object target)
        {
            try { JsonConvert.PopulateObject(json, target, s_settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static bool IsObjectType(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t);

        /// <summary>A new instance made by the type's parameterless constructor, so field initializers run.</summary>
        internal static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
        }

        internal static bool IsSerializableType(Type t, bool element = false)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !element && IsSerializableType(t.GetGenericArguments()[0], true);
            if (t.IsAbstract || t.IsInterface || t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t)) return false;
            if ((t.Namespace ?? "").StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        static bool IsSerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false))
            && IsSerializableType(f.FieldType);

        sealed class UnityContractResolver : DefaultContractResolver
        {
            const int MaxDepth = 10;
            [ThreadStatic] internal static int s_depth;

            /// <summary>
            /// Newtonsoft asks for the contract of each value's runtime type, so a field declared
            /// as a base class that holds a derived instance is written with the derived class's
            /// fields too, while Unity writes only the fields of the declared type.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (typeof(Object).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly) break;
                    chain.Insert(0, t);
                }
                var members = new List<MemberInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerializedField(f)) members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var f = (FieldInfo)member;
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.PropertyName = f.Name;
                p.Readable = p.Writable = true;
                p.Ignored = false;
                p.ValueProvider = new FieldProvider(f);
                p.NullValueHandling = NullValueHandling.Ignore;
                p.ObjectCreationHandling = ObjectCreationHandling.Replace;
                Type t = f.FieldType;
                Type item = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : null;
                if (typeof(Object).IsAssignableFrom(t)) p.Converter = ObjectRefConverter.Instance;
                else if (item != null && typeof(Object).IsAssignableFrom(item)) p.ItemConverter = ObjectRefConverter.Instance;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                c.DefaultCreator = () => Create(objectType);
                c.DefaultCreatorNonPublic = false;
                c.OnSerializingCallbacks.Add((o, ctx) => s_depth++);
                c.OnSerializedCallbacks.Add((o, ctx) => s_depth--);
                return c;
            }

            sealed class FieldProvider : IValueProvider
            {
                static readonly object NullRef = new object();
                readonly FieldInfo _field;
                readonly bool _isRef;

                public FieldProvider(FieldInfo field) { _field = field; _isRef = typeof(Object).IsAssignableFrom(field.FieldType); }

                public void SetValue(object target, object value) { if (!_isRef) _field.SetValue(target, value); }

                public object GetValue(object target)
                {
                    object v = _field.GetValue(target);
                    if (v != null) return v;
                    Type t = _field.FieldType;
                    if (_isRef) return NullRef;
                    if (t == typeof(string)) return "";
                    if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                    if (t.IsGenericType) return Activator.CreateInstance(t);
                    return s_depth < MaxDepth ? Create(t) : null;
                }
            }
        }

        /// <summary>Object references are written as {"instanceID":N} and left as they are when read.</summary>
        sealed class ObjectRefConverter : JsonConverter
        {
            internal static readonly ObjectRefConverter Instance = new ObjectRefConverter();
            public override bool CanConvert(Type objectType) => true;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var obj = value as Object;
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(Object.IsNull(obj) ? 0 : obj.GetInstanceID());
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                reader.Skip();
                return null;
            }
        }
    }
}
