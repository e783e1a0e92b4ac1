/*
 * Rebuilds a Java syntax tree from a text descriptor of the code. The runner created here launches
 * javaparser.jar. Parse resets the shared static Declaration settings and stores the descriptor's
 * error text. It then loads every descriptor line into NodeTextDescriptors, a flat pre-order list
 * in which each container line is followed by the lines of its ChildrenCount children.
 * GetNodeFromDescriptor walks that list with one cursor and recurses into containers, while the
 * Process methods cut each node's text out of the code by character offsets and wrap it in the
 * matching Tree declaration. Any failure during the walk makes Parse log and return null.
 */
using System;
using System.Collections.Generic;
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// JDTSyntaxTreeBuilder
    /// </summary>
    public class JDTSyntaxTreeBuilder : BaseExternalParser
    {
        /// <summary>
        /// Error text of the current descriptor. Parse sets it and GetErrorList reads it later,
        /// when a file node reports errors. It keeps its value between calls until the next Parse
        /// overwrites it.
        /// </summary>
        private string mParseErrors;
        private static ILog mLog = LogManager.GetLogger("JDTSyntaxTreeBuilder");

        private const string JAVA_PARSER_JAR = "javaparser.jar";

        public JDTSyntaxTreeBuilder()
        {
            // The runner is given only the jar name; JParserRunner resolves it against the
            // application directory and launches it with a JVM.
            mParserRunner = new JParserRunner(JAVA_PARSER_JAR);
        }
        public override TreeNode Parse(
            string code,
            FileDescriptor descriptor)
        {
            // The timer is stopped in the finally block, so it is closed both after a normal
            // return and after the null return on an exception.
            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.JDT_BuildPlasticTrees);

            try
            {
                // These settings are static and shared with other builders (the PHP builder fills
                // both alias lists), so every Java parse sets all four again and clears what a
                // previous run left behind.
                Tree.Declaration.BEGIN_SEPARATOR = descriptor.BeginSeparator;
                Tree.Declaration.NOT_ALLOWED_MOVE_ALIASES = null;
                Tree.Declaration.NOT_ALLOWED_RENAME_ALIASES = null;
                Tree.PropertyDeclaration.BODY_KEYWORDS = null;
                mParseErrors = descriptor.Errors;

                NodeTextDescriptors nodeDescriptors =
                    new NodeTextDescriptors(descriptor.TreeDescriptor);

                // The cursor starts at -1. Reset puts it on entry 0, the file line, which
                // GetNodeFromDescriptor reads first; without Reset, Current would index -1 and
                // throw.
                nodeDescriptors.Reset();

                Tree.TreeNode result = GetNodeFromDescriptor(code, nodeDescriptors);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception ends here, including a malformed descriptor line or an offset
                // outside the code, and the caller gets null instead of a partial tree.
                mLog.ErrorFormat("Error parsing the code: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return null;
            }
            finally
            {
                SemanticTimer.Get().StopTimer(
                    SemanticTimer.Type.JDT_BuildPlasticTrees);
            }
        }

        /// <summary>
        /// Builds the node for the descriptor under the cursor. Containers also consume their
        /// children from the cursor, so on return the cursor rests on the last line of this node's
        /// subtree.
        /// </summary>
        Tree.TreeNode GetNodeFromDescriptor(
            string originalCode, NodeTextDescriptors nodeDescriptors)
        {
            if (nodeDescriptors.Current.IsContainer())
                return GetContainerNode(
                    originalCode, nodeDescriptors.Current as ContainerNodeTextDescriptor, nodeDescriptors);

            return GetTerminalNode(originalCode, nodeDescriptors.Current);
        }

        Tree.TreeNode GetContainerNode(string originalCode,
            ContainerNodeTextDescriptor nodeDescriptor, NodeTextDescriptors nodeDescriptors)
        {
            // A container must be entered with the cursor on its own descriptor, because its
            // children are read by advancing from this point.
            if (nodeDescriptor != nodeDescriptors.Current)
                throw new NotSupportedException();

            // The begin and end texts come from two separate spans, Location and EndLocation, and
            // each is cut out of the code on its own.
            string beginText = GetText(originalCode, nodeDescriptor.Location);
            string endText = GetText(originalCode, nodeDescriptor.EndLocation);

            Tree.TreeNode node = null;
            // ContainerNodeTextDescriptor accepts only file, class and interface as types, so one
            // of these three branches sets node. Class and interface both become a
            // TypeDeclaration.
            if (nodeDescriptor.NodeType == JavaNodeTypes.File)
                node = new Tree.TreeNode(ProcessFile(
                    nodeDescriptor as FileContainerTextNodeDescriptor, beginText, endText));

            if (nodeDescriptor.NodeType == JavaNodeTypes.Class)
                node = new Tree.TreeNode(ProcessType(nodeDescriptor, beginText, endText));

            if (nodeDescriptor.NodeType == JavaNodeTypes.Interface)
                node = new Tree.TreeNode(ProcessType(nodeDescriptor, beginText, endText));

            // The children are the next ChildrenCount subtrees in the list. Example: a class has
            // ChildrenCount 2 and its first child is a container with one child. The loop moves to
            // that first child, whose own loop consumes its child, and then moves on to the second
            // child. The count in the descriptor must match the lines that follow.
            for (int i = 0; i < nodeDescriptor.ChildrenCount; i++)
            {
                if (nodeDescriptors.IsEnd())
                    throw new NotSupportedException();

                nodeDescriptors.MoveNext();
                node.AddChild(
                    GetNodeFromDescriptor(originalCode, nodeDescriptors));
            }

            return node;
        }

        /// <summary>
        /// Handles the leaf types. A leaf covers a single span, so it gets only one text.
        /// </summary>
        Tree.TreeNode GetTerminalNode(string originalCode,
            NodeTextDescriptor nodeDescriptor)
        {
            string text = GetText(originalCode, nodeDescriptor.Location);

            if (nodeDescriptor.NodeType == JavaNodeTypes.Package)
                return new Tree.TreeNode(ProcessPackage(nodeDescriptor, text));
            if (nodeDescriptor.NodeType == JavaNodeTypes.Import)
                return new Tree.TreeNode(ProcessImport(nodeDescriptor, text));

            if (nodeDescriptor.NodeType == JavaNodeTypes.Field)
                return new Tree.TreeNode(ProcessField(
                    nodeDescriptor as FieldNodeTextDescriptor, text));

            if (nodeDescriptor.NodeType == JavaNodeTypes.Method)
                return new Tree.TreeNode(ProcessMethod(
                    nodeDescriptor as MethodNodeTextDescriptor, text));

            if (nodeDescriptor.NodeType == JavaNodeTypes.Enum)
                return new Tree.TreeNode(ProcessEnum(nodeDescriptor, text));

            // Reached for a leaf type with no branch above. Plain descriptors produce only these
            // five types.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The field's type comes from the bracketed sixth column of the descriptor; the null
        /// arguments are slots this builder leaves empty.
        /// </summary>
        Tree.FieldDeclaration ProcessField(
            FieldNodeTextDescriptor nodeDescriptor, string text)
        {
            return new FieldDeclaration(
                    nodeDescriptor.Identifier,
                    GetAlias(nodeDescriptor.NodeType),
                    null,
                    null,
                    null,
                    GetLocationSpan(nodeDescriptor.LocationSpan),
                    text,
                    nodeDescriptor.Type,
                    null,
                    nodeDescriptor.Modifiers,
                    nodeDescriptor.Location.StartOffSet,
                    nodeDescriptor.Location.EndOffSet);
        }

        /// <summary>
        /// The return type and parameters come from the method descriptor's sixth and seventh
        /// columns. A '[null]' return type reaches here as null and is passed on unchanged.
        /// </summary>
        Tree.MethodDeclaration ProcessMethod(
            MethodNodeTextDescriptor nodeDescriptor, string text)
        {
            return new MethodDeclaration(
                nodeDescriptor.Identifier,
                GetAlias(nodeDescriptor.NodeType),
                null,
                null,
                null,
                GetLocationSpan(nodeDescriptor.LocationSpan),
                text,
                nodeDescriptor.ReturnType,
                nodeDescriptor.Modifiers,
                GetParameters(nodeDescriptor.Parameters),
                null,
                null,
                nodeDescriptor.Location.StartOffSet,
                nodeDescriptor.Location.EndOffSet);
        }

        Tree.EnumDeclaration ProcessEnum(
            NodeTextDescriptor nodeDescriptor, string text)
        {
            return new EnumDeclaration(
                 nodeDescriptor.Identifier,
                 GetAlias(nodeDescriptor.NodeType),
                 null,
                 null,
                 null,
                 GetLocationSpan(nodeDescriptor.LocationSpan),
                 text,
                 null,
                 nodeDescriptor.Modifiers,
                 null,
                 nodeDescriptor.Location.StartOffSet,
                 nodeDescriptor.Location.EndOffSet);
        }

        Tree.UsingDeclaration ProcessImport(
            NodeTextDescriptor nodeDescriptor, string text)
        {
            return new UsingDeclaration(
                 nodeDescriptor.Identifier,
                 GetAlias(nodeDescriptor.NodeType),
                 null,
                 null,
                 null,
                 GetLocationSpan(nodeDescriptor.LocationSpan),
                 text,
                 nodeDescriptor.Location.StartOffSet,
                 nodeDescriptor.Location.EndOffSet);
        }

        /// <summary>
        /// Turns the stored error text into one Error per line and skips empty lines, so 'a\n\nb\n'
        /// gives two errors. Returns null when the descriptor carried no error text.
        /// </summary>
        List<Tree.Error> GetErrorList()
        {
            if (mParseErrors == null)
                return null;

            string[] errors = mParseErrors.Split(
                new char[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            List<Tree.Error> result = new List<Error>();
            foreach (string error in errors)
                result.Add(new Error(error));

            return result;
        }

        Tree.NamespaceDeclaration ProcessPackage(
            NodeTextDescriptor nodeDescriptor, string text)
        {
            return new NamespaceDeclaration(
                 nodeDescriptor.Identifier,
                 GetAlias(nodeDescriptor.NodeType),
                 null,
                 null,
                 null,
                 GetLocationSpan(nodeDescriptor.LocationSpan),
                 text,
                 null,
                 nodeDescriptor.Location.StartOffSet,
                 nodeDescriptor.Location.EndOffSet);
        }

        /// <summary>
        /// text is the span before the body and endText the closing span, both taken from the
        /// container's two locations.
        /// </summary>
        Tree.TypeDeclaration ProcessType(
            NodeTextDescriptor nodeDescriptor, string text, string endText)
        {
            return new TypeDeclaration(
                 nodeDescriptor.Identifier,
                 GetAlias(nodeDescriptor.NodeType),
                 null,
                 null,
                 null,
                 GetLocationSpan(nodeDescriptor.LocationSpan),
                 text,
                 endText,
                 nodeDescriptor.Modifiers,
                 null,
                 nodeDescriptor.Location.StartOffSet,
                 nodeDescriptor.Location.EndOffSet);
        }

        Tree.FileDeclaration ProcessFile(
            FileContainerTextNodeDescriptor nodeDescriptor, string beginText, string endText)
        {
            List<Error> errors = null;

            // Errors are attached only when the file line's eighth column parsed as true.
            // Otherwise errors stays null, even if error text is stored.
            if (nodeDescriptor.HasErrors)
                errors = GetErrorList();

            return new FileDeclaration(
                Language.Java,
                null,
                GetLocationSpan(nodeDescriptor.LocationSpan),
                beginText,
                endText,
                errors,
                nodeDescriptor.Location.StartOffSet,
                nodeDescriptor.Location.EndOffSet);
        }

        /// <summary>
        /// The alias is the enum member name in lower case, so JavaNodeTypes.Method gives 'method'.
        /// </summary>
        string GetAlias(JavaNodeTypes type)
        {
            return type.ToString().ToLower();
        }

        List<ParameterDeclaration> GetParameters(List<FormalParameter> formalParameters)
        {
            List<ParameterDeclaration> parameters =
                new List<ParameterDeclaration>(formalParameters.Count);

            foreach (FormalParameter formalParameter in formalParameters)
                parameters.Add(new ParameterDeclaration(formalParameter.Type, formalParameter.Name));

            return parameters;
        }

        Tree.LocationSpan GetLocationSpan(NodeLocationSpan nodeLocationSpan)
        {
            int startLine = GetValidPosition(nodeLocationSpan.StartLocation.Line - 1);
            int startColumn = GetValidPosition(nodeLocationSpan.StartLocation.Column);
            int endLine = GetValidPosition(nodeLocationSpan.EndLocation.Line - 1);
            int endColumn = GetValidPosition(nodeLocationSpan.EndLocation.Column + 1);

            return new LocationSpan(startLine, startColumn, endLine, endColumn);
        }

        int GetValidPosition(int position)
        {
            return Math.Max(0, position);
        }

        /// <summary>
        /// Offsets are inclusive at both ends, so start 10 and end 14 give a 5-character substring.
        /// An end past the code is pulled back to the last character. If the span is then empty or
        /// reversed, the method returns null.
        /// </summary>
        string GetText(string originalCode, NodeSpan location)
        {
            int endOffset = location.EndOffSet;
            if (endOffset >= originalCode.Length)
                endOffset = originalCode.Length - 1;

            int length = (endOffset - location.StartOffSet) + 1;

            if (length <= 0)
                return null;

            return originalCode.Substring(location.StartOffSet, length);
        }
    }

    /// <summary>
    /// Holds all descriptor lines in order, with a cursor over them. The builder reads Current and
    /// advances with MoveNext while it builds nested nodes.
    /// </summary>
    class NodeTextDescriptors
    {
        IList<NodeTextDescriptor> mNodeDescriptors;
        /// <summary>
        /// -1 means no entry is selected, so Reset must run before Current is read.
        /// </summary>
        int mCurrentPosition = -1;

        public NodeTextDescriptors(string treeDescription)
        {
            // One descriptor per non-empty line. Blank lines are dropped and never count as
            // children.
            string[] lines = treeDescription.Split(
                new char[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            mNodeDescriptors =
                new List<NodeTextDescriptor>();

            foreach (string line in lines)
                mNodeDescriptors.Add(ParseDescriptor(line));
        }

        public NodeTextDescriptor Current { get
        { return mNodeDescriptors[mCurrentPosition]; } }

        NodeTextDescriptor ParseDescriptor(string textDescriptor)
        {
            // Each line is trimmed first, which also removes a trailing carriage return. Its
            // columns are separated by ' | ' with a space on each side.
            string[] descriptorFields = textDescriptor.Trim().Split(new string[]{" | "},
                StringSplitOptions.None);

            // The column count picks the descriptor kind: 5 is a plain leaf, 6 a field, 7 a method
            // or container, 8 a file. Methods and containers both have seven columns, so the first
            // column decides between them. Any other count throws.
            if (descriptorFields.Length == 5)
                return new NodeTextDescriptor(descriptorFields);

            if (descriptorFields.Length == 6)
                return new FieldNodeTextDescriptor(descriptorFields);

            if (descriptorFields.Length == 7)
            {
                if (descriptorFields[0] == "method")
                    return new MethodNodeTextDescriptor(descriptorFields);

                return new ContainerNodeTextDescriptor(descriptorFields);
            }

            if (descriptorFields.Length == 8)
                return new FileContainerTextNodeDescriptor(descriptorFields);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Advances the cursor and reports whether the new position is still inside the list.
        /// </summary>
        public bool MoveNext()
        {
            mCurrentPosition++;

            return !IsEnd();
        }

        public void Reset()
        {
            mCurrentPosition = 0;
        }

        public bool IsEnd()
        {
            return mCurrentPosition >= mNodeDescriptors.Count;
        }
    }

    /// <summary>
    /// The five leading columns shared by every descriptor kind: type, identifier, modifiers,
    /// line/column span and character offsets.
    /// </summary>
    class NodeTextDescriptor
    {
        public JavaNodeTypes NodeType;
        public string Identifier;
        public List<string> Modifiers;
        public NodeLocationSpan LocationSpan;
        public NodeSpan Location;

        public NodeTextDescriptor(string[] fields)
        {
            // GetNodeType is virtual and is called from this constructor, so a container's
            // override already applies here. This lets the same column accept different type names
            // for each kind.
            NodeType = GetNodeType(fields[0]);
            Identifier = fields[1];
            Modifiers = GetModifiers(fields[2]);
            LocationSpan = GetNodeLocationSpan(fields[3]);
            Location = GetNodeLocation(fields[4]);
        }

        public bool IsContainer()
        {
            return this is ContainerNodeTextDescriptor;
        }

        /// <summary>
        /// Type names for leaf descriptors. An unknown name throws, which Parse turns into a null
        /// result.
        /// </summary>
        protected virtual JavaNodeTypes GetNodeType(string strType)
        {
            if (strType == "package")
                return JavaNodeTypes.Package;

            if (strType == "import")
                return JavaNodeTypes.Import;

            if (strType == "field")
                return JavaNodeTypes.Field;

            if (strType == "method")
                return JavaNodeTypes.Method;

            if (strType == "enum")
                return JavaNodeTypes.Enum;

            throw new Exception("JavaDescriptor - Unsupported java node type");
        }

        /// <summary>
        /// Splits a bracketed list: '[public,static]' gives public and static, and '[]' gives an
        /// empty list.
        /// </summary>
        List<string> GetModifiers(string modifiersDescription)
        {
            char[] descriptorSeparators = new char[] { '[', ',', ']' };

            string[] modifiers = modifiersDescription.Split(descriptorSeparators,
                StringSplitOptions.RemoveEmptyEntries);

            return new List<string>(modifiers);
        }

        /// <summary>
        /// Reads '[start,end]' character offsets, so '[10,40]' gives 10 and 40. Anything other than
        /// two numbers throws.
        /// </summary>
        protected NodeSpan GetNodeLocation(string locationDescription)
        {
            char[] descriptorSeparators = new char[] { '[', ',', ']' };

            string[] locations = locationDescription.Split(descriptorSeparators,
                StringSplitOptions.RemoveEmptyEntries);

            if (locations.Length != 2)
                throw new NotSupportedException();

            return new NodeSpan(int.Parse(locations[0]), int.Parse(locations[1]));
        }

        /// <summary>
        /// Reads '[line:column,line:column]', so '[1:0,3:4]' gives a start of 1,0 and an end of
        /// 3,4. The colon is also a separator, so exactly four numbers must remain.
        /// </summary>
        NodeLocationSpan GetNodeLocationSpan(string locationSpanDescription)
        {
            char[] descriptorSeparators = new char[] { '[', ':', ',', ']' };

            string[] locations = locationSpanDescription.Split(descriptorSeparators,
                StringSplitOptions.RemoveEmptyEntries);

            if (locations.Length != 4)
                throw new NotSupportedException();

            return new NodeLocationSpan(
                new Location(int.Parse(locations[0]), int.Parse(locations[1])),
                new Location(int.Parse(locations[2]), int.Parse(locations[3])));
        }
    }

    class MethodNodeTextDescriptor : NodeTextDescriptor
    {
        public string ReturnType;
        public List<FormalParameter> Parameters;

        public MethodNodeTextDescriptor(string[] fields) : base(fields)
        {
            ReturnType = GetReturnType(fields[5]);
            Parameters = GetParameters(fields[6]);
        }

        /// <summary>
        /// '[null]' means there is no return type. Any other value loses its outer brackets, so
        /// '[int]' gives 'int'.
        /// </summary>
        string GetReturnType(string returnTypeDescription)
        {
            if (returnTypeDescription == "[null]")
                return null;

            return returnTypeDescription.Substring(1, returnTypeDescription.Length - 2);
        }

        /// <summary>
        /// Strips the outer brackets, splits the entries on ';' and then splits each entry on ':'.
        /// '[a:b;c:d]' gives two parameters, each built with its second part first, and '[]' gives
        /// an empty list. An entry without a colon has only one part and throws at index 1.
        /// </summary>
        List<FormalParameter> GetParameters(string parametersDescription)
        {
            List<FormalParameter> formalParameters = new List<FormalParameter>();

            parametersDescription = parametersDescription.Substring(1,
                parametersDescription.Length - 2);

            if (parametersDescription == string.Empty)
                return formalParameters;

            char[] parameterSeparator = new char[] { ';' };
            char[] parameterTypeSeparator = new char[] { ':' };

            string[] parameters = parametersDescription.Split(parameterSeparator,
                  StringSplitOptions.RemoveEmptyEntries);

            foreach (string parameter in parameters)
            {
                string[] parameterFields = parameter.Split(parameterTypeSeparator,
                     StringSplitOptions.RemoveEmptyEntries);

                formalParameters.Add(new FormalParameter(parameterFields[1], parameterFields[0]));
            }

            return formalParameters;
        }
    }

    class FieldNodeTextDescriptor : NodeTextDescriptor
    {
        public string Type;

        public FieldNodeTextDescriptor(string[] fields) : base(fields)
        {
            string type = fields[5];
            // The sixth column is bracketed and the brackets are dropped, so '[int]' gives 'int'.
            Type = type.Substring(1, type.Length - 2);
        }
    }

    class ContainerNodeTextDescriptor : NodeTextDescriptor
    {
        /// <summary>
        /// EndLocation is the offset span of the closing text. ChildrenCount tells how many
        /// following subtrees belong to this container.
        /// </summary>
        public NodeSpan EndLocation;
        public int ChildrenCount;

        public ContainerNodeTextDescriptor(string[] fields) : base(fields)
        {
            EndLocation = GetNodeLocation(fields[5]);
            ChildrenCount = int.Parse(fields[6]);
        }

        /// <summary>
        /// Replaces the leaf type names, so a seven-column line that is not a method must be a
        /// file, class or interface.
        /// </summary>
        protected override JavaNodeTypes GetNodeType(string strType)
        {
            if (strType == "file")
                return JavaNodeTypes.File;

            if (strType == "interface")
                return JavaNodeTypes.Interface;

            if (strType == "class")
                return JavaNodeTypes.Class;

            throw new Exception("JavaDescriptor - Unsupported java node type");
        }
    }

    class FileContainerTextNodeDescriptor : ContainerNodeTextDescriptor
    {
        public bool HasErrors;

        public FileContainerTextNodeDescriptor(string[] fields) : base(fields)
        {
            // bool.Parse accepts 'True' or 'False' in any case; any other text throws.
            HasErrors = bool.Parse(fields[7]);
        }
    }
}
