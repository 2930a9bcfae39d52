/*
 * Inbox messages whose bClass values, 4 and 5, select a cycle command or a work-order command in
 * TaskMessaging.Work.
 */
namespace OmniaWCMService.Models
{
    public class ClientWorkOrderCommand : OmniaMsgHeader
    {
        public ClientWorkOrderCommand()
        {
            bClass = 5;
        }
        public WorkOrder Data;
    }
    public class ClientSgdCommand : OmniaMsgHeader
    {
        public ClientSgdCommand()
        {
            bClass = 4;
        }
        public bool IsRequestActive;
    }
}
