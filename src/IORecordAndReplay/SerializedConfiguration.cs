/*
 * Converts a configuration, which holds a version number and a list of IORecording objects, to and
 * from either XML text or binary XML, using DataContractSerializer. Both writers open the root
 * element, declare fixed namespace prefixes on it, then write the content and close, so nested
 * elements can reuse those prefixes. XML reading goes through a UTF-8 stream and returns null on a
 * SerializationException. Binary reading has no size limits and lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace IORecordAndReplay
{
    [DataContractAttribute]
    class SerializedConfiguration
    {
        [DataMember]
        public int PluginVersion = 1;

        [DataMember]
        public List<IORecording> Recordings;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SerializedConfiguration));

        /// <summary>
        /// Each key becomes an xmlns prefix declared on the root element of every serialized
        /// output.
        /// </summary>
        private static Dictionary<string, string> Namespaces = new Dictionary<string, string>
        {
            { "System", "http://www.w3.org/2001/XMLSchema" },
            { "Array", "http://schemas.microsoft.com/2003/10/Serialization/Arrays" },
            { "IO", "http://schemas.datacontract.org/2004/07/IORecordAndReplay" },
            { "CCore", "http://schemas.datacontract.org/2004/07/VisualComponents/Connectivity/Core" },
            { "Create3D", "http://schemas.datacontract.org/2004/07/VisualComponents/Create3D" }
        };

        internal static string SerializeToXml(object objToSerialize)
        {
            var memoryStream = new MemoryStream();
            var serializer = new DataContractSerializer(objToSerialize.GetType());
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                CloseOutput = false,
                Encoding = Encoding.UTF8
            };
            // Because CloseOutput is false, closing xmlWriter leaves memoryStream open, so it can
            // be rewound and read back below.
            var xmlWriter = XmlWriter.Create(memoryStream, settings);
            serializer.WriteStartObject(xmlWriter, objToSerialize);
            foreach (var kvp in Namespaces)
            {
                // This must run after WriteStartObject and before WriteObjectContent, because
                // attributes are only accepted while the root start tag is still open.
                xmlWriter.WriteAttributeString("xmlns", kvp.Key, null, kvp.Value);
            }
            serializer.WriteObjectContent(xmlWriter, objToSerialize);
            serializer.WriteEndObject(xmlWriter);
            xmlWriter.Flush();
            xmlWriter.Close();
            // The writer leaves the position at the end, so without rewinding, ReadToEnd would
            // return an empty string.
            memoryStream.Position = 0;
            var sr = new StreamReader(memoryStream);
            var stringResult = sr.ReadToEnd();
            memoryStream.Dispose();
            sr.Dispose();
            return stringResult;
        }

        internal static byte[] SerializeToBinary(object objToSerialize)
        {
            var memoryStream = new MemoryStream();
            var serializer = new DataContractSerializer(objToSerialize.GetType());
            var xmlWriter = XmlDictionaryWriter.CreateBinaryWriter(memoryStream);
            serializer.WriteStartObject(xmlWriter, objToSerialize);
            foreach (var kvp in Namespaces)
            {
                xmlWriter.WriteAttributeString("xmlns", kvp.Key, null, kvp.Value);
            }
            serializer.WriteObjectContent(xmlWriter, objToSerialize);
            serializer.WriteEndObject(xmlWriter);
            xmlWriter.Flush();
            // Flush runs first so that buffered binary output is included, and ToArray copies the
            // whole buffer whatever the stream position is.
            var serializedData = memoryStream.ToArray();
            xmlWriter.Close();
            memoryStream.Dispose();
            return serializedData;
        }

        internal static SerializedConfiguration DeserializeFromXML(string config)
        {
            Stream stream = StringToStream(config);
            // The result is null when the text fails with a SerializationException, because
            // DeserializeXml logs that error and swallows it.
            SerializedConfiguration deserializedData = DeserializeXml<SerializedConfiguration>(stream);
            stream.Close();
            return deserializedData;
        }

        internal static SerializedConfiguration DeserializeFromBinary(byte[] config)
        {
            var serializer = new DataContractSerializer(typeof(SerializedConfiguration));
            using (var memoryStream = new MemoryStream(config))
            using (var xmlReader = XmlDictionaryReader.CreateBinaryReader(memoryStream, XmlDictionaryReaderQuotas.Max))
            {
                return (SerializedConfiguration)serializer.ReadObject(xmlReader);
            }
        }

        #region Helpers

        private static T DeserializeXml<T>(Stream inputStream)
        {
            // For reference types default(T) is null, and that is what is returned when ReadObject
            // throws a SerializationException; other exception types are not caught.
            T deserializedData = default(T);
            try
            {
                var serializer = new DataContractSerializer(typeof(T));
                deserializedData = (T)serializer.ReadObject(inputStream);
            }
            catch (SerializationException ex)
            {
                log.Error("IO recorder configuration deserialization error", ex);
            }
            return deserializedData;
        }

        private static MemoryStream StringToStream(string input)
        {
            // Null input becomes an empty stream instead of throwing inside GetBytes.
            return new MemoryStream(Encoding.UTF8.GetBytes(input ?? ""));
        }
        #endregion

    }
}
