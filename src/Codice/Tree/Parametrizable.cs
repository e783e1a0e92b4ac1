/*
 * Exposes a list of parameter declarations that callers may edit in place.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public interface Parametrizable
    {
        List<ParameterDeclaration> Parameters { get; }
    }
}
