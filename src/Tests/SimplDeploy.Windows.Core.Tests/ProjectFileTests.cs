using System;
using System.IO;
using SimplDeploy.Exceptions;
using Xunit;

namespace SimplDeploy.Windows.Tests
{
    public class ProjectFileTests
    {
        [Fact]
        public void CreatesADeploymentTargetPerRootUrlAndChecksumsWhatIsPublished()
        {
            using (var folder = new TestFolder())
            {
                var projectFile = new ProjectFile(Path.Combine(folder.Path, "App.csproj"));
                var target = projectFile.CreateDeploymentTarget("https://example.com/app");
                var file = folder.Write(Path.Combine("simplDeploy", "1.0", "app.txt"), "abc");

                var item = projectFile.CreateForPublishing(file);
                var archive = projectFile.CreateArchiveForPublishing(file);

                Assert.True(target.IsActivated);
                Assert.Equal("https://example.com/app", target.RootUrl);
                Assert.Equal(Path.Combine(folder.Path, "simplDeploy"), Path.GetDirectoryName(target.DestinationFolder));
                Assert.EndsWith("__example.com_app", target.DestinationFolder);
                Assert.NotEqual(target.DestinationFolder, projectFile.CreateDeploymentTarget("https://example.com/other").DestinationFolder);
                Assert.Equal(Path.Combine("1.0", "app.txt"), item.RelativePath);
                Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", item.CheckSum);
                Assert.Equal(3, item.Size);
                Assert.Equal((item.RelativePath, item.CheckSum, item.Size), (archive.RelativePath, archive.CheckSum, archive.Size));
                Assert.Throws<ArgumentOutOfRangeException>(() => projectFile.CreateForPublishing(folder.Write("app.txt", "abc")));
            }
        }

        [Theory]
        [InlineData("Debug", "bin/Debug/")]
        [InlineData("Release", "bin/Release/")]
        public void GetBinFolderTakesTheOutputPathOfTheGroupWhoseConditionComparesConfigurationWithTheBuildConfig(string buildConfig, string expected)
        {
            using (var folder = new TestFolder())
            {
                var projectFile = new ProjectFile(folder.Write("App.csproj", @"<Project xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><OutputPath>bin/None/</OutputPath></PropertyGroup>
  <PropertyGroup Condition="" 'Release' == '$(Configuration)' ""><OutputPath>bin/Reversed/</OutputPath></PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' ""><OutputPath>bin/Debug/</OutputPath></PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Release|AnyCPU' ""><OutputPath>bin/Release/</OutputPath></PropertyGroup>
</Project>"));

                Assert.Equal(Path.Combine(folder.Path, expected), projectFile.GetBinFolder(buildConfig));
                Assert.Throws<InvalidOperationException>(() => projectFile.GetBinFolder("Staging"));
            }
        }

        [Fact]
        public void ADestinationFolderConflictsWithTheProjectWhenItHoldsTheProjectsSimplDeployFolder()
        {
            var projectFile = new ProjectFile(Path.Combine(Path.GetTempPath(), "Solution", "App", "App.csproj"));
            var projectFolder = projectFile.ProjectDirectory;

            Assert.True(projectFile.DestinationFolderConflictsWithProject(projectFolder, out var errorMessage));
            Assert.Contains(projectFolder, errorMessage);
            Assert.True(projectFile.DestinationFolderConflictsWithProject(Path.GetDirectoryName(projectFolder), out _));
            Assert.True(projectFile.DestinationFolderConflictsWithProject(Path.Combine(projectFolder, "SIMPLDEPLOY"), out _));
            Assert.False(projectFile.DestinationFolderConflictsWithProject(projectFile.GetDefaultDestinationFolder("https://example.com/app"), out _));
            Assert.False(projectFile.DestinationFolderConflictsWithProject(Path.Combine(projectFolder, "simpl"), out _));
            Assert.Throws<SimplDeployException>(() => projectFile.EnsureDestinationFolderDoesNotConflictWithProject(projectFolder));
        }
    }
}
