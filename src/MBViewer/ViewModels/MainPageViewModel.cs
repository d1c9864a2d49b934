using System.Collections.ObjectModel;

namespace MBViewer.ViewModels;

public sealed class MainPageViewModel
{
    public ObservableCollection<ThumbItem> Items { get; } = new();

    /// <summary>
    /// The image item chosen last; a new viewer shows it.
    /// </summary>
    public ThumbItem? SelectedItem { get; set; }

    /// <summary>
    /// One extracted file in the list.
    /// </summary>
    public sealed record ThumbItem(string Name, string Path, bool IsImage);
}
