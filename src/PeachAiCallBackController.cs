using Microsoft.AspNetCore.Mvc;
using Peach.Ai.Chat.Sdk.Attributes;
using System;

namespace Peach.Ai.Chat.Sdk
{
    /// <summary>
    /// The attribute lets PeachAiPreviewController list concrete subclasses; this base is skipped
    /// there because it is abstract.
    /// </summary>
    [PeachAi]
    public abstract class PeachAiCaillBackController : BasePeachAiController<AiGeneratedMessage>
    {
        [HttpPost]
        public abstract object LoadParameters(LoadParameterInfo model);

        [HttpPost]
        public abstract bool CloseSession(SessionModel model);
    }

    public class LoadParameterInfo
    {
        // Sent in C# client calls
        public Guid SessionID { get; set; }

        // Reference to your specific system that will allow you matchup in your load parameters function
        public string   UserReference { get; set; }
        /// <summary>
        /// Left out of JSON so only UserReference is serialized, while code using the old name
        /// still reads and writes through.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Obsolete("Misspelt - use UserReference.")]
        public string UserReferece
        {
            get => UserReference;
            set => UserReference = value;
        }
    }

    public class SessionModel
    {
        public Guid SessionID { get; set; }
        public string SessionData { get; set; }
    }
}
