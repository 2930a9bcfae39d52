/*
 * Data for one work-order request. TaskMessaging copies AssetUid and eight other fields into a
 * CreateWorkorder command; AlarmTime and Contractor are not copied there.
 */
using System;

namespace OmniaWCMService
{
    public class WorkOrder
    {
        public string AssetUid { get; set; }
        public string AssetNumber { get; set; }
        public DateTime AlarmTime { get; set; }
        public string WorkType { get; set; }
        public int Priority { get; set; }
        public string Description { get; set; }
        public string ProblemCode { get; set; }
        public string FailureCode { get; set; }
        public int AlarmInstanceId { get; set; }
        public string SiteId { get; set; }
        public string Contractor { get; set; }
    }
}
