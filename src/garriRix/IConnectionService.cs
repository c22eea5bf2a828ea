/*
 * Declares the duplex WCF contract for controlling a VPN connection. Clients call Connect,
 * Disconnect and the two status queries, and the three Subscribe operations pair with the
 * IConnectionEvents callbacks for connected, disconnected and failed states.
 */
using System.ServiceModel;
using CallaTro.Helpers;
using CallaTro.Models;

namespace garriRix
{
    [ServiceContract(CallbackContract = typeof(IConnectionEvents))]
    public interface IConnection
    {
        [OperationContract()]
        bool Connect(TigerServer server, int connectionType, OVPNConnectionProtocol ovpnProtocol, string openvpnpath, int mtu);

        [OperationContract()]
        void Disconnect();

        [OperationContract()]
        bool IsConnected();

        [OperationContract()]
        bool IsConnecting();

        [OperationContract()]
        void SubscribeConnectEvent();

        [OperationContract()]
        void SubscribeDisconnectEvent();


        [OperationContract()]
        void SubscribeConnectionFailedEvent();
    }


    public interface IConnectionEvents
    {
        /// <summary>
        /// These callbacks are one-way, so the service does not wait for a client reply.
        /// IsTerminating set to false keeps the session open after each callback.
        /// </summary>
        [OperationContract(IsOneWay = true, IsTerminating = false)]
        void ConnectedEvent();

        [OperationContract(IsOneWay = true, IsTerminating = false)]
        void DisconnectedEvent();

        [OperationContract(IsOneWay = true, IsTerminating = false)]
        void ConnectionFailed();
    }
}
