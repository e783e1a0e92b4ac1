/*
 * Maps a changed node's status to a short code for machine-readable output.
 */
namespace Codice.CM.Common.Tree
{
    public class NodeStatusMachineReadable
    {
        /// <summary>
        /// The private constructor keeps this static-only helper from being instantiated.
        /// </summary>
        private NodeStatusMachineReadable()
        {
        }

        public static string GetReadableStatus(ChangedNode chNode)
        {
            switch (chNode.Status)
            {
                case TreeNodeStatus.Added: return "AD";
                // Copied and Normal both map to CH, and both move halves map to MV; any other
                // status yields N/A.
                case TreeNodeStatus.Copied: return "CH";
                case TreeNodeStatus.Normal: return "CH";
                case TreeNodeStatus.Deleted: return "DE";
                case TreeNodeStatus.MovedSrc: return "MV";
                case TreeNodeStatus.MovedDst: return "MV";
                default: return "N/A";                
            }
        }
    }
}
