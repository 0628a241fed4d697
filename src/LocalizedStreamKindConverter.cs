/*
 * Shows the audio and subtitle stream kinds as localized text and any other value as its plain
 * string, or empty for null; converting back never changes the source.
 */
using System.Globalization;
using System.Windows.Data;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public sealed class LocalizedStreamKindConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        ExtractableStreamKind.Audio => LocalizationService.Current.Text("Audio"),
        ExtractableStreamKind.Subtitle => LocalizationService.Current.Text("Subtitle"),
        _ => value?.ToString() ?? string.Empty
    };

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
