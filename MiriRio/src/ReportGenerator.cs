/*
 * Builds weekly first-time-yield figures for an item number from database counts and writes them
 * into an Excel workbook. GetYeildData walks back from the current week one period at a time. For
 * each period it asks DatabaseHandler for counts flagged by FirstYieldPass and turns them into a
 * percentage. The PCB and assembly helpers fix the query to ten seven-day weeks.
 * GenerateFirstYieldReport stacks several such result lists down one worksheet, each as a titled
 * block of week, count and yield rows.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiriRio
{
    public class ReportGenerator
    {
        public static YeildResultList<YeildResult> GetYeildDataPcb(ItemNumbers itemNumber, out bool success)
        {
            return GetYeildData(itemNumber, PeriodType.Weeks, 7, 10, true, out success);
        }

        public static YeildResultList<YeildResult> GetYeildDataAssembly(ItemNumbers itemNumber, out bool success)
        {
            return GetYeildData(itemNumber, PeriodType.Weeks, 7, 10, false, out success);
        }

        public static int GetWeekNumber(DateTime dateTime)
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            // Weeks start on Monday, and week 1 is the first week with at least four days in the
            // new year, counted with the current culture's calendar.
            int weekNum = ci.Calendar.GetWeekOfYear(dateTime, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            return weekNum;
        }
        
        /// <summary>
        /// Only PeriodType.Weeks is handled; any other value throws NotImplementedException.
        /// Results run newest first. success reflects the last database call, so zero periods leave
        /// it false and return an empty list.
        /// </summary>
        public static YeildResultList<YeildResult> GetYeildData(ItemNumbers itemNumber, PeriodType periodType, int periodLength, int numberOfPeriods, bool isPcb, out bool success)
        {
            success = false;

            YeildResultList<YeildResult> results = new YeildResultList<YeildResult>();
            if(periodType != PeriodType.Weeks)
            {
                throw new NotImplementedException();
            }

            results.ItemNr = (uint)itemNumber;
            results.Type = isPcb ? "PCB" : "Assembly";

            DateTime startTime = DateTime.Now;

            // Steps back to the most recent Monday, or stays on today if it is Monday, then clears
            // the time so the first period runs from Monday midnight to periodLength days later.
            while (startTime.DayOfWeek != DayOfWeek.Monday)
                startTime = startTime.AddDays(-1);
            
            startTime = startTime.Subtract(startTime.TimeOfDay);
            DateTime endTime = startTime.AddDays(periodLength);


            for (int i = 0; i < numberOfPeriods; i++)
            {
                YeildResult yieldResult = new YeildResult();
                yieldResult.YeildHeader = GetWeekNumber(startTime).ToString();
                List<FirstYieldCount> firstYields = isPcb ? DatabaseHandler.GetFirstTimeYieldPcb((uint)itemNumber, startTime, endTime, out success) : DatabaseHandler.GetFirstTimeYieldAssembly((uint)itemNumber, startTime, endTime, out success);

                // On a failed query, the periods gathered so far are returned with success false.
                if (!success)
                {
                    return results;
                }

                int total =  firstYields.Sum(t => t.Count);
                yieldResult.TotalCount = total;

                // The first entry flagged as a pass gives the passed count. With 45 passing out of
                // 50 in total, the yield is 100.0 * 45 / 50 = 90. With no passing entry the yield
                // is 0; a zero total with a zero pass count gives NaN from the double division.
                FirstYieldCount first = firstYields.FirstOrDefault(t => t.FirstYieldPass == true);

                if (first != null)
                {
                    yieldResult.Yield = 100.0 * first.Count / total;
                }
                else
                {
                    yieldResult.Yield = 0;
                }

                results.Add(yieldResult);

                // Both bounds move back one period, so each window ends where the newer one began.
                startTime = startTime.AddDays(-periodLength);
                endTime = endTime.AddDays(-periodLength);
            }

            return results;
        }

        public static void GenerateFirstYieldReport(string filePath, List<YeildResultList<YeildResult>> listOfYeilds)
        {

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet(new SheetData());

                // Add Sheets to the Workbook.
                Sheets sheets = document.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());

                // Append a new worksheet and associate it with the workbook.
                Sheet sheet = new Sheet() { Id = document.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "mySheet" };
                sheets.Append(sheet);

                SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();


                // Row numbers are pre-incremented, so row 1 stays empty and the first block's
                // title lands on row 2. Each CellReference reuses its row's RowIndex so cells and
                // rows stay in step.
                uint rowNumber = 1;

                foreach (YeildResultList<YeildResult> yieldList in listOfYeilds)
                {
                    rowNumber++;
                    Row row1 = new Row { RowIndex = rowNumber };

                    Cell cell1A = new Cell()
                    {
                        CellReference = "A" + rowNumber,
                        CellValue = new CellValue(String.Format("{0}: {1}", yieldList.Type, yieldList.ItemNr)),
                        DataType = CellValues.String
                    };
                    row1.AppendChild(cell1A);
                    sheetData.AppendChild(row1);

                    rowNumber++;
                    Row row2 = new Row { RowIndex = rowNumber };

                    Cell cell2A = new Cell()
                    {
                        CellReference = "A" + rowNumber,
                        CellValue = new CellValue("Week"),
                        DataType = CellValues.String
                    };
                    row2.AppendChild(cell2A);

                    Cell cell2B = new Cell()
                    {
                        CellReference = "B" + rowNumber,
                        CellValue = new CellValue("Count"),
                        DataType = CellValues.String
                    };
                    row2.AppendChild(cell2B);

                    Cell cell2C = new Cell()
                    {
                        CellReference = "C" + rowNumber,
                        CellValue = new CellValue("Yeild"),
                        DataType = CellValues.String
                    };
                    row2.AppendChild(cell2C);
                    sheetData.AppendChild(row2);

                    foreach (YeildResult yield in yieldList)
                    {
                        rowNumber++;
                        Row dataRow = new Row { RowIndex = rowNumber };
                        string yieldString = Math.Round(yield.Yield, 2).ToString(CultureInfo.InvariantCulture);
                        Cell dataCellA = new Cell()
                        {
                            CellReference = "A" + rowNumber,
                            CellValue = new CellValue(yield.YeildHeader),
                            DataType = CellValues.String
                        };
                        dataRow.AppendChild(dataCellA);

                        Cell dataCellB = new Cell()
                        {
                            CellReference = "B" + rowNumber,
                            CellValue = new CellValue(yield.TotalCount.ToString()),
                            DataType = CellValues.Number
                        };
                        dataRow.AppendChild(dataCellB);
                        

                        // Yield is rounded to two places and written with the invariant culture,
                        // so the numeric cell always uses a dot as its decimal separator.
                        Cell dataCellC = new Cell()
                        {
                            CellReference = "C" + rowNumber,
                            CellValue = new CellValue(Math.Round(yield.Yield, 2).ToString(CultureInfo.InvariantCulture)),
                            DataType = CellValues.Number
                        };
                        dataRow.AppendChild(dataCellC);
                        sheetData.AppendChild(dataRow);


                    }
                    // Skips one row as a blank separator. A block with 10 weeks fills title row 2,
                    // header row 3 and data rows 4 to 13, leaves row 14 empty, and the next title
                    // goes on row 15.
                    rowNumber++;
                }



                workbookPart.Workbook.Save();
            }

        }
    }

    /// <summary>
    /// One period's result: the yield as a percentage of TotalCount, with the week number as header
    /// text.
    /// </summary>
    public class YeildResult
    {
        public double Yield { get; set; }
        public int TotalCount { get; set; }
        public string YeildHeader { get; set; }
    }

    /// <summary>
    /// One item's periods, tagged with its item number and "PCB" or "Assembly"; these two values
    /// become the block title in the report.
    /// </summary>
    public class YeildResultList<T> : List<YeildResult>
    {
        public string Type { get; set; }
        public uint ItemNr { get; set; }
    }
}
