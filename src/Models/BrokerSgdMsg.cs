using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;


namespace OmniaWCMService.Models
{
    /// <summary>
    /// bClass SGDCLIENT marks signal-group status forwarded from the broker to the web clients.
    /// </summary>
    public class BrokerSgdMsg : OmniaMsgHeader
    {
        public BrokerSgdMsg()
        {
            bClass = (byte)TYPE.SGDCLIENT;
        }
        public MeasurementCollection Data { get; set; }
    }
}
