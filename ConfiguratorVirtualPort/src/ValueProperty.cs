using System;
using System.ComponentModel;

namespace ConfiguratorVirtualPort
{
    /// <summary>
    /// Значение, которое сетка свойств меняет только через SetValue.
    /// </summary>
    public interface IValueProperty
    {
        bool SetValue(object value);
    }

    /// <summary>
    /// Base of the values a PropertyGrid edits through ValueTypeConverter; the grid shows ToString().
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ValueTypeConverter))]
    public abstract class ValueProperty<T> : IValueProperty
    {
        private T value;

        [field: NonSerialized]
        public event EventHandler ValueChanged;

        protected ValueProperty(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            protected set { this.value = value; }
        }

        public abstract bool SetValue(object value);

        protected void OnValueChanged(EventArgs e)
        {
            EventHandler handler = ValueChanged;
            if (handler != null)
                handler(this, e);
        }

        public override string ToString()
        {
            return Convert.ToString(value);
        }
    }
}
