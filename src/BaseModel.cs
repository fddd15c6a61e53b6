using System;

namespace Peach.Ai.Chat.Sdk
{
    /// <summary>
    /// Shared identifiers for inbound models; either may be unset for a given call.
    /// </summary>
    public class BaseModel
    {
        // Sent in C# client calls
        public Guid   SessionID { get; set; }

        // Sent in C# Tool outbound calls
        public string ToolID    { get; set; }
    }
}
