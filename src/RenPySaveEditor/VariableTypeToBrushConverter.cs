/*
 * Maps a variable's type name to a highlight brush, picked from a Brush array passed as the
 * binding's converter parameter, for one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenPySaveEditor
{
    public class VariableTypeToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Brush[] brushes = null;
            // Without a non-null value and a Brush array parameter the result is Transparent.
            if (value != null && (brushes = parameter as Brush[]) != null)
            {
                // A non-string value throws InvalidCastException here.
                string typeOfObject = (string)value;
                switch (typeOfObject)
                {
                    case "Integer":
                        // Entries that are not SolidColorBrush, or are null, give Transparent;
                        // "String" reads index 2, so the array needs at least three entries.
                        return brushes[0] as SolidColorBrush ?? Brushes.Transparent;
                    case "Boolean":
                        return brushes[1] as SolidColorBrush ?? Brushes.Transparent;
                    case "String":
                        return brushes[2] as SolidColorBrush ?? Brushes.Transparent;
                    default:
                        return brushes[1] as SolidColorBrush ?? Brushes.Transparent;
                }
            }
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only.
            throw new NotSupportedException();
        }
    }
}
