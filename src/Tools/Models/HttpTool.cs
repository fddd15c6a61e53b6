/*
 * Data model for one tool definition, which wraps a single function given by name, description and
 * a string-keyed parameter object.
 */
namespace Peach.Ai.Chat.Sdk.Tools.Models
{
    /// <summary>
    /// One tool definition of a controller.
    /// </summary>
    public class HttpTool
    {
        public HttpToolFunction Function { get; set; }
    }

    public class HttpToolFunction
    {
        public string              Name        { get; set; }
        public string              Description { get; set; }
        /// <summary>
        /// Keys map to arbitrary values.
        /// </summary>
        public ParameterCollection Parameters  { get; set; }
    }
}
