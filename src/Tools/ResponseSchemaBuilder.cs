/*
 * Turns a class's [Property]-marked properties into a JSON-schema-style object with type,
 * properties, required and additionalProperties. Each key is the JsonPropertyName value when
 * present, else the CLR name. GetTypeName maps CLR types to schema type names; array properties
 * get an items schema, and object-typed properties recurse into their own marked properties. Every
 * listed property is marked required, at the top level and in nested objects alike.
 */
using Peach.Ai.Chat.Sdk.Attributes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using Peach.Ai.Chat.Sdk.Tools.Models;

namespace Peach.Ai.Chat.Sdk.Tools
{
    /// <summary>
    /// Builds a parameter schema object (properties/required/additionalProperties) from a
    /// response class's [Property] attributes, suitable for sending alongside a message
    /// as a castTo schema.
    /// </summary>
    public static class ResponseSchemaBuilder
    {
        public static ParameterCollection Build<T>() where T : class
        {
            return BuildForType(typeof(T));
        }

        internal static ParameterCollection BuildForType(Type type)
        {
            // GetProperties with no flags returns public instance properties only; unmarked ones
            // are left out of the schema.
            var properties = type.GetProperties().Where(x => x.GetCustomAttribute<PropertyAttribute>() != null).ToArray();
            if (properties.Length == 0)
            {
                throw new NotSupportedException($"{type.Name} needs at least one [Property] to build a response schema.");
            }

            var parameters = new ParameterCollection { ["type"] = "object" };
            var props = new ParameterCollection();
            var required = new List<object>();
            foreach (var info in properties)
            {
                // e.g. [JsonPropertyName("city")] on City gives the key "city" in both properties
                // and required.
                var jsonName = info.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? info.Name;
                props[jsonName] = GetInputProperty(info);
                required.Add(jsonName);
            }

            parameters["properties"] = props;
            parameters["required"] = required;
            // Strict providers reject a schema that doesn't pin this shut.
            parameters["additionalProperties"] = false;

            return parameters;
        }

        private static ParameterCollection GetInputProperty(PropertyInfo propertyInfo)
        {
            var inputProperty = new ParameterCollection();
            var customAtt = propertyInfo.GetCustomAttribute<PropertyAttribute>();
            if (customAtt != null)
            {
                if (!string.IsNullOrEmpty(customAtt.Description))
                {
                    inputProperty["description"] = customAtt.Description;
                }

                // Both callers pass only [Property]-marked properties, so "type" is always set
                // before it is read below.
                inputProperty["type"] = GetTypeName(propertyInfo.PropertyType);
                if (customAtt.Enums is { Length: > 0 })
                {
                    inputProperty["enum"] = customAtt.Enums;
                }
            }

            Type currentPropertyType = propertyInfo.PropertyType;
            if (inputProperty["type"].ToString() == "array")
            {
                // Uses the array element type, else the first generic argument, e.g. List<Item>
                // gives Item.
                currentPropertyType = propertyInfo.PropertyType.GetElementType() ?? propertyInfo.PropertyType.GetGenericArguments()[0];
            }

            if (currentPropertyType != null)
            {
                if (inputProperty["type"].ToString() == "array")
                {
                    string eleType = GetTypeName(currentPropertyType);
                    var items = new ParameterCollection { ["type"] = eleType };
                    // An element of the declaring type itself, e.g. Node[] Children on Node, keeps
                    // a bare items {type: object} with no nested properties.
                    if (eleType == "object" && currentPropertyType != propertyInfo.DeclaringType)
                    {
                        AddNestedSchema(items, currentPropertyType);
                    }
                    inputProperty["items"] = items;
                }
                else
                {
                    string propTypeName = GetTypeName(currentPropertyType);
                    // Same self-reference check as for arrays: a Node property on Node stays a
                    // bare object.
                    if (propTypeName == "object" && currentPropertyType != propertyInfo.DeclaringType)
                    {
                        AddNestedSchema(inputProperty, currentPropertyType);
                    }
                }
            }

            return inputProperty;
        }

        // Nested objects are pinned shut like the top level, for the same strict providers.
        private static void AddNestedSchema(ParameterCollection schema, Type elementType)
        {
            // required lists every nested key; a type with no marked properties gets empty
            // properties and required.
            var props = BuildNestedProperties(elementType);
            schema["properties"] = props;
            schema["required"] = props.Keys.ToList();
            schema["additionalProperties"] = false;
        }

        private static ParameterCollection BuildNestedProperties(Type elementType)
        {
            var props = new ParameterCollection();
            var infos = elementType.GetProperties().Where(x => x.GetCustomAttribute<PropertyAttribute>() != null).ToArray();
            foreach (var info in infos)
            {
                var jsonName = info.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? info.Name;
                props[jsonName] = GetInputProperty(info);
            }
            return props;
        }

        private static string GetTypeName(Type type)
        {
            // Nullable value types are unwrapped first, so int? maps to number.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid)) return "string";
            if (type == typeof(bool)) return "boolean";
            // Any generic type with one argument that implements IEnumerable counts, e.g. List<T>;
            // Dictionary<K,V> has two and falls through to object, and string is caught above.
            if (type.IsArray || (type.IsGenericType && type.GetGenericArguments().Length == 1 && typeof(IEnumerable).IsAssignableFrom(type))) return "array";
            // Enums map to number, matching System.Text.Json's default numeric enum output.
            if (type.IsEnum) return "number";
            if (type == typeof(int) || type == typeof(double) || type == typeof(float) ||
                type == typeof(decimal) || type == typeof(long) || type == typeof(short) ||
                type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) ||
                type == typeof(ushort) || type == typeof(sbyte)) return "number";
            // Any other class or struct, e.g. char or TimeSpan, becomes object; only types that
            // are neither, such as interfaces, reach "unknown".
            if (type == typeof(object) || type.IsClass || type.IsValueType) return "object";
            return "unknown";
        }
    }
}
