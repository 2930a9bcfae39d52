using Braroro.Elvovia.TC.Libs.DataModels.Protobuf.UserInterface;

namespace OmniaWCMService.Models
{
    /// <summary>
    /// bClass EMERGENCY marks emergency notices forwarded from the broker to the web socket task.
    /// </summary>
    public class BrokerEmergencyMsg : OmniaMsgHeader
    {
        public BrokerEmergencyMsg()
        {
            bClass = (byte)TYPE.EMERGENCY;
        }
        public EmergencyNotificationUI EmergencyStatus { get; set; }
    }
}
