/*
 * Defines a command enumeration whose only member is GetCredentials.
 */
using System.ServiceModel;

namespace garriRix
{

    enum Commands
    {
        GetCredentials
    }
}
