/*
 * Holds the settings read from the first property group of a `.pubxml` publish profile and turns
 * them into `dotnet publish`-style command-line arguments. `LoadFromFile` fills the properties
 * from XML. `GetPublishParams` emits one `name=value` pair for each value that is set, and
 * `GetOutputDir` resolves the publish folder against a project directory.
 */
using SimplDeploy.Extensions;
using SimplDeploy.Xml.Linq;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SimplDeploy.Windows
{
    public class PublishProfile
    {
        public string Configuration { get; set; }
        public string Platform { get; set; }
        public string PublishDir { get; set; }
        public string RuntimeIdentifier { get; set; }
        public bool? SelfContained { get; set; }
        public bool? PublishSingleFile { get; set; }
        public bool? PublishReadyToRun { get; set; }

        public string GetPublishParams()
        {
            // A value that is not set becomes an empty string and is still joined, so the result
            // can contain several spaces in a row.
            return string.Join(" ",
            GetParam("-c",Configuration),
            GetParam("-p:Platform", Platform),
            GetParam("-p:PublishDir", PublishDir),
            GetParam("-r",RuntimeIdentifier),
            GetParam("--self-contained",SelfContained),
            GetParam("-p:PublishSingleFile",PublishSingleFile),
            GetParam("-p:PublishReadyToRun", PublishReadyToRun));
        }

        private string GetParam(string param, object val)
        {
            // Nullable booleans print as `True` or `False`, so `SelfContained = true` gives
            // `--self-contained=True`.
            var valString = (val?.ToString() ?? "");
            if (!valString.HasValue()) return "";
            valString = valString.Trim();
            // Example: `bin\my out\` becomes `"bin\my out\\"`.
            if (valString.Contains(" "))
                valString = "\"" + Regex.Replace(valString, @"\\+$", "$&$&") + "\""; // trailing backslashes doubled, else they escape the closing quote
            return param+"="+valString;
        }
        public static PublishProfile LoadFromFile(string publishProfileFilePath)
        {
            if (!publishProfileFilePath.HasValue()) return null;
            // Reads only the first `PropertyGroup`; `First()` throws if the root has none.
            var propertyGroup = XDocument.Load(publishProfileFilePath).Root
                ?.ElementsByLocalName("PropertyGroup").First();
            return new PublishProfile
            {
                Configuration = propertyGroup.GetElementByLocalName("Configuration")?.Value,
                Platform = propertyGroup.GetElementByLocalName("Platform")?.Value,
                PublishDir = propertyGroup.GetElementByLocalName("PublishDir")?.Value,
                RuntimeIdentifier = propertyGroup.GetElementByLocalName("RuntimeIdentifier")?.Value,
                SelfContained = propertyGroup.GetElementByLocalName("SelfContained").Var(out var sc) != null && sc.Value.HasValue() ? bool.Parse(sc.Value) : (bool?)null,
                PublishSingleFile = propertyGroup.GetElementByLocalName("PublishSingleFile").Var(out var pSF) != null && pSF.Value.HasValue() ? bool.Parse(pSF.Value) : (bool?)null,
                PublishReadyToRun = propertyGroup.GetElementByLocalName("PublishReadyToRun").Var(out var pR2R) != null && pR2R.Value.HasValue() ? bool.Parse(pR2R.Value) : (bool?)null
            };
        }

        public string GetOutputDir(ProjectFile projectFile)
        {
            // If `PublishDir` is an absolute path, `Path.Combine` returns it unchanged; if it is
            // null, the call throws.
            return Path.Combine(projectFile.ProjectDirectory, PublishDir);
        }
    }
}
