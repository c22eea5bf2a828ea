/*
 * Declares the duplex credentials contract: loading stored credentials, saving a supplied set and
 * returning it, and a subscribe call. The callback contract declares no operations.
 */
using System.ServiceModel;
using CallaTro.Helpers;

namespace garriRix
{
    [ServiceContract(CallbackContract = typeof(ICredentialsEvents))]
    public interface ICredentials
    {
        [OperationContract]
        Credentials GetCredentials();

        [OperationContract]
        Credentials SaveCredentials(Credentials cred);

        [OperationContract]
        void SubscribeTestEvent();
    }

    public interface ICredentialsEvents
    {
    }
}
