/*
 * Holds one read-only log record: when it happened, its Logger event type and its text, all set
 * once by a constructor and exposed only through getters.
 */
using System;


namespace OmniaWCMService
{
    public class OmniaEvent
    {
        private DateTime _when;
        private Logger.EventType _type;
        private string _description;

        public DateTime When
        {
            get
            {
                return _when;
            }
        }

        public Logger.EventType Type
        {
            get
            {
                return _type;
            }
        }

        public String Description
        {
            get
            {
                return _description;
            }
        }

        public OmniaEvent(DateTime when, Logger.EventType type, String description)
        {
            _when = when;
            _type = type;
            _description = description;
        }

        /// <summary>
        /// Stamps the record with the local clock when it is built, so the time is when the event
        /// object is created, not when it is later read.
        /// </summary>
        public OmniaEvent(Logger.EventType type, String description)
            : this(DateTime.Now, type, description)
        {

        }
    }
}
