/*
 * Defines an app.config section whose only property is an unnamed default collection of Default
 * elements. Because of this, those elements sit directly inside the section tag, with no wrapper
 * element.
 */
using System.Configuration;

namespace WelroFen
{
    public class DefaultConfigurationSection : ConfigurationSection
    {
        private static readonly ConfigurationProperty _defaultElements;

        private static readonly ConfigurationPropertyCollection _properties;

        static DefaultConfigurationSection()
        {
            // A null name with IsDefaultCollection places the collection's items directly under
            // the section element.
            _defaultElements = new ConfigurationProperty(null, typeof(DefaultConfigurationElementCollection), null, ConfigurationPropertyOptions.IsDefaultCollection);

            _properties = new ConfigurationPropertyCollection();
            _properties.Add(_defaultElements);
        }

        protected override ConfigurationPropertyCollection Properties =>
            _properties;

        public DefaultConfigurationElementCollection Defaults =>
            (DefaultConfigurationElementCollection)this[_defaultElements];
    }
}
