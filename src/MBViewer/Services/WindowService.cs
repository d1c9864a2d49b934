using MBViewer.ViewModels;
using MBViewer.Views;

namespace MBViewer.Services
{
    /// <summary>
    /// Opens each viewer in a window of its own and keeps the open ones, last opened last.
    /// </summary>
    public sealed class WindowService : IWindowService
    {
        private readonly List<Window> _viewers = new();

        public void OpenViewer(MainPageViewModel vm)
        {
            var window = new Window(new ViewerPage(vm.SelectedItem!));
            window.Destroying += (_, _) => _viewers.Remove(window);
            _viewers.Add(window);
            Application.Current!.OpenWindow(window);
        }

        public bool TrySwitchLastViewerTo(MainPageViewModel.ThumbItem item)
        {
            if (_viewers.Count == 0)
                return false;
            ((ViewerPage)_viewers[^1].Page!).Show(item);
            return true;
        }

        public void CloseAllViewers()
        {
            foreach (var window in _viewers.ToList())
                Application.Current!.CloseWindow(window);
        }
    }
}
