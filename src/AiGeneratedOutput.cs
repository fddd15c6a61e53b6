namespace Peach.Ai.Chat.Sdk
{
    /// <summary>
    /// Acknowledgement returned by the client after processing an <see cref="AiGeneratedMessage"/>.
    /// </summary>
    public class AiGeneratedOutput
    {
        /// <summary>
        /// Opaque client-side reference the AI should store and echo back — typically the
        /// id of the assistant chat message that was created. Empty if the client did not
        /// create one.
        /// </summary>
        public string Reference { get; set; }
    }
}
