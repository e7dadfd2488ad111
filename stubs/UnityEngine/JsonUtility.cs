// Stands in for Unity's JsonUtility, on Newtonsoft.Json with JsonUtility's rules: only fields (public ones and
// [SerializeField] ones) are read, names match case-sensitively, absent fields keep their defaults, and text
// that is not a JSON object throws ArgumentException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine;

public static class JsonUtility
{
    public static T FromJson<T>(string json)
    {
        try
        {
            var token = JToken.Parse(json);
            if (!(token is JObject)) throw new ArgumentException("JSON must represent an object type.");
            return (T)Read(token, typeof(T));
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is OverflowException)
        {
            throw new ArgumentException(e.Message, e);
        }
    }

    private static object Read(JToken token, Type type)
    {
        if (token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
        {
            var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (var item in (JArray)token) list.Add(Read(item, element));
            if (!type.IsArray) return list;
            var array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || !(token is JObject obj))
            return token.ToObject(type);
        var result = Activator.CreateInstance(type, true);
        // In this stub, nested class types are filled whether or not they carry [Serializable],
        // while Unity's JsonUtility serializes only [Serializable] custom types.
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && !field.IsInitOnly
                    && obj.TryGetValue(field.Name, StringComparison.Ordinal, out var value))
                    field.SetValue(result, Read(value, field.FieldType));
        return result;
    }
}
