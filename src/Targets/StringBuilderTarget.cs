using System;
using System.Text;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Target that logs to a StringBuilder buffer
    /// </summary>
    [Serializable]
    public sealed class StringBuilderTarget : BaseTarget
    {
        StringBuilder _stringBuilder;

        public StringBuilderTarget() : base()
        {
            Name = "StringBuilderTarget";
        }

        /// <summary>
        /// The target StringBuilder instance.
        /// The StringBuilder instance is lazy-loaded
        /// </summary>
        [XmlIgnore()]
        public StringBuilder Builder
        {
            // Created on first use with room for 4096 characters.
            get { return _stringBuilder ?? (_stringBuilder = new StringBuilder(4096)); }
            set { _stringBuilder = value; }
        }


        /// <summary>
        /// Logs a string to a StringBuilder instance
        /// </summary>
        /// <param name="entry"></param>
        public override bool LogMessage(LogEntry entry)
        {
            Builder.Append(FormatMessage(entry));
            return true;
        }

        public override void ClearLog()
		{
            base.ClearLog();
			// Replaces the buffer rather than emptying it. A builder assigned from outside keeps
			// its text and is no longer written to.
			Builder = new StringBuilder(4096);
	    }
    }
}
