/*
 * Classifies tracked events; Unknown is zero, followed by Exception, Warning and Use.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public enum EventType : short
    {
        Unknown,
        Exception,
        Warning,
        Use
    }
}
