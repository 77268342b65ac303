/*
 * Checks that every literal key passed to T in VelnoRioApp.cs appears in each of the seven
 * language tables assigned into _translations.
 */
using System.Text.RegularExpressions;

namespace VelnoRio.Tests
{
    public class TranslationTests
    {
        [Fact]
        public void EveryKeyTheCodeTranslatesStandsInEachLanguageTable()
        {
            string code = SourceFiles.Read("VelnoRioApp.cs");
            // The lazy .*? ends each table body at its first "};", and Singleline lets the match
            // span lines.
            var tables = Regex.Matches(code, @"_translations\[""(\w+)""\] = new Dictionary<string, string>\s*\{(.*?)\};", RegexOptions.Singleline);
            Assert.Equal(7, tables.Count);
            // \b skips calls such as GetT(...), where T follows a word character.
            foreach (Match key in Regex.Matches(code, @"\bT\(""([^""]*)""\)"))
            {
                foreach (Match table in tables)
                {
                    Assert.True(table.Groups[2].Value.Contains("{\"" + key.Groups[1].Value + "\","),
                        "key \"" + key.Groups[1].Value + "\" missing in table " + table.Groups[1].Value);
                }
            }
        }
    }
}
