/*
 * Builds the library's working paths inside a simplDeploy folder in the system temp folder. Each
 * folder getter calls Directory.CreateDirectory, which returns an existing folder as it is. As a
 * result, the parent folders exist on first use without any setup call.
 */
using System;
using System.IO;
using System.Reflection;

namespace SimplDeploy.IO
{
    public static class PathMonkey
    {
        private const string PackageTemplateResourceName = "SimplDeploy.Windows.simplDeploy.PackageTemplate.zip";

        private static string GetSimplDeployTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "simplDeploy")).FullName;
        }

        private static string GetAppFolder()
        {
            return Directory.CreateDirectory(Path.Combine(GetSimplDeployTempFolder(), "app")).FullName;
        }

        public static string CreateSimplDeployTempDir()
        {
            return Directory.CreateDirectory(Path.Combine(GetSimplDeployTempFolder(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string CreateSimplDeployTempLogFile()
        {
            // Only a unique path is returned; the log file itself is not created here.
            return Path.Combine(GetSimplDeployTempFolder(), Guid.NewGuid().ToString("N") + ".log");
        }

        public static string GetPackageTemplateProjectFolder()
        {
            // The app folder is created on the way, but the packaging folder below it is not.
            return Path.Combine(GetAppFolder(), "packaging");
        }

        /// <summary>
        /// The package template ships inside the library: it is written out when it is not there
        /// </summary>
        public static string GetPackageTemplateProjectZip()
        {
            var zipFilePath = Path.Combine(GetAppFolder(), "simplDeploy.PackageTemplate.zip");
            // An existing zip is returned as it is, without comparing it to the embedded resource.
            if (File.Exists(zipFilePath)) return zipFilePath;
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(PackageTemplateResourceName))
            {
                // When the resource is absent, nothing is written and the returned path may not
                // exist.
                if (resource != null) File.WriteAllBytes(zipFilePath, resource.ReadAllBytes());
            }

            return zipFilePath;
        }
    }
}
