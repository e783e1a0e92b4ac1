/*
 * Defines a performance counter that can reset its values, print them, or return them as a
 * dictionary.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public interface IPerformanceCounter
    {
        void Clean();
        string Print();
        Dictionary<string, object> GetValues();
    }
}
