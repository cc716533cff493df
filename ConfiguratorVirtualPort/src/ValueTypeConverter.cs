/*
 * Converts input typed in a property grid by writing it into the property's existing
 * IValueProperty object and returning that same object.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ConfiguratorVirtualPort
{
    public class ValueTypeConverter : TypeConverter
    {
        /// <summary>
        /// Reset on each conversion; it stays empty on success or ArgumentException and otherwise
        /// holds an error text for the caller to read.
        /// </summary>
        internal string strMsg = string.Empty;

        public override object ConvertFrom(
            ITypeDescriptorContext context,
            CultureInfo culture,
            object value)
        {
            strMsg = string.Empty;
            var property = context.PropertyDescriptor.GetValue(context.Instance) as IValueProperty;
            if (property != null)
            {
                try
                {
                    // A false result is rethrown as OverflowException so that it gets the same
                    // handling as a real overflow.
                    if (!property.SetValue(value))
                        throw new System.OverflowException(ConfiguratorVirtualPort.Properties.Resources.String4);
                    return property;
                }
                catch (System.ArgumentException)
                {
                    return property;
                }
                catch (System.OverflowException ex)
                {
                    strMsg = ex.Message;
                    return property;
                }
                catch (System.Exception)
                {
                    strMsg = ConfiguratorVirtualPort.Properties.Resources.String5;
                    return property;
                }
            }
            // Reached only when the value is not an IValueProperty, so null is returned.
            return property;
        }

        public override bool CanConvertFrom(
            ITypeDescriptorContext context,
            System.Type sourceType)
        {
            return true;
        }
    }
}
