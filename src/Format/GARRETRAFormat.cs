using System;

namespace GARRETRA.EC.Format
{
    /// <summary>
    /// The kinds of column a format implies.
    /// </summary>
    public enum ColumnType
    {
        Character,
        Numeric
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
    /// A format or informat such as DATE9., DOLLAR12.2 or $20.
    /// </summary>
    public class GARRETRAFormat
    {
        public static GARRETRAFormat Parse(string format)
        {
            throw new NotImplementedException("issue 3: GARRETRAFormat.Parse");
        }
    }

    public static class GARRETRAFormatter
    {
        public static ColumnType GetColumnType(GARRETRAColumnType type, GARRETRAFormat format, GARRETRAFormat informat)
        {
            throw new NotImplementedException("issue 3: GARRETRAFormatter.GetColumnType");
        }
    }
}
