// Stand-in for Mercator's reporting (a renderer, MercatorUi.Reporting) and barcode terminals (MercatorUi.BarcodeTerm),
// written from this project's calls. A report is a minimal one-page PDF holding the model name and the values of the data it was given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MercatorUi.Reporting
{
    public enum ExportReportEnum { Pdf }
    public enum ExportOpenAfterEnum { No, Explorer }

    public class OutputDescriptor { }

    public class OutputDescriptorExport : OutputDescriptor
    {
        public OutputDescriptorExport() { }
        public OutputDescriptorExport(ExportReportEnum format, string fileName, ExportOpenAfterEnum openAfter)
        {
            Format = format;
            OpenAfter = openAfter;
        }
        public ExportReportEnum Format { get; set; }
        public ExportOpenAfterEnum OpenAfter { get; set; }
        public bool ExportToBytes { get; set; }
        public byte[] FileContent { get; set; }
    }

    public class ReportingStatic
    {
        public static ReportingStatic Reporting { get; } = new ReportingStatic();

        public void RunReport(string title, string model, DataSet ds, List<OutputDescriptor> outputDescriptors, Dictionary<string, object> parameters)
        {
            var lines = new List<string> { model };
            lines.AddRange(parameters.Select(p => p.Key + " : " + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            foreach (DataTable dt in ds.Tables)
            {
                lines.Add(dt.TableName);
                lines.AddRange(dt.Rows.Cast<DataRow>().Select(r => string.Join(" | ", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture).TrimEnd()))));
            }
            write(lines, outputDescriptors);
        }

        public static void RunReportFromDocum(string idDocum, List<OutputDescriptor> outputDescriptors, List<MercatorApi.MercatorSqlParam> sqlParams) =>
            write(new[] { idDocum }.Concat(sqlParams.Select(p => p.Name + " : " + Convert.ToString(p.Value, CultureInfo.InvariantCulture))).ToList(), outputDescriptors);

        private static void write(List<string> lines, List<OutputDescriptor> outputDescriptors)
        {
            byte[] pdf = Pdf(lines);
            foreach (var output in outputDescriptors.OfType<OutputDescriptorExport>().Where(o => o.ExportToBytes))
                output.FileContent = pdf;
        }

        /// <summary>A one-page PDF of text lines (those that fit on the page).</summary>
        private static byte[] Pdf(IEnumerable<string> lines)
        {
            var text = new StringBuilder("BT /F1 9 Tf 40 800 Td 11 TL\n");
            foreach (string line in lines.Take(70))
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
            text.Append("ET");
            var objects = new[]
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
                $"<</Length {Encoding.Latin1.GetByteCount(text.ToString())}>>\nstream\n{text}\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append($"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}

namespace MercatorUi.BarcodeTerm
{
    public class BarcodeTerm
    {
        public enum ImportDataFromTerminalEnum { Items, Serials }
    }

    /// <summary>A Penguin barcode terminal; none is configured on this stand-in (Globals.BarcodeTerm… are null).</summary>
    public class BarcodeTermPTPENGUIN : BarcodeTerm
    {
        public class PtDescriptor
        {
            public Guid PtId { get; set; }
            public int PtNum { get; set; }
            public ImportDataFromTerminalEnum PtType { get; set; }
            public Tuple<string, string>[] DefaultValues { get; set; }
        }

        public class BeforeSaveEventArgs : EventArgs
        {
            public BeforeSaveEventArgs(bool forSaveOnly, DataTable dataTable) => DataTable = dataTable;
            public DataTable DataTable { get; }
            public bool CancelSave { get; set; }
        }

        public object Customizer => null;
        public string LastError => null;
        public void OnDataTableCreated(DataTable dt) { }
        public bool OnBeforeSave(BeforeSaveEventArgs e, Dictionary<int, object> beforeSaveAnswers) => false;
    }
}
