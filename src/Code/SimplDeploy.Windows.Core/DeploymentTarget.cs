/*
 * Holds one deployment target of the packager config: a root URL, a destination folder, optional
 * startup arguments and whether the target is active.
 */
namespace SimplDeploy.Windows
{
    public class DeploymentTarget
    {
        public bool IsActivated { get; set; }
        public string RootUrl { get; set; }
        public string DestinationFolder { get; set; }
        public string StartupArguments { get; set; }

        public static DeploymentTarget CreateForProject(string rootUrl, string destinationFolder)
        {
            // StartupArguments is left null here, so a target made this way starts without
            // arguments.
            return new DeploymentTarget { IsActivated = true, RootUrl = rootUrl, DestinationFolder = destinationFolder };
        }
    }
}
