using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here because the target framework does not declare it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The constructor keeps nothing. Only the attribute and its argument in metadata matter.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
