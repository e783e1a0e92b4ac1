/*
 * Exposes a method message's name, its URI and a settable property dictionary.
 */
using System.Collections;

namespace System.Runtime.Remoting.Messaging
{
    public interface IMethodMessage
    {
        string MethodName { get; }
        string Uri { get; }

        IDictionary Properties { get; set; }
    }
}
