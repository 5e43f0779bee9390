/*
 * Stores log entries in one binary file and reads them back a page at a time. The file starts with
 * a 12-byte header (an int32 index size and an int64 entry count), followed by index sections
 * interleaved with entry records. Each section holds IndexSize 8-byte record offsets plus an
 * 8-byte link to the next section, and the records it indexes are written right after it.
 * OpenConnection must run first, and LogMessage and GetLogEntries call it when closed: it
 * validates an existing file with IsValidFile, then loads the header and follows links to the last
 * section, kept in _lastIndexSectionOffset. BinaryEntry and LogEntry encode and decode one record,
 * whose length prefix lets paging and validation step from record to record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace WelroFen.Targets
{
    /// <summary>
    /// A binary logging target used to log message to binary files (.bin).
    /// </summary>
    public class BinaryFileTarget : BaseFileTarget
    {
        #region Consts

        /// <summary>
        /// With no path given, the file name becomes this plus Extension, i.e. Log.bin.
        /// </summary>
        private const string DEFAULT_NAME = "Log";
        /// <summary>
        /// Slots per index section when none is set; IndexSectionSize also falls back to it for
        /// sizes below 1.
        /// </summary>
        private const int DEFAULT_INDEX_SIZE = 32;

        /// <summary>
        /// The header is an int32 index size at offset 0 and an int64 entry count at offset 4, so
        /// the first index section starts at byte 12.
        /// </summary>
        private const int HEADER_SIZE = 12;
        /// <summary>
        /// Each slot holds one int64 file offset and the link is one more int64 after the last
        /// slot, so a section of 32 slots takes 32 * 8 + 8 = 264 bytes.
        /// </summary>
        private const int INDEX_ENTRY_SIZE = 8;
        private const int INDEX_LINK_SIZE = 8;

        /// <summary>
        /// Length prefix of a null string or byte array, told apart from 0 for an empty one;
        /// DataSize maps it to zero payload bytes.
        /// </summary>
        private const int NULL_SIZE = -1;
        private const int EMPTY_SIZE = 0;

        #endregion Consts

        #region Members

        //File streams and readers/writers
        private FileStream _logFileStream;
        /// <summary>
        /// Reader and writer share _logFileStream and its single position, so every read or write
        /// sets Position first.
        /// </summary>
        private BinaryReader _logFileReader;
        private BinaryWriter _logFileWriter;

        /// <summary>
        /// Not changed in the shown code, so LogMode turns it into OpenOrCreate and existing files
        /// are appended to.
        /// </summary>
        private FileMode _logFileMode = FileMode.OpenOrCreate;

        //Index logic variables
        private int _indexSize;
        /// <summary>
        /// In-memory copy of the count at offset 4; _logEntries % IndexSize is also the slot of the
        /// next entry.
        /// </summary>
        private long _logEntries;
        /// <summary>
        /// Start of the section that receives the next offset; -1 until OpenConnection sets it.
        /// </summary>
        private long _lastIndexSectionOffset = -1;

        private readonly Encoding _stringEncoding = Encoding.UTF8;

        #endregion Members

        #region Properties

        [XmlIgnore]
        public bool IsOpen { get; private set; }
        public string Extension { get { return ".bin"; } }
        /// <summary>
        /// Only changes while closed; for an existing file OpenConnection replaces it with the size
        /// in the header, so it shapes new files only.
        /// </summary>
        public int IndexSize {
            get { return _indexSize; }
            set
            {
                if (!IsOpen && value > 0 && _indexSize != value)
                    _indexSize = value;
            }
        }
        public long LogEntries { get { return _logEntries; } }

        #endregion Properties

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BinaryFileTarget()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor with option to specify the path to the log file.
        /// </summary>
        /// <param name="filePath">The path to the log file.</param>
        public BinaryFileTarget(string filePath)
        {
            Name = "BinaryFileTarget";

            if (String.IsNullOrEmpty(filePath))
                LogFilePath = String.Format("{0}{1}", DEFAULT_NAME, Extension);
            else LogFilePath = filePath;

            _indexSize = DEFAULT_INDEX_SIZE;
        }



        /// <summary>
        /// Opens the log files streams and finalizes the index if needed.
        /// </summary>
        /// <exception cref="System.Exception">The log file is corrupted.</exception>
        public void OpenConnection()
        {
            // A second call keeps the current streams and state.
            if (IsOpen == true)
                return;

            FileMode fm = LogMode(_logFileMode);

            // Only a file that will be appended to is validated; a Create mode truncates it, so
            // its old content does not matter.
            if (fm == FileMode.OpenOrCreate && File.Exists(LogFilePathExpanded))
            {
                // IsValidFile opens and closes its own stream before the long-lived one below is
                // opened.
                if (!IsValidFile(LogFilePathExpanded, fm)) //logfile
                    throw new Exception("The log file is corrupted");
            }

            _logFileStream = new FileStream(LogFilePathExpanded, fm, FileAccess.ReadWrite);
            _logFileReader = new BinaryReader(_logFileStream);
            _logFileWriter = new BinaryWriter(_logFileStream);

            // An empty file gets a header with the current IndexSize and a count of 0; no section
            // is written until the first entry.
            if (_logFileStream.Length == 0)
            {
                _logFileWriter.BaseStream.Position = 0;
                _logFileWriter.Write(_indexSize);

                _logEntries = 0;
                _logFileWriter.Write(_logEntries);

                // No section exists yet; LogMessage adds one before the first entry, since 0 %
                // IndexSize is 0.
                _lastIndexSectionOffset = -1;
            }
            else
            {
                _logFileReader.BaseStream.Position = 0;
                // The stored index size wins over the property, since every offset in the file was
                // laid out with it.
                _indexSize = _logFileReader.ReadInt32();
                _logEntries = _logFileReader.ReadInt64();

                long sections;
                if (_logEntries == 0) sections = 0;
                else sections = (_logEntries / _indexSize) - (_logEntries % _indexSize == 0 ? 1 : 0);
                for (long i = 0; i < sections; i++)
                {
                    // Skips the slots of the current section, then jumps to the offset stored in
                    // its link.
                    _logFileReader.BaseStream.Position += IndexSectionSize(_indexSize) - INDEX_LINK_SIZE;
                    _logFileReader.BaseStream.Position = _logFileReader.ReadInt64();
                }

                // After the header read or the last jump this is the start of the last section;
                // with 0 entries it is 12.
                _lastIndexSectionOffset = _logFileReader.BaseStream.Position;
            }

            IsOpen = true;
        }

        public override bool LogMessage(LogEntry entry)
        {
            // Opening may throw on a corrupted file; the exception reaches the caller.
            if (IsOpen == false)
                OpenConnection();
            if (IsOpen == false)
                return false;

            //Creating entry before saving to make sure it doesn't crash before we save.
            byte[] entryData = BinaryEntry(entry);

            // A full (or absent) section needs a new section before this entry; the entry's offset
            // then goes into the next free slot of the last one, which also sets the link of a
            // section that this entry fills, as one of IndexSize 1 is at once.
            if (_logEntries % _indexSize == 0)
                AddNewIndexSection();
            // Stores the current file length as this entry's offset, which is exactly where the
            // record is appended next.
            SeekToIndex(entryData);

            // Records always go to the end of the file, after any new section, so offsets only
            // grow, which IsValidFile checks.
            _logFileWriter.BaseStream.Position = _logFileWriter.BaseStream.Length;
            _logFileWriter.Write(entryData);

            _logEntries += 1;
            // Offset 4 is the int64 count, right after the int32 index size; it is rewritten only
            // once the record is in place.
            _logFileWriter.BaseStream.Position = 4;
            _logFileWriter.Write(_logEntries);

            return true;
        }

        private void SeekToIndex(byte[] entryData)
        {
            // Slot address is the section start plus 8 per entry already in it. Example: IndexSize
            // 32 and 40 entries give slot 8 of the second section.
            _logFileWriter.BaseStream.Position = _lastIndexSectionOffset + (_logEntries % _indexSize) * INDEX_ENTRY_SIZE;
            _logFileWriter.Write(_logFileWriter.BaseStream.Length);

            // When this entry takes the last slot, the position now sits on the link, which gets
            // the end of this record: where the next section will begin.
            if ((_logEntries + 1) % _indexSize == 0)
                _logFileWriter.Write(_logFileWriter.BaseStream.Length + entryData.Length);
        }

        private void AddNewIndexSection()
        {
            // The first section has no previous link to set.
            if (_logEntries != 0)
            {
                // Points the previous section's link at the file end, where this section goes; it
                // repeats the value SeekToIndex wrote when that section's last slot was filled.
                _logFileWriter.BaseStream.Position = _lastIndexSectionOffset + IndexSectionSize(_indexSize) - INDEX_LINK_SIZE;
                _logFileWriter.Write(_logFileWriter.BaseStream.Length);
            }

            _logFileWriter.BaseStream.Position = _logFileWriter.BaseStream.Length;
            // The first slot briefly holds the section's end, where the next record lands;
            // SeekToIndex then overwrites it with that same value.
            _logFileWriter.Write(_logFileWriter.BaseStream.Length + IndexSectionSize(_indexSize)); // Link to the next index section
            _logFileWriter.Write(new Byte[IndexSectionSize(_indexSize) - INDEX_LINK_SIZE]); // Empty space for updating indexes

            // Start of the section just appended: the file end minus its size.
            _lastIndexSectionOffset = _logFileWriter.BaseStream.Length - IndexSectionSize(_indexSize);
        }

        public override void CloseConnection()
        {
            if (IsOpen)
            {
                // Pushes buffered writes out before the stream is closed.
                _logFileWriter.Flush();

                _logFileStream.Close();
                _logFileWriter.Close();
                _logFileReader.Close();

                _logFileStream.Dispose();

                IsOpen = false;
            }
        }

        /// <summary>
        /// Pages are 1-based and taken oldest first; page and size below 1 become 1. Example: page
        /// 3 of size 10 with IndexSize 32 covers entries 20 to 29, from slots 20 to 29 of the first
        /// section.
        /// </summary>
        public List<LogEntry> GetLogEntries(int page, int pageSize)
        {
            if (IsOpen == false)
                OpenConnection();
            if (IsOpen == false)
                return null;

            int p = page < 1 ? 1 : page;
            int ps = pageSize < 1 ? 1 : pageSize;

            if (_logEntries == 0)
                return new List<LogEntry>();

            long startId = (p - 1) * ps;

            // A page past the last entry gives an empty list.
            if (startId >= _logEntries)
                return new List<LogEntry>();

            long endId = startId + ps;
            if (endId > _logEntries)
                endId = _logEntries;

            // Whole sections to pass through via their links, then the slot to start at within the
            // section reached.
            long seek = startId / _indexSize;
            long seekPos = startId % _indexSize;

            // Reading starts at the first section, right after the 12-byte header.
            _logFileReader.BaseStream.Position = HEADER_SIZE;
            for (long i = 0; i < seek; i++)
            {
                _logFileReader.BaseStream.Position += IndexSectionSize(_indexSize) - INDEX_LINK_SIZE;
                _logFileReader.BaseStream.Position = _logFileReader.ReadInt64();
            }
            for (long j = 0; j < seekPos; j++)
            {
                _logFileReader.BaseStream.Position += INDEX_ENTRY_SIZE;
            }

            List<long> entriesOffset = new List<long>();
            for (long k = startId; k < endId; k++)
            {
                entriesOffset.Add(_logFileReader.ReadInt64());
                // After the last slot of a section the position is on its link, which is read and
                // followed to the next section's slots.
                if ((k + 1) % _indexSize == 0)
                    _logFileReader.BaseStream.Position = _logFileReader.ReadInt64();
            }

            List<LogEntry> entries = new List<LogEntry>();
            foreach (long offset in entriesOffset)
            {
                _logFileReader.BaseStream.Position = offset;

                // Each record starts with its int32 length, not counting itself, so the prefix is
                // read, stepped back over and read again with the record to hand LogEntry the
                // whole record.
                int dataLength = _logFileReader.ReadInt32();
                _logFileReader.BaseStream.Position -= 4;

                entries.Add(LogEntry(_logFileReader.ReadBytes(dataLength + 4)));
            }

            return entries;
        }

        #region File Operations

        /// <summary>
        /// Collapses any mode to Create, which truncates or makes the file, or OpenOrCreate, which
        /// keeps its content.
        /// </summary>
        private FileMode LogMode(FileMode originalMode)
        {
            FileMode newMode = FileMode.OpenOrCreate;

            if (originalMode == FileMode.Create || originalMode == FileMode.CreateNew || originalMode == FileMode.Truncate)
                newMode = FileMode.Create;

            return newMode;
        }

        /// <summary>
        /// Walks the whole file and returns false on the first inconsistency in header, offsets,
        /// links, record bounds or record content; a zero-length file passes because OpenConnection
        /// writes a fresh header into it.
        /// </summary>
        private bool IsValidFile(string filePath, FileMode fileMode)
        {
            using (FileStream file = new FileStream(filePath, fileMode, FileAccess.ReadWrite))
            {
                if (file.Length == 0)
                    return true;

                BinaryReader reader = new BinaryReader(file);

                try
                {
                    if (reader.BaseStream.Length < HEADER_SIZE) return false; //Minumum file size incase no entries were logged.

                    reader.BaseStream.Position = 0;
                    int indexSize = reader.ReadInt32();
                    if (indexSize < 1) return false;

                    long entriesCount = reader.ReadInt64();
                    // A file with no entries must hold the header and nothing else.
                    if (entriesCount < 0 || (entriesCount == 0 && reader.BaseStream.Length != HEADER_SIZE)) return false;

                    // Counts all sections, rounding up, unlike the hop count in OpenConnection.
                    // Example: 70 entries with size 32 give 3.
                    long sections = (entriesCount / indexSize) + (entriesCount % indexSize == 0 ? 0 : 1);
                    long sectionSize = IndexSectionSize(indexSize);
                    long sectionPos = -1;

                    for (long i = 0; i < sections; i++)
                    {
                        // For each section after the first, the position here is the end of the
                        // previous section's last record, which the checks below tie to that
                        // section's link.
                        long sectionStart = reader.BaseStream.Position;
                        long sectionEnd = sectionStart + sectionSize;

                        // At least one record byte must follow the section.
                        if (reader.BaseStream.Length <= sectionEnd) return false;

                        // Only the last section may be partly filled; it holds entriesCount %
                        // indexSize slots.
                        int entriesCountInSection = (i == sections - 1 && entriesCount % indexSize != 0) ?
                                                    Convert.ToInt32(entriesCount % indexSize) :
                                                    indexSize;

                        long previousPos = -1;
                        List<long> dataPositions = new List<long>();

                        for (int j = 0; j < entriesCountInSection; j++)
                        {
                            long curPos = reader.ReadInt64();

                            if (curPos < 0 || reader.BaseStream.Length <= curPos) return false;

                            // A section's first record sits right after the section, and later
                            // offsets must strictly increase.
                            if (j == 0 && curPos != sectionEnd) return false;
                            if (j > 0 && curPos <= previousPos) return false;

                            if (entriesCountInSection == indexSize && j == entriesCountInSection - 1)
                            {
                                // A full section's link follows its last slot and must point past
                                // its last record.
                                sectionPos = reader.ReadInt64();
                                if (sectionPos < 0 || sectionPos <= curPos) return false;
                                // A full last section has no successor yet, so its link must equal
                                // the file length; earlier links must land inside the file.
                                if (entriesCount % indexSize == 0 && i == sections - 1 && sectionPos != reader.BaseStream.Length) return false;
                                if (i != sections - 1 && reader.BaseStream.Length <= sectionPos) return false;
                            }

                            dataPositions.Add(curPos);
                            previousPos = curPos;
                        }

                        for (int j = 0; j < dataPositions.Count; j++)
                        {
                            reader.BaseStream.Position = dataPositions[j];

                            if (reader.BaseStream.Position > reader.BaseStream.Length - 4) return false;
                            int dataLength = reader.ReadInt32();
                            if (dataLength < 0) return false;

                            long expectedDataEnd;
                            // Each record must end exactly where the next starts: at the next
                            // offset, at the link of a full section, or at the file end for the
                            // very last record.
                            if (i == sections - 1 && j == dataPositions.Count - 1) expectedDataEnd = reader.BaseStream.Length;
                            else if (dataPositions.Count == indexSize && j == dataPositions.Count - 1) expectedDataEnd = sectionPos;
                            else expectedDataEnd = dataPositions[j + 1];

                            if (reader.BaseStream.Position + dataLength != expectedDataEnd) return false;

                            // Steps back over the length prefix and decodes the whole record, so a
                            // record whose fields do not parse fails the file.
                            reader.BaseStream.Position -= 4;
                            if (this.LogEntry(reader.ReadBytes(dataLength + 4)) == null) return false;
                        }
                    }
                }
                finally
                {
                    if (reader != null)
                        reader.Dispose();
                }
            }

            return true;
        }

        #endregion File Operations

        #region Binary Data

        /// <summary>
        /// Falls back to the default size for values below 1.
        /// </summary>
        private long IndexSectionSize(int indexSize)
        {
            int size = indexSize < 1 ? DEFAULT_INDEX_SIZE : indexSize;
            return (size * INDEX_ENTRY_SIZE) + INDEX_LINK_SIZE;
        }

        /// <summary>
        /// Turns a stored length prefix into payload bytes to read: -1 (null) has none, and values
        /// below -1 map to -1.
        /// </summary>
        private int DataSize(int dataSize)
        {
            if (dataSize < NULL_SIZE)
                return NULL_SIZE;
            else if (dataSize == NULL_SIZE)
                return EMPTY_SIZE;

            return dataSize;
        }

        /// <summary>
        /// Record layout: int32 length of the rest, int32 level, LogDate and LastLogTime as int64
        /// DateTime binary values, InternalFailure, StackIndent, then 12 length-prefixed UTF-8
        /// strings and a length-prefixed byte array; LogEntry reads them in this order, so both
        /// must change together.
        /// </summary>
        private byte[] BinaryEntry(LogEntry entry)
        {
            using (MemoryStream msEntry = new MemoryStream())
            {
                using (BinaryWriter writerEntry = new BinaryWriter(msEntry))
                {
                    writerEntry.BaseStream.Position = 0;
                    // Placeholder, filled in once the record is complete.
                    writerEntry.Write(0); //All data length

                    //Date and log values
                    writerEntry.Write(Convert.ToInt32(entry.Level));
                    writerEntry.Write(entry.LogDate.ToBinary());
                    writerEntry.Write(entry.LastLogTime.ToBinary());
                    writerEntry.Write(entry.InternalFailure);
                    writerEntry.Write(entry.StackIndent);

                    //Add all string fields as binary.
                    writerEntry.Write(BinaryString(entry.Message)); //Log Message

                    writerEntry.Write(BinaryString(entry.UserName));
                    writerEntry.Write(BinaryString(entry.MachineName));
                    writerEntry.Write(BinaryString(entry.CurrentAppDomain));
                    writerEntry.Write(BinaryString(entry.AssemblyName));
                    writerEntry.Write(BinaryString(entry.Namespace));
                    writerEntry.Write(BinaryString(entry.ClassName));
                    writerEntry.Write(BinaryString(entry.MethodName));
                    writerEntry.Write(BinaryString(entry.FileName));
                    writerEntry.Write(BinaryString(entry.LineNumber));
                    writerEntry.Write(BinaryString(entry.ProcessName));
                    writerEntry.Write(BinaryString(entry.AdditionalData));

                    writerEntry.Write(BinaryBytes(entry.BinaryData)); //Additional data

                    writerEntry.BaseStream.Position = 0;
                    // Total record size minus the 4-byte prefix itself.
                    writerEntry.Write(Convert.ToInt32(writerEntry.BaseStream.Length - 4)); // Data length
                    return msEntry.ToArray();
                }
            }
        }

        /// <summary>
        /// Example: "hi" gives prefix 2 and 2 bytes, "" gives prefix 0 and no bytes, null gives
        /// prefix -1 and no bytes, so null and empty survive a round trip.
        /// </summary>
        private byte[] BinaryString(string str)
        {
            string s = str ?? String.Empty;
            byte[] strData = _stringEncoding.GetBytes(s);
            byte[] binaryData = new byte[4 + strData.Length];

            int dataLength = str == null ? NULL_SIZE : strData.Length;
            Array.Copy(BitConverter.GetBytes(dataLength), binaryData, 4);
            if (dataLength > 0) Array.Copy(strData, 0, binaryData, 4, strData.Length);

            return binaryData;
        }

        /// <summary>
        /// Same prefix scheme as BinaryString, for raw bytes.
        /// </summary>
        private byte[] BinaryBytes(byte[] bytes)
        {
            byte[] bytesData = bytes ?? new byte[0];
            byte[] binaryData = new byte[4 + bytesData.Length];

            int dataLength = bytes == null ? NULL_SIZE : bytesData.Length;
            Array.Copy(BitConverter.GetBytes(dataLength), binaryData, 4);
            if (dataLength > 0) Array.Copy(bytesData, 0, binaryData, 4, bytesData.Length);

            return binaryData;
        }

        private LogEntry LogEntry(byte[] binaryEntry)
        {
            // The smallest record is 29 fixed bytes plus 13 empty length prefixes: 29 + 52 = 81
            // bytes.
            if (binaryEntry == null || binaryEntry.Length < 4 + 4 + (2 * 8) + 1 + 4 + (13 * 4)) return null;
            int fullLength = BitConverter.ToInt32(binaryEntry, 0);
            if (fullLength < 0 || fullLength != binaryEntry.Length - 4) return null;

            // Offset 29 is the first field's length prefix, after the fixed fields.
            int pos = 4 + (2 * 8) + (2 * 4) + 1;
            int i = 0;
            // First pass only checks that the 13 prefixes chain through the array: each field must
            // end inside it, and the last, index 12 (the value of HEADER_SIZE), must end exactly
            // at its end, so the reads below cannot run short.
            for (; i < 13; i++)
            {
                int dataLength = BitConverter.ToInt32(binaryEntry, pos);
                if (dataLength < NULL_SIZE) return null;

                int nextPos = pos + DataSize(dataLength) + 4;
                if ((i < HEADER_SIZE && nextPos > binaryEntry.Length - 4) ||
                    (i == HEADER_SIZE && nextPos != binaryEntry.Length)) return null;

                pos = nextPos;
            }

            using (MemoryStream ms = new MemoryStream(binaryEntry))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.BaseStream.Position = 4;
                    // Fields are read in the order BinaryEntry wrote them.
                    LoggingLevel level = (LoggingLevel)reader.ReadInt32();

                    DateTime logDate;
                    // A stored value that DateTime.FromBinary rejects makes the whole record
                    // invalid.
                    if (!TryGetDate(reader.ReadInt64(), out logDate))
                        return null;

                    DateTime lastLogTime;
                    if (!TryGetDate(reader.ReadInt64(), out lastLogTime))
                        return null;

                    bool internalFailure = reader.ReadBoolean();
                    int stackIndent = reader.ReadInt32();

                    int tmpLength = reader.ReadInt32();
                    // DataSize turns a null prefix into a zero-byte read.
                    byte[] tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string message;
                    if (!TryGetString(tmpLength, tmpBytes, out message)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string userName;
                    if (!TryGetString(tmpLength, tmpBytes, out userName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string machineName;
                    if (!TryGetString(tmpLength, tmpBytes, out machineName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string currentAppDomain;
                    if (!TryGetString(tmpLength, tmpBytes, out currentAppDomain)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string assemblyName;
                    if (!TryGetString(tmpLength, tmpBytes, out assemblyName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string @namespace;
                    if (!TryGetString(tmpLength, tmpBytes, out @namespace)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string className;
                    if (!TryGetString(tmpLength, tmpBytes, out className)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string methodName;
                    if (!TryGetString(tmpLength, tmpBytes, out methodName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string fileName;
                    if (!TryGetString(tmpLength, tmpBytes, out fileName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string lineNumber;
                    if (!TryGetString(tmpLength, tmpBytes, out lineNumber)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string processName;
                    if (!TryGetString(tmpLength, tmpBytes, out processName)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    string additionalData;
                    if (!TryGetString(tmpLength, tmpBytes, out additionalData)) return null;

                    tmpLength = reader.ReadInt32();
                    tmpBytes = reader.ReadBytes(DataSize(tmpLength));
                    byte[] binaryData;
                    if (!TryGetBytes(tmpLength, tmpBytes, out binaryData)) return null;

                    return new LogEntry()
                        {
                            AdditionalData = additionalData,
                            CurrentAppDomain = currentAppDomain,
                            AssemblyName = assemblyName,
                            ClassName = className,
                            BinaryData = binaryData,
                            FileName = fileName,
                            InternalFailure = internalFailure,
                            LastLogTime = lastLogTime,
                            Level = level,
                            LineNumber = lineNumber,
                            LogDate = logDate,
                            MachineName = machineName,
                            Message = message,
                            MethodName = methodName,
                            Namespace = @namespace,
                            ProcessName = processName,
                            StackIndent = stackIndent,
                            UserName = userName
                        };
                }
            }
        }

        private bool TryGetDate(long dateData, out DateTime result)
        {
            result = DateTime.MinValue;
            // FromBinary throws ArgumentException on invalid data; only that exception becomes
            // false.
            try { result = DateTime.FromBinary(dateData); }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

        private bool TryGetString(int dataLength, byte[] stringData, out string result)
        {
            result = null;
            // Fails on a prefix below -1 or when fewer bytes were read than the prefix says; -1
            // yields null and 0 an empty string.
            if (dataLength < NULL_SIZE || stringData == null || (dataLength > NULL_SIZE && dataLength != stringData.Length)) return false;
            if (dataLength > NULL_SIZE) result = _stringEncoding.GetString(stringData);
            return true;
        }

        private bool TryGetBytes(int bytesLength, byte[] bytesData, out byte[] result)
        {
            result = null;
            // Same rules as TryGetString, with a copy of the bytes as the result.
            if (bytesLength < NULL_SIZE || bytesData == null || (bytesLength > NULL_SIZE && bytesLength != bytesData.Length)) return false;
            if (bytesLength > NULL_SIZE)
            {
                result = new byte[bytesLength];
                Array.Copy(bytesData, result, bytesLength);
            }
            return true;
        }

        #endregion Binary Data
    }
}
