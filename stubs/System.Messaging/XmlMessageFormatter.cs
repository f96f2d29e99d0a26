// Stand-in for Windows' Message Queuing client (System.Messaging): the XML formatter, with .NET's
// XmlSerializer writing a message body and reading it back as the first target type that fits.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public class XmlMessageFormatter
    {
        private readonly Type[] targetTypes;

        public XmlMessageFormatter() : this(new Type[0])
        {
        }

        public XmlMessageFormatter(Type[] targetTypes)
        {
            this.targetTypes = targetTypes;
        }

        public XmlMessageFormatter(string[] targetTypeNames) : this(Array.ConvertAll(targetTypeNames, name => Type.GetType(name, true)))
        {
        }

        internal byte[] Write(object body)
        {
            var stream = new MemoryStream();
            new XmlSerializer(body.GetType()).Serialize(stream, body);
            return stream.ToArray();
        }

        internal object Read(byte[] data)
        {
            foreach (Type type in targetTypes)
            {
                var serializer = new XmlSerializer(type);
                using (XmlReader reader = XmlReader.Create(new MemoryStream(data)))
                {
                    if (serializer.CanDeserialize(reader))
                        return serializer.Deserialize(reader);
                }
            }
            throw new InvalidOperationException("The message body is none of the formatter's target types.");
        }
    }
}
