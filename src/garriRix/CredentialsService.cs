/*
 * Implements the credentials contract by handing the work to Credentials objects. GetCredentials
 * builds a new instance and has it load itself. SaveCredentials has the caller's instance store
 * itself and then returns that same instance.
 */
using System;
using System.Net;
using CallaTro.Helpers;

namespace garriRix
{
    class CredentialsService : ICredentials
    {
        static Action crdFinishedEvent = () => { };
        public Credentials GetCredentials()
        {
            var cred = new Credentials();
            cred.GetCredentials();
            return cred;
        }


        public Credentials SaveCredentials(Credentials cred)
        {
            cred.SaveCredentials();
            return cred;
        }

        public void SubscribeTestEvent()
        {
            // OperationContext.Current is set only while a service call is running, so this must
            // run inside that call.
            var connection = System.ServiceModel.OperationContext.Current.GetCallbackChannel<ICredentialsEvents>();
        }
    }
}
