/*
 * Wraps a 24-byte native loader object, forwards its text messages into a MessageWrapper, and
 * turns progress calls keyed by a reason code into Progressed events. The constructor allocates
 * and constructs the native object. It keeps the message delegate alive with a GCHandle and hands
 * the delegate's function pointer to native code, which reaches MessageCallback through it.
 * Progress state is a dictionary from reason to a single event-args object. StartProgress adds the
 * entry; update calls change it and raise the event; StopProgress marks it complete, raises the
 * event and removes the entry. Several interface members are empty or return fixed values. Dispose
 * frees the native memory and the handle, while the finalizer frees only the native memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using torneTec.InterfaceDefinitions.PlatformManagement.ClibAccess;
using torneTec.InterfaceDefinitions.PlatformManagement.PlatformInterfaces;
using torneTec.Common.MessageHandler.MessageWrapper;
using torneTec.Common.MessageHandler.ComAdapter;

namespace torneTec.PlatformManagement.Loaders
{
    public unsafe partial class DS1006Loader : IPNGLoader, IPNGLoader2, IDisposable, IDsProgressHelper, IPNGLoaderProgress
    {
        /// <summary>
        /// Native object owned by this instance; set to null by _Dispose once freed.
        /// </summary>
        private DSC1006Loader* pinternalLoader;
        private bool disposed;
        /// <summary>
        /// Board given to the constructor; IsMatchingBoardIndex compares a platform info's
        /// BoardIndex against it.
        /// </summary>
        private int boardIndex;
        /// <summary>
        /// Holds one entry per active reason code; StartProgress adds the entry and StopProgress
        /// removes it.
        /// </summary>
        private readonly Dictionary<int, PNGLoaderEventArgs> progressEventArgsMapping = new Dictionary<int, PNGLoaderEventArgs>();
        private MessageWrapper msgWrapper;
        private string loaderName;
        /// <summary>
        /// Native code holds only a raw function pointer, which does not keep the delegate alive;
        /// this handle keeps it reachable until DisposeManaged frees it.
        /// </summary>
        private GCHandle gchCallbackDelegate;
        private MessageDelegate messageDelegate;
        /// <summary>
        /// Backing delegate for Progressed; the accessors combine and remove handlers on it, and
        /// raise_Progressed invokes it.
        /// </summary>
        private EventHandler<PNGLoaderEventArgs> progressed;

        private bool IsMatchingBoardIndex(IClibPlatformInfo info)
        {
            return info.BoardIndex == boardIndex;
        }

        #region IDsProgressHelper

        /// <summary>
        /// Called from the native loader with a native char string. Every message is submitted with
        /// the loader's name as its source, and format 7 goes through SubmitSpecial1 instead of
        /// SubmitAndForget.
        /// </summary>
        private unsafe void MessageCallback(sbyte* message, int type, int format)
        {
            ComParameterList comParams = new ComParameterList();
            // new string(sbyte*) reads bytes up to the first zero byte and decodes them with the
            // system's default ANSI code page.
            comParams.AddParameter(new string(message));

            if (format == 7)
            {
                // Both branches pass identical arguments and differ only in the wrapper method
                // called, so the format value alone chooses between the two.
                msgWrapper.SubmitSpecial1(202,
                    type, format,
                    comParams,
                    5,
                    0, loaderName);
            }
            else
            {
                msgWrapper.SubmitAndForget(202,
                    type, format,
                    comParams,
                    5,
                    0, loaderName);
            }
        }

        private PNGLoaderEventArgs GetProgressEventArgs(int lReason)
        {
            PNGLoaderEventArgs result = null;
            // Yields null for a reason that was never started or has already been stopped, which
            // callers treat as "ignore this call".
            if (progressEventArgsMapping.TryGetValue(lReason, out result))
            {
                return result;
            }
            return null;
        }

        #endregion

        public unsafe DS1006Loader(int boardIndex)
        {
            // The 24-byte request matches the declared Size of DSC1006Loader, and _Dispose frees
            // the same 24 bytes.
            DSC1006Loader* memory = (DSC1006Loader*)Module1.@new(24ul);
            DSC1006Loader* loader;
            bool constructed = false;
            try
            {
                // The constructed flag is set only after construction returns, so the finally
                // block can tell whether construction threw.
                loader = (memory != null) ? Module1.uz(memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Frees the raw memory only when construction threw, so the exception
                    // propagates without leaking it and no field of this object is assigned.
                    Module1.delete(memory, 24ul);
                }
            }
            pinternalLoader = loader;
            disposed = false;
            this.boardIndex = boardIndex;
            msgWrapper = new MessageWrapper();
            loaderName = "DS1006 Loader";
            messageDelegate = new MessageDelegate(MessageCallback);
            // A Normal GCHandle keeps the delegate, and through it this object, reachable until
            // Free is called.
            gchCallbackDelegate = GCHandle.Alloc(messageDelegate);
            // Comes last because from here on native code may call MessageCallback, which needs
            // msgWrapper and loaderName already set.
            Module1.SetMessageCallback(loader, Marshal.GetFunctionPointerForDelegate(messageDelegate));
        }

        private void DisposeManaged()
        {
            if (!disposed)
            {
                // Native memory is released before the delegate handle, so the callback stays
                // reachable for as long as the native object exists.
                _Dispose();
                if (gchCallbackDelegate.IsAllocated)
                {
                    gchCallbackDelegate.Free();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Frees the native loader with the same 24 bytes that the constructor allocated. The
        /// pointer is cleared, so a second call does nothing.
        /// </summary>
        private void _Dispose()
        {
            if (pinternalLoader != null)
            {
                Module1.delete(pinternalLoader, 24ul);
                pinternalLoader = null;
            }
        }

        ~DS1006Loader()
        {
            // The finalizer path goes through Dispose(false), which only frees native memory.
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // true comes from Dispose() and does the full cleanup once; false comes from the
            // finalizer and touches only the native pointer.
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                _Dispose();
            }
        }

        #region IPNGLoader members

        public virtual void UpdateProgress(int lReason, int lProgress)
        {
            // Example: after StartProgress(3, f, 100, t, h), UpdateProgress(3, 40) sets Progress
            // to 40 and raises the event; UpdateProgress(9, 40) finds no entry and does nothing.
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                progressEventArgs.Progress = lProgress;
                raise_Progressed(this, progressEventArgs);
            }
        }

        public virtual void StartProgress(int lReason, int lFeatures, int lRange, string title, string heading)
        {
            // Progress starts at 0 and TotalSteps is lRange. Description takes heading, while
            // lFeatures and title are not stored.
            PNGLoaderEventArgs progressEventArgs = new PNGLoaderEventArgs();
            progressEventArgs.Reason = lReason;
            progressEventArgs.Progress = 0;
            progressEventArgs.TotalSteps = lRange;
            progressEventArgs.Description = heading;
            // Dictionary.Add throws ArgumentException if this reason is already active, and it
            // does so before any event is raised.
            progressEventArgsMapping.Add(lReason, progressEventArgs);

            // Subscribers get the same instance that later calls change, so a handler that keeps
            // the args object sees later values.
            raise_Progressed(this, progressEventArgs);
        }

        public virtual void StopProgress(int lReason)
        {
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                // Example: with TotalSteps 100 the final event reports Progress 100; after
                // removal, calls for reason 3 are ignored until it is started again.
                progressEventArgs.Progress = progressEventArgs.TotalSteps;
                raise_Progressed(this, progressEventArgs);
                // Removal comes after raising, so handlers running during the final event can
                // still look up this reason.
                progressEventArgsMapping.Remove(lReason);
            }
        }

        public virtual void GetTitle(ref string title)
        {
        }

        public virtual void SetTitle(string title)
        {
        }

        public virtual void GetHeading(int lReason, ref string heading)
        {
            // Preset to empty, so an unknown reason yields an empty heading rather than leaving
            // the caller's value.
            heading = string.Empty;
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                heading = progressEventArgs.Description;
            }
        }

        public virtual void SetHeading(int lReason, string heading)
        {
            // Only an active reason is changed; the new heading also becomes what GetHeading
            // returns later.
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                progressEventArgs.Description = heading;
                raise_Progressed(this, progressEventArgs);
            }
        }

        public virtual unsafe void GetFeatures(int lReason, int* pFeatures)
        {
        }

        public virtual unsafe void GetRange(int lReason, int* pRange)
        {
        }

        public virtual unsafe void GetCurrentPos(int lReason, int* pPos)
        {
            // For an unknown reason *pPos is left untouched, so the caller's previous value
            // remains.
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                *pPos = progressEventArgs.Progress;
            }
        }

        public virtual unsafe void GetReasons(int* pReasons)
        {
        }

        public virtual void Enable(int lReason, int lFeatures)
        {
        }

        public virtual void Disable(int lReason, int lFeatures)
        {
        }

        #endregion

        #region IPNGLoader2 members

        /// <summary>
        /// Returns 0 even when an active entry has a TotalSteps value.
        /// </summary>
        public virtual int GetCurrentRange(int lReason)
        {
            return 0;
        }

        public virtual void SetCurrentRange(int lReason, int lRange)
        {
        }

        /// <summary>
        /// Returns an empty string; SetCurrentBoardName stores nothing.
        /// </summary>
        public virtual string GetCurrentBoardName()
        {
            return "";
        }

        public virtual void SetCurrentBoardName(string cstrBoardName)
        {
        }

        /// <summary>
        /// Returns 0; SetCurrentBoardIndex stores nothing.
        /// </summary>
        public virtual uint GetCurrentBoardIndex()
        {
            return 0u;
        }

        public virtual void SetCurrentBoardIndex(uint uiBoardIndex)
        {
        }

        #endregion

        #region IPNGLoaderProgress

        /// <summary>
        /// Does nothing, so TotalSteps keeps the range given to StartProgress, and StopProgress
        /// completes to that value.
        /// </summary>
        public virtual void SetRange(int lReason, int lRange)
        {
        }

        /// <summary>
        /// Same path as UpdateProgress: sets Progress for an active reason, raises the event, and
        /// ignores unknown reasons.
        /// </summary>
        public virtual void SetCurrentPos(int lReason, int lPos)
        {
            PNGLoaderEventArgs progressEventArgs = GetProgressEventArgs(lReason);
            if (progressEventArgs != null)
            {
                progressEventArgs.Progress = lPos;
                raise_Progressed(this, progressEventArgs);
            }
        }

        #endregion

        #region IPNGLoaderProgress

        public virtual event EventHandler<PNGLoaderEventArgs> Progressed
        {
            // Synchronized makes add and remove lock on this instance, so concurrent subscriptions
            // do not lose handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                progressed = (EventHandler<PNGLoaderEventArgs>)Delegate.Combine(progressed, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                progressed = (EventHandler<PNGLoaderEventArgs>)Delegate.Remove(progressed, value);
            }
        }

        protected virtual void raise_Progressed(object sender, PNGLoaderEventArgs e)
        {
            // Copying to a local means a remove between the null check and the call cannot leave a
            // null delegate to invoke.
            EventHandler<PNGLoaderEventArgs> handler = progressed;
            if (handler != null)
            {
                // Handlers run synchronously on the thread that made the progress call.
                handler(sender, e);
            }
        }

        #endregion

        public void Dispose()
        {
            // Dispose(true) does the full cleanup; SuppressFinalize then stops the finalizer from
            // running.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// A 4-byte opaque value; like every struct below it is sized by StructLayout and has no behaviour.
/// </summary>
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct NativeBlock56
{
    private long data;

    [NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CAssoc
    {
        private long data;
    }
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8A
{
    private long data;
}

/// <summary>
/// Size = 33 is smaller than the space the long field plus padding would otherwise take, and the
/// explicit Size fixes it at 33 bytes.
/// </summary>
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 33)]
[UnsafeValueType]
internal struct NativeBlock33
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 34)]
[UnsafeValueType]
internal struct NativeBlock34
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 30)]
[UnsafeValueType]
internal struct NativeBlock30
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 37)]
[UnsafeValueType]
internal struct NativeBlock37
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
internal struct NativeBlock36
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 39)]
[UnsafeValueType]
internal struct NativeBlock39
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
internal struct NativeBlock40
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeBlock12B
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct NativeBlock20
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct NativeBlock28
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeBlock12A
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct CArchive
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct CCmdTarget
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct CDumpContext
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CObject
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CPlex
{
    private long data;
}

/// <summary>
/// Its 24-byte Size matches the allocation and release sizes used in DS1006Loader.
/// </summary>
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct DSC1006Loader
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct DSCClibWrapper
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 144)]
internal struct DSCProgressHelper
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICLRRuntimeHost
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICorRuntimeHost
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IUnknown
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct PostDllMain
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
    private long data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct _IMAGE_DOS_HEADER
{
    private short data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _RTL_CRITICAL_SECTION
{
    private long data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __s_GUID
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __std_exception_data
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _iobuf
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _ldiv_t
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct _s__CatchableType
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct _s__RTTIBaseClassDescriptor
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _s__RTTIClassHierarchyDescriptor
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct _s__RTTICompleteObjectLocator2
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct _s__ThrowInfo
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct _stat64i32
{
    private long data;
}

/// <summary>
/// Occupies 32768 bytes, of which only the first 4 are named.
/// </summary>
[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 32768)]
internal struct cfg_section_type
{
    private int data;
}

/// <summary>
/// Explicit layout puts the int at offset 0 of an 8-byte struct; the last 4 bytes are unnamed.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8), NativeCppClass]
internal struct errordef_error_t
{
    [FieldOffset(0)]
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8B
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct hash_table_handle
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct nodeTag
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct packet_buffer
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct phys_layer_handle
{
    private long data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct shm_comm_stream
{
    private long data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct shm_phys_layer_context
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct shm_phys_layer_header
{
    private int data;
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct stream_layer_header
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct tm
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct transaction_layer_header
{
    private int data;
}

[NativeCppClass, UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct vcm_module_descriptor_struct
{
    private int data;
}

/// <summary>
/// Same layout as errordef_error_t: 8 bytes, with one int at offset 0.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8), NativeCppClass]
internal struct vcm_version_type
{
    [FieldOffset(0)]
    private int data;
}

namespace b
{
    /// <summary>
    /// An 8-byte opaque value, declared in the same namespace as ModuleUninitializer.
    /// </summary>
    [NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
        private long data;
    }
}
