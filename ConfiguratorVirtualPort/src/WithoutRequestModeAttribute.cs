using System;
namespace ConfiguratorVirtualPort
{
    /// <summary>
    /// Определяет атрибут WithoutRequestMode
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class WithoutRequestModeAttribute : Attribute
    {
    }
}
