using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Records the version of the ref safety rules the module was compiled with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Only one instance is allowed per module; the constructor records the given rules
        /// version.
        /// </summary>
        public RefSafetyRulesAttribute(int version) => Version = version;

        public readonly int Version;
    }
}
