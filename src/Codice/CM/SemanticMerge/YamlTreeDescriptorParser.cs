/*
 * Converts the YAML descriptor text written by an external parser into a FileDescriptor tree.
 * ParseDescriptor loads the text, takes the first document and walks it from the root mapping down
 * through GetFileDescriptor, GetChildrenList and the container and node readers. These readers
 * share small helpers for scalars, spans and locations. Keys are looked up with scalar nodes built
 * once in the constructor and cached per Key value. A single instance is shared through Get, and
 * any failure while mapping the document surfaces as ExternalParserException.
 */
using System;
using System.IO;
using System.Collections.Generic;

using YamlDotNet.RepresentationModel;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class YamlTreeDescriptorParser
    {
        /// <summary>
        /// One member per descriptor key; each member needs a matching entry in InitNodeKeyCache,
        /// or GetKey throws.
        /// </summary>
        enum Key
        {
            Children,
            End,
            FooterSpan,
            HeaderSpan,
            Location,
            LocationSpan,
            Message,
            Name,
            ParsingErrorsDetected,
            ParsingError,
            Span,
            Start,
            Type
        }

        public static YamlTreeDescriptorParser Get()
        {
            // The lock makes lazy creation happen once even when several threads call together;
            // later calls still take the lock but return the same instance.
            lock (mLock)
            {
                if (mInstance == null)
                {
                    mInstance = new YamlTreeDescriptorParser();
                }

                return mInstance;
            }
        }

        public FileDescriptor ParseDescriptor(string descriptor)
        {
            // Load runs before the try, so a YAML syntax error surfaces as the library's own
            // exception, not as ExternalParserException.
            YamlStream stream = new YamlStream();
            using (TextReader reader = new StringReader(descriptor))
            {
                stream.Load(reader);
            }

            try
            {
                // Only the first document is used; any further documents are ignored.
                return GetFileDescriptor(stream.Documents[0]);
            }

            catch (Exception e)
            {
                // Details go only to the debug log; callers see just the generic
                // invalid-descriptor message.
                mLog.DebugFormat(
                    "Error parsing the descriptor file: {0}",
                    e.Message);

                mLog.DebugFormat(
                    "Stack trace: {0}",
                    e.StackTrace);

                throw new ExternalParserException(INVALID_DESCRIPTOR_ERROR);
            }
        }

        /// <summary>
        ///
        /// file-descriptor::= {
        ///   type:                   { string }
        ///   name:                   { string }
        ///   locationSpan:           { start, end }
        ///   footerSpan:             { ⟨ number, number ⟩ }
        ///   parsingErrorsDetected:  { bool }
        ///   children:               { ⟨ container-descriptor | node-descriptor ⟩* }
        ///   parsingError:           { ⟨ parsingError* ⟩ }
        /// }
        /// </summary>
        FileDescriptor GetFileDescriptor(YamlDocument document)
        {
            // Type, name, footerSpan and parsingErrorsDetected must be present, or the indexer
            // throws and the caller reports an invalid descriptor; locationSpan, children and
            // parsingError are optional and become null when absent.
            YamlMappingNode root = document.RootNode as YamlMappingNode;
            YamlNode fileTypeNode = root.Children[GetKey(Key.Type)];
            YamlNode fileNameNode = root.Children[GetKey(Key.Name)];
            YamlNode footerSpanNode = root.Children[GetKey(Key.FooterSpan)];
            YamlNode parsingErrorsNode = root.Children[GetKey(Key.ParsingErrorsDetected)];
            bool hasLocationSpan = root.Children.ContainsKey(GetKey(Key.LocationSpan));
            YamlNode locationSpanNode = hasLocationSpan ? root.Children[GetKey(Key.LocationSpan)] : null;
            bool hasChildren = root.Children.ContainsKey(GetKey(Key.Children));
            YamlNode childrenNode = hasChildren ? root.Children[GetKey(Key.Children)] : null;
            bool hasParsingError = root.Children.ContainsKey(GetKey(Key.ParsingError));
            YamlNode parsingErrorNode = hasParsingError ? root.Children[GetKey(Key.ParsingError)] : null;

            // A value of the wrong YAML shape becomes null through the as casts, and the location,
            // children and error readers then return null.
            return new FileDescriptor(
                GetStr(fileTypeNode),
                GetStr(fileNameNode),
                GetNodeLocationSpan(locationSpanNode as YamlMappingNode),
                GetNodeSpan(footerSpanNode as YamlSequenceNode),
                GetBool(parsingErrorsNode),
                GetChildrenList(childrenNode as YamlSequenceNode),
                GetParsingErrorList(parsingErrorNode as YamlSequenceNode));
        }

        /// <summary>
        ///
        /// container-descriptor::= {
        ///   type:          { string }
        ///   name:          { string }
        ///   headerSpan:    { ⟨number, number⟩ }
        ///   footerSpan:    { ⟨number, number⟩ } 
        ///   children:      { ⟨ container-descriptor | node-descriptor ⟩* }
        /// }
        /// 
        /// </summary>
        ContainerNodeDescriptor GetContainerNodeDescriptor(YamlMappingNode node)
        {
            // Unlike a plain node, a container needs both headerSpan and footerSpan, and its
            // children recurse through GetChildrenList, so containers can nest to any depth.
            YamlNode typeNode = node.Children[GetKey(Key.Type)];
            YamlNode nameNode = node.Children[GetKey(Key.Name)];
            YamlNode headerSpanNode = node.Children[GetKey(Key.HeaderSpan)];
            YamlNode footerSpanNode = node.Children[GetKey(Key.FooterSpan)];
            bool hasLocationSpan = node.Children.ContainsKey(GetKey(Key.LocationSpan));
            YamlNode locationSpanNode = hasLocationSpan ? node.Children[GetKey(Key.LocationSpan)] : null;
            bool hasChildren = node.Children.ContainsKey(GetKey(Key.Children));
            YamlNode childrenNode = hasChildren ? node.Children[GetKey(Key.Children)] : null;

            return new ContainerNodeDescriptor(
                GetStr(typeNode),
                GetStr(nameNode),
                GetNodeLocationSpan(locationSpanNode as YamlMappingNode),
                GetNodeSpan(headerSpanNode as YamlSequenceNode),
                GetNodeSpan(footerSpanNode as YamlSequenceNode),
                GetChildrenList(childrenNode as YamlSequenceNode));
        }

        /// <summary>
        /// 
        /// node-descriptor::= {
        ///   type:     { string }
        ///   name:     { string }
        ///   span:     { ⟨ number, number ⟩ }
        /// }
        /// 
        /// </summary>
        NodeDescriptor GetNodeDescriptor(YamlMappingNode node)
        {
            // Type, name and span are required here; locationSpan is optional.
            YamlNode typeNode = node.Children[GetKey(Key.Type)];
            YamlNode nameNode = node.Children[GetKey(Key.Name)];
            YamlNode spanNode = node.Children[GetKey(Key.Span)];
            bool hasLocationSpan = node.Children.ContainsKey(GetKey(Key.LocationSpan));
            YamlNode locationSpanNode = hasLocationSpan ? node.Children[GetKey(Key.LocationSpan)] : null;

            return new NodeDescriptor(
                GetStr(typeNode),
                GetStr(nameNode),
                GetNodeLocationSpan(locationSpanNode as YamlMappingNode),
                GetNodeSpan(spanNode as YamlSequenceNode));
        }

        bool GetBool(YamlNode node)
        {
            // Accepts true or false in any letter case; other text throws a FormatException, which
            // ParseDescriptor reports as an invalid descriptor.
            return Convert.ToBoolean(GetStr(node));
        }

        int GetInt(YamlNode node)
        {
            // Text that is not a 32-bit integer throws, and ParseDescriptor likewise reports that
            // as an invalid descriptor.
            return Convert.ToInt32(GetStr(node));
        }

        static string GetStr(YamlNode node)
        {
            // Relies on the node's ToString for its text; every scalar read in this class goes
            // through here.
            return node.ToString();
        }

        NodeSpan GetNodeSpan(YamlSequenceNode node)
        {
            // Only the first two entries are read: [10, 25] gives a span from 10 to 25, extra
            // entries are ignored, and fewer than two give null.
            if (node.Children.Count < 2)
                return null;

            YamlNode startNode = node.Children[0];
            YamlNode endNode = node.Children[1];

            return new NodeSpan(GetInt(startNode), GetInt(endNode));
        }

        Location GetLocation(YamlSequenceNode node)
        {
            if (node.Children.Count < 2)
                return null;

            YamlNode lineNode = node.Children[0];
            YamlNode colNode = node.Children[1];

            return new Location(GetInt(lineNode), GetInt(colNode));
        }

        NodeLocationSpan GetNodeLocationSpan(YamlMappingNode node)
        {
            // Null means the key was absent or not a mapping; when the mapping is present, start
            // and end are both required.
            if (node == null)
                return null;

            YamlNode startNode = node.Children[GetKey(Key.Start)];
            YamlNode endNode = node.Children[GetKey(Key.End)];

            return new NodeLocationSpan(
                GetLocation(startNode as YamlSequenceNode),
                GetLocation(endNode as YamlSequenceNode));
        }

        /// <summary>
        /// 
        /// children::= ⟨ container-descriptor | node-descriptor ⟩*
        /// 
        /// </summary>
        List<NodeDescriptor> GetChildrenList(YamlSequenceNode node)
        {
            if (node == null)
                return null;

            // Missing children give null while a present but empty sequence gives an empty list,
            // so callers can tell the two apart.
            List<NodeDescriptor> childrenList = new List<NodeDescriptor>();

            foreach(YamlNode child in node)
            {
                // Each child must be a mapping; any other node throws InvalidCastException, which
                // is reported as an invalid descriptor.
                YamlMappingNode childNode = (YamlMappingNode)child;
                // A container is stored in the same NodeDescriptor list as a plain node, so both
                // kinds keep their document order.
                NodeDescriptor childNodeDescriptor = IsContainerNode(childNode)
                    ? GetContainerNodeDescriptor(childNode)
                    : GetNodeDescriptor(childNode);

                childrenList.Add(childNodeDescriptor);
            }

            return childrenList;
        }

        bool IsContainerNode(YamlMappingNode node)
        {
            // The presence of headerSpan alone marks a container, even when it has no children
            // key.
            return node.Children.ContainsKey(GetKey(Key.HeaderSpan));
        }

        List<ParsingError> GetParsingErrorList(YamlSequenceNode node)
        {
            if (node == null)
                return null;

            List<ParsingError> parsingErrorList = new List<ParsingError>();

            foreach(YamlNode parsingError in node)
            {
                YamlMappingNode parsingErrorNode = (YamlMappingNode)parsingError;
                parsingErrorList.Add(GetParsingError(parsingErrorNode));
            }

            return parsingErrorList;
        }

        ParsingError GetParsingError(YamlMappingNode node)
        {
            // Each parsing error needs both a location and a message.
            YamlNode locationNode = node.Children[GetKey(Key.Location)];
            YamlNode messageNode = node.Children[GetKey(Key.Message)];

            return new ParsingError(
                GetLocation(locationNode as YamlSequenceNode), 
                GetStr(messageNode));
        }

        YamlScalarNode GetKey(Key key)
        {
            // Throws KeyNotFoundException for a Key that has no cached entry.
            return mNodeKeyCache[key];
        }

        void InitNodeKeyCache()
        {
            // Called once from the constructor, since a second call would throw on duplicate keys;
            // these strings must match the descriptor keys exactly, including letter case.
            mNodeKeyCache.Add(Key.Children, GetNodeKey("children"));
            mNodeKeyCache.Add(Key.End, GetNodeKey("end"));
            mNodeKeyCache.Add(Key.FooterSpan, GetNodeKey("footerSpan"));
            mNodeKeyCache.Add(Key.HeaderSpan, GetNodeKey("headerSpan"));
            mNodeKeyCache.Add(Key.Location, GetNodeKey("location"));
            mNodeKeyCache.Add(Key.LocationSpan, GetNodeKey("locationSpan"));
            mNodeKeyCache.Add(Key.Message, GetNodeKey("message"));
            mNodeKeyCache.Add(Key.Name, GetNodeKey("name"));
            mNodeKeyCache.Add(Key.ParsingErrorsDetected, GetNodeKey("parsingErrorsDetected"));
            mNodeKeyCache.Add(Key.ParsingError, GetNodeKey("parsingError"));
            mNodeKeyCache.Add(Key.Span, GetNodeKey("span"));
            mNodeKeyCache.Add(Key.Start, GetNodeKey("start"));
            mNodeKeyCache.Add(Key.Type, GetNodeKey("type"));
        }

        YamlScalarNode GetNodeKey(string keyStr)
        {
            // Key nodes are created once here and reused for every lookup in each mapping's
            // Children.
            return new YamlScalarNode(keyStr);
        }

        YamlTreeDescriptorParser()
        {
            mNodeKeyCache = new Dictionary<Key, YamlScalarNode>();
            InitNodeKeyCache();
        }

        /// <summary>
        /// Filled once by the constructor and only read afterwards.
        /// </summary>
        Dictionary<Key, YamlScalarNode> mNodeKeyCache;

        static YamlTreeDescriptorParser mInstance;

        const string INVALID_DESCRIPTOR_ERROR = "Invalid descriptor.";

        /// <summary>
        /// Guards creation of mInstance in Get.
        /// </summary>
        static object mLock = new object();
        static ILog mLog = LogManager.GetLogger("ExternalParser");
    }
}
