/*
 * Holds the Target elements of a configuration section as a basic map keyed by each element's
 * Name. Add, GetElementByName and RemoveElement wrap the base class's keyed BaseAdd, BaseGet and
 * BaseRemove. CreateNewElement and GetElementKey are what the configuration system calls while it
 * reads each child element.
 */
namespace WelroFen
{
    using System.Configuration;
    /// <summary>
    /// AddItemName here and the ElementName override below both give "Target", so both agree on the
    /// tag of each child element.
    /// </summary>
    [ConfigurationCollection(typeof(TargetConfigurationElement), AddItemName = "Target", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class TargetConfigurationElementCollection : ConfigurationElementCollection
    {
        public void Add(TargetConfigurationElement element)
        {
            BaseAdd(element);
        }

        public TargetConfigurationElement GetElementByName(string elementName)
        {
            return (TargetConfigurationElement)BaseGet(elementName);
        }

        public void RemoveElement(string elementName)
        {
            BaseRemove(elementName);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TargetConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key is the Name attribute.
            return ((TargetConfigurationElement)element).Name;
        }

        protected override string ElementName
        {
            get
            {
                return "Target";
            }
        }
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }



    }


}
