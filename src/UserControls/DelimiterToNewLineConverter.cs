/*
 * Turns a bound value into multi-line display text: literal backslash-n and
 * backslash-r-backslash-n sequences become real line breaks, and then so does a delimiter. The
 * conversion is one-way only.
 */
using System.Globalization;
using System.Windows.Data;

namespace ElmeZa.UI.UserControls
{
    public class DelimiterToNewLineConverter : IValueConverter
    {
        public string Delimiter { get; set; } = "|";

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            string sStr = value.ToString();
            // The escaped CRLF pair is replaced before the lone escaped n, so it becomes one break
            // instead of a leftover backslash-r followed by a break.
            sStr = sStr.Replace("\\r\\n", System.Environment.NewLine).Replace("\\n", System.Environment.NewLine);

            // A string converter parameter overrides Delimiter; e.g. "A|B" with the default
            // delimiter gives A and B on two lines.
            string strDel = parameter as string ?? Delimiter;
            if (!string.IsNullOrEmpty(strDel))
                sStr = sStr.Replace(strDel, System.Environment.NewLine);

            return sStr;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
