/*
 * A command-line example that builds a packager config from a project file, a version and one or
 * more root URLs, takes product and publisher from the project, and runs the packager with console
 * output. The exit code is 0 on success and 1 on wrong usage or failed packaging.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SimplDeploy.Windows.Example
{
    /// <summary>
    /// Packages a project for one deployment target per root URL
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Three arguments are the minimum: the project file, the version and at least one root
            // URL.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SimplDeploy.Windows.Core.Example.exe <project file> <version> <root URL> [<root URL> ...]");
                return 1;
            }

            // A relative project path is resolved against the current directory.
            var projectFile = new ProjectFile(Path.GetFullPath(args[0]));
            var assemblyInfoFactory = new AssemblyInfoFactory(projectFile);
            var config = new SimplDeployPackagerConfig
            {
                ProjectFile = projectFile.ProjectFilePath,
                BuildConfig = "Release",
                Version = args[1],
                DeploymentTargets = args.Skip(2).Select(projectFile.CreateDeploymentTarget).ToList(),
                SdkStyleProject = assemblyInfoFactory.IsSdkStyleProject()
            };
            if (config.SdkStyleProject)
            {
                // FirstOrDefault leaves the name null when the project has no file publish
                // profile.
                config.SdkStyleProjectProperties.FolderPublishProfileName = assemblyInfoFactory.GetFilePublishProfileNames().FirstOrDefault();
                assemblyInfoFactory.LoadSdkProjectInfos(out _, out var company, out var product);
                config.Product = product;
                // The project's company value becomes the publisher, as AssemblyCompany does in
                // the non-SDK branch.
                config.Publisher = company;
            }
            else
            {
                var assemblyLines = assemblyInfoFactory.GetAssemblyLines();
                config.Product = assemblyInfoFactory.GetAssemblyInfo(assemblyLines, "AssemblyProduct");
                config.Publisher = assemblyInfoFactory.GetAssemblyInfo(assemblyLines, "AssemblyCompany");
            }

            // Console.Write receives the packager's output, and WriteLine then ends its last line.
            var succeeded = new SimplDeployPackager(config, Console.Write).Package(out _, true, CancellationToken.None);
            Console.WriteLine();
            return succeeded ? 0 : 1;
        }
    }
}
