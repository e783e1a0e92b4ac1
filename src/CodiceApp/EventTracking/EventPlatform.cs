/*
 * Names the operating system families that a tracked event can report.
 */
using System.Reflection;

namespace CodiceApp.EventTracking
{
    [Obfuscation(Exclude = true)]
    public enum EventPlatform
    {
        Windows,
        Mac,
        Linux
    }
}
