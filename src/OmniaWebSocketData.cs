/*
 * Mutable holder for one web socket message: an id, header and body text, and a log text, all
 * starting with non-null defaults.
 */
using System;

namespace OmniaWCMService
{
    public class OmniaWebSocketData
    {
        public int MessageId = 1;
        public string Header = String.Empty;
        public string Body = String.Empty;
        public string LogMsg = "Empty Message";
    }
}
