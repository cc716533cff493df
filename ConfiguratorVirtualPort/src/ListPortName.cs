/*
 * Supplies the drop-down choices for a string property in a property grid, offered only when the
 * edited object is a Device.PortSettings.
 */
using System.ComponentModel;
using System.Collections;

namespace ConfiguratorVirtualPort
{
    internal class ListPortName : StringConverter
    {
        public override bool GetStandardValuesSupported(
          ITypeDescriptorContext context)
        {
            return true;
        }
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(
          ITypeDescriptorContext context)
        {
            // The choices come from Device.PortSettings.GetNotBusyPorts(); any other edited object
            // gets an empty collection built from null.
            if (context.Instance is Device.PortSettings)
                return new System.ComponentModel.TypeConverter.StandardValuesCollection(
                    Device.PortSettings.GetNotBusyPorts());
            else
                return new System.ComponentModel.TypeConverter.StandardValuesCollection(
                    null);
        }
        /// <summary>
        /// Returning false lets the user type a name that is not in the list.
        /// </summary>
        public override bool GetStandardValuesExclusive(
          ITypeDescriptorContext context)
        {
            return false;
        }
    }
}
