/*
 * Maps file extensions to Text, Binary or Unknown using a fixed table built on the first lookup.
 * Keys include the leading dot and are matched without regard to case, so ".cs" and ".CS" find the
 * same entry. Callers such as PredictFileIsBinary pass the text from the last dot of a path. They
 * treat anything outside the table as Unknown and resolve it either as binary or by reading the
 * content.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands
{
    internal static class WellKnownFileTypes
    {
        /// <summary>
        /// Example: ".Xml" gives Text and ".zip" gives Binary, while "", ".tar.gz" and ".md" give
        /// Unknown.
        /// </summary>
        internal static FileType GetFileType(string extension)
        {
            // The table is built on the first call and kept in a static field for every later one.
            if (mWellKnownExtensionsTypes == null)
                mWellKnownExtensionsTypes = InitializeWellKnownFileTypes();

            // The key test uses the case-insensitive comparer, and a null extension makes
            // ContainsKey throw ArgumentNullException.
            if (mWellKnownExtensionsTypes.ContainsKey(extension))
                return mWellKnownExtensionsTypes[extension];

            // Unlisted extensions, including the empty one for names without a dot, fall through
            // to Unknown.
            return FileType.Unknown;
        }

        /// <summary>
        /// Each extension may appear only once. Dictionary.Add throws ArgumentException on a
        /// duplicate key, and under OrdinalIgnoreCase a key differing only in case also counts as a
        /// duplicate.
        /// </summary>
        static Dictionary<string, FileType> InitializeWellKnownFileTypes()
        {
            // OrdinalIgnoreCase lets lowercase extensions from real paths match the uppercase
            // keys.
            var result = new Dictionary<string, FileType>(StringComparer.OrdinalIgnoreCase);
            // Add most usual code text files.
            result.Add(".ADA", FileType.Text); result.Add(".APPLESCRIPT", FileType.Text); result.Add(".ASA", FileType.Text);
            // Text entries cover common source, markup, script, project and configuration formats,
            // and a Text result makes PredictFileIsBinary report text without reading the file.
            result.Add(".ASAX", FileType.Text); result.Add(".ASCX", FileType.Text); result.Add(".ASP", FileType.Text);
            result.Add(".ASPX", FileType.Text); result.Add(".BAT", FileType.Text); result.Add(".C", FileType.Text);
            result.Add(".CBL", FileType.Text); result.Add(".CC", FileType.Text); result.Add(".CONFIG", FileType.Text);
            result.Add(".CPP", FileType.Text); result.Add(".CS", FileType.Text); result.Add(".CSPROJ", FileType.Text);
            result.Add(".CXX", FileType.Text); result.Add(".C--", FileType.Text); result.Add(".C++", FileType.Text);
            result.Add(".CONF", FileType.Text); result.Add(".CSS", FileType.Text); result.Add(".DBML", FileType.Text);
            result.Add(".DCD", FileType.Text); result.Add(".DFM", FileType.Text); result.Add(".DPR", FileType.Text);
            result.Add(".DSP", FileType.Text); result.Add(".FRM", FileType.Text); result.Add(".GO", FileType.Text);
            result.Add(".H", FileType.Text); result.Add(".HH", FileType.Text); result.Add(".HPP", FileType.Text);
            result.Add(".HTM", FileType.Text); result.Add(".HTML", FileType.Text); result.Add(".HTMLS", FileType.Text);
            result.Add(".HTX", FileType.Text); result.Add(".H--", FileType.Text); result.Add(".H++", FileType.Text);
            result.Add(".JS", FileType.Text); result.Add(".JSP", FileType.Text); result.Add(".JAV", FileType.Text);
            result.Add(".JAVA", FileType.Text); result.Add(".LATEX", FileType.Text); result.Add(".LAYOUT", FileType.Text);
            result.Add(".M", FileType.Text); result.Add(".MDS", FileType.Text); result.Add(".MYAPP", FileType.Text);
            result.Add(".ORDEREDTEST", FileType.Text); result.Add(".PAS", FileType.Text); result.Add(".PERL", FileType.Text);
            result.Add(".PHP", FileType.Text); result.Add(".PHP3", FileType.Text); result.Add(".PHTML", FileType.Text);
            result.Add(".PJS", FileType.Text); result.Add(".PKS", FileType.Text); result.Add(".PL", FileType.Text);
            result.Add(".PLIST", FileType.Text); result.Add(".PY", FileType.Text); result.Add(".RESX", FileType.Text);
            result.Add(".RDLC", FileType.Text); result.Add(".RB", FileType.Text);  result.Add(".SETTINGS", FileType.Text);
            result.Add(".SH", FileType.Text); result.Add(".SHAR", FileType.Text); result.Add(".SHR", FileType.Text);
            result.Add(".SLN", FileType.Text); result.Add(".SQL", FileType.Text); result.Add(".SQR", FileType.Text);
            result.Add(".SRA", FileType.Text); result.Add(".SRF", FileType.Text); result.Add(".SRM", FileType.Text);
            result.Add(".SRS", FileType.Text); result.Add(".SRU", FileType.Text); result.Add(".SRW", FileType.Text);
            result.Add(".SRD", FileType.Text); result.Add(".SRP", FileType.Text); result.Add(".SRJ", FileType.Text);
            result.Add(".SRQ", FileType.Text); result.Add(".SCS", FileType.Text); result.Add(".TESTRUNCONFIG", FileType.Text);
            result.Add(".TEXT", FileType.Text); result.Add(".TX8", FileType.Text); result.Add(".TXT", FileType.Text);
            result.Add(".UNX", FileType.Text); result.Add(".VB", FileType.Text); result.Add(".VBP", FileType.Text);
            result.Add(".VBPROJ", FileType.Text); result.Add(".VMS", FileType.Text); result.Add(".VSMDI", FileType.Text);
            result.Add(".XAML", FileType.Text); result.Add(".XDL", FileType.Text); result.Add(".XML", FileType.Text);
            result.Add(".XMTA", FileType.Text); result.Add(".XOML", FileType.Text); result.Add(".XSC", FileType.Text);
            result.Add(".XSD", FileType.Text); result.Add(".XSL", FileType.Text); result.Add(".XSLT", FileType.Text);

            // Add usual binary extensions.
            result.Add(".AVI", FileType.Binary); result.Add(".BMP", FileType.Binary); result.Add(".DLL", FileType.Binary);
            // Binary entries cover common media, document, archive and executable formats, and
            // these are reported binary without reading the content.
            result.Add(".DOC", FileType.Binary); result.Add(".DOCX", FileType.Binary); result.Add(".EXE", FileType.Binary);
            result.Add(".GIF", FileType.Binary); result.Add(".ICO", FileType.Binary); result.Add(".ICNS", FileType.Binary);
            result.Add(".IMG", FileType.Binary); result.Add(".JEPG", FileType.Binary); result.Add(".JPG", FileType.Binary);
            result.Add(".MOV", FileType.Binary); result.Add(".MP3", FileType.Binary); result.Add(".MPEG", FileType.Binary);
            result.Add(".PDF", FileType.Binary); result.Add(".PNG", FileType.Binary); result.Add(".PPT", FileType.Binary);
            result.Add(".PPX", FileType.Binary); result.Add(".PSD", FileType.Binary); result.Add(".RAR", FileType.Binary);
            result.Add(".TGA", FileType.Binary); result.Add(".TIFF", FileType.Binary); result.Add(".XLS", FileType.Binary);
            result.Add(".XLSX", FileType.Binary); result.Add(".ZIP", FileType.Binary);

            // An extension listed under neither group stays Unknown, so a new format is classified
            // only by adding an entry here.
            return result;
        }

        /// <summary>
        /// Null until the first GetFileType call fills it.
        /// </summary>
        static Dictionary<string, FileType> mWellKnownExtensionsTypes;
    }
}
