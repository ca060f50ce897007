using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SimplDeploy.Diagnostics;
using SimplDeploy.Exceptions;
using Xunit;

namespace SimplDeploy.Windows.Tests
{
    public class SimplDeployPackagerTests
    {
        private const string Version = "1.2.0.0";
        private const string Program = "class Program { static void Main() { System.Console.WriteLine(\"Hello\"); } }";

        private static string WriteFrameworkProject(TestFolder folder)
        {
            folder.Write("Program.cs", Program);
            folder.Write(Path.Combine("Properties", "AssemblyInfo.cs"), AssemblyInfoFactoryTests.AssemblyInfo);
            return folder.Write("HelloApp.csproj", @"<Project ToolsVersion=""15.0"" DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><OutputType>Exe</OutputType><AssemblyName>HelloApp</AssemblyName><TargetFrameworkVersion>v4.8</TargetFrameworkVersion></PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)' == 'Release' ""><OutputPath>bin/Release/</OutputPath></PropertyGroup>
  <ItemGroup><Reference Include=""System"" /><Compile Include=""Program.cs"" /><Compile Include=""Properties/AssemblyInfo.cs"" /></ItemGroup>
  <Import Project=""$(MSBuildToolsPath)/Microsoft.CSharp.targets"" />
</Project>");
        }

        private static SimplDeployPackagerConfig CreateConfig(string projectFile, params string[] rootUrls)
        {
            return new SimplDeployPackagerConfig
            {
                ProjectFile = projectFile,
                BuildConfig = "Release",
                Product = "Hello App",
                Publisher = "Demo Ltd",
                Version = Version,
                DeploymentTargets = rootUrls.Select(new ProjectFile(projectFile).CreateDeploymentTarget).ToList()
            };
        }

        private static XElement LoadManifest(DeploymentTarget target)
        {
            return XDocument.Load(Path.Combine(target.DestinationFolder, Version, "simplDeploy-manifest.xml")).Root;
        }

        private static string Sha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(filePath))).Replace("-", "");
        }

        [Fact]
        public void BuildsAFrameworkProjectAndTiesUpAPackageForEachTarget()
        {
            using (var folder = new TestFolder())
            {
                var config = CreateConfig(WriteFrameworkProject(folder), "https://example.com/hello", "https://mirror.example.org/hello/");
                folder.Write(Path.Combine("bin", "Release", "Stale.pdb"), "symbols");

                var succeeded = new SimplDeployPackager(config, _ => { }).Package(out var exception, true, CancellationToken.None);

                Assert.True(succeeded, exception?.ToString());
                foreach (var target in config.DeploymentTargets)
                {
                    var versionFolder = Path.Combine(target.DestinationFolder, Version);
                    var package = Path.Combine(target.DestinationFolder, "Hello App.simplDeploy-package.exe");
                    var archivePath = Path.Combine(versionFolder, "furniture.zip.simpl.deploy");
                    var manifest = LoadManifest(target);
                    var furniture = manifest.Elements("furniture").ToDictionary(f => Path.GetFileName(f.Element("relativePath").Value), f => f.Element("checkSum").Value);
                    using (var archive = ZipFile.OpenRead(archivePath))
                        Assert.Equal(furniture.Keys.OrderBy(k => k), archive.Entries.Select(e => e.FullName).OrderBy(k => k));
                    Assert.Equal(Sha256(Path.Combine(folder.Path, "bin", "Release", "HelloApp.exe")), furniture["HelloApp.exe"]);
                    Assert.DoesNotContain(furniture.Keys, k => k.EndsWith(".pdb"));
                    Assert.Equal(Sha256(archivePath), manifest.Element("furnitureArchive").Element("checkSum").Value);
                    Assert.Equal("HelloApp.exe", manifest.Element("entryPoint").Value);
                    Assert.Contains("Hello App - Demo Ltd", File.ReadAllText(Path.Combine(target.DestinationFolder, "index.html")));
                    Assert.True(File.Exists(Path.Combine(versionFolder, "_rootBak", "index.html")));
                    Assert.Equal(Sha256(package), Sha256(Path.Combine(versionFolder, "_rootBak", Path.GetFileName(package))));
                    ProcessExtension.StartProcessAndWait(package, "", CancellationToken.None, out var mayorOutput, out _);
                    Assert.Contains($"product 'Hello App', version '{Version}', root URL '{target.RootUrl}'", mayorOutput);
                }
            }
        }

        [Fact]
        public void PackagesAnAlreadyBuiltProjectFromItsBinFolderWithItsPdbWhenShipped()
        {
            using (var folder = new TestFolder())
            {
                var config = CreateConfig(WriteFrameworkProject(folder), "https://example.com/hello");
                config.ShipPdb = true;
                var exe = folder.Write(Path.Combine("bin", "Release", "HelloApp.exe"), "built before");
                folder.Write(Path.Combine("bin", "Release", "HelloApp.pdb"), "symbols");
                folder.Write(Path.Combine("bin", "Release", "data", "settings.txt"), "settings");

                var succeeded = new SimplDeployPackager(config, _ => { }).Package(out var exception, false, CancellationToken.None);

                Assert.True(succeeded, exception?.ToString());
                Assert.Equal("built before", File.ReadAllText(exe));
                Assert.Equal(new[] { Path.Combine(Version, "HelloApp.exe"), Path.Combine(Version, "HelloApp.pdb"), Path.Combine(Version, "data", "settings.txt") },
                    LoadManifest(config.DeploymentTargets[0]).Elements("furniture").Select(f => f.Element("relativePath").Value).OrderBy(p => p, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void PublishesAnSdkProjectThroughItsFileSystemPublishProfile()
        {
            using (var folder = new TestFolder())
            {
                folder.Write("Program.cs", Program);
                folder.Write(Path.Combine("Properties", "PublishProfiles", "FolderProfile.pubxml"),
                    "<Project><PropertyGroup><PublishProtocol>FileSystem</PublishProtocol><Configuration>Release</Configuration><PublishDir>bin/publish/</PublishDir></PropertyGroup></Project>");
                var config = CreateConfig(folder.Write("SdkHello.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net48</TargetFramework></PropertyGroup></Project>"), "https://example.com/hello");
                config.SdkStyleProject = true;
                config.SdkStyleProjectProperties.FolderPublishProfileName = "FolderProfile";

                var succeeded = new SimplDeployPackager(config, _ => { }).Package(out var exception, false, CancellationToken.None);

                Assert.True(succeeded, exception?.ToString());
                var manifest = LoadManifest(config.DeploymentTargets[0]);
                var publishDir = Path.Combine(folder.Path, "bin", "publish");
                Assert.Equal("SdkHello.exe", manifest.Element("entryPoint").Value);
                Assert.Equal(Directory.GetFiles(publishDir).Where(f => !f.EndsWith(".pdb")).Select(Sha256).OrderBy(c => c),
                    manifest.Elements("furniture").Select(f => f.Element("checkSum").Value).OrderBy(c => c));
            }
        }

        [Fact]
        public void FailsWithTheErrorOfWhatItChecks()
        {
            using (var folder = new TestFolder())
            {
                var projectFile = WriteFrameworkProject(folder);

                Assert.Contains("Version is malformed", Fail(projectFile, c => c.Version = "1.x").Message);
                Assert.IsType<ProductBuildAbortedException>(Fail(projectFile, c => c.ProjectFile = Path.Combine(folder.Path, "Missing.csproj")));
                Assert.Contains("Entry point of product not found", Fail(projectFile, c => { }).Message);
                folder.Write(Path.Combine("bin", "Release", "HelloApp.exe"), "built before");
                Assert.Contains("conflicts with project", Fail(projectFile, c => c.DeploymentTargets[0].DestinationFolder = folder.Path).Message);
            }
        }

        [Fact]
        public void SignsTheProductTheMayorAndThePackageWithAWindowsCommandComposedOfParameters()
        {
            using (var folder = new TestFolder())
            {
                var config = CreateConfig(WriteFrameworkProject(folder), "https://example.com/hello");
                var composed = new ComposeSignCommandParameters();
                composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/fd", ParameterValue = "sha256" });
                composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/f", ParameterValue = CreatePfx(folder) });
                composed.CommandParameters.Add(new CommandParameter { Enabled = true, ParameterName = "/p", ParameterValue = Password });
                SignWithWindowsCommand(config, "signtool", composed.ToString());
                var output = new StringBuilder();

                var succeeded = new SimplDeployPackager(config, s => output.Append(s)).Package(out var exception, true, CancellationToken.None);

                Assert.True(succeeded, exception?.ToString());
                Assert.Contains("Signing 'simplDeploy.Mayor.exe'", output.ToString());
                Assert.Equal(0, Verify(folder, Path.Combine(folder.Path, "bin", "Release", "HelloApp.exe")));
                Assert.Equal(0, Verify(folder, Path.Combine(config.DeploymentTargets[0].DestinationFolder, "Hello App.simplDeploy-package.exe")));
            }
        }

        [Fact]
        public void SignsThePackageInLegacyPfxMode()
        {
            using (var folder = new TestFolder())
            {
                var config = CreateConfig(WriteFrameworkProject(folder), "https://example.com/hello");
                config.SignPackageEnabled = config.LegacySigningModeEnabled = true;
                config.CertificatePath = CreatePfx(folder);
                config.CertificatePassword = Password;

                var succeeded = new SimplDeployPackager(config, _ => { }).Package(out var exception, true, CancellationToken.None);

                Assert.True(succeeded, exception?.ToString());
                Assert.Equal(0, Verify(folder, Path.Combine(config.DeploymentTargets[0].DestinationFolder, "Hello App.simplDeploy-package.exe")));
            }
        }

        [Fact]
        public void FailsWithTheErrorOfABrokenSignCommand()
        {
            using (var folder = new TestFolder())
            {
                var projectFile = WriteFrameworkProject(folder);
                folder.Write(Path.Combine("bin", "Release", "HelloApp.exe"), "built before");

                Assert.Contains("Can not be empty", Fail(projectFile, c => SignWithWindowsCommand(c, " ", "sign \"[FilePathToBeSigned]\"")).InnerException.Message);
                Assert.Contains("Can not be empty", Fail(projectFile, c => SignWithWindowsCommand(c, "signtool", "")).InnerException.Message);
                Assert.Contains("Placeholder '[FilePathToBeSigned]' missing", Fail(projectFile, c => SignWithWindowsCommand(c, "signtool", "sign /fd sha256")).InnerException.Message);
                Assert.Contains("No sign method!", Fail(projectFile, c => c.SignPackageEnabled = true).InnerException.Message);
                var failed = Fail(projectFile, c => SignWithWindowsCommand(c, "signtool", $"sign /f missing.pfx /p {Password} \"[FilePathToBeSigned]\""));
                Assert.Contains("/p *** ", failed.Message);
                Assert.DoesNotContain(Password, failed.Message);
            }
        }

        private const string Password = "s3cret";

        private static Exception Fail(string projectFile, Action<SimplDeployPackagerConfig> change)
        {
            var config = CreateConfig(projectFile, "https://example.com/hello");
            change(config);
            var output = new StringBuilder();
            Assert.False(new SimplDeployPackager(config, s => output.Append(s)).Package(out var exception, false, CancellationToken.None));
            Assert.Contains(exception.Message, output.ToString());
            return exception;
        }

        private static void SignWithWindowsCommand(SimplDeployPackagerConfig config, string processName, string arguments)
        {
            config.SignPackageEnabled = config.WindowsCommandSigningEnabled = true;
            config.SignWindowsCommandProcessName = processName;
            config.SignWindowsCommandArguments = arguments;
            config.CertificatePassword = Password;
        }

        private static string CreatePfx(TestFolder folder)
        {
            var key = Path.Combine(folder.Path, "key.pem");
            var cert = Path.Combine(folder.Path, "cert.pem");
            var pfx = Path.Combine(folder.Path, "cert.pfx");
            ProcessExtension.StartProcessAndWait("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{cert}\" -days 2 -subj /CN=simplDeployTest", CancellationToken.None);
            ProcessExtension.StartProcessAndWait("openssl", $"pkcs12 -export -legacy -inkey \"{key}\" -in \"{cert}\" -out \"{pfx}\" -passout pass:{Password}", CancellationToken.None);
            return pfx;
        }

        private static int Verify(TestFolder folder, string signedFile)
        {
            return ProcessExtension.StartProcessAndWait("osslsigncode", $"verify -in \"{signedFile}\" -CAfile \"{Path.Combine(folder.Path, "cert.pem")}\"", CancellationToken.None);
        }
    }
}
