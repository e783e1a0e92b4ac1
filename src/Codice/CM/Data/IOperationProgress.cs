/*
 * Progress counter that is advanced by one or by an amount, set directly, or read back raw.
 */
namespace Codice.CM.Data
{
    public interface IOperationProgress
    {
        void Increment();

        void Increment(long amount);

        void SetProgress(long current);

        long GetCurrentRawValue();
    }
}
