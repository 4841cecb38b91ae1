using System.Collections.Generic;
using LoggerLibrary;

namespace SelvelorBLEDongleLibrary
{
    /// <summary>
    /// The router table of one post of the dongle.
    /// </summary>
    public class SelvelorRouter
    {
        public class RouterEntry
        {
            public string MAC { get; set; }
            public int RSSI { get; set; }
            public string TagType { get; set; }
            public string Data { get; set; }

            /// <summary>
            /// The tag as the dongle reported it: mac,rssi,type,data.
            /// </summary>
            public string NodeTag => $"{MAC},{RSSI},{TagType},{Data}";
        }

        private readonly ConsoleLogger _appLogger;
        private List<RouterEntry> _entries = new List<RouterEntry>();

        public SelvelorRouter(ConsoleLogger appLogger)
        {
            _appLogger = appLogger;
        }

        /// <summary>
        /// Parses one tag, mac,rssi,type,data, into the table. The data may hold commas.
        /// </summary>
        public bool AddEntry(string tag)
        {
            string[] fields = tag.Split(',', 4);

            if (fields.Length != 4 || !int.TryParse(fields[1], out int rssi))
            {
                _appLogger?.LogError($"SelvelorRouter: Invalid entry '{tag}' dropped.");

                return false;
            }

            _entries.Add(new RouterEntry() { MAC = fields[0], RSSI = rssi, TagType = fields[2], Data = fields[3] });

            return true;
        }

        /// <summary>
        /// Hands on the entries of the post and starts an empty table for the next.
        /// </summary>
        public List<RouterEntry> TakeEntries()
        {
            List<RouterEntry> entries = _entries;

            _entries = new List<RouterEntry>();

            return entries;
        }
    }
}
