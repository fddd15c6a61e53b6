using System.Collections.Generic;

namespace Peach.Ai.Chat.Sdk.Tools.Models
{
    /// <summary>
    /// A JSON object: string keys to values.
    /// </summary>
    public class ParameterCollection : Dictionary<string, object>
    {
    }
}
