/*
 * WPF value converter that checks a radio button when the bound value equals its
 * ConverterParameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OnlineSyncCommon.Utils
{
    public class RadioButtonCheckedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing, so the source keeps the value that the newly
            // checked button writes.
            return value.Equals(true) ? parameter : Binding.DoNothing;
        }
    }
}
