using System.Collections.Generic;
using System.Reflection;

namespace Peach.Ai.Chat.Sdk.Tools
{
    public interface IToolBuilder
    {
        /// <summary>
        /// Builds the tool definitions.
        /// </summary>
        IEnumerable<object> Build();

        /// <summary>
        /// The method of the tool of that name, after <see cref="Build"/>;
        /// throws <see cref="KeyNotFoundException"/> for an unknown one.
        /// </summary>
        MethodInfo GetMethod(string name);
    }
}
