using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Marks a class that the plugin creates at start and keeps until it is disposed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
