using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SimplDeploy.Windows.Tests
{
    public class AssemblyInfoFactoryTests
    {
        public const string AssemblyInfo = @"using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle(""Hello"")]
[assembly: AssemblyCompany(""Demo Ltd"")]
[assembly: AssemblyProduct(""Hello App"")]
[assembly: AssemblyCopyright("""")]
[assembly: Guid(""00000000-0000-0000-0000-000000000000"")]
[assembly: AssemblyVersion(""1.0.0.0"")]
[assembly: AssemblyFileVersion(""1.0.0.0"")]
";

        [Fact]
        public void ReadsAFrameworkProjectAndUpdatesItsAssemblyInfo()
        {
            using (var folder = new TestFolder())
            {
                var factory = new AssemblyInfoFactory(new ProjectFile(folder.Write("Hello.csproj", @"<Project ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><OutputType>Exe</OutputType></PropertyGroup>
  <PropertyGroup><AssemblyName>HelloApp</AssemblyName></PropertyGroup>
</Project>")));
                Assert.False(factory.ProjectFileIsFullySupported());
                folder.Write(Path.Combine("Properties", "AssemblyInfo.cs"), AssemblyInfo);
                var manifest = new SimplDeployManifest("My \"App\"", "Me", "", "2.1.0.0", false, false, "", false, "");
                var guid = Guid.NewGuid();

                factory.UpdateAssemblyInfo(guid, manifest);

                var lines = factory.GetAssemblyLines().ToArray();
                Assert.False(factory.IsSdkStyleProject());
                Assert.True(factory.ProjectFileIsFullySupported());
                Assert.Equal("HelloApp.exe", factory.TryPredictAssemblyEntryPoint());
                Assert.Equal(@"My \""App\""", factory.GetAssemblyInfo(lines, "AssemblyProduct"));
                Assert.Equal("Me", factory.GetAssemblyInfo(lines, "AssemblyCompany"));
                Assert.Equal("2.1.0.0", factory.GetAssemblyInfo(lines, "AssemblyFileVersion"));
                Assert.Equal(guid.ToString("D"), factory.GetAssemblyInfo(lines, "Guid"));
                Assert.Null(factory.GetAssemblyInfo(lines, "AssemblyTrademark"));
                Assert.Throws<Exception>(() => factory.GetFilePublishProfileNames());
            }
        }

        [Fact]
        public void TakesTheProjectsApplicationIconElseTheDefaultIcon()
        {
            using (var folder = new TestFolder())
            using (var bitmap = new Bitmap(32, 32))
            {
                var projectFile = folder.Write("Hello.csproj", "<Project><PropertyGroup><ApplicationIcon>app.ico</ApplicationIcon></PropertyGroup></Project>");
                var factory = new AssemblyInfoFactory(new ProjectFile(projectFile));
                var defaultIcon = (Bitmap)factory.TryGetIcon();
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Red);
                using (var icoFile = File.Create(Path.Combine(folder.Path, "app.ico"))) Icon.FromHandle(bitmap.GetHicon()).Save(icoFile);

                var icon = (Bitmap)factory.TryGetIcon();

                Assert.Equal(0, defaultIcon.GetPixel(16, 16).A);
                Assert.Equal(Color.Red.ToArgb(), icon.GetPixel(16, 16).ToArgb());
            }
        }

        [Fact]
        public void ReadsAnSdkProjectWithItsDefaultsAndItsFileSystemPublishProfiles()
        {
            using (var folder = new TestFolder())
            {
                var projectFile = new ProjectFile(folder.Write("Sdk.App.csproj", @"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup><Product>Sdk Product</Product></PropertyGroup>
  <PropertyGroup><Company>Sdk Company</Company><Product>Overridden</Product></PropertyGroup>
</Project>"));
                var factory = new AssemblyInfoFactory(projectFile);
                var profiles = Path.Combine("Properties", "PublishProfiles");
                var profilePath = folder.Write(Path.Combine(profiles, "Folder.pubxml"), @"<Project><PropertyGroup>
  <PublishProtocol>FileSystem</PublishProtocol><Configuration>Release</Configuration><Platform>Any CPU</Platform>
  <PublishDir>bin/publish/</PublishDir><RuntimeIdentifier>win-x64</RuntimeIdentifier>
  <SelfContained>false</SelfContained><PublishSingleFile>true</PublishSingleFile><PublishReadyToRun></PublishReadyToRun>
</PropertyGroup></Project>");
                folder.Write(Path.Combine(profiles, "Web.pubxml"), "<Project><PropertyGroup><PublishProtocol>MSDeploy</PublishProtocol><PublishDir>bin/web/</PublishDir></PropertyGroup></Project>");
                folder.Write(Path.Combine(profiles, "NoDir.pubxml"), "<Project><PropertyGroup><PublishProtocol>FileSystem</PublishProtocol><PublishDir> </PublishDir></PropertyGroup></Project>");

                factory.LoadSdkProjectInfos(out var version, out var company, out var product);
                var profile = PublishProfile.LoadFromFile(factory.GetPublishProfilePath("Folder"));

                Assert.True(factory.IsSdkStyleProject());
                Assert.True(factory.ProjectFileIsFullySupported());
                Assert.Equal("Sdk.App.exe", factory.TryPredictAssemblyEntryPoint());
                Assert.Equal(("1.0.0.0", "Sdk Company", "Sdk Product"), (version, company, product));
                Assert.Equal(new[] { "Folder" }, factory.GetFilePublishProfileNames());
                Assert.Equal(profilePath, factory.GetPublishProfilePath("Folder"));
                Assert.Equal("-c=Release -p:Platform=\"Any CPU\" -p:PublishDir=bin/publish/ -r=win-x64 --self-contained=False -p:PublishSingleFile=True ", profile.GetPublishParams());
                Assert.Equal(Path.Combine(folder.Path, "bin/publish/"), profile.GetOutputDir(projectFile));
                Assert.Contains(@"-p:PublishDir=""bin\My Publish\\"" ", new PublishProfile { PublishDir = @"bin\My Publish\" }.GetPublishParams());
            }
        }

        [Fact]
        public void GivesTheDefaultsOfAnSdkProjectWithoutCompanyProductOrVersion()
        {
            using (var folder = new TestFolder())
            {
                var factory = new AssemblyInfoFactory(new ProjectFile(folder.Write("Bare.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup /></Project>")));

                factory.LoadSdkProjectInfos(out var version, out var company, out var product);

                Assert.Equal(("1.0.0.0", "", "Bare"), (version, company, product));
                Assert.Empty(factory.GetFilePublishProfileNames());
            }
        }
    }
}
