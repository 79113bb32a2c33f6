/*
 * Turns the delimiter sub-option into the separator string used to split the CSV. A name is
 * matched exactly against the StringValue attribute text of the private enum. A null or
 * unrecognised name falls back to the current culture's list separator.
 */
using Umbrella.Common.Deployment;

namespace SettingCommand
{
    public static class CsvDelims
    {
        /// <summary>
        /// True only for an exact, case-sensitive match with one of the six names.
        /// </summary>
        public static bool IsValidCsvDelimiter(string param)
        {
            return ConvertStringToCsvDelim(param) != null;
        }

        /// <summary>
        /// Example: "tab" gives a tab character, while "Tab" matches nothing and gives the
        /// culture's list separator, such as "," under en-US.
        /// </summary>
        public static string ConvertSubOptionValueToCsvDelimiter(string param)
        {
            if (param == null)
            {
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            }
            var c = ConvertStringToCsvDelim(param);
            if (c == null)
            {
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            }
            switch (c)
            {
                case CsvDelim.Colon:
                    return ":";
                case CsvDelim.Comma:
                    return "\u002c"; // ,
                case CsvDelim.Equal:
                    return "=";
                case CsvDelim.SemiColon:
                    return "\u003b"; // ;
                case CsvDelim.Tab:
                    return "\u0009";
                case CsvDelim.Space:
                    return "\u0020"; // Space
            }

            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        }

        private enum CsvDelim
        {
            [StringValue("colon")] Colon,
            [StringValue("comma")] Comma,
            [StringValue("equal")] Equal,
            [StringValue("space")] Space,
            [StringValue("tab")] Tab,
            [StringValue("semicolon")] SemiColon,
        }

        private static CsvDelim? ConvertStringToCsvDelim(string param)
        {
            // Walks the enum in order and compares each GetString value with the == operator,
            // which compares strings ordinally.
            foreach (CsvDelim value in System.Enum.GetValues(typeof(CsvDelim)))
            {
                if (param == value.GetString())
                {
                    return value;
                }
            }
            return null;
        }
    }
}
