using System;

namespace Peach.Ai.Chat.Sdk.Attributes
{
    /// <summary>
    /// Describes a property for the schema that <see cref="Tools.ResponseSchemaBuilder"/> builds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyAttribute : Attribute
    {
        public string   Description { get; set; }
        public string[] Enums       { get; set; }
    }
}
