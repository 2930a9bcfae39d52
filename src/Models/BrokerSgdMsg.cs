using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;


namespace OmniaWCMService.Models
{
    /// <summary>
    /// bClass 3 marks signal-group status forwarded from the broker to the web clients.
    /// </summary>
    public class BrokerSgdMsg : OmniaMsgHeader
    {
        public BrokerSgdMsg()
        {
            bClass = 3;
        }
        public MeasurementCollection Data { get; set; }
    }
}
