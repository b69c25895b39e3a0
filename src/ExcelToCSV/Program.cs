/*
 * Converts each .xlsx workbook in the executable's directory into a .txt file beside it, writing
 * the first worksheet as quoted, comma-separated lines via Excel interop. Main gets the paths from
 * GetExcelFilePaths and hands them one at a time to ProcessFile. ProcessFile backs up any earlier
 * output, reads the used range cell by cell into memory, closes Excel, and then writes the file.
 * One progress counter runs through both reading and writing, which is why the percentage is
 * computed against twice the cell count. A failure in one file is printed, and the loop moves on
 * to the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelToCSV
{
    class Program
    {
        static int CalculateProgress(int currentProgressIndex, int columnCount, int rowCount)
        {
            // The float cast avoids integer division. For 3 columns and 4 rows there are 24 steps
            // in total, so after all 12 cells are read the result is 12/24*100 = 50%.
            return (int)((float)currentProgressIndex / (columnCount* rowCount*2) * 100.0f);
        }

        static string[] GetExcelFilePaths()
        {
            List<string> result = new List<string>();
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var file in Directory.EnumerateFiles(assemblyPath, "*.xlsx"))
            {
                // Skips names that begin with "~", such as the lock files Excel creates for open
                // workbooks.
                if(Path.GetFileName(file).StartsWith("~"))
                    continue;
                result.Add(file);
            }
            return result.ToArray();
        }

        static void ProcessFile(string filePath)
        {
            Console.WriteLine("Converting:");
            Console.WriteLine(filePath);
            int initialCursorTopPos = Console.CursorTop;
            try
            {
                var outputFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.GetFileNameWithoutExtension(filePath) + ".txt");
                if (File.Exists(outputFile))
                {
                    // Only one backup is kept. An older .old file is deleted first because
                    // File.Copy without overwrite throws if the destination already exists.
                    if (File.Exists(outputFile + ".old"))
                        File.Delete(outputFile + ".old");
                    File.Copy(outputFile, outputFile + ".old");
                }

                List<List<string>> finalContent = new List<List<string>>();
                Excel.Application excelApp = new Excel.Application();
                Excel.Workbook source = excelApp.Workbooks.Open(filePath);

                // Interop collections are 1-based, so this is the first sheet, and range[x, y]
                // below is relative to the used range's top-left cell.
                var sheet = source.Sheets[1];
                var range = sheet.UsedRange;
                var columnCount = range.Columns.Count;
                var rowCount = range.Rows.Count;
                var progIterator = 0;
                try
                {
                    for (int x = 1; x <= rowCount; ++x)
                    {
                        var tempLine = new List<string>();
                        for (int y = 1; y <= columnCount; ++y)
                        {
                            try
                            {
                                if (range[x, y].Value2 == null)
                                    tempLine.Add(string.Empty);
                                else
                                    tempLine.Add(range[x, y].Text);
                            }
                            catch (Exception ex)
                            {
                                // The error message is printed at the progress position and the
                                // anchor moves below it. The --y undoes the loop increment, so the
                                // same cell is retried after a one-second pause for as long as it
                                // keeps failing.
                                Console.CursorTop = initialCursorTopPos;
                                Console.WriteLine(ex.Message);
                                initialCursorTopPos = Console.CursorTop;
                                --y;
                                Thread.Sleep(1000);
                                continue;
                            }
                            ++progIterator;
                            Console.CursorTop = initialCursorTopPos;
                            Console.CursorLeft = 0;
                            Console.WriteLine($"Line {x + 1} of {rowCount + 1} - {CalculateProgress(progIterator, columnCount, rowCount)}%");
                        }
                        finalContent.Add(tempLine);
                    }
                }
                finally
                {
                    // The workbook is closed and Excel quit even when reading throws. Writing
                    // starts only after Excel is released.
                    source.Close();
                    excelApp.Quit();
                }
                using (FileStream fs = new FileStream(outputFile, FileMode.Create))
                {
                    StreamWriter writer = new StreamWriter(fs);
                    int lineIndex = 1;
                    foreach (var line in finalContent)
                    {
                        for (int cellIdx = 0; cellIdx < line.Count; ++cellIdx)
                        {
                            line[cellIdx] = line[cellIdx].Trim();
                            // A cell that is already wrapped in quotes is left as it is. Otherwise
                            // inner quotes are doubled and the value is wrapped, so ab"c becomes
                            // "ab""c".
                            if (line[cellIdx].Length > 1 && line[cellIdx].StartsWith("\"") && line[cellIdx].EndsWith("\""))
                                continue;
                            line[cellIdx] = $"\"{line[cellIdx].Replace("\"", "\"\"")}\"";
                        }
                        writer.WriteLine(string.Join(",", line));
                        // Continues from the reading count, so the last line brings the counter to
                        // twice the cell count, which is 100%.
                        progIterator += line.Count;
                        ++lineIndex;
                        Console.CursorTop = initialCursorTopPos;
                        Console.CursorLeft = 0;
                        Console.WriteLine($"Line {lineIndex} of {rowCount + 1} - {CalculateProgress(progIterator, columnCount, rowCount)}%");
                    }
                    // The writer is never disposed, so without this flush buffered text could be
                    // lost when the stream closes.
                    writer.Flush();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to convert.");
                Console.WriteLine(e.Message);
            }
        }

        static void Main(string[] args)
        {
            var files = GetExcelFilePaths();

            foreach (var file in files)
            {
                ProcessFile(file);
            }
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey(true);
        }
    }
}
