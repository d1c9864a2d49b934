/*
 * A page that shows one ThumbItem as its binding context; Show swaps the item without building a
 * new page.
 */
using MBViewer.ViewModels;

namespace MBViewer.Views;

public partial class ViewerPage : ContentPage
{
    public ViewerPage(MainPageViewModel.ThumbItem item)
    {
        InitializeComponent();
        Show(item);
    }

    public void Show(MainPageViewModel.ThumbItem item) => BindingContext = item;
}
