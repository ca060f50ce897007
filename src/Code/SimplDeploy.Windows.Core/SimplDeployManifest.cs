/*
 * Holds the package manifest and writes it as XML with XmlSerializer under the root element
 * simplDeployManifest. The constructor fills the product settings; RootUrl, StartupArguments and
 * the furniture entries are set afterwards through their properties. The derived root URL
 * properties build on one another: the tidy form, then the form without the package name, then the
 * form for the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SimplDeploy.Windows
{
    [XmlRoot("simplDeployManifest")]
    public class SimplDeployManifest
    {
        /// <summary>
        /// Being private, it leaves the full constructor as the only way to build a manifest from
        /// outside the class.
        /// </summary>
        private SimplDeployManifest()
        {
        }

        public SimplDeployManifest(string product, string publisher, string icon, string version, bool quietMayor,
            bool inAppUpdate, string entryPoint, bool customUninstallProcedureEnabled, string uninstallArgs)
        {
            Product = product;
            Publisher = publisher;
            Icon = icon;
            Version = version;
            QuietMayor = quietMayor;
            InAppUpdate = inAppUpdate;
            EntryPoint = entryPoint;
            CustomUninstallProcedureEnabled = customUninstallProcedureEnabled;
            UninstallArgs = uninstallArgs;
        }

        [XmlElement("product")] public string Product { get; set; }

        [XmlElement("publisher")] public string Publisher { get; set; }

        [XmlElement("version")] public string Version { get; set; }

        [XmlElement("icon")] public string Icon { get; set; }

        [XmlElement("entryPoint")] public string EntryPoint { get; set; }

        [XmlElement("quietMayor")] public bool QuietMayor { get; set; }

        [XmlElement("inAppUpdate")] public bool InAppUpdate { get; set; }

        [XmlElement("customUninstallProcedureEnabled")] public bool CustomUninstallProcedureEnabled { get; set; }

        [XmlElement("uninstallArgs")] public string UninstallArgs { get; set; }

        /// <summary>
        /// Taken as free text; for example, " x/app/Setup.EXE " gives RootUrlTidy
        /// "x/app/Setup.EXE/" and RootUrlWithoutPackageName "x/app/". A bare "setup.exe" gives an
        /// empty string, and null gives "/".
        /// </summary>
        [XmlElement("rootUrl")] public string RootUrl { get; set; }

        [XmlElement("startupArguments")] public string StartupArguments { get; set; }

        /// <summary>
        /// With XmlElement on a list, each item is written as its own furniture element, with no
        /// wrapping element.
        /// </summary>
        [XmlElement("furniture")] public List<FurnitureItem> Furniture { get; set; } = new List<FurnitureItem>();

        [XmlElement("furnitureArchive")] public FurnitureArchive FurnitureArchive { get; set; }

        /// <summary>
        /// The root URL, ending with a slash
        /// </summary>
        public string RootUrlTidy => (RootUrl ?? "").Trim().TrimEnd('/') + "/";

        /// <summary>
        /// The root URL without a package file name (*.exe) at its end, ending with a slash
        /// </summary>
        public string RootUrlWithoutPackageName => RootUrlTidy.EndsWith(".exe/", StringComparison.OrdinalIgnoreCase)
            ? RootUrlTidy.Substring(0, RootUrlTidy.TrimEnd('/').LastIndexOf('/') + 1)
            : RootUrlTidy;

        /// <summary>
        /// The root URL without a package file name, as shown to a user: without the slash at its end
        /// </summary>
        public string RootUrlWithoutPackageNameTidyUI => RootUrlWithoutPackageName.TrimEnd('/');

        public string GetDescription()
        {
            // For example, "Tool", "1.2" and "Pub" give "Tool 1.2 (Pub)".
            return $"{Product} {Version} ({Publisher})";
        }

        public void SaveToXml(string path)
        {
            // File.Create overwrites an existing file, and string properties that are null are
            // left out of the XML.
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(SimplDeployManifest)).Serialize(stream, this);
            }
        }
    }
}
