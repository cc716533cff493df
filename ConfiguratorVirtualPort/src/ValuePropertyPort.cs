/*
 * Holds a port name that must not match any port returned by Device.PortSettings.ScanPort. A name
 * already in that list is rejected, or the first free COM name is picked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ConfiguratorVirtualPort
{
    [Serializable]
    public class ValuePropertyPort : ValueProperty<string>
    {
        public ValuePropertyPort()
            : base(String.Empty)
        {
        }

        /// <summary>
        /// A name already in the scan list returns false and raises no change event. List IndexOf
        /// compares with default string equality, so "com1" is not treated as a match for "COM1".
        /// </summary>
        public override bool SetValue(object value)
        {
            var existing = new List<string>(Device.PortSettings.ScanPort());
            //Существующие порты

            var result = value.ToString();
            if(existing.IndexOf(result) < 0)
            {
                Value = result;
                OnValueChanged(EventArgs.Empty);
                return true;
            }
            return false;
        }

        public void SetDefaultValue()
        {
            var existing = new List<string>(Device.PortSettings.ScanPort());
            const int portNumberEnd = 256;
            // Tries COM1 to COM255 in order; with COM1 and COM2 present, the value becomes COM3.
            // If all are taken, a fixed text is stored. Unlike SetValue, no change event is raised
            // here.
            for(var i = 1; i < portNumberEnd; i++)
            {
                var tempPortName = "COM" + i.ToString(NumberFormatInfo.InvariantInfo);
                if (existing.IndexOf(tempPortName) < 0)
                {
                    Value = tempPortName;
                    return;
                }
            }
            Value = "все порты заняты";
        }
    }
}
