using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaVik
{
    /// <summary>
    /// An error shown to the user. Each message is a resource key, or a text marked by a leading
    /// "#".
    /// </summary>
    public class CsException : Exception
    {
        private readonly List<string> messages = new List<string>();

        public CsException(string msg) : this(msg, null)
        {
        }

        public CsException(string msg, Exception inner) : base(msg, inner)
        {
            messages.Add(msg);
        }

        // Set when closing the error ends the program.
        public bool ExitOnClose { get; set; }

        public void AppendMessage(string msg)
        {
            messages.Add(msg);
        }

        // The messages one a line, texts without their "#"; keys stay, as there is no resource table.
        public override string Message
        {
            get { return string.Join(Environment.NewLine, messages.Select(m => m.StartsWith("#") ? m.Substring(1) : m)); }
        }
    }
}
