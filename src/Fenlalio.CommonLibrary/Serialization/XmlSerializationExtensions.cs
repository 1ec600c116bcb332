/*
 * Writes an object as XML to a stream using its runtime type; a null entity throws on GetType.
 */
using System.IO;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Serialization
{
    public static class XmlSerializationExtensions
    {
        public static void SerializeToXml(this object entity, Stream stream)
        {
            new XmlSerializer(entity.GetType()).Serialize(stream, entity);
        }
    }
}
