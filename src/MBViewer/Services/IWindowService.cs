namespace MBViewer.Services
{
    public interface IWindowService
    {
        void OpenViewer(global::MBViewer.ViewModels.MainPageViewModel vm);
        /// <summary>
        /// Returns false when no viewer is open to switch, letting the caller open a new one.
        /// </summary>
        bool TrySwitchLastViewerTo(global::MBViewer.ViewModels.MainPageViewModel.ThumbItem item);
        void CloseAllViewers();
    }
}
