using MBViewer.Views;
using WindowsHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MBViewer.Tests;

/// <summary>
/// Starts MBViewer through the host stand-in, as the start program does, with the test's thread as
/// its UI thread, and pumps that thread while a test waits.
/// </summary>
internal static class Program
{
    public static Host Start() => Host.Start(MauiProgram.CreateMauiApp);

    public static MainPage MainPage(this Host host) => (MainPage)host.MainWindow.Page!;

    public static void Until(this Host host, Func<bool> done) => Assert.True(host.RunUntil(done, TimeSpan.FromSeconds(10)));

    /// <summary>Pumps the UI thread for a while when nothing is expected to happen.</summary>
    public static void Idle(this Host host) => host.RunUntil(() => false, TimeSpan.FromMilliseconds(300));

    public static void Await(this Host host, Task task)
    {
        host.Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public static T Await<T>(this Host host, Task<T> task)
    {
        host.Await((Task)task);
        return task.Result;
    }
}
