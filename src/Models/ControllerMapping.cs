/*
 * Asset and subsystem GUID strings for one controller, keyed by ControllerID.
 */
namespace OmniaWCMService.Models
{
    public class ControllerMapping
    {
        public string Uid { get; set; }
        public string SystemUid { get; set; }
    }
}
