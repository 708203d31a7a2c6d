/*
 * Exposes an activity log XML file as a read-only, forward-only Stream. It yields a rebuilt copy
 * of the document as UTF-16 little-endian bytes, keeping only the LogEntry elements the optional
 * filter accepts. Read drives a state machine through the declaration, the LogEntries start tag,
 * one LogEntry at a time and the end tag. Each piece becomes text in a shared StringBuilder, read
 * from one XmlReader kept for the stream's life. CopyToOutputBuffer drains that builder into the
 * caller's buffer and keeps any leftover characters for the next Read, so output is produced one
 * entry at a time as the caller asks for bytes.
 */
using Torritix.Obviria.FrameworkCore.Xml;
using Torritix.Obviria.Logger;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Torritix.Obviria.Update 
{
    /// <summary>
    /// An instance holds one reader position and one builder of pending text, with no locking, so
    /// it can be read through once, by one caller at a time.
    /// </summary>
    public class ActivityLogStream
       : Stream
    {
        // For Logger
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Update));

        // File format information
        private enum FileFormat
        {
            UTF8,
            UTF16
        }
        /// <summary>
        /// Same parameter shape as Encoding.GetBytes(string, int, int, byte[], int), so the UTF-8
        /// case can forward directly; CopyToOutputBuffer sizes its copies from _BytesPerCharacter,
        /// not from this return value.
        /// </summary>
        private delegate int GetBytesHandler(string s, int charIndex, int charCount, byte[] bytes, int byteIndex);

        // Activity log information
        private readonly string _ActivityLogPathName;
        /// <summary>
        /// Null means every LogEntry is passed through without being parsed into an XElement.
        /// </summary>
        private readonly Predicate<XElement> _LogEntryFilter;
        private Language _Language;
        private LogFormat _LogFormat;
        private PackageType _PackageType;

        // Current stream information
        private FileFormat _FileFormat;
        /// <summary>
        /// Set together by InitializeEncodingInfo; _BytesPerCharacter must match what
        /// _GetBytesHandler writes per char, because CopyToOutputBuffer computes every byte count
        /// from it.
        /// </summary>
        private GetBytesHandler _GetBytesHandler;
        private int _BytesPerCharacter;
        /// <summary>
        /// States only move forward in the listed order; LogEntryElements repeats once per accepted
        /// entry until the LogEntries end is seen, and EndOfFile makes every later Read return 0
        /// once pending text is drained.
        /// </summary>
        private enum ProcessingState
        {
            XmlDeclarationLine,
            LogEntriesElementStartNode,
            LogEntryElements,
            LogEntriesElementStopNode,
            EndOfFile
        }
        private ProcessingState _ProcessingState;
        /// <summary>
        /// Holds generated text not yet handed to the caller; it can carry the tail of an entry
        /// across Read calls, and it is always emptied before the next state appends.
        /// </summary>
        private readonly StringBuilder _XmlStringBuilder;
        /// <summary>
        /// Two separate handles on the same file, both opened with FileShare.ReadWrite so other
        /// writers are not locked out while the log is read; both go to the reader and are disposed
        /// with it.
        /// </summary>
        private readonly FileStream _XmlStream;
        private readonly FileStream _PlainStream;
        private readonly XmlReader _XmlReader;

        /// <summary>
        /// Only English, the OBVIRIA format and no package type are accepted; anything else throws
        /// NotSupportedException before the file is touched.
        /// </summary>
        public ActivityLogStream(string activityLogPathName, Predicate<XElement> logEntryFilter, Language language, LogFormat logFormat = LogFormat.OBVIRIA, PackageType packageType = PackageType.NONE)
        {
            ValidateActivityLogStreamInputs(activityLogPathName, logEntryFilter, language, logFormat, packageType);

            if (!File.Exists(activityLogPathName))
            {
                _Logger.Error("Activity log file not found: " + activityLogPathName);
                throw new FileNotFoundException("Activity log file not found", activityLogPathName);
            }

            // Initialize activity log information
            _ActivityLogPathName = activityLogPathName;
            _LogEntryFilter = logEntryFilter;
            _Language = language;
            _LogFormat = logFormat;
            _PackageType = packageType;

            // Initialize current stream information
            InitializeEncodingInfo(FileFormat.UTF16);
            _ProcessingState = ProcessingState.XmlDeclarationLine;
            _XmlStringBuilder = new StringBuilder();

            // Create the file streams
            _XmlStream = File.Open(activityLogPathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _PlainStream = File.Open(activityLogPathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Create the tolerant XML reader
            string xsdPathName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets", "LogEntries.xsd");
            // The schema path is resolved under Assets next to the executing assembly, not
            // relative to the working directory.
            _XmlReader = new TolerantXmlTextReader(_XmlStream, _PlainStream, xsdPathName);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the reader before the streams it was built over; base.Dispose runs whether
            // or not disposing is true.
            if (disposing)
            {
                _XmlReader?.Dispose();
                _PlainStream?.Dispose();
                _XmlStream?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Forward-only and read-only: length, position, seeking, writing and flushing all throw
        /// NotSupportedException, and the output length depends on which entries the filter keeps.
        /// </summary>
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each call returns between 0 and count bytes; 0 means end of stream, which an empty file
        /// also gives.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadActivityLogStream(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace-only path; each enum check
        /// accepts exactly one value.
        /// </summary>
        private void ValidateActivityLogStreamInputs(string activityLogPathName, Predicate<XElement> logEntryFilter, Language language, LogFormat logFormat, PackageType packageType)
        {
            if (string.IsNullOrWhiteSpace(activityLogPathName))
            {
                throw new ArgumentException("activityLogPathName");
            }

            // logEntryFilter may be null

            if (language != Language.English)
            {
                throw new NotSupportedException("Language name (" + language.Name + ") is not supported");
            }

            if (logFormat != LogFormat.OBVIRIA)
            {
                throw new NotSupportedException(string.Format("Log format ({0}) is not supported", logFormat));
            }

            if (packageType != PackageType.NONE)
            {
                throw new NotSupportedException(string.Format("Package type ({0}) is not supported", packageType));
            }
        }

        /// <summary>
        /// Called only from the constructor, with UTF16, so the stream writes two bytes per char
        /// and CheckFileFormat requires the declaration to say UTF-16.
        /// </summary>
        private void InitializeEncodingInfo(FileFormat fileFormat)
        {
            _FileFormat = fileFormat;
            if (fileFormat == FileFormat.UTF16)
            {
                _GetBytesHandler = GetBytesHandlerUTF16;
                _BytesPerCharacter = 2;
            }
            else
            {
                _GetBytesHandler = GetBytesHandlerUTF8;
                _BytesPerCharacter = 1;
            }
        }

        private int GetBytesHandlerUTF8(string s, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            return Encoding.UTF8.GetBytes(s, charIndex, charCount, bytes, byteIndex);
        }

        /// <summary>
        /// Writes each UTF-16 code unit as it is, so a surrogate pair split between two reads
        /// keeps both halves instead of becoming replacement characters.
        /// </summary>
        private int GetBytesHandlerUTF16(string s, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            for (int i = 0; i < charCount; i++)
            {
                // For example "<L" writes 3C 00 4C 00 at byteIndex; no byte order mark is written,
                // so the declaration line is the only encoding hint in the output.
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(byteIndex + i * 2), s[charIndex + i]);
            }
            return charCount * 2;
        }

        /// <summary>
        /// Fills the buffer from pending text, generating more text state by state until count
        /// bytes are written or the document ends.
        /// </summary>
        private int ReadActivityLogStream(byte[] buffer, int offset, int count)
        {
            _Logger.Debug(string.Format("Activity log stream read request: offset = {0}, count = {1}", offset, count));
            ValidateReadActivityLogStreamInputs(buffer, offset, count);

            try
            {
                // Process the xml declaration line and root element start node
                if (_ProcessingState == ProcessingState.XmlDeclarationLine)
                {
                    // An empty file gives an empty stream instead of an XML error; the state stays
                    // at XmlDeclarationLine, so each later Read checks the length again and starts
                    // parsing if the file has grown.
                    bool isEmptyFile = new FileInfo(_ActivityLogPathName).Length == 0;
                    if(isEmptyFile)
                    {
                        _Logger.Info("Activity log file ('" + _ActivityLogPathName + "') is empty");
                        _Logger.Debug("Activity log stream read request: Returning count = 0");
                        return 0;
                    }

                    // False means the reader found no node at all in a non-empty file.
                    if (!ReadToNextNonWhitespaceNode())
                    {
                        throw new FileFormatException("Activity log file ('" + _ActivityLogPathName + "') contains invalid XML");
                    }

                    // The declaration is queued before the loop so it goes out with the first
                    // bytes; GetXmlDeclarationLine also rejects any encoding other than UTF-16 at
                    // this point.
                    _XmlStringBuilder.Append(GetXmlDeclarationLine());
                    _ProcessingState = ProcessingState.LogEntriesElementStartNode;
                }

                // Process the log entry elements and root element stop node
                int bufferCount = 0;
                // bufferIndex is the next write position in buffer; bufferCount is the number of
                // bytes written in this call and is what Read returns.
                int bufferIndex = offset;
                while (true)
                {
                    // Pending text is drained before another state appends, so characters left
                    // over from the previous call come out first.
                    if (_XmlStringBuilder.Length > 0)
                    {
                        // Attempt to copy any remaining characters in the current string builder to the output buffer
                        if (CopyToOutputBuffer(buffer, count, ref bufferCount, ref bufferIndex) || _ProcessingState == ProcessingState.EndOfFile)
                        {
                            // All requested characters have been copied to the output buffer, or the end of file is reached, so return
                            _Logger.Debug(string.Format("Activity log stream read request: Returning count = {0}", bufferCount));
                            // Returning at EndOfFile even when the buffer is not full makes the
                            // last call return a short count, and the next call returns 0.
                            return bufferCount;
                        }
                    }

                    // Nothing more available in the current string builder, so go to the next log entry element or end of file
                    if (_ProcessingState == ProcessingState.EndOfFile)
                    {
                        break;
                    }

                    switch (_ProcessingState)
                    {
                        case ProcessingState.LogEntriesElementStartNode:
                            _XmlStringBuilder.Append(GetLogEntriesElementStartNode());
                            _ProcessingState = ProcessingState.LogEntryElements;
                            continue;

                        case ProcessingState.LogEntryElements:
                            // Each pass appends at most one accepted entry and loops back to copy
                            // it; at the end of the entries GetLogEntryElement returns null, which
                            // Append ignores, and it moves the state to LogEntriesElementStopNode
                            // itself.
                            _XmlStringBuilder.Append(GetLogEntryElement());
                            continue;

                        case ProcessingState.LogEntriesElementStopNode:
                            // Process the root element stop node
                            _XmlStringBuilder.Append(GetLogEntriesElementStopNode());
                            _ProcessingState = ProcessingState.EndOfFile;
                            continue;

                        default:
                            continue;
                    } // switch (_ProcessingState)
                } // while(true)

                // Reached only when EndOfFile is set and the builder is already empty, which
                // signals end of stream.
                _Logger.Debug("Activity log stream read request: Returning count = 0");
                return 0;
            } // try
            catch (Exception ex)
            {
                _Logger.Error("Error while reading the activity log file", ex);
                // The exception is logged and rethrown with its original stack; the state machine
                // is not rolled back.
                throw;
            }
        }

        /// <summary>
        /// Follows the Stream.Read argument rules; a zero count passes and makes Read return 0 once
        /// text is pending.
        /// </summary>
        private void ValidateReadActivityLogStreamInputs(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                _Logger.Error("Null argument: buffer");
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                _Logger.Error("Argument out of range: offset");
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count < 0)
            {
                _Logger.Error("Argument out of range: count");
                throw new ArgumentOutOfRangeException("count");
            }

            if ((offset + count) > buffer.Length)
            {
                _Logger.Error("Sum of offset and count arguments is greater than the buffer length");
                throw new ArgumentOutOfRangeException("Sum of offset and count arguments is greater than the buffer length");
            }
        }

        /// <summary>
        /// Returns true when the request is satisfied: the buffer is full or cannot take another
        /// whole character. Returns false when the builder was emptied with room left over. With
        /// UTF-16, 10 pending chars are 20 bytes; with count 8 and nothing written yet, 8 is not
        /// greater than 20, so 4 chars (8 bytes) are written and removed, and 6 remain for the next
        /// Read.
        /// </summary>
        private bool CopyToOutputBuffer(byte[] buffer, int count, ref int bufferCount, ref int bufferIndex)
        {
            // Attempt to copy as many characters in the current string builder (_XmlStringBuilder) to the buffer as possible

            int remainingBuffer = count - bufferCount;
            int sbByteCount = _XmlStringBuilder.Length * _BytesPerCharacter;
            // The comparison is strict: when the free space exactly equals the pending bytes, the
            // else branch takes it all and reports the buffer as full.
            if (remainingBuffer > sbByteCount)
            {
                _GetBytesHandler(_XmlStringBuilder.ToString(), 0, _XmlStringBuilder.Length, buffer, bufferIndex);
                bufferCount += sbByteCount;
                bufferIndex += sbByteCount;
                _XmlStringBuilder.Clear();
                return false;
            }
            else
            {
                // Integer division drops an odd trailing byte for UTF-16, e.g. 5 free bytes take 2
                // chars (4 bytes), so a character is never split across calls.
                int sbCount = remainingBuffer / _BytesPerCharacter;
                _GetBytesHandler(_XmlStringBuilder.ToString(), 0, sbCount, buffer, bufferIndex);
                // bufferIndex is not advanced here because the caller returns straight after a
                // true result.
                bufferCount += sbCount * _BytesPerCharacter;
                if (remainingBuffer == sbByteCount)
                {
                    _XmlStringBuilder.Clear();
                }
                else
                {
                    // Remove the characters copied from this sb, so next read call will start with the next expected characters.
                    _XmlStringBuilder.Remove(0, sbCount);
                }
                return true;
            }
        }

        /// <summary>
        /// Skips at most one Whitespace node; any other node, such as a comment if the reader
        /// reports one, is left for the caller, whose node type checks then throw.
        /// </summary>
        private bool ReadToNextNonWhitespaceNode()
        {
            if (!_XmlReader.Read()) // Go to next node
            {
                return false;
            }

            if (_XmlReader.NodeType == XmlNodeType.Whitespace)
            {
                if (!_XmlReader.Read()) // Go to next node after whitespace
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the declaration from the reader's Name ("xml") and its raw Value, so the
        /// version, encoding and standalone text pass through as written.
        /// </summary>
        private string GetXmlDeclarationLine()
        {
            if (_XmlReader.NodeType != XmlNodeType.XmlDeclaration)
            {
                throw new FileFormatException("XML declaration line not found at the start of the activity log file");
            }

            // On a declaration node GetAttribute reads its pseudo-attributes, such as encoding.
            string encoding = _XmlReader.GetAttribute("encoding");
            CheckFileFormat(encoding);

            return "<?" + _XmlReader.Name + " " + _XmlReader.Value + "?>";
        }

        /// <summary>
        /// The declared encoding must name the format chosen in the constructor, compared
        /// case-insensitively so "utf-16" passes; a missing encoding is rejected rather than
        /// assumed.
        /// </summary>
        private void CheckFileFormat(string encoding)
        {
            if (string.IsNullOrEmpty(encoding))
            {
                throw new FileFormatException("'encoding' attribute is not specified in the XML declaration line of the activity log file");
            }

            if (_FileFormat == FileFormat.UTF16)
            {
                if (!string.Equals(encoding, "UTF-16", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileFormatException("'encoding' attribute value ('" + encoding + "') in the XML declaration line of the activity log file is invalid. Expecting UTF-16");
                }
            }
            else
            {
                if (!string.Equals(encoding, "UTF-8", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileFormatException("'encoding' attribute value ('" + encoding + "') in the XML declaration line of the activity log file is invalid. Expecting UTF-8");
                }
            }
        }

        /// <summary>
        /// Copies the root start tag with its attributes in reader order, always as an open tag
        /// even for &lt;LogEntries/&gt;; GetLogEntriesElementStopNode supplies the matching end
        /// tag.
        /// </summary>
        private string GetLogEntriesElementStartNode()
        {
            ReadToNextNonWhitespaceNode();
            if ((_XmlReader.NodeType != XmlNodeType.Element) || (_XmlReader.Name != "LogEntries"))
            {
                throw new FileFormatException("'LogEntries' start node not found where expected in the activity log file");
            }

            StringBuilder log = new StringBuilder("<" + _XmlReader.Name);
            for(int i=0;i<_XmlReader.AttributeCount;i++)
            {
                _XmlReader.MoveToAttribute(i);
                log.Append(" " + _XmlReader.Name +"=\"" + _XmlReader.Value + "\"");
            }
            // Moving back to the element is needed because GetLogEntryElement next reads
            // IsEmptyElement and Name, which would otherwise refer to the last attribute.
            _XmlReader.MoveToElement();

            log.Append(">");
            return log.ToString();
        }

        /// <summary>
        /// Returns the next LogEntry element the filter accepts, skipping rejected ones. Returns
        /// null when the LogEntries end element is reached, or at once for an empty LogEntries
        /// element, which has no end element.
        /// </summary>
        private string GetLogEntryElement()
        {
            // True only on the first call for a self-closing root, while the reader is still on
            // the root element; later calls find the reader on a LogEntry end tag.
            if (_XmlReader.IsEmptyElement && _XmlReader.Name == "LogEntries")
            {
                _ProcessingState = ProcessingState.LogEntriesElementStopNode;
                return null;
            }

            StringBuilder log = new StringBuilder();
            while (true)
            {
                if (!ReadToNextNonWhitespaceNode())
                {
                    throw new FileFormatException("Unexpected end of file encountered in the activity log while processing 'LogEntry' element");
                }

                // Any end element here closes LogEntries, because each LogEntry's own end tag was
                // consumed by the inner loop.
                if (_XmlReader.NodeType == XmlNodeType.EndElement)
                {
                    _ProcessingState = ProcessingState.LogEntriesElementStopNode;
                    return null;
                }

                if ((_XmlReader.NodeType != XmlNodeType.Element) || (_XmlReader.Name != "LogEntry"))
                {
                    throw new FileFormatException("'LogEntry' start node not found where expected in the activity log file");
                }

                // Attributes of LogEntry and of its child elements are not copied; only element
                // names, escaped text and end tags are rebuilt.
                log.Append("<" + _XmlReader.Name + ">");

                bool endOfLogEntryElement = false;
                // Uses _XmlReader.Read directly, so whitespace, comments and any other node types
                // inside an entry fall through the switch and are dropped.
                while (!endOfLogEntryElement)
                {
                    if (!_XmlReader.Read()) // Go to next node
                    {
                        throw new FileFormatException("'LogEntry' stop node not found where expected in the activity log file");
                    }

                    switch (_XmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // An empty child element is written self-closing because the reader
                            // reports no EndElement for it.
                            if (_XmlReader.IsEmptyElement)
                            {
                                log.Append("<" + _XmlReader.Name + " />");
                            }
                            else
                            {
                                log.Append("<" + _XmlReader.Name + ">");
                            }
                            break;

                        case XmlNodeType.Text:
                            // All log entry element texts are user input data. 
                            // So they need to be escaped to ensure any xml characters in them are preserved as is
                            string elementText = SecurityElement.Escape(_XmlReader.Value);
                            // Escape turns <, >, &, quote and apostrophe into entities, e.g. a<b
                            // becomes a&lt;b, so the rebuilt entry parses back to the same text.
                            log.Append(elementText);
                            break;

                        case XmlNodeType.EndElement:
                            log.Append("</" + _XmlReader.Name + ">");
                            // Nested end tags are copied as they come; only the one named LogEntry
                            // ends the inner loop.
                            if (_XmlReader.Name == "LogEntry")
                            {
                                endOfLogEntryElement = true;
                            }
                            break;
                    } // switch (_XmlReader.NodeType)
                } // while (!endOfLogEntryElement)

                if (_LogEntryFilter == null)
                {
                    break; // Exit the loop indicating this log entry element is to be returned
                }

                // The filter sees the rebuilt entry, not the file's text, so attributes and
                // whitespace between elements are absent from it.
                XElement currentLogEntryElement = XElement.Parse(log.ToString());
                // A rejected entry is cleared and the loop reads the next one, so one call can
                // consume many entries from the file.
                if (_LogEntryFilter(currentLogEntryElement))
                {
                    break; // Exit the loop indicating this log entry element is to be returned
                }

                // Clear log and go to the next log entry element
                log.Clear();
            } // while (true)

            return log.ToString();
        }

        /// <summary>
        /// Accepts either the LogEntries end tag or the self-closing root, and in both cases
        /// returns an explicit end tag to close the open tag written earlier.
        /// </summary>
        private string GetLogEntriesElementStopNode()
        {
            if (((_XmlReader.NodeType != XmlNodeType.EndElement) && !_XmlReader.IsEmptyElement) || (_XmlReader.Name != "LogEntries"))
            {
                throw new FileFormatException("'LogEntries' end node not found where expected in the activity log file");
            }

            return "</" + _XmlReader.Name + ">";
        }
    } // class ActivityLogStream
} // namespace Torritix.Obviria.Update
