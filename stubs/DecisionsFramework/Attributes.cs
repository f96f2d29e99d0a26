// Stand-in for the host platform's SDK (DecisionsFramework): the attributes by which the host finds
// what it stores, shows and registers as flow steps. They only mark.
using System;

namespace DecisionsFramework.Data.ORMapper
{
    public class ORMFieldAttribute : Attribute
    {
        public ORMFieldAttribute(Type converterType)
        {
        }
    }

    public class ORMXmlSerializedFieldConverter
    {
    }
}

namespace DecisionsFramework.Design.Properties
{
    public class PropertyClassificationAttribute : Attribute
    {
        public PropertyClassificationAttribute(int order, string name, string[] categories)
        {
        }

        public PropertyClassificationAttribute(string category)
        {
        }
    }
}

namespace DecisionsFramework.Design.ConfigurationStorage.Attributes
{
    public class WritableAttribute : Attribute
    {
    }

    public class WritableValueAttribute : Attribute
    {
    }
}

namespace DecisionsFramework.Design.Flow
{
    public class AutoRegisterMethodsOnClassAttribute : Attribute
    {
        public AutoRegisterMethodsOnClassAttribute(bool register, params string[] categoryPath)
        {
        }
    }
}
