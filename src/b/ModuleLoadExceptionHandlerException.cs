/*
 * Exception types for a C++ module that failed to load. ModuleLoadException carries a message and
 * an optional inner exception. ModuleLoadExceptionHandlerException adds a second, nested exception
 * that occurred after the primary one. It keeps that exception across serialization under the key
 * "NestedException". Its ToString prints the type, the message, the primary (inner) exception and
 * the nested exception in labelled blocks.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace b
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Message text for the case where a second exception follows the primary load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ModuleLoadException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders: {0} is the runtime type, {1} the message, {2} InnerException as the
        /// primary exception and {3} the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception nestedException;

        public Exception NestedException
        {
            get
            {
                return nestedException;
            }
            set
            {
                nestedException = value;
            }
        }

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key and declared type must match what GetObjectData stores;
            // SerializationInfo.GetValue throws SerializationException when the key is absent.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public override string ToString()
        {
            // Each null part prints as an empty string between its markers, so the block layout
            // stays the same when there is no message, inner or nested exception.
            return string.Format(formatString, GetType(), (Message != null) ? Message : string.Empty, (InnerException != null) ? InnerException.ToString() : string.Empty, (NestedException != null) ? NestedException.ToString() : string.Empty);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The base data is written first, then the nested exception with declared type
            // Exception, matching the typeof used by the deserialising constructor.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
