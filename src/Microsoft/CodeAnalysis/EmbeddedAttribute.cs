using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marker for attribute types the compiler embeds in this assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute { }
}
