/*
 * Thin wrappers over XmlSerializer that convert objects to and from XML strings, or to bytes,
 * passing an empty namespace map so the default xsi and xsd declarations are left out.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Jaldevex.Common
{
	public static class XMLSerializer
	{
		/// <summary>
		/// Before parsing, each literal backslash-r backslash-n text sequence becomes a real CR LF
		/// pair.
		/// </summary>
		public static object Deserialize(string data, Type type)
		{
			if (!string.IsNullOrEmpty(data))
			{
				data = data.Replace("\\r\\n", "\r\n");
			}
			StringReader reader = new StringReader(data);

			XmlSerializer xmlSerializer = new XmlSerializer(type);
			object ret = xmlSerializer.Deserialize(reader);
			reader.Close();
			return ret;
		}

		/// <summary>
		/// Writes without an XML declaration or indentation and leaves newlines in text values
		/// untouched.
		/// </summary>
		public static string Serialize(object obj, Type type)
		{
			string ret = "";
			XmlWriterSettings objXmlSettings = new XmlWriterSettings()
			{
				// http://msdn.microsoft.com/ko-kr/library/ms256177.aspx#Y244
				// http://msdn.microsoft.com/en-us/library/system.xml.xmlwritersettings.newlinehandling.aspx
				NewLineHandling = NewLineHandling.None,
				OmitXmlDeclaration = true,
				Indent = false
			};
			// http://msdn.microsoft.com/en-us/library/system.xml.serialization.xmlserializernamespaces.aspx
			// http://msdn.microsoft.com/en-us/library/es45wa2c.aspx
			using (StringWriter textWriter = new StringWriter())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, objXmlSettings))
				{
					XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
					ns.Add("", "");
					new XmlSerializer(type).Serialize(xmlWriter, obj, ns);
					ret = textWriter.ToString();
				}
			}
			return ret;
		}

		/// <summary>
		/// Serializes straight to a memory stream with the serializer's default writer settings
		/// rather than Serialize's, then copies the stream into an array.
		/// </summary>
		public static byte[] SerializeToBytes(object obj, Type type)
		{
			MemoryStream ms = new MemoryStream();
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add("", "");
			new XmlSerializer(type).Serialize(ms, obj, ns);
			ms.Position = 0;
			byte[] buffer = new byte[ms.Length];
			ms.Read(buffer, 0, buffer.Length);
			ms.Close();
			return buffer;
		}
	}
}
