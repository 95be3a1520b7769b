/*
 * Tests the Common library on files in the temp folder of the base class. It checks that the CSV
 * import source and CsvReader read a Unicode tab-delimited file, and that Excel sheet names are
 * shortened and cleaned. It also checks that AppStringTableReader finds strings regardless of name
 * case, prefers override entries, falls back to base tables through a callback, and saves or
 * cancels edits to its customization file.
 */
using Autodesk.ProcessPower.Common;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ProcessPower.Tests
{
    public class CommonTests : TempFolderTest
    {
        [Fact]
        public void CsvImportSourceReadsColumnsOfExcelTabFile()
        {
            // the Unicode tab-delimited text that ExcelExport.AddWorkSheet opens
            string file = Path.Combine(m_dir, "Pipe.txt");
            // The file is tab-delimited, so the comma in "Spec, Class" stays inside one column
            // name. Encoding.Unicode writes UTF-16 with its byte order mark.
            File.WriteAllText(file, "Tag\tSize\tSpec, Class\nL-7\t2\"\tCS150\n", Encoding.Unicode);
            PnPImportSource source = new PnPCsvImportSource(file, string.Empty, true);
            source.Prepare(null);
            Assert.Equal(new[] { "Tag", "Size", "Spec, Class" }, source.getPropertyNames().Cast<string>());
            source.Dispose();

            // an inch size: a quote inside an unquoted field is a character of the field
            CsvReader reader = new CsvReader(file, true);
            reader.Open();
            Assert.True(reader.Next());
            Assert.Equal("2\"", reader["Size"]);
            Assert.Equal("CS150", reader["Spec, Class"]);
            reader.Close();

            // A 40-character name comes back cut to 31 characters.
            Assert.Equal(31, Excel.NormalizeSheetName(new string('x', 40)).Length);
            // The slash is dropped, not replaced.
            Assert.Equal("PipeValves", Excel.NormalizeSheetName("Pipe/Valves"));
        }

        [Fact]
        public void StringTableFindsSavesAndCancelsLocalizedStrings()
        {
            string translation = Path.Combine(m_dir, "DisplayNames.xml");
            File.WriteAllText(translation, "<StringTable>" +
                "<String Type=\"eNames\" Name=\"Pipe\">Pipe line</String>" +
                "<String Type=\"eNames\" Name=\"Pipe\" Override=\"ISA\">Piping</String>" +
                "<String Type=\"StringTableColumnNames\" Name=\"Component\" Value=\"Size\">Nominal size</String></StringTable>");
            string custom = Path.Combine(m_dir, "StringTables", "en-US.xml");

            var table = new AppStringTableReader { TranslationFile = translation, CustomizationFile = custom };
            string text = null;
            // The lowercase "pipe" still finds the entry named "Pipe".
            Assert.True(table.FindLocalizedString(AppStringTableReader.StringTableType.eNames, "pipe", ref text));
            Assert.Equal("Pipe line", text);
            // With Override set, the entry carrying the matching Override attribute wins over the
            // plain one.
            table.Override = "ISA";
            Assert.True(table.FindLocalizedString(AppStringTableReader.StringTableType.eNames, "Pipe", ref text));
            Assert.Equal("Piping", text);

            // a column inherited from a base table is found under the base table's name
            Assert.False(table.FindLocalizedString(AppStringTableReader.StringTableType.StringTableColumnNames, "Valve", "Size", ref text));
            table.RepoCallback = new BaseTables();
            // The callback names Component as a base of Valve, so the Component entry answers.
            Assert.True(table.FindLocalizedString(AppStringTableReader.StringTableType.StringTableColumnNames, "Valve", "Size", ref text));
            Assert.Equal("Nominal size", text);

            // Example: "N" is saved and so survives. "O" is set after the save, so
            // CancelStringTablesEdit drops it.
            table.SetLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, "Status", "N", "New");
            table.SaveStringTables();
            table.SetLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, "Status", "O", "Old");
            table.CancelStringTablesEdit();
            Assert.False(table.FindLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, "Status", "O", ref text));

            // A new reader with only the customization file finds "N", which shows that
            // SaveStringTables wrote to that file.
            var reopened = new AppStringTableReader { CustomizationFile = custom };
            Assert.True(reopened.FindLocalizedString(AppStringTableReader.StringTableType.eValueDescriptions, "Status", "N", ref text));
            Assert.Equal("New", text);
        }

        private class BaseTables : AppStringTableReader.BaseTablesCallback
        {
            public StringCollection GetBaseTables(AppStringTableReader.StringTableType type, string table, string column)
            {
                // Any other table gets null, which means it has no base tables.
                return table == "Valve" ? new StringCollection { "InlineAsset", "Component" } : null;
            }
        }
    }
}
