/*
 * Attribute for properties that carries one settable IsNotCreated flag, default false.
 */
using System;

namespace ConfiguratorVirtualPort
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class PortCreatedAttribute : Attribute
    {
        private bool isNotCreated;
        public bool IsNotCreated { get { return isNotCreated; } set { isNotCreated = value; } }
        
    }
}
