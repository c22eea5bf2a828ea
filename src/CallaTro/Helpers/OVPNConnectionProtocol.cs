/*
 * Lists the two transports an OpenVPN connection can use in IConnection.Connect.
 */
namespace CallaTro.Helpers
{
    public enum OVPNConnectionProtocol
    {
        UDP,
        TCP
    }
}
