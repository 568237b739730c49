using System.Xml;

namespace Common
{
    /// <summary>
    /// XML配置文件读写
    /// </summary>
    public class Xml_rw
    {
        /// <summary>
        /// 读取配置值：根节点下 name 属性为 key 的元素的内容，为空或不存在时返回 ""
        /// </summary>
        public string GetAppSettingValue(string xmlPath, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlPath);
            // "*" matches only direct children of the root element, and key sits inside a quoted
            // XPath literal, so it must not contain an apostrophe.
            XmlNode node = doc.DocumentElement.SelectSingleNode("*[@name='" + key + "']");
            // A missing element and an empty one both give "", and callers treat both as unset.
            return node == null ? "" : node.InnerText;
        }

        /// <summary>
        /// 修改 node 节点下 attribute 属性为 attributeValue 的元素的内容为 value，并保存文件
        /// </summary>
        public void UpdateElement(string xmlPath, string node, string value, string attribute, string attributeValue)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlPath);
            // Only the first match is changed; with no match SelectSingleNode returns null and the
            // assignment throws, which Manage_Serial catches.
            doc.SelectSingleNode("//" + node + "/*[@" + attribute + "='" + attributeValue + "']").InnerText = value;
            doc.Save(xmlPath);
        }
    }
}
