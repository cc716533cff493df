using System;

namespace ConfiguratorVirtualPort
{
    /// <summary>
    /// Определяет атрибут PortOpened
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class PortOpenedAttribute : Attribute
    {
    }
}
