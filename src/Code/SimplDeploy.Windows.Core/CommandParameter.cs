/*
 * Holds one XML-serialized command-line option and renders it as argument text.
 */
using System.Xml.Serialization;

namespace SimplDeploy.Windows
{
    public class CommandParameter
    {
        [XmlElement("enabled")] public bool Enabled { get; set; }

        [XmlElement("parameterName")] public string ParameterName { get; set; }

        [XmlElement("parameterValue")] public string ParameterValue { get; set; }

        public override string ToString()
        {
            // A disabled option renders as empty text but still takes a slot when joined.
            if (!Enabled) return "";
            var valuePart = ParameterValue?.Trim() ?? "";
            // A null or whitespace-only value yields the bare name, as a flag.
            if (valuePart == "")
                return ParameterName;
            // Only spaces trigger quoting; for example, the value C:\My Cert becomes "C:\My Cert".
            if (valuePart.Contains(" "))
                valuePart = "\"" + valuePart + "\"";
            return ParameterName + " " + valuePart;
        }
    }
}
