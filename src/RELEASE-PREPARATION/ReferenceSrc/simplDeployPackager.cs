/*
 * Builds a .NET product, gathers its output into a versioned "furniture" folder and zip, then
 * creates one signed installer package per activated deployment target. Package drives the
 * sequence: BuildProduct, CreateTemplateFolderAndFurniture, CreateFurnitureArchive,
 * ExtractProjectTemplate, then TieUpTarget for each target, and finally cleanup. One
 * SimplDeployManifest instance is shared and filled step by step: entry point and icon, furniture
 * list, archive, then root URL and startup arguments per target. Each target's manifest is saved
 * only after its fields are set. Package projects are copied from an extracted template, built
 * with MSBuild, moved to the target folder and deleted again. Progress text goes through
 * OutputLine to the caller's handler.
 */
using SimplDeploy;
using SimplDeploy.Collections.Generic;
using SimplDeploy.Diagnostics;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using SimplDeploy.Windows.Drawing;
using SimplDeploy.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using File = System.IO.File;

namespace SimplDeploy.Windows
{
	/// <summary>
	/// Holds one packaging run's configuration. The manifest is mutated during Package, so an
	/// instance should not run Package concurrently.
	/// </summary>
	public class SimplDeployPackager
	{
		public const string DotnetExe = "dotnet";
		/// <summary>
		/// Picks the last path in the list that exists on disk, so later entries win over earlier
		/// ones when several are installed. It is null when none exist.
		/// </summary>
		public static readonly string MSBuildExe = new[]
		{
			"/usr/bin/xbuild", // Mono's stand-in for MSBuild
			@"C:\Program Files (x86)\Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin\MSBuild.exe",
			@"C:\Program Files (x86)\Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin\MSBuild.exe",
			@"C:\Program Files (x86)\Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin\MSBuild.exe",
			@"C:\Program Files (x86)\Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe",
			@"C:\Program Files (x86)\Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin\MSBuild.exe",
			@"C:\Program Files (x86)\Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe",
			@"C:\Program Files\Microsoft Visual Studio\2022\Enterprise\Msbuild\Current\Bin\MSBuild.exe",
			@"C:\Program Files\Microsoft Visual Studio\2022\Professional\Msbuild\Current\Bin\MSBuild.exe",
			@"C:\Program Files\Microsoft Visual Studio\2022\Community\Msbuild\Current\Bin\MSBuild.exe",
		}.LastOrDefault(File.Exists);
		private const string BuildConfigForPackage = "Release"; // the package projects must always be release

		private const string PdbFileExtension = ".pdb";
		/// <summary>
		/// Build configuration used for the product project, while the package project always uses
		/// BuildConfigForPackage.
		/// </summary>
		private readonly string _buildConfigForProduct;
		/// <summary>
		/// Shared, mutable manifest: later steps read what earlier steps wrote, and each target
		/// overwrites RootUrl and StartupArguments.
		/// </summary>
		private readonly SimplDeployManifest _manifest;
		private readonly bool _startupArgumentsEnabled;
		private readonly ProjectFile _productProjectFile;
		private readonly Action<string> _outputEventHandler;
		private readonly IEnumerable<DeploymentTarget> _deploymentTargets;
		private readonly bool _signPackageEnabled;
		/// <summary>
		/// When both signing modes are enabled, the legacy certificate mode wins; see
		/// SignExeIfNeeded.
		/// </summary>
		private readonly bool _pfxLegacySignEnabled;
		private readonly bool _windowsCommandSignEnabled;
		private readonly string _signWindowsCommandProcessName;
		/// <summary>
		/// Must contain the placeholder [FilePathToBeSigned], which is replaced by the file path at
		/// signing time.
		/// </summary>
		private readonly string _signWindowsCommandArguments;
		private readonly string _certificatePath;
		private readonly string _certificatePassword;
		private readonly string _timeStampServerUrl;
		private readonly SimplDeployPackagerConfig _packagerConfig;

		/// <summary>
		/// Only the config, its ProjectFile and BuildConfig, and the output handler are
		/// null-checked. The other settings are copied as given and checked only when the signing
		/// or landing-page step uses them.
		/// </summary>
		public SimplDeployPackager(SimplDeployPackagerConfig packagerConfig, Action<string> outputEventHandler)
		{
			if (packagerConfig == null) { throw new ArgumentNullException(nameof(packagerConfig)); }

			this._manifest = new SimplDeployManifest(
				packagerConfig.Product,
				packagerConfig.Publisher,
				"",
				packagerConfig.Version,
				packagerConfig.QuietMayor,
				packagerConfig.InAppUpdate,
				"",
				packagerConfig.CustomUninstallProcedureEnabled,
				packagerConfig.UninstallArgs
			);
			this._startupArgumentsEnabled = packagerConfig.StartupArgumentsEnabled;
			this._signPackageEnabled = packagerConfig.SignPackageEnabled;
			this._pfxLegacySignEnabled = packagerConfig.LegacySigningModeEnabled;
			this._windowsCommandSignEnabled = packagerConfig.WindowsCommandSigningEnabled;
			this._signWindowsCommandProcessName = packagerConfig.SignWindowsCommandProcessName;
			this._signWindowsCommandArguments = packagerConfig.SignWindowsCommandArguments;
			this._certificatePath = packagerConfig.CertificatePath;
			this._certificatePassword = packagerConfig.CertificatePassword;
			this._timeStampServerUrl = packagerConfig.TimeStampServerUrl;
			this._deploymentTargets = packagerConfig.DeploymentTargets;
			// The throw expression makes a missing project path fail before any field that depends
			// on it is used.
			this._productProjectFile = new ProjectFile(packagerConfig.ProjectFile ?? throw new ArgumentNullException(nameof(packagerConfig.ProjectFile)));
			this._buildConfigForProduct = packagerConfig.BuildConfig ?? throw new ArgumentNullException(nameof(packagerConfig.BuildConfig));
			this._outputEventHandler = outputEventHandler ?? throw new ArgumentNullException(nameof(outputEventHandler));
			this._packagerConfig = packagerConfig;
		}

		/// <summary>
		/// Returns true only if every activated target was packaged. Any exception is caught,
		/// written to the output and handed back through exception, with false returned. Targets
		/// tied up before the failure stay on disk and are counted in the error line.
		/// </summary>
		public bool Package(out Exception exception, bool buildProject, CancellationToken cancellationToken)
		{
			var totalSucceeded = 0;
			// Materialized once, so the count in the header line matches the loop below.
			var activatedDeploymentTargets = this._deploymentTargets.Where(t => t.IsActivated).ToArr();
			exception = null;
			try
			{
				this.OutputLine(this.PrepareLine($"{activatedDeploymentTargets.Length} Package/s for [{this._manifest.Product}] are being tied up"));

				// ### BEGIN (breakpoint in debug session might come handy ...)
				if (!Version.TryParse(this._manifest.Version, out _))
				{
					throw new SimplDeployException("Version is malformed: " + this._manifest.Version);
				}

				// buildProject false means a non-SDK project is taken as already built and only
				// its bin folder is located.
				var productBinFolder = this.BuildProduct(projectAlreadyBuilt: !buildProject, cancellationToken);
				var templateFolderForVersion = this.CreateTemplateFolderAndFurniture(productBinFolder, cancellationToken);
				var furnitureArchiveFilePath = this.CreateFurnitureArchive(templateFolderForVersion);
				var mayorExePath = Path.Combine(this.ExtractProjectTemplate(), "simplDeploy.Mayor.exe");
				// The Mayor executable is signed once inside the extracted template, so every
				// package copied from that template carries the signed file.
				this.SignExeIfNeeded(mayorExePath, cancellationToken);

				foreach (var deploymentTarget in activatedDeploymentTargets)
				{
					this.TieUpTarget(furnitureArchiveFilePath, deploymentTarget, cancellationToken);
					totalSucceeded++;
				}

				// Runs only after every target is done, because each target copies the extracted
				// template and the furniture archive lives in templateFolderForVersion.
				this.RemoveTemplateDebris();
				templateFolderForVersion.DeleteIfExists(); // cleanup source-folder of furniture ;)
				// ### END
				this.OutputLine(this.PrepareLine($"{totalSucceeded} Package/s for [{this._manifest.Product}] have successfully been tied"));
				return true;
			}
			catch (Exception ex)
			{
				this.OutputLine(ex.GetFullTechnicalExceptionMessage());
				this.OutputLine(this.PrepareLine($"ERROR: Package/s for [{this._manifest.Product}] did not want to be tied up - total succeeded: {totalSucceeded}"));
				exception = ex;
				return false;
			}
		}

		/// <summary>
		/// The zip is first written to the project's simplDeploy folder and only then moved into
		/// the version folder. That version folder is the one being zipped, so writing there
		/// directly would put the archive inside its own source. The manifest receives the
		/// archive's publishing entry.
		/// </summary>
		private string CreateFurnitureArchive(string templateFolderForVersion)
		{
			var fileInProjectFolder = Path.Combine(this._productProjectFile.GetProjectSimplDeployFolder(), "furniture.zip.simpl.deploy");
			var fileUnderVersionFolder = Path.Combine(this._productProjectFile.GetProjectSimplDeployFolder(), this._manifest.Version, "furniture.zip.simpl.deploy");

			// A leftover zip from an earlier run is removed, since CreateFromDirectory fails if
			// the target file exists.
			fileInProjectFolder.DeleteIfExists();
			this.OutputLine($"Create furniture-archive '{fileUnderVersionFolder}'");
			ZipFile.CreateFromDirectory(templateFolderForVersion, fileInProjectFolder, CompressionLevel.Fastest, false);
			File.Move(fileInProjectFolder, fileUnderVersionFolder); // may perform a copy and delete
			this._manifest.FurnitureArchive = this._productProjectFile.CreateArchiveForPublishing(fileUnderVersionFolder);
			return fileUnderVersionFolder;
		}

		/// <summary>
		/// As temp-files are build they should be removed
		/// </summary>
		private void RemoveTemplateDebris()
		{
			// because we extract the templates to "app/packaging" we can also delete these remains of it ...
			PathMonkey.GetPackageTemplateProjectFolder().DeleteIfExists();
			PathMonkey.GetPackageTemplateProjectZip().DeleteIfExists();
		}

		/// <summary>
		/// Recreates the template folder from scratch and unzips the package-template project into
		/// it. CopyPackageTemplateProject later copies from this folder for each target.
		/// </summary>
		private string ExtractProjectTemplate()
		{
			var projectTemplateFile = PathMonkey.GetPackageTemplateProjectZip();
			if (!File.Exists(projectTemplateFile))
			{
				throw new SimplDeployPackageTemplateMayCorruptedException("Project-Template-Zip file not found: " + projectTemplateFile);
			}

			var targetTemplateFolder = PathMonkey.GetPackageTemplateProjectFolder();
			targetTemplateFolder.ResetDirectory();
			ZipFile.ExtractToDirectory(projectTemplateFile, targetTemplateFolder);

			return targetTemplateFolder;
		}

		/// <summary>
		/// Sets the per-target manifest fields before building, because the manifest is saved
		/// inside BuildPackageForDestination.
		/// </summary>
		private void TieUpTarget(
			string furnitureArchiveFilePath,
			DeploymentTarget target,
			CancellationToken cancellationToken)
		{
			var destinationFolder = target.DestinationFolder;
			if (string.IsNullOrWhiteSpace(destinationFolder))
			{
				throw new ArgumentSuccessorOrFieldIsNullOrEmptyException(nameof(destinationFolder));
			}

			this._manifest.RootUrl = target.RootUrl;
			// Cleared explicitly when disabled, so a value from an earlier target cannot carry
			// over in the shared manifest.
			this._manifest.StartupArguments = this._startupArgumentsEnabled ? target.StartupArguments : "";

			this.BuildPackageForDestination(furnitureArchiveFilePath, target.DestinationFolder, cancellationToken);

			this.OutputLine($"package successfully created in 'file:///{Uri.EscapeUriString(destinationFolder.Replace(@"\", "/"))}'");
			this.OutputLine($"package roots at '{this._manifest.RootUrlWithoutPackageName}'");
		}

		/// <summary>
		/// Resulting layout: the furniture archive, the manifest and _rootBak go into
		/// &lt;destination&gt;/&lt;version&gt;. The package exe and index.html go into
		/// &lt;destination&gt; itself, with copies of both in _rootBak.
		/// </summary>
		private void BuildPackageForDestination(string furnitureArchiveFilePath, string destinationFolder, CancellationToken cancellationToken)
		{
			this._productProjectFile.EnsureDestinationFolderDoesNotConflictWithProject(destinationFolder);
			var newFolder = this.PrepareEmptyDestinationVersionFolder(destinationFolder);
			this.OutputLine("Copy furniture-archive into version destination folder ...");
			furnitureArchiveFilePath.CopyFileToFolder(newFolder);
			// This manifest copy already holds this target's RootUrl and StartupArguments, because
			// TieUpTarget set them first.
			this.SaveManifest(newFolder);
			var packagePath = this.CreatePackage(destinationFolder, cancellationToken);
			this.SignExeIfNeeded(packagePath, cancellationToken);
			var landingPagePath = this.CreateLandingPage(destinationFolder);
			// A null path means landing-page creation failed or had no template; packaging still
			// continues.
			var copyLandingPage = (landingPagePath != null);
			this.OutputLine(
				$"Copy package {(copyLandingPage ? "and landing-page " : "")}into version destination folder > _rootBak (for possible restore of the version) ...");
			var replaceBackupFolder = Path.Combine(newFolder, "_rootBak");
			packagePath.CopyFileToFolder(replaceBackupFolder);
			if (copyLandingPage) { landingPagePath.CopyFileToFolder(replaceBackupFolder); }
		}

		/// <summary>
		/// Resetting means a rerun with the same version replaces what that version folder held
		/// before.
		/// </summary>
		private string PrepareEmptyDestinationVersionFolder(string destinationFolder)
		{
			var newVersionedFolder = Path.Combine(destinationFolder, this._manifest.Version);
			this.OutputLine($"Reset destination version-folder '{newVersionedFolder}'");
			newVersionedFolder.ResetDirectory();
			return newVersionedFolder;
		}

		/// <summary>
		/// Does nothing unless signing is enabled. The legacy certificate mode is checked first,
		/// then the command mode; with signing enabled but neither mode selected, it throws.
		/// </summary>
		private void SignExeIfNeeded(string exe, CancellationToken cancellationToken)
		{
			#region nested methods

			SimplDeployException SignException(Exception innerEx) => new SimplDeployException("SignExeIfNeeded() failed", innerEx);

			// Runs a user-defined signing command. The file path is inserted verbatim with no
			// added quotes, so the configured arguments must quote the placeholder if paths can
			// contain spaces.
			void WindowsCommandSign()
			{
				if (string.IsNullOrWhiteSpace(this._signWindowsCommandProcessName)) { throw SignException(new ArgumentException("Can not be empty", nameof(_signWindowsCommandProcessName))); }

				if (string.IsNullOrWhiteSpace(this._signWindowsCommandArguments)) { throw SignException(new ArgumentException("Can not be empty", nameof(this._signWindowsCommandArguments))); }

				if (!this._signWindowsCommandArguments.Contains("[FilePathToBeSigned]")) { throw SignException(new ArgumentException("Placeholder '[FilePathToBeSigned]' missing", nameof(this._signWindowsCommandArguments))); }

				ExecuteSignCommandExpectingZeroExitCode(this._signWindowsCommandProcessName, this._signWindowsCommandArguments.Replace("[FilePathToBeSigned]", exe));
			}

			void PfxLegacySign()
			{
				var toolPath = @"C:\Program Files (x86)\Microsoft SDKs\ClickOnce\SignTool\signtool.exe";
				if (!File.Exists(toolPath) && File.Exists("/usr/local/bin/signtool")) { toolPath = "/usr/local/bin/signtool"; } // the stand-in on Linux

				if (!File.Exists(toolPath)) { throw SignException(new FileNotFoundException("SigningTool not found '" + toolPath + "'", toolPath)); }

				var cert = new X509Certificate2(this._certificatePath, this._certificatePassword, X509KeyStorageFlags.DefaultKeySet);
				// The certificate's thumbprint is passed via /sha1 so signtool selects exactly
				// this certificate.
				var certSha1 = cert.GetCertHashString();

				// First pass signs with default digests. When a timestamp URL is set, it is passed
				// via /t.
				var arguments = "sign " +
				                this.GetTimeStampParameter("/t") +
				                "/f \"" + this._certificatePath + "\" /p " + this._certificatePassword + " /sha1 " + certSha1 +
				                " \"" + exe + "\"";

				ExecuteSignCommandExpectingZeroExitCode(toolPath, arguments);

				// SHA256
				{
					// Second pass appends (/as) a SHA-256 signature with a SHA-256 file digest.
					// When a timestamp URL is set, it uses /tr with /td sha256, so the file ends
					// up with two signatures.
					var arguments2 = $"sign {this.GetTimeStampParameter("/td sha256 /tr")}/fd sha256 /as /f \"{this._certificatePath}\" /p {this._certificatePassword} /sha1 {certSha1} \"{exe}\"";
					ExecuteSignCommandExpectingZeroExitCode(toolPath, arguments2);
				}
			}

			// Throws on any non-zero exit code. The message holds the trimmed standard output and
			// error text.
			void ExecuteSignCommandExpectingZeroExitCode(string processName, string arguments)
			{
				var exitCode = ProcessExtension.StartProcessAndWait(processName, arguments, cancellationToken, out var outputData, out var errorData);
				if (exitCode != 0)
				{
					// The certificate password is replaced by "***" in the shown arguments, so it
					// does not appear in the exception text.
					var shownArguments = string.IsNullOrEmpty(this._certificatePassword) ? arguments : arguments.Replace(this._certificatePassword, "***");
					throw new SimplDeployException($"The exit code of the process '{processName}' arguments '{shownArguments}' did not indicate success: {exitCode}\r\ndetails:\r\n{(outputData?.Trim() + " " + errorData?.Trim()).Trim()}");
				}
			}

			#endregion nested methods

			if (!this._signPackageEnabled) { return; }

			var exeFileName = Path.GetFileName(exe);
			this.OutputLine($"Signing '{exeFileName}' ...");

			// call according tool
			if (this._pfxLegacySignEnabled) { PfxLegacySign(); } else if (this._windowsCommandSignEnabled) { WindowsCommandSign(); } else { throw SignException(new Exception("No sign method!")); }
		}

		/// <summary>
		/// Returns either "" or the parameter, the URL and a trailing space, e.g. "/t U " for URL
		/// U. The result can therefore be concatenated directly in front of the next switch.
		/// </summary>
		private string GetTimeStampParameter(string parameterName)
		{
			return string.IsNullOrWhiteSpace(this._timeStampServerUrl) ? "" : parameterName + " " + this._timeStampServerUrl + " ";
		}

		/// <summary>
		/// Fills the embedded HTML template with manifest values and writes index.html into the
		/// destination folder. It returns null instead of throwing on a missing template or any
		/// write or replace failure.
		/// </summary>
		private string CreateLandingPage(string destinationFolder)
		{
			this.OutputLine("Create landing page ...");

			var templateBytes = this.TryGetLandingPage();
			if (templateBytes == null)
			{
				this.OutputLine("WARNING: Unable to create landing page, template was not found");
				return null;
			}

			try
			{
				var content = Encoding.UTF8
					.GetString(templateBytes)
					.Replace("[#simpleDeployTitle#]", this._manifest.Product + " - " + this._manifest.Publisher)
					.Replace("[#simpleDeployBase64Icon#]", this._manifest.Icon)
					.Replace("[#simpleDeployProduct#]", this._manifest.Product)
					.Replace("[#simpleDeployPublisher#]", this._manifest.Publisher)
					.Replace("[#simpleDeployVersion#]", this._manifest.Version)
					.Replace("[#simpleDeployRootUrlWithoutPackageNameTidy#]", this._manifest.RootUrlWithoutPackageNameTidyUI)
					.Replace("[#simpleDeployRootUrlWithoutPackageName#]", this._manifest.RootUrlWithoutPackageName)
					.Replace("[#simpleDeployRootUrlTidy#]", this._manifest.RootUrlTidy)
					.Replace("[#simpleDeployRootUrl#]", this._manifest.RootUrl);

				var targetPageFilePath = Path.Combine(destinationFolder, "index.html");

				File.WriteAllText(targetPageFilePath, content);

				return targetPageFilePath;
			}
			catch (Exception)
			{
				this.OutputLine("WARNING: Unable to create landing page, reason unknown");
				return null;
			}
		}

		/// <summary>
		/// Looks up the embedded resource named after the runtime type's namespace plus
		/// ".landingPage.html". A missing resource or a read error yields null.
		/// </summary>
		private byte[] TryGetLandingPage()
		{
			try
			{
				using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType().Namespace + ".landingPage.html"))
				{
					return stream?.ReadAllBytes();
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Centres a message in a bar of "=" characters. The text is first padded with one space on
		/// each side and returned unchanged once it reaches 119 characters.
		/// </summary>
		private string PrepareLine(string line)
		{
			int i;

			line = $" {line} ";
			if (line.Length < 119)
			{
				// Example: "abc" becomes " abc " (5 characters), so i = (119 - 5) / 2 = 57.
				i = (119 - line.Length) / 2;
			}
			else
			{
				return line;
			}

			var output = "";
			// Continuing the example: 57 "=" are written, then the 5-character text (62
			// characters), then "=" until the length passes 119. The result is 120 characters with
			// 57 bars on the left and 58 on the right.
			while (output.Length <= 119)
			{
				output += "=";
				if (output.Length == i)
				{
					output += line;
				}
			}

			return output;
		}

		/// <summary>
		/// Copies the product output into a fresh version folder and records each copied file in
		/// the manifest, which is later saved with every package.
		/// </summary>
		private string CreateTemplateFolderAndFurniture(string productBinFolder, CancellationToken cancellationToken)
		{
			var versionSrcFolder = this.CreateTemplateVersionFolder();
			var furnitureList = this.PrepareFurniture(productBinFolder, versionSrcFolder, cancellationToken);

			this.OutputLine("Collecting furniture-items checksum for manifest ...");
			this._manifest.Furniture = furnitureList.Select(file => this._productProjectFile.CreateForPublishing(file)).ToList(); // finally hand over all furniture items to the manifest which will be handled by packager

			return versionSrcFolder;
		}

		/// <summary>
		/// SDK-style projects are always published with their publish profile, whatever
		/// projectAlreadyBuilt says. Other projects are built with MSBuild unless already built.
		/// </summary>
		private string BuildProduct(bool projectAlreadyBuilt, CancellationToken cancellationToken)
		{
			if (!File.Exists(this._productProjectFile.ProjectFilePath))
			{
				throw new ProductBuildAbortedException($"Project file '{this._productProjectFile.ToString()}' does not exist.");
			}

			if (this._packagerConfig.SdkStyleProject)
			{
				this.OutputLine($"Publish product-project '{this._productProjectFile}' according to publish-profile '{this._packagerConfig.SdkStyleProjectProperties.FolderPublishProfileName}'");
			}
			else if (!projectAlreadyBuilt)
			{
				this.OutputLine($"Build product-project '{this._productProjectFile}' with build-config '{this._buildConfigForProduct}'");
			}

			var productBinFolder = this.DeployAndGetOutputForProduct(this._productProjectFile, this._buildConfigForProduct, cancellationToken, projectAlreadyBuilt);

			var productEntryPointFileName = new AssemblyInfoFactory(this._productProjectFile).TryPredictAssemblyEntryPoint();

			// The predicted entry point must exist in the output folder, otherwise packaging stops
			// here.
			var exe = Path.Combine(productBinFolder, productEntryPointFileName);
			if (!File.Exists(exe))
			{
				throw new SimplDeployException("Entry point of product not found: " + productEntryPointFileName, new FileNotFoundException("File not found: " + exe, exe));
			}

			// Signing happens before the furniture is copied from this folder, so the signed exe
			// is what gets shipped and checksummed.
			this.SignExeIfNeeded(exe, cancellationToken);
			this._manifest.EntryPoint = productEntryPointFileName;
			// The exe's associated icon is stored in the manifest as Base64 for the package and
			// the landing page.
			this._manifest.Icon = (Icon.ExtractAssociatedIcon(exe)?.ToBitmap()).ImageToBase64();

			return productBinFolder;
		}

		/// <summary>
		/// Returns the destination paths of all copied files. The list is filled through the
		/// CopyFile callback while CopyDirectory runs, so it is complete once that call returns.
		/// </summary>
		private IEnumerable<string> PrepareFurniture(string binariesFolder, string versionFolder, CancellationToken cancellationToken)
		{
			var furniture = new List<string>();
			this.CopyDirectory(binariesFolder, versionFolder, cancellationToken, CopyFile);

			void CopyFile(string srcFile, string destFile)
			{
				// PDB files are left out unless ShipPdb is set. The check is case-sensitive, so
				// ".PDB" still gets copied.
				if (!this._packagerConfig.ShipPdb && srcFile.EndsWith(PdbFileExtension))
				{
					return;
				}

				var d = destFile ?? ""; // dest file is only null for empty directories; for files we always expect content
				this.OutputLine("Copy furniture-item '" + srcFile + "'");
				srcFile.Copy(d);
				furniture.Add(d);
			}

			return furniture;
		}

		private string CreateTemplateVersionFolder()
		{
			var newFolder = Path.Combine(this._productProjectFile.GetProjectSimplDeployFolder(), this._manifest.Version);
			this.OutputLine($"Reset template-folder '{newFolder}'");
			newFolder.ResetDirectory();
			return newFolder;
		}

		private void OutputLine(string line) => this.OutputString("\r\n" + line);

		private void OutputString(string str)
		{
			this._outputEventHandler.Invoke(str);
		}

		/// <summary>
		/// Builds one package in a temporary copy of the template: it saves the manifest, stamps a
		/// new project GUID and the assembly info, renames the assembly, builds, moves the exe and
		/// deletes the copy. Any other failure is rethrown as
		/// SimplDeployPackageTemplateMayCorruptedException with the original as inner exception.
		/// </summary>
		private string CreatePackage(string destinationFolder, CancellationToken cancellationToken)
		{
			try
			{
				this.OutputLine("Copy package-template ...");
				var packageProjectPath = this.CopyPackageTemplateProject(cancellationToken);

				this.OutputLine("Create package-manifest ...");
				this.SaveManifest(packageProjectPath);

				// The same fresh GUID goes into the assembly info and the project file, so both
				// match for this package.
				var projectGuid = Guid.NewGuid();
				new AssemblyInfoFactory(new ProjectFile(BuildProjectFileFullPath(packageProjectPath))).UpdateAssemblyInfo(projectGuid, this._manifest);

				this.OutputLine("Prepare package ...");
				this.UpdateProjectFile(packageProjectPath, projectGuid);

				this.OutputLine("Build package ...");
				var packageFile = this.BuildPackage(packageProjectPath, cancellationToken);

				this.OutputLine("Move package to destination folder ...");
				var targetPackage = MovePackageToDestinationFolder(packageFile, destinationFolder);

				this.OutputLine("Remove package-template ...");
				this.DeleteProject(packageProjectPath);
				return targetPackage;
			}
			catch (Exception ex) when (!(ex is SimplDeployPackageTemplateMayCorruptedException))
			{
				throw new SimplDeployPackageTemplateMayCorruptedException(ex.Message, ex); // inner exception contains exact exception details
			}
		}

		/// <summary>
		/// The existing file is deleted first because File.Move fails when the target already
		/// exists.
		/// </summary>
		private static string MovePackageToDestinationFolder(string packageFile, string destinationFolder)
		{
			if (packageFile == null) { throw new ArgumentNullException(nameof(packageFile)); }

			Directory.CreateDirectory(destinationFolder);
			var targetPackage = Path.Combine(destinationFolder, Path.GetFileName(packageFile));
			RemoveFileIfExists(targetPackage);
			File.Move(packageFile, targetPackage);
			return targetPackage;
		}

		/// <summary>
		/// Each package gets its own new temp directory, so the extracted template itself stays
		/// untouched for the next target.
		/// </summary>
		private string CopyPackageTemplateProject(CancellationToken cancellationToken)
		{
			var targetPath = PathMonkey.CreateSimplDeployTempDir();
			this.CopyDirectory(PathMonkey.GetPackageTemplateProjectFolder(), targetPath, cancellationToken);
			return targetPath;
		}

		private void SaveManifest(string targetPath)
		{
			this._manifest.SaveToXml(Path.Combine(targetPath, "simplDeploy-manifest.xml"));
		}

		/// <summary>
		/// The package exe is named after the escaped product name plus ".simplDeploy-package".
		/// BuildPackageFileName adds ".exe".
		/// </summary>
		private string BuildAssemblyName() => this._manifest.Product.EscapeNameForFileSystem() + ".simplDeploy-package";

		/// <summary>
		/// Edits the copied template's csproj in place. The stop condition given to DoUntil is that
		/// both the ProjectGuid and the AssemblyName have been set. The file is saved even if
		/// neither element was found.
		/// </summary>
		private void UpdateProjectFile(string projectPath, Guid projectGuid)
		{
			var projectFile = BuildProjectFileFullPath(projectPath);
			if (!File.Exists(projectFile))
			{
				throw new SimplDeployPackageTemplateMayCorruptedException($"The file '{projectFile}' does not exist.");
			}

			var guidUpdated = false;
			var assemblyNameUpdated = false;

			var projectElements = XDocument.Load(projectFile);

			var propertyGroups = AssemblyInfoFactory.GetPropertyGroups(projectElements);
			propertyGroups?.DoUntil(
				element =>
				{
					if (TryUpdateProjectGuid(projectGuid, element))
					{
						guidUpdated = true;
					}

					if (this.TryUpdateAssemblyName(element))
					{
						assemblyNameUpdated = true;
					}
				},
				() => guidUpdated && assemblyNameUpdated,
				false);

			projectElements.Save(projectFile);
		}

		private static string BuildProjectFileFullPath(string projectPath) => Path.Combine(projectPath, @"simplDeploy.PackageTemplate.csproj");

		private bool TryUpdateAssemblyName(XContainer propertyGroup)
		{
			if (!AssemblyInfoFactory.TryGetAssemblyName(propertyGroup, out var assemblyNameElement))
			{
				return false;
			}

			assemblyNameElement.SetValue(this.BuildAssemblyName());

			return true;
		}

		/// <summary>
		/// Only a property group with exactly one ProjectGuid element is changed. The GUID is
		/// written in braces and upper case, e.g. {0F8FAD5B-D9CB-469F-A165-70867728950E}.
		/// </summary>
		private static bool TryUpdateProjectGuid(Guid projectGuid, XContainer propertyGroup)
		{
			var projectGuidCandidates = propertyGroup.ElementsByLocalName("ProjectGuid").ToArr();
			if (projectGuidCandidates.Length != 1)
			{
				return false;
			}

			projectGuidCandidates[0].SetValue(projectGuid.ToString("B").ToUpper());

			return true;
		}

		/// <summary>
		/// The package project is always built with MSBuild in Release. The exe is expected under
		/// that configuration's bin folder and must exist there.
		/// </summary>
		private string BuildPackage(string projectPath, CancellationToken cancellationToken)
		{
			var packageProjectFile = new ProjectFile(BuildProjectFileFullPath(projectPath));

			var packageFile = Path.Combine(DeployNetFrameworkProject(packageProjectFile, BuildConfigForPackage, cancellationToken), this.BuildPackageFileName());
			if (!File.Exists(packageFile))
			{
				throw new FileNotFoundException("Built package could not be found: " + packageFile);
			}

			return packageFile;
		}

		private string BuildPackageFileName()
		{
			return this.BuildAssemblyName() + ".exe";
		}

		/// <summary>
		/// Returns the folder that holds the product's output: the publish profile's output dir for
		/// SDK-style projects, otherwise the bin folder for buildConfig.
		/// </summary>
		private string DeployAndGetOutputForProduct(ProjectFile projectFile, string buildConfig, CancellationToken cancellationToken, bool netFrameworkProjectAlreadyBuilt)
		{
			if (string.IsNullOrWhiteSpace(projectFile.ProjectDirectory)) { throw new ArgumentSuccessorOrFieldIsNullOrEmptyException(nameof(projectFile)); }

			if (this._packagerConfig.SdkStyleProject)
			{
				// get build args & output dir
				return this.PublishWithPublishProfile(projectFile, cancellationToken);
			}

			return netFrameworkProjectAlreadyBuilt
				? projectFile.GetBinFolder(buildConfig)
				: DeployNetFrameworkProject(projectFile, buildConfig, cancellationToken);
		}

		/// <summary>
		/// Runs "dotnet publish" with the profile's parameters plus the log-file switches, and
		/// fails on a non-zero exit code.
		/// </summary>
		private string PublishWithPublishProfile(ProjectFile projectFile, CancellationToken cancellationToken)
		{
			var logFile = new LogFile();
			var publishProfile = this._packagerConfig.GetPublishProfile();
			var desiredParameters = $"publish \"{projectFile}\" {publishProfile.GetPublishParams()} {logFile.BuildParams()}";

			this.OutputLine($"{DotnetExe} {desiredParameters}");

			var exitCode = ProcessExtension.StartProcessAndWait(DotnetExe, desiredParameters, cancellationToken);

			logFile.CheckExitCode(exitCode);

			return publishProfile.GetOutputDir(projectFile);
		}

		/// <summary>
		/// Runs MSBuild on the project with the given configuration, then returns the project's bin
		/// folder for that configuration.
		/// </summary>
		private string DeployNetFrameworkProject(ProjectFile projectFile, string buildConfig, CancellationToken cancellationToken)
		{
			var logFile = new LogFile();
			var desiredParameters = $"\"{projectFile}\" /p:Configuration={buildConfig} {logFile.BuildParams()}";

			this.OutputLine(MSBuildExe);

			logFile.CheckExitCode(ProcessExtension.StartProcessAndWait(MSBuildExe, desiredParameters, cancellationToken));

			return projectFile.GetBinFolder(buildConfig);
		}

		/// <summary>
		/// Each build gets its own temp log file. On a non-zero exit code, its contents are read,
		/// deleted and appended to the exception.
		/// </summary>
		private class LogFile
		{
			public LogFile()
			{
				this.LogFilePath = PathMonkey.CreateSimplDeployTempLogFile();
			}

			private string LogFilePath { get; }

			public void CheckExitCode(int exitCode)
			{
				if (exitCode == 0)
				{
					return;
				}

				throw new SimplDeployException($"The exit code of the process '{MSBuildExe}' did not indicate success: {exitCode}\r\n\r\n\r\n" + this.GetAndClearErrorLogDetails());
			}

			/// <summary>
			/// If the log cannot be read, the exception message simply ends without details,
			/// because null is concatenated as empty text.
			/// </summary>
			private string GetAndClearErrorLogDetails()
			{
				try
				{
					var output = File.ReadAllText(this.LogFilePath);
					File.Delete(this.LogFilePath);
					return output;
				}
				catch
				{
					return null;
				}
			}

			/// <summary>
			/// Limits console output to errors. It also writes errors to the log file in append
			/// mode, which GetAndClearErrorLogDetails reads back.
			/// </summary>
			public string BuildParams()
			{
				return "/clp:ErrorsOnly"
				       + " /fl1 /flp1:logfile=" + this.LogFilePath + ";append;verbosity=n;errorsonly";
			}
		}

		private static void RemoveFileIfExists(string targetPackage)
		{
			if (File.Exists(targetPackage))
			{
				File.Delete(targetPackage);
			}
		}

		private void DeleteProject(string projectPath)
		{
			Directory.Delete(projectPath, true);
		}

		/// <summary>
		/// Mirrors the whole tree: every subfolder is created first, so empty folders are kept, and
		/// then each file is copied or passed to overrideFileCopy. Cancellation is checked before
		/// each file.
		/// </summary>
		private void CopyDirectory(string sourcePath, string destinationPath, CancellationToken cancellationToken, Action<string, string> overrideFileCopy = null)
		{
			// The trailing separator makes the Replace below yield a relative path. Without it the
			// remainder would start with a separator, and Path.Combine would drop destinationPath.
			if (!sourcePath.EndsWith($"{Path.DirectorySeparatorChar}"))
			{
				sourcePath += $"{Path.DirectorySeparatorChar}";
			}

			foreach (var folderPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
			{
				var destFolderPath = Path.Combine(destinationPath, folderPath.Replace(sourcePath, ""));
				Directory.CreateDirectory(destFolderPath);
			}

			foreach (var sourceFilePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
			{
				var destFilePath = Path.Combine(destinationPath, sourceFilePath.Replace(sourcePath, ""));

				cancellationToken.ThrowIfCancellationRequested();

				if (overrideFileCopy != null)
				{
					overrideFileCopy.Invoke(sourceFilePath, destFilePath);
				}
				else
				{
					// The default copy overwrites existing files in the destination.
					File.Copy(sourceFilePath, destFilePath, true);
				}
			}
		}
	}
}
