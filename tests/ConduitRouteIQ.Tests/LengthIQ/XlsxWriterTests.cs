/*
 * Writes a one-sheet workbook whose text cell holds a control character, XML markup characters and
 * quotes. It then reopens the file as a zip archive, parses every entry as XML, and reads the
 * worksheet part. The checks are that the control character was dropped, the markup came back as
 * text, and the long value was stored as a number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ConduitRouteIQ.Services;
using Xunit;

namespace ConduitRouteIQ.Tests.LengthIQ
{
    public class XlsxWriterTests
    {
        [Fact]
        public void AnyCellTextGivesWellFormedPartsWithControlCharactersDroppedAndMarkupKept()
        {
            // A fresh name per run keeps tests from sharing a file, and the finally block removes
            // it.
            var path = Path.Combine(Path.GetTempPath(), "criq-xlsx-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                var sheet = new XlsxSheet("QA Report");
                sheet.AddRow("Message", "Id");
                sheet.AddRow("Join failed: LP-1\u001F3 <A&B> \"q\"", 42L);
                XlsxWriter.WriteWorkbook(path, new List<XlsxSheet> { sheet }, "App & Co", "Model <1> — Report");

                using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries)
                        using (var s = entry.Open()) XDocument.Load(s); // throws on a malformed part
                    XDocument part;
                    using (var s = zip.GetEntry("xl/worksheets/sheet1.xml").Open()) part = XDocument.Load(s);
                    var texts = part.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value).ToList();
                    Assert.Contains("Join failed: LP-13 <A&B> \"q\"", texts);
                    // Only the long is numeric, so the sheet holds exactly one value element; the
                    // header and message cells are text.
                    Assert.Equal("42", part.Descendants().Single(e => e.Name.LocalName == "v").Value);
                }
            }
            finally { File.Delete(path); }
        }
    }
}
