/*
 * Holds one news item's fixed text plus an image that can be assigned later, with change
 * notification so a bound view can update.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QUALARA.Launcher.ViewModels;

public sealed partial class NewsCard(string title, string date, string tag, string summary, string url) : ObservableObject
{
    public string Title { get; } = title;
    public string Date { get; } = date;
    /// <summary>
    /// A null tag becomes empty; otherwise it is upper-cased culture-independently, so "update"
    /// becomes "UPDATE".
    /// </summary>
    public string Tag { get; } = (tag ?? "").ToUpperInvariant();
    public string Summary { get; } = summary;
    public string Url { get; } = url;

    /// <summary>
    /// The toolkit generates a notifying public Image property from this field.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _image;
}
