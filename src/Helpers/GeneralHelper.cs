/*
 * Serializes any object to an XML string with an XmlSerializer built for the object's runtime
 * type, not its declared type.
 */
using System.Xml.Serialization;

namespace WelraRix.Eftpos.PayXCloudLink.Helpers
{
    public class GeneralHelper
    {
        public static string SerializeToXML(object obj)
        {
            // Serialize Payload 
            using (var sw = new System.IO.StringWriter())
            {
                var xs = new XmlSerializer(obj.GetType());
                xs.Serialize(sw, obj);
                return sw.ToString();
            }
        }
    }
}
