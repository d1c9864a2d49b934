// Stand-in for the folder dialog of CommunityToolkit.Maui.Storage, which no registry here serves.
// The dialog answers with the folder that the environment variable FOLDER_PICKER_ANSWER names (set
// by the start's argument or by a test); no folder set, or none there, is an unsuccessful pick, as
// a cancelled dialog.
namespace CommunityToolkit.Maui.Storage
{
    public sealed record Folder(string Path, string Name);

    public sealed record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public static class FolderPicker
    {
        public const string AnswerVariable = "FOLDER_PICKER_ANSWER";

        public static Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Environment.GetEnvironmentVariable(AnswerVariable);
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return Task.FromResult(new FolderPickerResult(null, new OperationCanceledException("No folder was chosen.")));

            var folder = new DirectoryInfo(path);
            return Task.FromResult(new FolderPickerResult(new Folder(folder.FullName, folder.Name), null));
        }
    }
}
