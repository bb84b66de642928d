/*
 * Builds an .xlsx workbook as a zip of SpreadsheetML parts: content types, relationships, document
 * properties, a two-style stylesheet and one worksheet per XlsxSheet. WriteWorkbook numbers sheets
 * from 1 and uses that number in the part name, the content-type override, the workbook's sheetId
 * and the relationship id, so all four stay in step. SheetXml renders one sheet's rows. ColumnName
 * produces the cell letters, and Escape cleans every piece of caller text. Part writes each entry
 * as UTF-8 without a byte-order mark, preceded by an XML declaration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// One worksheet of a workbook: a name, its rows, the header row count and
    /// optional column widths.
    /// </summary>
    public sealed class XlsxSheet
    {
        /// <summary>
        /// Written escaped as the sheet tab name; no other check is applied.
        /// </summary>
        public string Name;
        /// <summary>Each row is an array of string|double cells.</summary>
        public readonly List<object[]> Rows = new List<object[]>();
        /// <summary>Number of leading header rows.</summary>
        public int HeaderRowCount = 1;
        /// <summary>Optional column widths (in character units). Empty = Excel default.</summary>
        public double[] ColumnWidths;

        public XlsxSheet(string name) { Name = name; }

        /// <summary>
        /// A null params array becomes an empty row, which still gets a numbered row element but no
        /// cells.
        /// </summary>
        public void AddRow(params object[] cells) { Rows.Add(cells ?? new object[0]); }
    }

    /// <summary>
    /// Writes sheets as an Excel workbook (.xlsx): a zip of the Open XML parts. Strings are inline,
    /// numbers invariant, header rows bold and frozen. Characters XML 1.0 forbids are dropped, so any
    /// cell text gives a valid file. Creates or overwrites the file; failures throw.
    /// </summary>
    public static class XlsxWriter
    {
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PkgRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static void WriteWorkbook(string path, List<XlsxSheet> sheets, string application, string title)
        {
            // FileMode.Create overwrites an existing file; the archive is disposed before the
            // stream, so the zip is completed before the file closes.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var types = new StringBuilder();
                types.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">")
                    .Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>")
                    .Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>")
                    .Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>")
                    .Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>")
                    .Append("<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/>")
                    .Append("<Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/>");
                // One Override per worksheet; with two sheets these name sheet1.xml and
                // sheet2.xml, matching the parts written at the end.
                for (int i = 1; i <= sheets.Count; i++)
                    types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i)
                        .Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                types.Append("</Types>");
                Part(zip, "[Content_Types].xml", types.ToString());

                // The package-level relationships point at the workbook and the two
                // document-property parts.
                Part(zip, "_rels/.rels", "<Relationships xmlns=\"" + PkgRelNs + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/>"
                    + "<Relationship Id=\"rId3\" Type=\"" + RelNs + "/extended-properties\" Target=\"docProps/app.xml\"/>"
                    + "</Relationships>");

                // One UTC timestamp, formatted with the invariant culture so the text does not
                // depend on the machine's locale, serves as both created and modified time.
                var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                Part(zip, "docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" "
                    + "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" "
                    + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                    + "<dc:title>" + Escape(title) + "</dc:title><dc:creator>" + Escape(application) + "</dc:creator>"
                    + "<dcterms:created xsi:type=\"dcterms:W3CDTF\">" + now + "</dcterms:created>"
                    + "<dcterms:modified xsi:type=\"dcterms:W3CDTF\">" + now + "</dcterms:modified>"
                    + "</cp:coreProperties>");
                Part(zip, "docProps/app.xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">"
                    + "<Application>" + Escape(application) + "</Application></Properties>");

                var workbook = new StringBuilder("<workbook xmlns=\"" + MainNs + "\" xmlns:r=\"" + RelNs + "\"><sheets>");
                var rels = new StringBuilder("<Relationships xmlns=\"" + PkgRelNs + "\">");
                // Sheet i gets sheetId i and r:id rIdi, and the workbook relationships map rIdi to
                // worksheets/sheeti.xml, relative to xl/.
                for (int i = 1; i <= sheets.Count; i++)
                {
                    workbook.Append("<sheet name=\"").Append(Escape(sheets[i - 1].Name)).Append("\" sheetId=\"").Append(i)
                        .Append("\" r:id=\"rId").Append(i).Append("\"/>");
                    rels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"").Append(RelNs)
                        .Append("/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
                }
                workbook.Append("</sheets></workbook>");
                // The styles relationship takes the next free id; with three sheets that is rId4,
                // so it never collides with a sheet id.
                rels.Append("<Relationship Id=\"rId").Append(sheets.Count + 1).Append("\" Type=\"").Append(RelNs)
                    .Append("/styles\" Target=\"styles.xml\"/></Relationships>");
                Part(zip, "xl/workbook.xml", workbook.ToString());
                Part(zip, "xl/_rels/workbook.xml.rels", rels.ToString());

                // style 0: default; style 1: bold (header rows)
                Part(zip, "xl/styles.xml", "<styleSheet xmlns=\"" + MainNs + "\">"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                    + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                    + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                    + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
                    + "</styleSheet>");

                // Worksheets are written last, using the same 1-based numbering as the content
                // types and relationships.
                for (int i = 1; i <= sheets.Count; i++)
                    Part(zip, "xl/worksheets/sheet" + i + ".xml", SheetXml(sheets[i - 1]));
            }
        }

        private static string SheetXml(XlsxSheet sheet)
        {
            var sb = new StringBuilder("<worksheet xmlns=\"" + MainNs + "\">");
            // Clamped to the row count: a HeaderRowCount of 3 on a two-row sheet gives 2, and a
            // negative value gives 0, which means no frozen pane and no bold rows.
            int header = Math.Max(0, Math.Min(sheet.HeaderRowCount, sheet.Rows.Count));
            // With one header row this writes ySplit="1" and topLeftCell="A2", freezing the top
            // row above the scrolling area.
            if (header > 0)
                sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"").Append(header)
                    .Append("\" topLeftCell=\"A").Append(header + 1).Append("\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            // Each width applies to a single column, c+1. The "0.##" format with invariant culture
            // writes at most two decimals with a dot, for example 8.5 or 10.
            if (sheet.ColumnWidths != null && sheet.ColumnWidths.Length > 0)
            {
                sb.Append("<cols>");
                for (int c = 0; c < sheet.ColumnWidths.Length; c++)
                    sb.Append("<col min=\"").Append(c + 1).Append("\" max=\"").Append(c + 1).Append("\" width=\"")
                        .Append(sheet.ColumnWidths[c].ToString("0.##", CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            for (int r = 0; r < sheet.Rows.Count; r++)
            {
                // A null row still emits a row element, keeping row numbers equal to list index
                // plus one.
                var cells = sheet.Rows[r] ?? new object[0];
                sb.Append("<row r=\"").Append(r + 1).Append("\">");
                for (int c = 0; c < cells.Length; c++)
                {
                    var value = cells[c];
                    // A null cell emits nothing but keeps its column letter, because c still
                    // counts it; the row {"a", null, 3} yields cells A1 and C1.
                    if (value == null) continue;
                    var cellRef = ColumnName(c) + (r + 1);
                    // Bold style 1 applies only to rows before the clamped header count.
                    var style = r < header ? " s=\"1\"" : "";
                    // Only these six numeric types become number cells; other types, such as byte
                    // or uint, go through the text path below.
                    if (value is int || value is long || value is double || value is float || value is decimal || value is short)
                    {
                        // NaN and infinity cannot be stored as number values, so they fall through
                        // and are written as text by Convert.ToString.
                        var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        if (!double.IsNaN(number) && !double.IsInfinity(number))
                        {
                            // The "R" format keeps enough digits for the double to read back to
                            // the same value.
                            sb.Append("<c r=\"").Append(cellRef).Append('"').Append(style).Append("><v>")
                                .Append(number.ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
                            continue;
                        }
                    }
                    // Text is stored inline, so no shared-strings part is needed.
                    // xml:space="preserve" keeps leading and trailing spaces.
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    sb.Append("<c r=\"").Append(cellRef).Append('"').Append(style).Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                        .Append(Escape(text)).Append("</t></is></c>");
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        private static void Part(ZipArchive zip, string name, string xml)
        {
            // Every part becomes its own compressed zip entry.
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            // Disposing the writer closes the entry stream before the next entry is created. A
            // ZipArchive in create mode allows only one open entry at a time.
            using (var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n");
                writer.Write(xml);
            }
        }

        /// <summary>A1-style column letters for a zero-based column index.</summary>
        private static string ColumnName(int index)
        {
            var name = "";
            // The counting is 1-based with no zero digit. For example, index 0 gives n=1 and "A",
            // index 26 gives n=27 and "AA", and index 701 gives n=702, which is 25 and 26 in the
            // two steps, and so "ZZ".
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>XML-escapes text and drops the characters XML 1.0 does not allow (control characters, lone surrogates).</summary>
        private static string Escape(string text)
        {
            // Null or empty text becomes an empty string, for example an empty title or sheet
            // name.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A valid surrogate pair is copied whole and both characters are consumed, so
                // characters outside the basic plane survive.
                if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { sb.Append(ch).Append(text[++i]); continue; }
                // Any surrogate not paired as above is dropped.
                if (char.IsSurrogate(ch)) continue;
                // Control characters below 0x20 are dropped, except tab, line feed and carriage
                // return.
                if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
                if (ch == '\uFFFE' || ch == '\uFFFF') continue;
                // Only &, <, > and the double quote are escaped. An apostrophe stays as it is,
                // because every attribute here is delimited by double quotes.
                switch (ch)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
