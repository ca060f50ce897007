/*
 * Deserializes an XML list of command parameters and builds a sign command line from them, each
 * parameter rendered by its own ToString.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SimplDeploy.Windows
{
    [XmlRoot("simplDeployComposeSignCommandParameters")]
    public class ComposeSignCommandParameters
    {
        [XmlElement("commandParameters")] public List<CommandParameter> CommandParameters { get; set; } = new List<CommandParameter>();

        public override string ToString()
        {
            var signCommandParameters = CommandParameters ?? new List<CommandParameter>();
            // The result ends with a literal placeholder for the file path, e.g. sign /a
            // "[FilePathToBeSigned]".
            return "sign " + string.Join(" ", signCommandParameters) + " \"[FilePathToBeSigned]\"";
        }
    }
}
