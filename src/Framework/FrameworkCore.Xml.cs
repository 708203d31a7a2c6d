using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.FrameworkCore.Xml
{
    /// <summary>
    /// Reads an XML file that is still being appended to: where the file ends with elements left
    /// open, it ends them instead of failing. The file is validated against the schema first;
    /// problems are logged, not thrown.
    /// </summary>
    public class TolerantXmlTextReader : XmlTextReader
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(TolerantXmlTextReader));
        private readonly Stream _PlainStream;
        private readonly Stack<string> _OpenElements = new Stack<string>();
        private bool _IsEndingOpenElements;
        private string _EndedElement;

        /// <summary>
        /// The XML stream is read as XML; the plain stream, over the same file, is read for the
        /// validation and to find where the file ends.
        /// </summary>
        public TolerantXmlTextReader(Stream xmlStream, Stream plainStream, string xsdPathName)
            : base(xmlStream)
        {
            _PlainStream = plainStream;
            Validate(xsdPathName);
        }

        public override XmlNodeType NodeType => _EndedElement != null ? XmlNodeType.EndElement : base.NodeType;

        public override string Name => _EndedElement ?? base.Name;

        public override string LocalName => _EndedElement ?? base.LocalName;

        public override bool Read()
        {
            if (_IsEndingOpenElements)
            {
                _EndedElement = _OpenElements.Count > 0 ? _OpenElements.Pop() : null;
                return _EndedElement != null;
            }

            try
            {
                if (!base.Read())
                {
                    return false;
                }

                if (base.NodeType == XmlNodeType.Element && !base.IsEmptyElement)
                {
                    _OpenElements.Push(base.Name);
                }
                else if (base.NodeType == XmlNodeType.EndElement)
                {
                    _OpenElements.Pop();
                }
                return true;
            }
            catch (XmlException e) when (IsAtEndOfFile(e))
            {
                _Logger.Debug($"The XML ends with {_OpenElements.Count} open elements; ending them");
                _IsEndingOpenElements = true;
                return Read();
            }
        }

        private void Validate(string xsdPathName)
        {
            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, CloseInput = false };
            settings.Schemas.Add(null, xsdPathName);
            settings.ValidationEventHandler += (sender, e) => _Logger.Warn($"Schema validation: {e.Message} (line {e.Exception?.LineNumber})");
            try
            {
                using (XmlReader reader = XmlReader.Create(_PlainStream, settings))
                {
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException e)
            {
                _Logger.Debug("Schema validation stopped: " + e.Message);
            }
            _PlainStream.Position = 0;
        }

        /// <summary>
        /// True when nothing but white space follows the place of the error.
        /// </summary>
        private bool IsAtEndOfFile(XmlException e)
        {
            _PlainStream.Position = 0;
            string[] lines = new StreamReader(_PlainStream, detectEncodingFromByteOrderMarks: true).ReadToEnd().Split('\n');
            for (int lineIndex = Math.Max(e.LineNumber - 1, 0); lineIndex < lines.Length; lineIndex++)
            {
                string rest = lineIndex == e.LineNumber - 1 ? lines[lineIndex].Substring(Math.Min(Math.Max(e.LinePosition - 1, 0), lines[lineIndex].Length)) : lines[lineIndex];
                if (!string.IsNullOrWhiteSpace(rest))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
