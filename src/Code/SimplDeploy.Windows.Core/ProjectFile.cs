/*
 * Wraps one project file path and derives its name, its directory and the `simplDeploy` folder
 * beside it. Publishing artifacts are kept in that folder, and items are described by their path
 * relative to it. It also finds a build configuration's output folder by reading the project's
 * conditioned property groups. Before a destination is used, it checks that the destination does
 * not contain that `simplDeploy` folder.
 */
using SimplDeploy.Collections.Generic;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using SimplDeploy.Xml.Linq;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SimplDeploy.Windows
{
    public class ProjectFile
    {
        public const string DefaultDestinationFolder = "simplDeploy";

        public ProjectFile(string projectFilePath)
        {
            ProjectFilePath = projectFilePath ?? throw new ArgumentNullException(nameof(projectFilePath));
            ProjectName = Path.GetFileNameWithoutExtension(projectFilePath);
            ProjectDirectory = Path.GetDirectoryName(projectFilePath);
        }

        public DeploymentTarget CreateDeploymentTarget(string rootUrl)
        {
            // The target's local folder is `<project dir>\simplDeploy\<escaped root URL>` and is
            // null when the project path has no directory.
            return DeploymentTarget.CreateForProject(rootUrl, GetDefaultDestinationFolder(rootUrl));
        }

        public string GetDefaultDestinationFolder(string rootUrl)
        {
            var projectSimplDeployFolder = GetProjectSimplDeployFolder();
            if (projectSimplDeployFolder == null) return null;
            // A null root URL is escaped as an empty string, which leaves just the `simplDeploy`
            // folder.
            return Path.Combine(projectSimplDeployFolder, (rootUrl ?? "").EscapeNameForFileSystem());
        }

        public string GetBinFolder(string buildConfig)
        {
            var projectXml = XDocument.Load(ProjectFilePath);
            string relativeBinFolder = null;
            // Stops at the first property group for which `TryGetBinFolder` returns an output
            // path.
            AssemblyInfoFactory.GetPropertyGroups(projectXml)?.DoUntil(element =>
                {
                    relativeBinFolder = TryGetBinFolder(element, buildConfig);
                }, () => relativeBinFolder != null,
                false);
            // Combines the project directory with the relative output path and normalizes it to a
            // full local path, so `C:\p` and `bin\Release\` give `C:\p\bin\Release\`. It throws if
            // no group matched.
            return Path.GetFullPath(new Uri(Path.Combine(ProjectDirectory,
                relativeBinFolder ?? throw new InvalidOperationException("relative bin folder not defined"))).LocalPath);
        }

        private string TryGetBinFolder(XElement propertyGroup, string buildConfig)
        {
            var conditionAttribute = propertyGroup.GetAttributeByLocalName("Condition");
            if (conditionAttribute == null) return null;
            var condition = conditionAttribute.Value;
            if (condition == null) return null;
            // Accepts a condition only when `Configuration`, then `==`, then the build config
            // appear in that order. Example: ` '$(Configuration)|$(Platform)' == 'Release|AnyCPU'
            // ` matches `Release`.
            if (!condition.Contains(buildConfig) ||
                !condition.Contains("Configuration") ||
                !condition.Contains("==") ||
                condition.IndexOf(buildConfig, StringComparison.Ordinal) <=
                condition.IndexOf("==", StringComparison.Ordinal) ||
                condition.IndexOf("==", StringComparison.Ordinal) <=
                condition.IndexOf("Configuration", StringComparison.Ordinal)) return null;
            var outputPathElements = propertyGroup.ElementsByLocalName("OutputPath").ToArr();
            // A group with no `OutputPath`, or with more than one, is skipped.
            if (outputPathElements.Length == 1) return outputPathElements[0].Value;
            return null;
        }

        public FurnitureArchive CreateArchiveForPublishing(string archiveFilePath)
        {
            var furnitureItem = CreateForPublishing(archiveFilePath);
            return new FurnitureArchive
            {
                RelativePath = furnitureItem.RelativePath,
                CheckSum = furnitureItem.CheckSum,
                Size = furnitureItem.Size
            };
        }

        public FurnitureItem CreateForPublishing(string filePath)
        {
            // The trailing backslash makes the prefix test folder-exact, so a sibling such as
            // `simplDeployOld` is not accepted.
            var projectSimplDeployFolder = GetProjectSimplDeployFolder().AppendBackslashIfNotExists();
            if (!filePath.StartsWith(projectSimplDeployFolder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentOutOfRangeException("filePath should be in projects simpl deploy folder: " + projectSimplDeployFolder);

            // Example: with the folder `C:\p\simplDeploy\`, the file `C:\p\simplDeploy\site\a.zip`
            // becomes `site\a.zip`.
            var enrichedPath = filePath.Substring(projectSimplDeployFolder.Length);

            // The checksum call also reports the file size through `size`.
            var checkSum = filePath.GetSHA256Checksum(out var size);

            var furnitureItem = new FurnitureItem(enrichedPath, checkSum, size);
            return furnitureItem;
        }

        public string GetProjectSimplDeployFolder()
        {
            if (string.IsNullOrWhiteSpace(ProjectFilePath)) return null;
            var projectFileFolder = Path.GetDirectoryName(ProjectFilePath);
            if (string.IsNullOrWhiteSpace(projectFileFolder)) return null;
            return Path.Combine(projectFileFolder, DefaultDestinationFolder);
        }

        public string ProjectName { get; }
        public string ProjectFilePath { get; }
        public string ProjectDirectory { get; }

        public override string ToString()
        {
            return ProjectFilePath;
        }

        public void EnsureDestinationFolderDoesNotConflictWithProject(string destinationFolder)
        {
            if (DestinationFolderConflictsWithProject(destinationFolder, out var errorMessage))
                throw new SimplDeployException(errorMessage, null);
        }

        public bool DestinationFolderConflictsWithProject(string destinationFolder, out string errorMessage)
        {
            errorMessage = "Destination folder [" + destinationFolder +
                           "] conflicts with project, please choose a different folder!";
            // True when the project's `simplDeploy` folder equals or lies inside the destination.
            // For example, destination `C:\p` conflicts because `C:\p\simplDeploy\` starts with
            // `C:\p\`, but `C:\pp` does not. The message is built even when there is no conflict.
            return GetProjectSimplDeployFolder().AppendBackslashIfNotExists().StartsWith(
                destinationFolder.AppendBackslashIfNotExists(),
                StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
