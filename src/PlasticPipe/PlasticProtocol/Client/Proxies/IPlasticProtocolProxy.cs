/*
 * Gives access to the object that invokes protocol methods.
 */
namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public interface IPlasticProtocolProxy
    {
        IInvokeMethod GetInvokeMethod();
    }
}
