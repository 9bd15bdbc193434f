/*
 * Loads an mqpar XML document, reads its recorded version, and for versions below 1.6.2 turns the
 * attributes of the root and of each msmsParamsArray child into child elements. It then stamps the
 * version of the assembly defining MaxQuantParams and saves. Convert runs the steps in that order,
 * and the other public helpers change the root element in place.
 */
namespace MqparConverter
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using MaxQuantPLibS.Basic;
    using Semver;

    public static class Converter
    {
        public static void Convert(StreamReader reader, StreamWriter writer)
        {
            XDocument doc = XDocument.Load(reader);
            XElement rootElement = doc.Root;
            SemVersion v = ReadVersionNumber(rootElement);

            // mqpar pre 1.6.2 stored all parameters as attributes, not all tools recognise that
            if (v.ComparePrecedenceTo(SemVersion.Parse("1.6.2", SemVersionStyles.Strict)) < 0)
            {
                ConvertAllAttributesToElements(rootElement);
            }

            // The output records the library assembly's version, not the version found in the
            // input.
            string version = Assembly.GetAssembly(typeof(MaxQuantParams)).GetName().Version.ToString();
            UpdateVersionNumber(rootElement, version);

            doc.Save(writer);
        }

        public static void ConvertAllAttributesToElements(XElement root)
        {
            // root element
            AttributesToElements(root);
            
            // the msms param elements
            foreach (XElement msmsParam in root.Element(@"msmsParamsArray").Elements())
            {
                AttributesToElements(msmsParam);
            }
        }

        public static SemVersion ReadVersionNumber(XElement root)
        {
            var ver = root.Element(@"maxQuantVersion").Value;

            var numbers = from s in ver.Split('.') select System.Convert.ToInt32(s);

            // limit to 3 numbers, semver only allows prerelease and build after that
            var relevantVer = numbers.Take(3);

            var str = string.Join(".", relevantVer);
            return SemVersion.Parse(str, SemVersionStyles.Strict);
        }

        public static void UpdateVersionNumber(XElement root, string currentVersion)
        {
            var maxQuantVersion = root.Element(@"maxQuantVersion");
            maxQuantVersion.SetValue(currentVersion);
        }

        public static void AttributesToElements(XElement element)
        {
            // select every attribute where the namespace attribute does not end in /xmlns/
            var attributes = from attr in element.Attributes()
                where !attr.Name.NamespaceName.EndsWith(@"/xmlns/")
                select attr;
            foreach (XAttribute attribute in attributes)
            {
                // Each attribute becomes a child element with the same name and value, appended
                // after the existing children.
                XElement newElement = new XElement(attribute.Name, attribute.Value);
                element.Add(newElement);
            }

            // Namespace declarations skipped above are removed here too, so only ordinary
            // attributes survive as elements.
            element.RemoveAttributes();
        }
    }
}
