/*
 * Holds one web socket session, its user id (default -1) and an emergency flag.
 */
using SuperWebSocket;

namespace OmniaWCMService
{
    class WS
    {
        public WebSocketSession Session { get; set; }
        public bool EmergencyEnabled { get; set; }

        public int UserID = -1;
    }
}
