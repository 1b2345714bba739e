using System;
using System.Collections.Generic;
using System.Globalization;

namespace GARRETRA.EC.Format
{
    /// <summary>
    /// The kinds of column a format implies. Unknown is a column whose type and formats tell
    /// nothing.
    /// </summary>
    public enum ColumnType
    {
        Unknown,
        Character,
        Numeric,
        Date,
        Time,
        DateTime,
        Currency,
        Percent
    }

    /// <summary>
    /// The two types a dataset's column has on the server.
    /// </summary>
    public enum GARRETRAColumnType
    {
        Unknown,
        Character,
        Numeric
    }

    /// <summary>
    /// A format or informat such as DATE9., DOLLAR12.2 or $20.: its name (upper case, "$" for a
    /// bare character format, empty for a bare w.d), width and decimals.
    /// </summary>
    public class GARRETRAFormat
    {
        public string Name { get; private set; }
        public int Width { get; private set; }
        public int Decimals { get; private set; }

        public bool IsCharacter
        {
            get { return Name.StartsWith("$", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Null for a null or blank format; the name ends where the trailing width digits
        /// before the period start ("MMDDYY10." is MMDDYY, 10).
        /// </summary>
        public static GARRETRAFormat Parse(string format)
        {
            if (string.IsNullOrEmpty(format) || format.Trim().Length == 0)
                return null;
            string text = format.Trim();
            int period = text.LastIndexOf('.');
            string decimals = period < 0 ? string.Empty : text.Substring(period + 1);
            string nameWidth = period < 0 ? text : text.Substring(0, period);
            int widthStart = nameWidth.Length;
            while (widthStart > 0 && char.IsDigit(nameWidth[widthStart - 1]))
                widthStart--;
            var result = new GARRETRAFormat();
            result.Name = nameWidth.Substring(0, widthStart).ToUpperInvariant();
            result.Width = widthStart < nameWidth.Length ? int.Parse(nameWidth.Substring(widthStart), CultureInfo.InvariantCulture) : 0;
            result.Decimals = decimals.Length > 0 ? int.Parse(decimals, CultureInfo.InvariantCulture) : 0;
            return result;
        }
    }

    public static class GARRETRAFormatter
    {
        // Numeric formats that show a value as something other than a plain number.
        private static readonly Dictionary<string, ColumnType> s_Kinds = MakeKinds();

        private static Dictionary<string, ColumnType> MakeKinds()
        {
            var kinds = new Dictionary<string, ColumnType>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new string[] { "DATE", "DAY", "DDMMYY", "DDMMYYB", "DDMMYYD", "DDMMYYN", "DDMMYYP", "DDMMYYS",
                "DOWNAME", "JULDAY", "JULIAN", "MMDDYY", "MMDDYYB", "MMDDYYD", "MMDDYYN", "MMDDYYP", "MMDDYYS", "MMYY", "MONNAME",
                "MONTH", "MONYY", "QTR", "WEEKDATE", "WEEKDATX", "WEEKDAY", "WORDDATE", "WORDDATX", "YEAR", "YYMM", "YYMMDD",
                "YYMMDDB", "YYMMDDD", "YYMMDDN", "YYMMDDP", "YYMMDDS", "YYMON", "YYQ", "E8601DA", "B8601DA", "NLDATE", "ANYDTDTE" })
                kinds[name] = ColumnType.Date;
            foreach (string name in new string[] { "TIME", "TIMEAMPM", "HHMM", "HOUR", "MMSS", "TOD", "E8601TM", "B8601TM", "NLTIME", "ANYDTTME" })
                kinds[name] = ColumnType.Time;
            foreach (string name in new string[] { "DATETIME", "DATEAMPM", "DTDATE", "DTMONYY", "DTWKDATX", "DTYEAR", "DTYYQC", "MDYAMPM",
                "E8601DT", "B8601DT", "NLDATM", "ANYDTDTM" })
                kinds[name] = ColumnType.DateTime;
            foreach (string name in new string[] { "DOLLAR", "DOLLARX", "EURO", "EUROX", "NLMNY", "NLMNYI", "YEN" })
                kinds[name] = ColumnType.Currency;
            foreach (string name in new string[] { "PERCENT", "PERCENTN", "NLPCT", "NLPCTN" })
                kinds[name] = ColumnType.Percent;
            return kinds;
        }

        /// <summary>
        /// A character column is Character. A numeric column is the kind its format (else its
        /// informat) shows, or Numeric. A column of unknown type goes by its format (else
        /// informat) alone: a "$" format is Character, any other format a numeric kind, and with
        /// no format the column stays Unknown.
        /// </summary>
        public static ColumnType GetColumnType(GARRETRAColumnType type, GARRETRAFormat format, GARRETRAFormat informat)
        {
            if (type == GARRETRAColumnType.Character)
                return ColumnType.Character;
            GARRETRAFormat shown = format ?? informat;
            if (shown == null)
                return type == GARRETRAColumnType.Numeric ? ColumnType.Numeric : ColumnType.Unknown;
            if (shown.IsCharacter)
                return type == GARRETRAColumnType.Numeric ? ColumnType.Numeric : ColumnType.Character;
            ColumnType kind;
            return s_Kinds.TryGetValue(shown.Name, out kind) ? kind : ColumnType.Numeric;
        }
    }
}
