using System;
using System.Xml;
using LogisticsPlatformTools;

namespace PlatformPlugin.Utility
{
    /// <summary>
    /// Reads attributes of the settings file by XPath.
    /// </summary>
    public class XmlDocHelper
    {
        private readonly XmlDocument document = new XmlDocument();

        public void Load(string path)
        {
            document.Load(path);
        }

        /// <summary>
        /// The attribute as a string, or null when the node or the attribute is missing.
        /// </summary>
        public string GetNodeAttr(string xpath, string attr)
        {
            var element = document.SelectSingleNode(xpath) as XmlElement;
            if (element == null || !element.HasAttribute(attr))
            {
                return null;
            }
            return element.GetAttribute(attr);
        }

        /// <summary>
        /// The attribute converted to T, or defaultValue when it is missing or not a T.
        /// </summary>
        public T GetNodeAttr<T>(string xpath, string attr, T defaultValue)
        {
            var value = GetNodeAttr(xpath, attr);
            if (value == null)
            {
                return defaultValue;
            }
            try
            {
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                LogHelper.Log.ErrorFormat("[PluginEVDATRA][XmlDocHelper][GetNodeAttr] {0}/@{1} = \"{2}\" is not a {3}, {4} is used.",
                    xpath, attr, value, typeof(T).Name, defaultValue);
                return defaultValue;
            }
        }
    }
}
