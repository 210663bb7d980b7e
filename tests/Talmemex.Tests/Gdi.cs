using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

/// <summary>
/// GDI+ for the image tests on Linux: Debian's libgdiplus, behind gdiplus-streams.c for the stream
/// calls it lacks. System.Drawing refuses GDI+ off Windows with a DllImportResolver that throws;
/// Ready() puts one in its place that hands on to that library, once, before a test touches it.
/// </summary>
static class Gdi
{
    static readonly Lazy<IntPtr> Library = new(Load);

    public static void Ready() => _ = Library.Value;

    static IntPtr Load()
    {
        var lib = Path.Combine(Make.Dir(), "libgdiplus-streams.so");
        using (var gcc = Process.Start("gcc", new[] { "-shared", "-fPIC", "-o", lib, Path.Combine(AppContext.BaseDirectory, "gdiplus-streams.c"), "/usr/lib/libgdiplus.so.0" })!)
        {
            gcc.WaitForExit();
            if (gcc.ExitCode != 0) throw new InvalidOperationException("gcc could not build gdiplus-streams.c");
        }
        var handle = NativeLibrary.Load(lib);
        // The class constructor starts GDI+ through "gdiplus.dll" before the resolver below is set.
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => name.StartsWith("gdiplus") ? handle : IntPtr.Zero;
        var gdiplus = Assembly.Load("System.Private.Windows.GdiPlus");
        RuntimeHelpers.RunClassConstructor(gdiplus.GetType("Windows.Win32.PInvokeGdiPlus", true)!.TypeHandle);
        var resolvers = typeof(NativeLibrary).GetField("s_nativeDllResolveMap", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        resolvers.GetType().GetMethod("Remove", new[] { typeof(Assembly) })!.Invoke(resolvers, new object[] { gdiplus });
        NativeLibrary.SetDllImportResolver(gdiplus, (_, _, _) => handle);
        return handle;
    }
}
