/*
 * Declares a P/Invoke binding to one export of the Windows App Runtime library, plus several
 * delegate types whose parameters and results are all typed as plain object.
 */
using System.Runtime.InteropServices;

namespace App.Audio
{
    internal static class WindowsAppRuntimeNative
    {
        /// <summary>
        /// ExactSpelling stops the marshaller from trying A- or W-suffixed names, so the export
        /// must exist under exactly this name; the int it returns is passed back unchanged.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int EnsureIsLoaded();
    }

    internal delegate object ValueFactory();

    internal delegate void ObjectPairHandler(object P0, object P1);

    internal delegate object StringConverter(string P0);

    internal delegate object ObjectConverter(object P0);

    internal delegate void Callback();

    internal delegate void TripleObjectHandler(object P0, object P1, object P2);

    internal delegate object ObjectMapper(object P0);

    internal delegate void ObjectPairAction(object P0, object P1);
}
