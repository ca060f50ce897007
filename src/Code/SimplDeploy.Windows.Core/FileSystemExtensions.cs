/*
 * Small path and file helpers on strings and streams: file-system-safe names, hashing, copying
 * with overwrite, and deleting or recreating folders. Each helper stands alone and keeps no state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SimplDeploy.IO
{
    public static class FileSystemExtensions
    {
        public static string EscapeNameForFileSystem(this string name)
        {
            // Each invalid character is replaced in turn, so "a:b?c" becomes "a_b_c" on Windows; a
            // null name throws.
            return Path.GetInvalidFileNameChars().Aggregate(name, (escaped, c) => escaped.Replace(c, '_'));
        }

        /// <summary>
        /// Appends the directory separator of the platform (a backslash on Windows)
        /// </summary>
        public static string AppendBackslashIfNotExists(this string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        public static string GetSHA256Checksum(this string filePath, out long size)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha256 = SHA256.Create())
            {
                // Size and hash come from the same open stream, so both describe the same file
                // content.
                size = stream.Length;
                // BitConverter writes bytes as "AB-CD-...", so dropping the dashes leaves 64
                // uppercase hex digits.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }

        public static void Copy(this string sourceFilePath, string destinationFilePath)
        {
            File.Copy(sourceFilePath, destinationFilePath, true);
        }

        public static void CopyFileToFolder(this string filePath, string folder)
        {
            // CreateDirectory does nothing when the folder already exists, and the copy overwrites
            // a file of the same name.
            Directory.CreateDirectory(folder);
            File.Copy(filePath, Path.Combine(folder, Path.GetFileName(filePath)), true);
        }

        public static void DeleteIfExists(this string path)
        {
            // A file is checked first, then a folder, which is deleted with all its content; a
            // missing path is left alone.
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        public static void ResetDirectory(this string folder)
        {
            folder.DeleteIfExists();
            Directory.CreateDirectory(folder);
        }

        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position to its end, not from its start.
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
