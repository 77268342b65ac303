/*
 * Checks that the project file marks the view markup and the intro video for copying beside the
 * built program, and that both files exist under src.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VelnoRio.Tests
{
    public class BuildOutputTests
    {
        [Fact]
        public void FilesTheProgramLoadsBesideTheExeAreShippedAndCopiedThere()
        {
            XDocument project = XDocument.Parse(SourceFiles.Read("VelnoRio.csproj"));
            foreach (string file in new[] { "MainWindow.xaml", "assets\\intro.mp4" })
            {
                // Update must match the backslash path exactly; SingleOrDefault throws if two None
                // items share it, which fails the test.
                XElement item = project.Descendants("None").SingleOrDefault(e => (string)e.Attribute("Update") == file);
                Assert.True(item != null, "not copied to the output: " + file);
                Assert.Equal("PreserveNewest", (string)item.Attribute("CopyToOutputDirectory"));
                Assert.True(File.Exists(SourceFiles.PathOf(file.Replace('\\', Path.DirectorySeparatorChar))), "missing: " + file);
            }
        }
    }
}
