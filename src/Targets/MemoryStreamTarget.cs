using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to a memory stream object
    /// Please note. You must specify this class as a Targets in your configuration files Target
    /// for this to work
    /// </summary>
    [Serializable]
    public class MemoryStreamTarget : BaseTarget
    {
        private bool _initialized = false;
        private MemoryStream _memStream;

        /// <summary>
        /// XmlIgnore keeps the stream out of XML serialisation of the target.
        /// </summary>
        [XmlIgnore]
        public MemoryStream MemStream
        {
            get { return _memStream; }
            set { _memStream = value; }
        }

        public MemoryStreamTarget()
        {
            Name = "MemoryStreamTarget";
        }

        private void Initialize()
        {
            if (!_initialized)
            {
                // The first LogMessage call makes a new stream only when none was assigned
                // beforehand.
                _initialized = true;
                MemStream = MemStream ?? new MemoryStream();
            }
        }

        /// <summary>
        /// Logs a message to the target
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Boolean - true if entry was succesfully written, 
        /// false if there was an error</returns>
        public override bool LogMessage(LogEntry entry)
        {
            try
            {
                //initializ the memoery stream
                Initialize();

                // Reached only if the stream is set to null after the first write.
                if (MemStream == null)
                    throw new InvalidDataException("Memory Stream not supplied, but stream logging is switched on");

                if (!MemStream.CanWrite)
                    throw new InvalidDataException("The memory stream supplied cannot be written to");
                
                //get a byte array
                byte[] bytearray = Encoding.UTF8.GetBytes(FormatMessage(entry));

                //write the data to the stream
                MemStream.Write(bytearray, 0, bytearray.Length);

                return true;
            }
            catch
            {
                // Every failure, including a closed stream, becomes false and is never thrown.
                return false;
            }

        }

        /// <summary>
        /// Clears all messages in the target
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            // A new stream replaces the old one, so references held by callers keep the old data.
            MemStream = new MemoryStream();
        }
    }
}
