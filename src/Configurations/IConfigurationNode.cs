/*
 * Contract for objects that expose a node name and write their configuration into a given
 * XmlElement.
 */
using System.Xml;

namespace BusinessLayer.Common.Configurations
{
    public interface IConfigurationNode
    {
        string NodeName { get; }
        void SaveConfiguration(XmlElement element);
    }
}
