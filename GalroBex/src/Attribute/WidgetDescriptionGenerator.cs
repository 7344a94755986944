/*
 * Builds a text listing of a widget extension type's public instance properties. Each one is
 * printed as a property declaration with an XML summary comment. The summaries are looked up in a
 * GalroBex.xml documentation file in the executing assembly's folder. Generate drives the loop and
 * calls GetPropertySummary and GetPropertyTypeName for each property. Public fields are not read,
 * so they never appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace GalroBex.Attribute
{
    public static class WidgetDescriptionGenerator
    {
        public static string Generate<TExtend>(string title)
        {
            Type type = typeof(TExtend);
            StringBuilder sb = new StringBuilder();
            // The output starts with the title in corner brackets, followed by one block per
            // property.
            sb.AppendLine("【" + title + "】");
            string curDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string xmlPath = Path.Combine(curDir, "GalroBex.xml");
            XDocument xmlDoc = null;

            // If the documentation file cannot be loaded, the result is only the title plus a note
            // line, with no property blocks.
            try
            {
                xmlDoc = XDocument.Load(xmlPath);
            }
            catch
            {
                sb.AppendLine("// 未加载注释文件，不影响功能");
                return sb.ToString().TrimEnd();
            }
            PropertyInfo[] props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in props)
            {
                string summary = GetPropertySummary(xmlDoc, type, prop);
                string typeName = GetPropertyTypeName(prop.PropertyType);

                sb.AppendLine("/// <summary>");
                sb.AppendLine("/// " + summary);
                sb.AppendLine("/// </summary>");
                // For a ushort property SP this writes "public UInt16 SP { get; set; }", because
                // Type.Name gives the runtime name, not the C# keyword.
                sb.AppendLine("public " + typeName + " " + prop.Name + " { get; set; }");
                sb.AppendLine();
            }

            // TrimEnd removes the blank line left after the last block.
            return sb.ToString().TrimEnd();
        }

        private static string GetPropertySummary(XDocument xmlDoc, Type classType, PropertyInfo prop)
        {
            try
            {
                // Builds the property ID in the documentation file format, such as "P:" +
                // namespace.class + "." + property, and compares it exactly with each member's
                // name attribute.
                string memberName = "P:" + (prop.DeclaringType ?? classType).FullName + "." + prop.Name;
                var member = xmlDoc.Descendants("member")
                    .FirstOrDefault(m => (string)m.Attribute("name") == memberName);
                var summary = member?.Element("summary")?.Value.Trim();
                // A member with no match, or with no summary element, gets the fixed placeholder
                // text, and so does any exception.
                return summary ?? "无说明";
            }
            catch
            {
                return "无说明";
            }
        }

        private static string GetPropertyTypeName(Type propType)
        {
            // Only List<T> is turned into readable generic syntax. Other generic types keep their
            // backtick form, such as "Dictionary`2".
            if (propType.IsGenericType && propType.Name.StartsWith("List`1"))
            {
                var itemType = propType.GetGenericArguments()[0];
                return $"List<{itemType.Name}>";
            }
            else
            {
                return propType.Name;
            }
        }
    }
}
