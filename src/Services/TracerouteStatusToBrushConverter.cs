/*
 * Turns a traceroute report line into a border brush: red when the line shows a timeout ("* * *")
 * or contains "Error" in any case, otherwise the app's CardStrokeColorDefaultBrush resource, which
 * null, non-string and blank values also get. Converting back is unsupported.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;

namespace RalleZa.Services;

public class TracerouteStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s))
        {
            return Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
        }
        if (s.Contains("* * *") || s.Contains("Error", StringComparison.OrdinalIgnoreCase))
        {
            return new SolidColorBrush(Colors.Red);
        }
        return Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
