/*
 * Works with any changeset id type T: it finds all common ancestors of two ids, a single common
 * ancestor, or a parent.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public interface ICommonAncestor<T>
    {
        List<T> GetCommonAncestors(
            T src,
            T dst);

        T GetCommonAncestor(
            T src,
            T dst);

        T GetParent(
            T src);
    }
}
