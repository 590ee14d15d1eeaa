// Stand-in for the native half of the loader, which drives the DS1006 board and can't be had here:
// the C runtime's new and delete, the native loader's constructor, and ATL's handle copy and release,
// over plain unmanaged memory; the native loader's block keeps the message callback in its first
// field. No board is driven.
using System;
using System.Runtime.InteropServices;
using ATL;

internal static unsafe class Module1
{
    internal static void* @new(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    internal static void delete(void* memory, ulong size)
    {
        NativeMemory.Free(memory);
    }

    internal static DSC1006Loader* uz(DSC1006Loader* loader)
    {
        NativeMemory.Clear(loader, (nuint)sizeof(DSC1006Loader));
        return loader;
    }

    internal static void SetMessageCallback(DSC1006Loader* loader, IntPtr callback)
    {
        if (loader != null)
        {
            *(IntPtr*)loader = callback;
        }
    }

    internal static void zg(NativeHandle* target, NativeHandle* source)
    {
        *target = *source;
    }

    internal static void zi(NativeHandle* handle)
    {
        *handle = default(NativeHandle);
    }
}
