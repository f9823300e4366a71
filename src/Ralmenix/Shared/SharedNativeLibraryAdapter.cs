using System;
using SQLitePCL;

namespace Ralmenix.Shared;

/// <summary>
/// Gives SQLitePCL function pointers from one native library, which is loaded once when the adapter
/// is constructed.
/// </summary>
internal sealed class SharedNativeLibraryAdapter : IGetFunctionPointer
{
    private readonly IntPtr library;

    public SharedNativeLibraryAdapter(string name)
    {
        // Resolves the name relative to this assembly with the default search paths.
        // NativeLibrary.Load throws if nothing loads.
        library = System.Runtime.InteropServices.NativeLibrary.Load(name, typeof(SharedNativeLibraryAdapter).Assembly, null);
    }

    public IntPtr GetFunctionPointer(string name)
    {
        // A missing export yields IntPtr.Zero rather than an exception.
        return System.Runtime.InteropServices.NativeLibrary.TryGetExport(library, name, out var functionPointer)
            ? functionPointer
            : IntPtr.Zero;
    }
}
