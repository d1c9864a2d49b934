/*
 * Contract for opening viewer windows from the main page view model, retargeting the latest one,
 * and closing them all.
 */
using MBViewer.ViewModels;

namespace MBViewer.Services
{
    public interface IWindowService
    {
        void OpenViewer(MainPageViewModel vm);
        bool TrySwitchLastViewerTo(MainPageViewModel.ThumbItem item);
        void CloseAllViewers();
    }
}
