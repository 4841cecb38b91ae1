/*
 * Prints one router's entry list to the console. PrintRouterTable writes a banner, the router MAC,
 * the current time and the entry count, then prints a table if there are any entries.
 * BuildRouterTable makes a title row plus one row per entry, and each row goes through
 * BuildRouterTableRow, which pads every cell to COLUMN_WIDTH.
 */
namespace GarroRel
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using SelvelorBLEDongleLibrary;
    using static SelvelorBLEDongleLibrary.SelvelorRouter;

    public static class RouterTableConsoleReport
    {
        /// <summary>
        /// Public and writable, so changing it affects every row built afterwards.
        /// </summary>
        public static int COLUMN_WIDTH = 20;

        public static void PrintRouterTable(string routerMac, List<RouterEntry> routerEntries)
        {
            StringBuilder strReport = new StringBuilder();

            string headerString = "### Router Table ###";
            int totalLength = headerString.Length;
            // The rule has the same length as the header, so the banner's three lines match in
            // width.
            string rule = new string('#', totalLength);
            
            strReport.AppendLine("\n" + rule);
            strReport.AppendLine(headerString);
            strReport.AppendLine(rule + "\n");

            strReport.AppendLine("Router MAC: " + routerMac);
            // Uses 12-hour time with an AM/PM designator and no leading zero on the hour, e.g.
            // "3:07:45 PM".
            strReport.AppendLine(string.Format("Timestamp: {0:h:mm:ss tt}", DateTime.Now));
            strReport.AppendLine(string.Format("Device Count: {0}\n", routerEntries.Count));

            Console.WriteLine(strReport.ToString());

            // With zero entries only the header block prints, with no column titles.
            if (routerEntries.Count > 0)
            {
                List<string> columnTitles = new List<string>() { "Entry ID", "MAC", "RSSI (dBm)", "Tag Type", "Data" };

                Console.WriteLine(BuildRouterTable(columnTitles, routerEntries));
            }

            Console.WriteLine("");
        }

        private static string BuildRouterTable(List<string> columnTitles, List<RouterEntry> entries)
        {

            StringBuilder strReport = new StringBuilder();

            strReport.AppendLine(BuildRouterTableRow(columnTitles.ToArray()));

            for (int i = 0; i < entries.Count; i ++)
            {
                // Entry ID is the 1-based list position, so the third entry shows "3".
                string[] row = new string[5]
                {
                    string.Format("{0}", i+1),
                    entries[i].MAC ?? "",
                    string.Format("{0}",entries[i].RSSI),
                    entries[i].TagType.ToString() ?? "",
                    entries[i].Data ?? ""
                };

                strReport.AppendLine(BuildRouterTableRow(row));
            }

            return strReport.ToString();
        }

        private static string BuildRouterTableRow(params string[] columns)
        {
            StringBuilder strReport = new StringBuilder();

            foreach (var column in columns)
            {
                string cellValue = string.Empty;

                // Cells of 20 or more characters are not cut, so a long value pushes later columns
                // right with no gap between cells.
                if (column.Length < COLUMN_WIDTH)
                    cellValue = column.PadRight(COLUMN_WIDTH);
                else
                    cellValue = column;

                strReport.Append(cellValue);
            }

            return strReport.ToString();
        }

    }
}
