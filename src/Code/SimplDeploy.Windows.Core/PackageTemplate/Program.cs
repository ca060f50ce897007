/*
 * Writes the embedded manifest and Mayor executable into a fresh temp folder. It then starts the
 * Mayor with the manifest path, waits for it to end and returns the Mayor's exit code as its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SimplDeploy.PackageTemplate
{
    /// <summary>
    /// The package: it carries the manifest and the Mayor, and hands the manifest to the Mayor
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // Each run gets a new folder named by a GUID in 32 hex digits, so two runs never write
            // into the same folder.
            var folder = Path.Combine(Path.GetTempPath(), "simplDeploy", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var manifestPath = Extract("simplDeploy-manifest.xml", folder);
            var mayorPath = Extract("simplDeploy.Mayor.exe", folder);
            // The path is quoted so that a temp path containing spaces reaches the Mayor as one
            // argument.
            using (var mayor = Process.Start(new ProcessStartInfo(mayorPath, "\"" + manifestPath + "\"") { UseShellExecute = false }))
            {
                mayor.WaitForExit();
                return mayor.ExitCode;
            }
        }

        /// <summary>
        /// The resource name doubles as the file name, and File.Create overwrites a file already at
        /// that path.
        /// </summary>
        private static string Extract(string resourceName, string folder)
        {
            var path = Path.Combine(folder, resourceName);
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var file = File.Create(path))
            {
                resource.CopyTo(file);
            }

            return path;
        }
    }
}
