using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace SimplDeploy.Windows.Tests
{
    public class ComposeSignCommandParametersTests
    {
        [Fact]
        public void ComposesTheEnabledParametersOfAnXmlRoundTripAroundThePlaceholder()
        {
            var composed = new ComposeSignCommandParameters();
            composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/fd", ParameterValue = "sha256" });
            composed.CommandParameters.Add(new CommandParameter { Enabled = false, ParameterName = "/a" });
            composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/f", ParameterValue = " my cert.pfx " });
            composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/as", ParameterValue = "" });
            var serializer = new XmlSerializer(typeof(ComposeSignCommandParameters));
            var xml = new StringWriter();
            serializer.Serialize(xml, composed);

            var loaded = (ComposeSignCommandParameters)serializer.Deserialize(new StringReader(xml.ToString()));

            Assert.Contains("<simplDeployComposeSignCommandParameters", xml.ToString());
            Assert.Equal("sign /fd sha256  /f \"my cert.pfx\" /as \"[FilePathToBeSigned]\"", loaded.ToString());
        }
    }
}
