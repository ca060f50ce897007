using System;
using System.IO;

namespace SimplDeploy.Windows.Tests
{
    /// <summary>
    /// A temporary folder for the files of one test
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "simplDeployTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Path { get; }

        public string Write(string relativePath, string content)
        {
            var filePath = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, content);
            return filePath;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
