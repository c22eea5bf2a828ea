/*
 * Names three tunnel kinds: PPTP, L2TP and OpenVPN.
 */
namespace CallaTro.Helpers
{
    enum ConnectionType
    {
        PPTP,
        L2TP,
        OPENVPN
    }
}
