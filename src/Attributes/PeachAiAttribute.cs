using System;

namespace Peach.Ai.Chat.Sdk.Attributes
{
    /// <summary>
    /// Marks a controller that the AI service can reach; inherited, so that the host's
    /// controllers derived from <see cref="PeachAiCaillBackController"/> carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PeachAiAttribute : Attribute
    {
    }
}
