// Stand-in for the host's message handler, which can't be had here: a plain message log that
// writes each submitted message as one line to standard output.
using System;
using System.Collections.Generic;
using torneTec.Common.MessageHandler.ComAdapter;

namespace torneTec.Common.MessageHandler.ComAdapter
{
    public class ComParameterList : List<object>
    {
        public void AddParameter(object value)
        {
            Add(value);
        }
    }
}

namespace torneTec.Common.MessageHandler.MessageWrapper
{
    public class MessageWrapper
    {
        public void SubmitAndForget(int messageNumber, int type, int format, ComParameterList parameters, int value1, int value2, string source)
        {
            Write(string.Empty, messageNumber, type, format, parameters, source);
        }

        public void SubmitSpecial1(int messageNumber, int type, int format, ComParameterList parameters, int value1, int value2, string source)
        {
            Write("[special] ", messageNumber, type, format, parameters, source);
        }

        private static void Write(string mark, int messageNumber, int type, int format, ComParameterList parameters, string source)
        {
            Console.WriteLine("{0}{1}: message {2}, type {3}, format {4}: {5}", mark, source, messageNumber, type, format, string.Join(" | ", parameters));
        }
    }
}
