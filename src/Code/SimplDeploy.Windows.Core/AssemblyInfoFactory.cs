/*
 * Reads facts about an MSBuild project file and the `Properties\AssemblyInfo.cs` file beside it,
 * and rewrites the assembly attributes in that file from a deployment manifest. The project XML is
 * loaded again on every call, so each method sees the file as it is on disk at that moment. The
 * AssemblyInfo methods share one line format, `[assembly: Name("value")]`, built from a fixed
 * prefix and suffix. `GetAssemblyLines`, `InsertAssemblyInfo` and `GetAssemblyInfo` all find,
 * replace and read lines with that same format. SDK-style projects take a separate path: they get
 * defaults from their own property groups and publish profiles instead of AssemblyInfo.
 */
using SimplDeploy.Collections.Generic;
using SimplDeploy.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SimplDeploy.Windows
{
    public class AssemblyInfoFactory
    {
        /// <summary>
        /// Always `&lt;project dir&gt;\Properties\AssemblyInfo.cs`, whether or not the file exists;
        /// `AssemblyInfoExists` checks that separately.
        /// </summary>
        private readonly string _assemblyInfoPath;

        public AssemblyInfoFactory(ProjectFile projectFile)
        {
            if (!File.Exists(projectFile.ProjectFilePath))
                throw new ArgumentOutOfRangeException(nameof(projectFile),
                    $"file '{projectFile}' does not exist.");
            ProjectFile = projectFile;
            // `ProjectDirectory` is null when the project path has no directory part, for example
            // a root path, and then this throws instead of combining a null.
            _assemblyInfoPath = Path.Combine(ProjectDirectory ?? throw new ArgumentNullException(nameof(ProjectDirectory)), "Properties", "AssemblyInfo.cs");
        }

        public bool ProjectIsFullySupportedFrameworkProject()
        {
            // A non-SDK project counts as supported only when it is a `.csproj` and already has an
            // AssemblyInfo file for `UpdateAssemblyInfo` to rewrite.
            return IsCsProject && AssemblyInfoExists();
        }

        public bool IsSdkStyleProject()
        {
            var projectXml = XDocument.Load(ProjectFile.ProjectFilePath);
            var sdkAttribute = projectXml.Root?.GetAttributeByLocalName("Sdk");
            // A root element with an `Sdk` attribute that is present but empty does not count as
            // SDK style.
            return sdkAttribute != null && sdkAttribute.Value.HasValue();
        }

        public string TryPredictAssemblyEntryPoint()
        {
            // For SDK projects the output name is taken to be the project file name, so
            // `App.csproj` gives `App.exe`.
            if (IsSdkStyleProject())
                return $"{ProjectFile.ProjectName}.exe";
            var assemblyNameFound = false;
            var projectXml = XDocument.Load(ProjectFile.ProjectFilePath);
            string assemblyName = null;

            // Stops at the first property group that has exactly one `AssemblyName`. If no group
            // qualifies, `assemblyName` stays null and the interpolation yields just `.exe`.
            GetPropertyGroups(projectXml)?.DoUntil(element =>
                {
                    assemblyNameFound = TryGetAssemblyName(element, out var assemblyNameElement);
                    if (assemblyNameFound)
                        assemblyName = assemblyNameElement.Value;
                }, () => assemblyNameFound,
                false);

            return $"{assemblyName}.exe";
        }

        public Image TryGetIcon()
        {
            var projectXml = XDocument.Load(ProjectFile.ProjectFilePath);
            string applicationIconPath = null;
            var applicationIconFound = false;
            // Stops at the first property group with exactly one `ApplicationIcon`; the value is
            // URL-unescaped, so `My%20Icon.ico` becomes `My Icon.ico`.
            GetPropertyGroups(projectXml)?.DoUntil(element =>
                {
                    applicationIconFound = TryGetApplicationIcon(element, out var applicationIcon);
                    if (applicationIconFound)
                        applicationIconPath = Uri.UnescapeDataString(applicationIcon?.Value ?? "");
                }, () => applicationIconFound,
                true);

            // Both a missing element and a blank value fall back to the embedded default image.
            if (!applicationIconFound || string.IsNullOrWhiteSpace(applicationIconPath)) return TryGetDefaultIcon();

            var fullApplicationIconPath = Path.Combine(ProjectDirectory,
                applicationIconPath);

            if (!File.Exists(fullApplicationIconPath)) return TryGetDefaultIcon();

            // Asks the .ico file for its 32×32 image and converts it to a bitmap, so callers
            // always receive an `Image`.
            return new Icon(fullApplicationIconPath, 32, 32).ToBitmap();
        }

        private static Image TryGetDefaultIcon()
        {
            try
            {
                // The resource name is this class's namespace plus `.defaultApplicationIcon.png`,
                // so moving the class to another namespace breaks the lookup.
                using (var stream = Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream(typeof(AssemblyInfoFactory).Namespace +
                                                      ".defaultApplicationIcon.png"))
                {
                    if (stream == null) return null;
                    using (var image = Image.FromStream(stream)) return new Bitmap(image); // the copy no longer needs the stream
                }
            }
            catch
            {
                // Any failure, including a resource that is not a valid image, yields null instead
                // of an exception, matching the missing-resource case.
                return null;
            }
        }

        /// <summary>
        /// Each call runs on the result of the previous one. Only lines already in the file in the
        /// `[assembly: Name("…")]` form can be matched, and the whole file is rewritten at the end.
        /// </summary>
        public void UpdateAssemblyInfo(Guid newProjectGuid, SimplDeployManifest manifest)
        {
            var assemblyLines = GetAssemblyLines();
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyTitle",
                EscapeCSharpString(manifest.GetDescription()));
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyCompany",
                EscapeCSharpString(manifest.Publisher));
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyProduct",
                EscapeCSharpString(manifest.Product));
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyCopyright",
                $"Copyright ©  {DateTime.Now.Year}");
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyVersion",
                EscapeCSharpString(manifest.Version));
            assemblyLines = InsertAssemblyInfo(assemblyLines, "AssemblyFileVersion",
                EscapeCSharpString(manifest.Version));
            assemblyLines = InsertAssemblyInfo(assemblyLines, "Guid",
                newProjectGuid.ToString("D"));
            File.WriteAllLines(_assemblyInfoPath, assemblyLines);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the reverse order the backslash
        /// added for a quote would be doubled too. Example: `a"b\c` becomes `a\"b\\c`. A null input
        /// throws.
        /// </summary>
        private string EscapeCSharpString(string str)
        {
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public static bool TryGetAssemblyName(XContainer propertyGroup, out XElement assemblyNameElement)
        {
            assemblyNameElement = null;
            var assemblyNameElements = propertyGroup.ElementsByLocalName("AssemblyName").ToArr();
            // Zero matches and more than one match both count as not found.
            if (assemblyNameElements.Length != 1) return false;
            assemblyNameElement = assemblyNameElements[0];
            return true;
        }

        public static bool TryGetApplicationIcon(XContainer propertyGroup, out XElement applicationIcon)
        {
            applicationIcon = null;
            var applicationIconElements = propertyGroup.ElementsByLocalName("ApplicationIcon").ToArr();
            if (applicationIconElements.Length != 1) return false;
            applicationIcon = applicationIconElements[0];
            return true;
        }

        public static IEnumerable<XElement> GetPropertyGroups(XDocument projectXml)
        {
            return projectXml.Root?.ElementsByLocalName("PropertyGroup");
        }

        public string GetAssemblyInfo(IEnumerable<string> assemblyLines, string attributeName)
        {
            var line = assemblyLines.FirstOrDefault(l =>
                l.Trim().StartsWith(GetAttributeLineBeforeValue(attributeName)) &&
                l.Trim().EndsWith(AttributeLineAfterValue));
            if (line == null) return null;
            // Strips the prefix and suffix by length. For the line `[assembly:
            // AssemblyTitle("Foo")]` the prefix is 26 characters and the suffix 3, which leaves
            // `Foo`.
            var valueUnlean = line.RemoveLeft(GetAttributeLineBeforeValue(attributeName).Length);
            return valueUnlean?.RemoveRight(AttributeLineAfterValue.Length);
        }

        public IEnumerable<string> GetAssemblyLines()
        {
            return File.ReadAllLines(_assemblyInfoPath);
        }

        public bool AssemblyInfoExists()
        {
            return File.Exists(_assemblyInfoPath);
        }

        private IEnumerable<string> InsertAssemblyInfo(IEnumerable<string> assemblyLines, string attributeName,
            string attributeValue)
        {
            // Uses the same trimmed prefix/suffix test as `GetAssemblyInfo`. The replacement is
            // written without the original indentation.
            return assemblyLines.ExchangeSingleItemThatMatches(
                l => l.Trim().StartsWith(GetAttributeLineBeforeValue(attributeName)) &&
                     l.Trim().EndsWith(AttributeLineAfterValue),
                GetAttributeLineBeforeValue(attributeName) + attributeValue + AttributeLineAfterValue);
        }

        private static string AttributeLineAfterValue => "\")]";

        private static string GetAttributeLineBeforeValue(string attributeName)
        {
            return $"[assembly: {attributeName}(\"";
        }

        public string ProjectDirectory => ProjectFile.ProjectDirectory;
        public ProjectFile ProjectFile { get; }

        /// <summary>
        /// Case-insensitive on the extension, so `App.CSPROJ` counts; a null path counts as not C#.
        /// </summary>
        private bool IsCsProject => ProjectFile.ProjectFilePath?.ToLower().EndsWith(".csproj") ?? false;

        public void LoadSdkProjectInfos(out string assemblyVersion, out string company, out string product)
        {
            var projectXml = XDocument.Load(ProjectFile.ProjectFilePath);
            string companyLocal = null, productLocal = null, assemblyVersionLocal = null;
            // `??=` keeps the first value found across the property groups in document order;
            // later groups cannot overwrite it.
            GetPropertyGroups(projectXml).Do(x =>
            {
                companyLocal ??= x.GetElementByLocalName("Company")?.Value;
                productLocal ??= x.GetElementByLocalName("Product")?.Value;
                assemblyVersionLocal ??= x.GetElementByLocalName("AssemblyVersion")?.Value;
            });

            company = companyLocal ?? "";
            product = productLocal ?? ProjectFile.ProjectName;
            assemblyVersion = assemblyVersionLocal ?? "1.0.0.0";
        }

        public bool ProjectFileIsFullySupported()
        {
            return IsSdkStyleProject() || ProjectIsFullySupportedFrameworkProject();
        }

        public string PublishProfileFolder()
        {
            if (!IsSdkStyleProject())
                throw new Exception("Is not sdk-style-project");
            // Only `.csproj` projects use `Properties`; any other project type uses `My Project`.
            return Path.Combine(ProjectDirectory, IsCsProject ? "Properties" : "My Project","PublishProfiles");
        }

        public string GetPublishProfilePath(string publishProfileName)
        {
            return Path.Combine(PublishProfileFolder(), publishProfileName + ".pubxml");
        }

        public IEnumerable<string> GetFilePublishProfileNames()
        {
            var profilesFolder = PublishProfileFolder();
            if (!Directory.Exists(profilesFolder)) return Array.Empty<string>();
            // Keeps a profile only if one of its property groups has `PublishProtocol` equal to
            // `FileSystem` and a non-empty `PublishDir`. The files are parsed lazily when the
            // result is enumerated, so an invalid profile throws at that point. The names drop
            // `.pubxml`, which `GetPublishProfilePath` adds back.
            return Directory.GetFiles(profilesFolder, "*.pubxml")
                .Where(p => GetPropertyGroups(XDocument.Load(p)).Any(
                    e =>
                    {
                        if (e.GetElementByLocalName(PublishProtocol)?.Value != PublishProtocol_FileSystem) return false;
                        var publishDir = e.GetElementByLocalName(PublishDir);
                        if (publishDir == null) return false;
                        return publishDir.Value.HasValue();
                    }))
                .Select(Path.GetFileNameWithoutExtension);
        }

        #region Profile

        private const string PublishProtocol = "PublishProtocol";
        private const string PublishProtocol_FileSystem = "FileSystem";

        private const string PublishDir = "PublishDir";

        #endregion
    }
}
