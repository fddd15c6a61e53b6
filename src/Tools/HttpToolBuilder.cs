/*
 * Reflects over a controller type to produce tool definitions and records each tool's MethodInfo
 * by name. Build must therefore run before GetMethod can resolve a call. A method with exactly one
 * parameter takes its schema from ResponseSchemaBuilder for that parameter's type; zero or several
 * parameters give an empty object schema.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Peach.Ai.Chat.Sdk.Tools.Models;

namespace Peach.Ai.Chat.Sdk.Tools
{
    /// <summary>
    /// Builds the tools of a host controller <typeparamref name="T"/>: the public instance
    /// methods it declares itself, less overrides (the SDK's callbacks among them) and
    /// property accessors.
    /// </summary>
    public class HttpToolBuilder<T> : IToolBuilder
    {
        /// <summary>
        /// Filled only by Build. When two methods share a name, the later one overwrites the
        /// earlier here, while both stay in the returned list.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _methods = new();

        public IEnumerable<object> Build()
        {
            var tools = new List<HttpTool>();
            // DeclaredOnly drops inherited methods and IsSpecialName drops property accessors.
            // Requiring the base definition to be declared on T drops overrides, whose base
            // definition lies in an ancestor.
            var methods = typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName && m.GetBaseDefinition().DeclaringType == typeof(T));
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                _methods[method.Name] = method;
                tools.Add(new HttpTool
                {
                    Function = new HttpToolFunction
                    {
                        Name        = method.Name,
                        Description = method.GetCustomAttribute<DescriptionAttribute>()?.Description,
                        Parameters  = parameters.Length == 1
                            ? ResponseSchemaBuilder.BuildForType(parameters[0].ParameterType)
                            : new ParameterCollection { ["type"] = "object", ["properties"] = new ParameterCollection() },
                    },
                });
            }
            return tools;
        }

        public MethodInfo GetMethod(string name)
        {
            return _methods[name];
        }
    }
}
