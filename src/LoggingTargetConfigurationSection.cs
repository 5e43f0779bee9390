/*
 * Describes the LoggingTargets section to System.Configuration. The static constructor builds a
 * property set holding a single unnamed default collection of
 * TargetConfigurationElementCollection. Properties hands that set to the base class, and Targets
 * reads the filled collection back.
 */
using System.Configuration;

namespace WelroFen
{
    /// <summary>
    /// The "LoggingTargets" section: its Target elements sit directly inside it.
    /// </summary>
    public class LoggingTargetConfigurationSection : ConfigurationSection
    {
        private static readonly ConfigurationProperty _targetElements;

        private static readonly ConfigurationPropertyCollection _properties;

        static LoggingTargetConfigurationSection()
        {
            // A null name with IsDefaultCollection lets the Target elements sit directly in the
            // section, with no wrapping element.
            _targetElements = new ConfigurationProperty(null, typeof(TargetConfigurationElementCollection), null, ConfigurationPropertyOptions.IsDefaultCollection);

            _properties = new ConfigurationPropertyCollection();
            _properties.Add(_targetElements);
        }

        protected override ConfigurationPropertyCollection Properties =>
            _properties;

        public TargetConfigurationElementCollection Targets =>
            (TargetConfigurationElementCollection)this[_targetElements];
    }
}
