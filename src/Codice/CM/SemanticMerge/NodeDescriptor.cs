/*
 * Plain data types for the external parser's result: a tree of node descriptors with
 * character-offset spans and line/column locations, plus parsing errors. NodeDescriptor is a leaf
 * with a single Span. ContainerNodeDescriptor adds header and footer spans and children, and its
 * constructor sets Span to null. FileDescriptor is the root: it has a footer but no header span,
 * plus an error flag and an error list. Its second constructor sets only TreeDescriptor, Errors
 * and BeginSeparator, and leaves every tree field at its default.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    public class NodeDescriptor
    {
        public string Type;
        public string Identifier;
        public NodeLocationSpan LocationSpan;
        public NodeSpan Span;

        public NodeDescriptor(string type, string identifier, NodeLocationSpan locationSpan, NodeSpan span)
        {
            Type = type;
            Identifier = identifier;
            LocationSpan = locationSpan;
            Span = span;
        }

        /// <summary>
        /// Leaves every field null, so code that reads LocationSpan or Span must handle a missing
        /// value.
        /// </summary>
        public NodeDescriptor()
        {
        }

        /// <summary>
        /// True for ContainerNodeDescriptor and for FileDescriptor, since the check is an is test.
        /// </summary>
        public bool IsContainer()
        {
            return this is ContainerNodeDescriptor;
        }
    }

    public class ContainerNodeDescriptor : NodeDescriptor
    {
        public NodeSpan HeaderSpan;
        public NodeSpan FooterSpan;
        /// <summary>
        /// Null is allowed; the tree builder treats a null list as having no children.
        /// </summary>
        public List<NodeDescriptor> Children;

        public ContainerNodeDescriptor(string type, string identifier, NodeLocationSpan locationSpan, NodeSpan headerSpan, NodeSpan footerSpan, List<NodeDescriptor> children)
            : base(type, identifier, locationSpan, null)
        {
            HeaderSpan = headerSpan;
            FooterSpan = footerSpan;
            Children = children;
        }

        public ContainerNodeDescriptor()
        {
        }
    }

    public class FileDescriptor : ContainerNodeDescriptor
    {
        public bool HasParsingErrorsDetected;
        /// <summary>
        /// If this is null while HasParsingErrorsDetected is true, the builder records one default
        /// error.
        /// </summary>
        public List<ParsingError> ParsingError;

        public FileDescriptor(string type, string identifier, NodeLocationSpan locationSpan, NodeSpan footerSpan, bool hasParsingErrorsDetected, List<NodeDescriptor> children, List<ParsingError> parsingError)
            : base(type, identifier, locationSpan, null, footerSpan, children)
        {
            HasParsingErrorsDetected = hasParsingErrorsDetected;
            ParsingError = parsingError;
        }

        public string TreeDescriptor { get; private set; }
        public string Errors { get; private set; }
        public string BeginSeparator { get; private set; }

        public FileDescriptor(string treeDescriptor, string errors, string beginSeparator)
        {
            TreeDescriptor = treeDescriptor;
            Errors = errors;
            BeginSeparator = beginSeparator;
        }
    }

    public class FormalParameter
    {
        public string Type { get; private set; }
        public string Name { get; private set; }

        public FormalParameter(string type, string name)
        {
            Type = type;
            Name = name;
        }
    }

    /// <summary>
    /// Both offsets are treated as inclusive by the tree builder, so one character at index 7 is
    /// (7,7).
    /// </summary>
    public class NodeSpan
    {
        public int StartOffSet { get; private set; }
        public int EndOffSet { get; private set; }

        public NodeSpan(int startOffSet, int endOffSet)
        {
            StartOffSet= startOffSet;
            EndOffSet= endOffSet;
        }
    }

    /// <summary>
    /// The builder subtracts 1 from both lines and adds 1 to the end column when it converts this
    /// to a LocationSpan.
    /// </summary>
    public class NodeLocationSpan
    {
        public Location StartLocation { get; private set; }
        public Location EndLocation { get; private set; }

        public NodeLocationSpan(Location startLocation, Location endLocation)
        {
            StartLocation = startLocation;
            EndLocation = endLocation;
        }
    }

    public class Location
    {
        public int Line { get; private set; }
        public int Column { get; private set; }

        public Location(int line, int column)
        {
            Line = line;
            Column = column;
        }
    }

    public class ParsingError
    {
        public Location Location { get; private set; }
        public string Message { get; private set; }

        public ParsingError(Location location, string message)
        {
            Location = location;
            Message = message;
        }
    }
}
