/*
 * Checks two module helpers. One is the uninitializer that runs registered handlers when the
 * domain unloads. The other is the exception that reports both the original load failure and a
 * failure raised while handling it, including after a serialization round trip.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using b;
using Xunit;

namespace torneTec.PlatformManagement.Loaders.Tests
{
    public class ModuleHelperTests
    {
        [Fact]
        public void UninitializerRunsHandlersLastAddedFirst()
        {
            List<string> ran = new List<string>();
            // The uninitializer is a process-wide singleton, so handlers added here stay
            // registered after the test ends.
            ModuleUninitializer uninitializer = ModuleUninitializer._ModuleUninitializer;
            uninitializer.AddHandler((sender, e) => ran.Add("first"));
            uninitializer.AddHandler((sender, e) => ran.Add("second"));

            // SingletonDomainUnload is private and normally runs when the domain unloads. Invoking
            // it directly shows that handlers run in reverse order of registration.
            typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(uninitializer, new object[] { null, EventArgs.Empty });

            Assert.Equal(new[] { "second", "first" }, ran);
        }

        [Fact]
        public void LoadFailureShowsBothExceptions()
        {
            Exception primary = new InvalidOperationException("primary failure");
            Exception nested = new FormatException("nested failure");

            // ToString starts with a newline, then gives the type name and message. It then shows
            // the primary and nested exceptions, each framed by start and end marker lines. A null
            // exception leaves an empty line between its markers.
            string text = new ModuleLoadExceptionHandlerException("load failed", primary, nested).ToString();
            Assert.StartsWith("\nb.ModuleLoadExceptionHandlerException: load failed\n", text);
            Assert.Contains("--- Start of primary exception ---\n" + primary + "\n--- End of primary exception ---", text);
            Assert.Contains("--- Start of nested exception ---\n" + nested + "\n--- End of nested exception ---", text);

            string empty = new ModuleLoadExceptionHandlerException("load failed", null, null).ToString();
            Assert.Contains("--- Start of primary exception ---\n\n--- End of primary exception ---", empty);
            Assert.Contains("--- Start of nested exception ---\n\n--- End of nested exception ---", empty);
        }

        [Fact]
        public void LoadFailureKeepsTheNestedExceptionThroughSerialization()
        {
            Exception nested = new FormatException("nested failure");
            SerializationInfo info = new SerializationInfo(typeof(ModuleLoadExceptionHandlerException), new FormatterConverter());
            StreamingContext context = new StreamingContext(StreamingContextStates.All);

            // GetObjectData stores the message and the nested exception, and the non-public
            // serialization constructor reads them back. The nested exception returns as the same
            // instance, not a copy.
            new ModuleLoadExceptionHandlerException("load failed", new InvalidOperationException("primary failure"), nested).GetObjectData(info, context);
            ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)Activator.CreateInstance(typeof(ModuleLoadExceptionHandlerException), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { info, context }, null);

            Assert.Equal("load failed", copy.Message);
            Assert.Same(nested, copy.NestedException);
        }
    }
}
