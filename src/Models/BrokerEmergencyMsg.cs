using Braroro.Elvovia.TC.Libs.DataModels.Protobuf.UserInterface;

namespace OmniaWCMService.Models
{
    /// <summary>
    /// bClass 2 marks emergency notices forwarded from the broker to the web socket task.
    /// </summary>
    public class BrokerEmergencyMsg : OmniaMsgHeader
    {
        public BrokerEmergencyMsg()
        {
            bClass = 2;
        }
        public EmergencyNotificationUI EmergencyStatus { get; set; }
    }
}
