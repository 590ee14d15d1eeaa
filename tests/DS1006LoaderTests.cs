/*
 * Checks the DS1006 loader's progress bookkeeping, its disposal and its native message callback,
 * using the loader's public interfaces and, by reflection, its private fields. Each test gets a
 * fresh loader for board 0. Its Progressed events are recorded in order as tuples, and Dispose
 * releases the loader after each test. Progress is driven through IDsProgressHelper by reason
 * number, and the recorded tuples show which calls raise an event and with what position, total
 * and heading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using torneTec.InterfaceDefinitions.PlatformManagement.PlatformInterfaces;
using Xunit;

namespace torneTec.PlatformManagement.Loaders.Tests
{
    public unsafe class DS1006LoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test starts with its
        /// own loader and an empty event list.
        /// </summary>
        private readonly DS1006Loader loader = new DS1006Loader(0);
        private readonly List<(int Reason, int Progress, int TotalSteps, string Description)> events = new List<(int, int, int, string)>();

        public DS1006LoaderTests()
        {
            ((IPNGLoaderProgress)loader).Progressed += (sender, e) => events.Add((e.Reason, e.Progress, e.TotalSteps, e.Description));
        }

        /// <summary>
        /// Runs after each test. In the disposal test the loader has already been disposed by then,
        /// so this extra call must stay harmless.
        /// </summary>
        public void Dispose()
        {
            loader.Dispose();
        }

        /// <summary>
        /// Reads a private instance field by name. A misspelt name yields a null FieldInfo and so a
        /// NullReferenceException, not a null value.
        /// </summary>
        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Reflection hands back a pointer field boxed as System.Reflection.Pointer, and
        /// Pointer.Unbox turns it back into the raw address of the native loader block.
        /// </summary>
        private static void* NativeLoader(object target)
        {
            return Pointer.Unbox(Field(target, "pinternalLoader"));
        }

        [Fact]
        public void ReasonIsReportedFromStartToStop()
        {
            IDsProgressHelper helper = loader;
            string heading = null;
            int pos = -1;

            // Expected events: start reports position 0 of 40 with its heading, and each update or
            // position set reports the new position. A heading change repeats the current position
            // 20 with the new text, and stop reports the total 40. The two getters raise nothing.
            helper.StartProgress(3, 0, 40, "Title", "Loading");
            helper.UpdateProgress(3, 10);
            helper.SetCurrentPos(3, 20);
            helper.SetHeading(3, "Flashing");
            helper.GetHeading(3, ref heading);
            helper.GetCurrentPos(3, &pos);
            helper.StopProgress(3);

            Assert.Equal(new[] { (3, 0, 40, "Loading"), (3, 10, 40, "Loading"), (3, 20, 40, "Loading"), (3, 20, 40, "Flashing"), (3, 40, 40, "Flashing") }, events);
            Assert.Equal("Flashing", heading);
            Assert.Equal(20, pos);

            // After StopProgress the reason is forgotten, so its heading reads back empty and a
            // later update raises no fifth event.
            helper.GetHeading(3, ref heading);
            helper.UpdateProgress(3, 30);
            Assert.Equal("", heading);
            Assert.Equal(5, events.Count);
        }

        [Fact]
        public void ReasonsAreTrackedApartAndOnlyOnceEach()
        {
            IDsProgressHelper helper = loader;
            int pos = 7;

            // Calls on a reason that was never started are ignored: no event is raised, and the
            // position out-parameter keeps its prior value of 7.
            helper.UpdateProgress(1, 5);
            helper.SetCurrentPos(1, 5);
            helper.SetHeading(1, "Never started");
            helper.StopProgress(1);
            helper.GetCurrentPos(1, &pos);
            Assert.Empty(events);
            Assert.Equal(7, pos);

            helper.StartProgress(1, 0, 10, "Title", "One");
            helper.StartProgress(2, 0, 20, "Title", "Two");
            // A reason that is already running can't be started again, and the rejected call adds
            // no event.
            Assert.Throws<ArgumentException>(() => helper.StartProgress(1, 0, 10, "Title", "One"));
            helper.UpdateProgress(1, 4);
            // Stopping reason 2 reports its own total of 20 and leaves reason 1 running at
            // position 4.
            helper.StopProgress(2);
            helper.GetCurrentPos(1, &pos);

            Assert.Equal(new[] { (1, 0, 10, "One"), (2, 0, 20, "Two"), (1, 4, 10, "One"), (2, 20, 20, "Two") }, events);
            Assert.Equal(4, pos);
        }

        [Fact]
        public void DisposeFreesTheNativeLoaderAndTheDelegateHandleOnce()
        {
            Assert.True(NativeLoader(loader) != null);

            // Dispose sets the native loader pointer to null and frees the handle that keeps the
            // callback delegate alive. A repeated Dispose, and a direct Dispose(false) after it,
            // must neither throw nor touch the freed block.
            loader.Dispose();
            Assert.True(NativeLoader(loader) == null);
            Assert.False(((GCHandle)Field(loader, "gchCallbackDelegate")).IsAllocated);

            loader.Dispose();
            typeof(DS1006Loader).GetMethod("Dispose", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(bool) }).Invoke(loader, new object[] { false });
            Assert.True(NativeLoader(loader) == null);
        }

        [Fact]
        public void NativeMessagesReachTheMessageHandler()
        {
            // The native block keeps the message callback in its first field, so reading one
            // pointer there gives the function that native code calls.
            IntPtr held = *(IntPtr*)NativeLoader(loader);
            Assert.NotEqual(IntPtr.Zero, held);
            delegate* unmanaged<sbyte*, int, int, void> callback = (delegate* unmanaged<sbyte*, int, int, void>)held;
            IntPtr text = Marshal.StringToHGlobalAnsi("Board 0 loaded");
            TextWriter previous = Console.Out;
            StringWriter output = new StringWriter();
            // The message handler writes to standard output, so output is captured here and
            // restored in finally even if the callback throws.
            Console.SetOut(output);
            try
            {
                // A second argument of 1 submits the text as a plain message, and 2 submits it as
                // a special one marked "[special]". Both carry message number 202 and the source
                // "DS1006 Loader".
                callback((sbyte*)text, 1, 0);
                callback((sbyte*)text, 2, 7);
            }
            finally
            {
                Console.SetOut(previous);
                Marshal.FreeHGlobal(text);
            }

            string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, line => Assert.Contains("DS1006 Loader: message 202", line));
            Assert.All(lines, line => Assert.EndsWith("Board 0 loaded", line));
            Assert.DoesNotContain("[special]", lines[0]);
            Assert.StartsWith("[special]", lines[1]);
        }
    }
}
