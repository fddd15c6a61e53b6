/*
 * Holds a name and an API path as two settable strings.
 */
namespace Peach.Ai.Chat.Sdk.Tools
{
    public class AiDefinitions
    {
        public string   Name { get; set; }
        public string   Api  { get; set; }
    }
}
