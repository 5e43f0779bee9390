/*
 * Pairs a stream with the file name its email attachment shows.
 */
using System.IO;

namespace WelroFen
{
    public class EmailAttachmentStream
    {
        public Stream AttachmentStream
        { get; set; }

        public string FileName
        { get; set; }
    }
}
