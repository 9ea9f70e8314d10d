// Stand-in for the maker's MelsaRa.Shared.Lib (not available): copy and compare of settings objects by their XML form.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    public static class SettingsEx
    {
        public static T Clone<T>(this T source)
        {
            if (source == null)
                return default;
            var serializer = new XmlSerializer(source.GetType());
            using var reader = XmlReader.Create(new StringReader(ToXml(source)));
            return (T)serializer.Deserialize(reader);
        }

        public static bool IsIdentical<T>(this T a, T b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            return a.GetType() == b.GetType() && ToXml(a) == ToXml(b);
        }

        private static string ToXml(object value)
        {
            var serializer = new XmlSerializer(value.GetType());
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder))
                serializer.Serialize(writer, value);
            return builder.ToString();
        }
    }
}
