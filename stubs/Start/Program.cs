// Stand-in for the Windows App SDK's start of MBViewer: starts it through the host stand-in and runs
// it until its main window is closed. Ctrl+C closes the main window first, so the exit path runs.
// An optional argument names the folder that the folder dialog answers with.
using CommunityToolkit.Maui.Storage;
using WindowsHost;

if (args.Length > 0)
    Environment.SetEnvironmentVariable(FolderPicker.AnswerVariable, Path.GetFullPath(args[0]));

var host = Host.Start(MBViewer.MauiProgram.CreateMauiApp);
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    host.Dispatcher.Dispatch(host.CloseMainWindow);
};
Console.WriteLine($"{host.MainWindow.Title} is running; Ctrl+C closes it.");
host.Run();
