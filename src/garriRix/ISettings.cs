/*
 * Declares a duplex contract with one operation that passes a log path and a user info path; its
 * callback interface is empty.
 */
using System.ServiceModel;

namespace garriRix
{
    [ServiceContract(CallbackContract = typeof(ISettingsEvents))]
    public interface ISettings
    {
        [OperationContract]
        void InitPaths(string logPath, string userInfoPath);
    }

    public interface ISettingsEvents
    {
    }
}
