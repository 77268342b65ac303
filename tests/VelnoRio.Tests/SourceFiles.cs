/*
 * Finds project sources for the tests by walking up from the test output folder until a folder
 * holds src/VelnoRioApp.cs, then resolves paths under that src folder.
 */
using System;
using System.IO;

namespace VelnoRio.Tests
{
    internal static class SourceFiles
    {
        public static string PathOf(string relativePath)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "VelnoRioApp.cs")))
            {
                dir = dir.Parent;
            }
            // Reaching the file-system root leaves dir null and fails here.
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, "src", relativePath);
        }

        public static string Read(string relativePath)
        {
            return File.ReadAllText(PathOf(relativePath));
        }
    }
}
