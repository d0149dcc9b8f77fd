using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace Visualization.App.Model.Common.ImportExport.Util
{
  internal static class XElementExtensions
  {
    /// <summary>
    /// Serializes the object into an XElement.
    /// </summary>
    /// <typeparam name="T">Type of the object to serialize.</typeparam>
    /// <param name="obj">Object to serialize.</param>
    /// <returns>Serialization output as XElement.</returns>
    public static XElement ToXElement<T>(this T obj)
    {
      // A null object yields null rather than an empty element.
      if (obj == null)
        return null;

      using (MemoryStream ms = new MemoryStream())
      {
        using (TextWriter tw = new StreamWriter(ms))
        {
          XmlSerializerNamespaces xns = new XmlSerializerNamespaces();
          // The empty prefix/namespace pair stops the xsi/xsd namespace declarations from being
          // written onto the root element.
          xns.Add(String.Empty, String.Empty);

          XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
          xmlSerializer.Serialize(tw, obj, xns);

          // The bytes are decoded as UTF-8 to match the StreamWriter's default encoding. The
          // MemoryStream is read while the writer is still open; this works because Serialize
          // flushes the writer when it finishes.
          return XElement.Parse(Encoding.UTF8.GetString(ms.ToArray()));
        }
      }
    }

    /// <summary>
    /// Deserializes the XElement the object.
    /// </summary>
    /// <typeparam name="T">Type of the object to deserialize.</typeparam>
    /// <param name="xElement">XElement (output of the serialization) to deserialize.</param>
    /// <returns>Reconstructed object.</returns>
    public static T FromXElement<T>(this XElement xElement)
    {
      // A null element yields default(T), which is null for reference types.
      if (xElement == null)
        return default(T);

      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      return (T)xmlSerializer.Deserialize(xElement.CreateReader());
    }

    public static T FromXDocument<T>(this XDocument xDocument)
    {
      // A null document is handled the same way as a null element in FromXElement.
      if (xDocument == null)
        return default;

      XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
      return (T)xmlSerializer.Deserialize(xDocument.CreateReader());
    }
  }
}
