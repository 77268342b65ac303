/*
 * Parses src/MainWindow.xaml with LINQ to XML and checks it against the app code: names looked up
 * by FindName, window settings, the empty-player panel layout and binding paths.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelnoRio.Tests
{
    public class MainWindowViewTests
    {
        /// <summary>
        /// The XAML language namespace, so X + "Name" reads x:Name attributes.
        /// </summary>
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static XDocument View()
        {
            return XDocument.Parse(SourceFiles.Read("MainWindow.xaml"));
        }

        private static XElement Named(XDocument view, string name)
        {
            return view.Descendants().SingleOrDefault(e => (string)e.Attribute(X + "Name") == name);
        }

        [Fact]
        public void EveryNameTheCodeLooksUpStandsInTheViewAsTheTypeItIsCastTo()
        {
            XDocument view = View();
            // Matches casts such as (TextBlock)_window.FindName("title"); group 1 is the cast type
            // and group 2 is the looked-up name.
            var lookups = Regex.Matches(SourceFiles.Read("VelnoRioApp.cs"), @"\((\w+)\)_window\.FindName\(""(\w+)""\)");
            Assert.NotEmpty(lookups);
            foreach (Match m in lookups)
            {
                XElement element = Named(view, m.Groups[2].Value);
                Assert.True(element != null, "missing in MainWindow.xaml: " + m.Groups[2].Value);
                // A FrameworkElement cast is skipped because many tags fit it; any other cast must
                // equal the element's tag name.
                if (m.Groups[1].Value != "FrameworkElement")
                {
                    Assert.Equal(m.Groups[1].Value, element.Name.LocalName);
                }
            }
        }

        [Fact]
        public void ViewLoadsWithXamlReaderAndPlaysMediaFromCode()
        {
            XDocument view = View();
            Assert.Equal("Window", view.Root.Name.LocalName);
            Assert.Null(view.Root.Attribute(X + "Class"));
            Assert.Equal("None", (string)view.Root.Attribute("WindowStyle"));
            foreach (string name in new[] { "mediaSplash", "mediaFallback" })
            {
                // Manual lets code start and stop a MediaElement; if the name is missing, Named
                // returns null and this line throws.
                Assert.Equal("Manual", (string)Named(view, name).Attribute("LoadedBehavior"));
            }
        }

        [Fact]
        public void EmptyPlayerPanelGivesTheWelcomeTitleAndText()
        {
            // Names with a dot are property elements such as Grid.Resources, not children. The
            // child at index 0 is not checked, and fewer than three children fail on the index.
            var children = Named(View(), "panelEmptyPlayer").Elements().Where(e => !e.Name.LocalName.Contains('.')).ToList();
            Assert.Equal("TextBlock", children[1].Name.LocalName);
            Assert.Equal("TextBlock", children[2].Name.LocalName);
        }

        [Fact]
        public void EveryBindingNamesAChannelItemProperty()
        {
            // Only the short forms {Binding Name} and {Binding Name, ...} match; {Binding} and
            // {Binding Path=Name} are not checked.
            var bindings = Regex.Matches(SourceFiles.Read("MainWindow.xaml"), @"\{Binding (\w+)(,[^}]*)?\}");
            Assert.NotEmpty(bindings);
            foreach (Match m in bindings)
            {
                // An ElementName binding reads another element's property, not a ChannelItem's.
                if (m.Groups[2].Value.Contains("ElementName="))
                {
                    continue;
                }
                Assert.True(typeof(ChannelItem).GetProperty(m.Groups[1].Value) != null, "not a ChannelItem property: " + m.Groups[1].Value);
            }
        }
    }
}
