/*
 * Tests call the ExcelToCSV program's private static methods through reflection, using files
 * placed in the folder of the program's assembly. GetExcelFilePaths supplies workbook paths, and
 * each path is then handed to ProcessFile. The first test builds a workbook with ClosedXML and
 * checks several things: only the first sheet reaches the text file, the used range may start past
 * A1, fields are quoted with inner quotes doubled, and an existing text file is kept as .old. The
 * second test checks that a "~$" lock file is not listed, and that an unreadable workbook is
 * reported on the console without producing a text file. Each test deletes what it created in
 * finally, so leftovers cannot feed into the other test.
 */
using System;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using Xunit;

namespace ExcelToCSV.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The ExcelToCSV assembly must be resolvable from the test run. Folder is where that
        /// assembly sits, and the tests put their files there so that GetExcelFilePaths finds them.
        /// </summary>
        private static readonly Type Program = Type.GetType("ExcelToCSV.Program, ExcelToCSV");
        private static readonly string Folder = Path.GetDirectoryName(Program.Assembly.Location);

        private static object Call(string name, params object[] args)
        {
            // Only non-public static methods are found. A missing name makes GetMethod return null
            // and the call throw, and exceptions from the target method arrive wrapped in
            // TargetInvocationException.
            return Program.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        private static string[] ConvertAll()
        {
            // Runs the program's steps in order, listing the paths and then converting each one,
            // and returns the list so a test can check which files were picked up.
            var files = (string[])Call("GetExcelFilePaths");
            foreach (var file in files)
                Call("ProcessFile", file);
            return files;
        }

        [Fact]
        public void ConvertsFirstSheetAndKeepsOlderText()
        {
            var workbookPath = Path.Combine(Folder, "Job.xlsx");
            var textPath = Path.Combine(Folder, "Job.txt");
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var sheet = workbook.AddWorksheet("Data");
                    sheet.Cell("B2").Value = "Name";
                    sheet.Cell("C2").Value = "Amount";
                    sheet.Cell("D2").Value = "Empty";
                    sheet.Cell("E2").Value = "Quote";
                    sheet.Cell("F2").Value = "Inch";
                    sheet.Cell("G2").Value = "Mark";
                    sheet.Cell("B3").Value = "  Ann  ";
                    sheet.Cell("C3").Value = 1234.5;
                    // With this format the expected field is "1,234.50", showing that the
                    // displayed text is written rather than the raw 1234.5.
                    sheet.Cell("C3").Style.NumberFormat.Format = "#,##0.00";
                    sheet.Cell("E3").Value = "\"as is\"";
                    sheet.Cell("F3").Value = "5\" pipe, steel";
                    sheet.Cell("G3").Value = "\"";
                    // Content on a second sheet must not appear in the output.
                    workbook.AddWorksheet("Other").Cell("A1").Value = "not converted";
                    workbook.SaveAs(workbookPath);
                }
                // The conversion is expected to move this existing file to Job.txt.old rather than
                // overwrite it.
                File.WriteAllText(textPath, "older");

                ConvertAll();

                // Row 2 becomes the first line even though the used range starts at B2. "  Ann  "
                // is trimmed and blank D3 gives "". The quotes around "as is" are dropped, the
                // inner quote of 5" pipe is doubled, and a lone quote becomes a quoted doubled
                // quote.
                Assert.Equal(new[] { "\"Name\",\"Amount\",\"Empty\",\"Quote\",\"Inch\",\"Mark\"", "\"Ann\",\"1,234.50\",\"\",\"as is\",\"5\"\" pipe, steel\",\"\"\"\"" }, File.ReadAllLines(textPath));
                Assert.Equal("older", File.ReadAllText(textPath + ".old"));
            }
            finally
            {
                File.Delete(workbookPath);
                File.Delete(textPath);
                File.Delete(textPath + ".old");
            }
        }

        [Fact]
        public void SkipsLockFilesAndReportsUnreadableWorkbook()
        {
            var lockPath = Path.Combine(Folder, "~$Broken.xlsx");
            var brokenPath = Path.Combine(Folder, "Broken.xlsx");
            // The original writer is restored in finally, so later tests print normally.
            var console = Console.Out;
            var output = new StringWriter();
            try
            {
                File.WriteAllText(lockPath, "lock");
                File.WriteAllText(brokenPath, "not a workbook");
                Console.SetOut(output);

                // The lock file must be left out while Broken.xlsx is still processed. The failure
                // must be reported rather than thrown, or this call would throw.
                Assert.Equal(new[] { brokenPath }, ConvertAll());
                Assert.Contains("Failed to convert.", output.ToString());
                Assert.False(File.Exists(Path.Combine(Folder, "Broken.txt")));
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(lockPath);
                File.Delete(brokenPath);
            }
        }
    }
}
