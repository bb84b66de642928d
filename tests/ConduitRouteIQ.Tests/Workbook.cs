/*
 * Opens the .xlsx zip and finds the sheet order in xl/workbook.xml. It then parses the matching
 * xl/worksheets/sheetN.xml and places each cell into a 26-slot array per row by its column letter.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace ConduitRouteIQ.Tests
{
    /// <summary>Reads a written .xlsx back as what it is: a zip of Open XML parts.</summary>
    internal static class Workbook
    {
        /// <summary>
        /// The SpreadsheetML main namespace; every element lookup below must be qualified with it
        /// or it matches nothing.
        /// </summary>
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>The named sheet's (or the first sheet's) rows as cell texts by column.</summary>
        public static List<string[]> ReadSheet(string path, string sheetName = null)
        {
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                var sheets = Load(zip, "xl/workbook.xml").Descendants(Main + "sheet").Select(s => (string)s.Attribute("name")).ToList();
                // The sheet's position in workbook.xml picks the part: the second listed sheet is
                // read from sheet2.xml.
                int index = sheetName == null ? 0 : sheets.IndexOf(sheetName);
                var rows = new List<string[]>();
                foreach (var row in Load(zip, "xl/worksheets/sheet" + (index + 1) + ".xml").Descendants(Main + "row"))
                {
                    // Slots cover columns A to Z; a cell absent from the row stays null. For
                    // reference "C5" the letters are "C", so slot 'C'-'A'=2.
                    var cells = new string[26];
                    foreach (var c in row.Elements(Main + "c"))
                    {
                        var letters = new string(((string)c.Attribute("r")).TakeWhile(char.IsLetter).ToArray());
                        // Inline strings join the text of all their t runs; any other cell gives
                        // its raw v text as stored, such as a number or a shared-string index.
                        cells[letters[0] - 'A'] = (string)c.Attribute("t") == "inlineStr"
                            ? string.Concat(c.Descendants(Main + "t").Select(t => t.Value))
                            : (string)c.Element(Main + "v");
                    }
                    rows.Add(cells);
                }
                return rows;
            }
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            using (var s = zip.GetEntry(name).Open()) return XDocument.Load(s);
        }
    }
}
