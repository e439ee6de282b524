/*
 * Carries one configuration change to event handlers: the affected Setting with its new, old and
 * default values, all read-only after construction. The constructor takes the new value before the
 * old one.
 */
using System;
using Quanedex.AppConfiguration;

namespace Quanedex.Common
{
    public class DConfigurationChangedEventArgs : EventArgs
    {
        public DConfigurationChangedEventArgs(Setting settings, object newValue, object oldValue, object defaultValue)
        {
            this.Settings = settings;
            this.OldValue = oldValue;
            this.NewValue = newValue;
            DefaultValue = defaultValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
        public object DefaultValue { get; }
        public Setting Settings { get; }
    }
}
