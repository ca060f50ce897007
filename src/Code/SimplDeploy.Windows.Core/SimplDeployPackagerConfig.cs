/*
 * Collects the settings for one packaging run: project and build configuration, product data,
 * deployment targets, SDK-style project options and signing options. GetPublishProfile reads the
 * project's publish profile, using the project file path and the folder publish profile name.
 */
using System.Collections.Generic;

namespace SimplDeploy.Windows
{
    public class SimplDeployPackagerConfig
    {
        public string ProjectFile { get; set; }
        public string BuildConfig { get; set; }
        public string Product { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public bool QuietMayor { get; set; }
        public bool InAppUpdate { get; set; }
        public bool CustomUninstallProcedureEnabled { get; set; }
        public string UninstallArgs { get; set; }
        public bool StartupArgumentsEnabled { get; set; }
        public bool ShipPdb { get; set; }
        /// <summary>
        /// Starts empty rather than null, so targets can be added or enumerated right away.
        /// </summary>
        public List<DeploymentTarget> DeploymentTargets { get; set; } = new List<DeploymentTarget>();

        public bool SdkStyleProject { get; set; }
        /// <summary>
        /// Created up front so callers can set FolderPublishProfileName without creating this
        /// object first, as the example program does.
        /// </summary>
        public SdkStyleProjectProperties SdkStyleProjectProperties { get; set; } = new SdkStyleProjectProperties();

        public bool SignPackageEnabled { get; set; }
        public bool LegacySigningModeEnabled { get; set; }
        public bool WindowsCommandSigningEnabled { get; set; }
        public string SignWindowsCommandProcessName { get; set; }
        public string SignWindowsCommandArguments { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        public string TimeStampServerUrl { get; set; }

        public PublishProfile GetPublishProfile()
        {
            // A new ProjectFile and AssemblyInfoFactory are built on each call, so a changed
            // ProjectFile path takes effect on the next call.
            var publishProfilePath = new AssemblyInfoFactory(new ProjectFile(ProjectFile))
                .GetPublishProfilePath(SdkStyleProjectProperties.FolderPublishProfileName);
            return PublishProfile.LoadFromFile(publishProfilePath);
        }
    }

    public class SdkStyleProjectProperties
    {
        public string FolderPublishProfileName { get; set; }
    }
}
