/*
 * Declares fixed-size value types that stand in for native C++ types by byte size alone, plus a
 * process-wide stack of cleanup delegates. The stack runs every delegate when the current
 * AppDomain unloads or the process exits. AddHandler prepares each delegate and pushes it.
 * SingletonDomainUnload walks the stack from the top, so the most recently added handler runs
 * first. Both methods hold the same static lock, so registering a handler and running the handlers
 * never overlap.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace ATL
{
    /// <summary>
    /// Sequential layout with an explicit Size fixes how many bytes the struct occupies; the single
    /// field only gives it storage, and callers reach it through raw pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeHandle
    {
        private long data;

        public static unsafe void Assign(NativeHandle* target, NativeHandle* source)
        {
            Module1.zg(target, source);
        }

        public static unsafe void Release(NativeHandle* handle)
        {
            Module1.zi(handle);
        }
    }

    /// <summary>
    /// Size = 96 makes the struct 96 bytes even though only its first 8 are named, so the remaining
    /// bytes are reachable only through pointer access; the other structs below follow the same
    /// rule.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 96)]
    [NativeCppClass]
    internal struct CAtlBaseModule
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 72)]
    [NativeCppClass]
    internal struct CAtlComModule
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 48)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct CAtlStringMgr
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    [NativeCppClass]
    internal struct CNilStringData
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeBlock8C
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeBlock8D
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeBlock8E
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct CStringData
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeBlock8F
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct NativeBlock8G
    {
        private long data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct CWin32Heap
    {
        private long data;
    }
}

namespace b
{
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload; a Stack enumerator throws
        /// InvalidOperationException if the stack changes mid-walk, so a push must not run during
        /// the walk.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // Creating the single instance here subscribes the unload handlers exactly once, when
            // the type is first initialised.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate serves both events, so whichever event fires runs the same walk over
            // the registered handlers.
            EventHandler eventHandler = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (@lock)
            {
                // A Stack enumerates in pop order: handlers pushed A then B run B then A, and an
                // exception from one handler stops the rest.
                IEnumerator enumerator = GetEnumerator();
                while (enumerator.MoveNext())
                {
                    ((EventHandler)enumerator.Current)(source, arguments);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            lock (@lock)
            {
                // Preparing the delegate when it is registered readies its code ahead of time, so
                // the unload callback does not depend on compiling it late.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
        }
    }
}
