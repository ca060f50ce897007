/*
 * Holds one file entry of the manifest: a relative path, a checksum and a size, each written as an
 * XML element. FurnitureArchive adds no data and differs from FurnitureItem only by its type.
 */
using System.Xml.Serialization;

namespace SimplDeploy.Windows
{
    public class FurnitureItem
    {
        public FurnitureItem()
        {
        }

        public FurnitureItem(string relativePath, string checkSum, long size)
        {
            RelativePath = relativePath;
            CheckSum = checkSum;
            Size = size;
        }

        [XmlElement("relativePath")] public string RelativePath { get; set; }

        [XmlElement("checkSum")] public string CheckSum { get; set; }

        [XmlElement("size")] public long Size { get; set; }
    }

    public class FurnitureArchive : FurnitureItem
    {
    }
}
