/*
 * Builds the clickable card that shows one news entry: an image panel on the left and a text stack
 * on the right, inside a fixed-height frame that clips its contents. Every visible value comes
 * from a binding against the button's data context, so the same construction serves any entry that
 * has Image, Tag, Title, Date and Url properties. Brushes and the title font are looked up by key
 * in the window's resources; a brush lookup that doesn't give a brush leaves that property null,
 * while the font falls back to the default family.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher;

public partial class MainWindow : Window
{
    // Card shown for each entry of the news list; the click runs the list owner's command with the entry.
    private Button BuildNewsCard()
    {
        // UniformToFill covers the whole 158-pixel column, cropping the overflow instead of
        // letterboxing it.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Image"));

        // The gradient shows behind the image and stays visible while the bound Image is null.
        var imageHolder = new Border
        {
            Background = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xC05A1A06), 0),
                    new GradientStop(Color.FromUInt32(0x40180804), 1),
                },
            },
            Child = image,
        };

        var tag = new TextBlock
        {
            FontSize = 11,
            Foreground = this.FindResource("Ember") as IBrush,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1.5,
        };
        tag.Bind(TextBlock.TextProperty, new Binding("Tag"));

        // Two lines with an ellipsis keep a long title within the fixed 92-pixel frame.
        var title = new TextBlock
        {
            FontFamily = this.FindResource("Display") as FontFamily ?? FontFamily.Default,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            Foreground = this.FindResource("Gold") as IBrush,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = this.FindResource("AshDim") as IBrush,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Date"));

        var text = new StackPanel
        {
            Margin = new Thickness(14, 10, 10, 8),
            Spacing = 4,
            Children = { tag, title, subtitle },
        };
        // The image holder stays in column 0 by default.
        Grid.SetColumn(text, 1);

        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(158, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            Children = { imageHolder, text },
        };

        var frame = new Border
        {
            Height = 92,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = this.FindResource("IronEdge") as IBrush,
            Background = new ImmutableSolidColorBrush(0xB0120604),
            ClipToBounds = true,
            Child = layout,
        };

        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 9),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = frame,
        };
        button.Classes.Add("art");
        // The card's own DataContext is the entry, so the path starts at the enclosing
        // ItemsControl's DataContext; outside an ItemsControl the command stays unresolved.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenNewsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty binding passes the whole entry as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("Url"));
        return button;
    }
}
