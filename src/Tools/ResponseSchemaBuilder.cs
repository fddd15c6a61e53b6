using Peach.Ai.Chat.Sdk.Attributes;
using System;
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

                inputProperty["type"] = GetTypeName(propertyInfo.PropertyType);
                if (customAtt.Enums is { Length: > 0 })
                {
                    inputProperty["enum"] = customAtt.Enums;
                }
            }

            Type currentPropertyType = propertyInfo.PropertyType;
            if (propertyInfo.PropertyType.IsArray && propertyInfo.PropertyType != typeof(string))
            {
                currentPropertyType = propertyInfo.PropertyType.GetElementType();
            }

            if (currentPropertyType != null)
            {
                if (inputProperty["type"].ToString() == "array")
                {
                    string eleType = GetTypeName(currentPropertyType);
                    var items = new ParameterCollection { ["type"] = eleType };
                    if (eleType == "object")
                    {
                        items["properties"] = BuildNestedProperties(currentPropertyType);
                    }
                    inputProperty["items"] = items;
                }
                else
                {
                    string propTypeName = GetTypeName(currentPropertyType);
                    if (propTypeName == "object" && currentPropertyType != propertyInfo.DeclaringType)
                    {
                        inputProperty["properties"] = BuildNestedProperties(currentPropertyType);
                    }
                }
            }

            return inputProperty;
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
            if (type == typeof(string)) return "string";
            if (type == typeof(bool)) return "boolean";
            if (type.IsArray) return "array";
            if (type == typeof(int) || type == typeof(double) || type == typeof(float) ||
                type == typeof(decimal) || type == typeof(long) || type == typeof(short) ||
                type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) ||
                type == typeof(ushort) || type == typeof(sbyte)) return "number";
            if (type == typeof(object) || type.IsClass || type.IsValueType) return "object";
            return "unknown";
        }
    }
}
