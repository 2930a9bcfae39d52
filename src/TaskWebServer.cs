/*
 * Serves an HTML status page that is built afresh for each request from the parent service's start
 * time, release and task list. OnStart reads WEB_PORT from the registry and starts an
 * HttpListener. Each OnRequest callback asks for the next request before answering the current
 * one, so answers can overlap on HttpListener's callback threads. OnStop closes the listener,
 * which makes the pending EndGetContext throw and ends that chain of callbacks.
 */
using System;
using System.Net;
using System.Text;

namespace OmniaWCMService
{
    /// <summary>
    /// Serves the status page on WEB_PORT: the service's lines, a table of the tasks and each
    /// task's events. Requests are served by HttpListener's callbacks, so Work never waits on them.
    /// </summary>
    public class TaskWebServer : OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// Listener of the status page; null while stopped.
        /// </summary>
        private HttpListener _listener;

        public TaskWebServer(OmniaWCMService ows)
            : base(ows)
        {
        }

        public override string TaskName
        {
            get
            {
                return "Web Server";
            }
        }

        /// <summary>
        /// Reads WEB_PORT and starts listening on it.
        /// </summary>
        protected override void OnStart()
        {
            // The registry value is turned into text and parsed, so a value that is not an integer
            // makes int.Parse throw and OnStart ends before any listener exists.
            int port = int.Parse(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "WEB_PORT").ToString());
            _listener = new HttpListener();
            // The "*" host takes requests for any host name on that port; on Windows such a prefix
            // usually needs administrator rights or a URL reservation, or Start throws.
            _listener.Prefixes.Add("http://*:" + port + "/");
            _listener.Start();
            // This first call starts the chain that OnRequest keeps going. Passing the listener as
            // state lets each callback reach the listener that took its request, even after OnStop
            // has set _listener to null.
            _listener.BeginGetContext(OnRequest, _listener);
            Info("Start listening to port: " + port);
        }

        protected override void OnStop()
        {
            if (_listener != null)
            {
                // Closing aborts the outstanding BeginGetContext; its callback then gets an
                // exception from EndGetContext and returns without asking for another request.
                _listener.Close();
                _listener = null;
            }
        }

        /// <summary>
        /// Answers one request and waits for the next: a GET of / gets the page, anything else 404.
        /// </summary>
        private void OnRequest(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // Asking for the next request here, before building the page, keeps the server
                // accepting while this answer is still being written.
                listener.BeginGetContext(OnRequest, listener);
            }
            catch (Exception)
            {
                // The listener was closed by OnStop.
                return;
            }

            try
            {
                // AbsolutePath leaves out the query, so "/?x=1" still gets the page, while
                // "/index.html" or a POST to "/" gets 404.
                if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/")
                {
                    byte[] page = Encoding.UTF8.GetBytes(StatusPage());
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = page.Length;
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Close sends the response; for a 404 that is the status with an empty body.
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // The next request was already asked for, so a failed answer is only logged and
                // later requests are still served.
                Warning("unable to answer " + context.Request.Url + ", ex: " + ex.Message);
            }
        }

        /// <summary>
        /// The status page as HTML.
        /// </summary>
        private string StatusPage()
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(_father.ServiceName)).Append("</title></head><body>");
            html.Append("<h1>").Append(Encode(_father.ServiceName)).Append("</h1>");
            html.Append("<p>Last start: ").Append(_father.LastStartTime.HasValue ? _father.LastStartTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-").Append("<br>");
            html.Append("Release: ").Append(Encode(ServiceInfo.GetReleaseVersion())).Append(" of ").Append(Encode(ServiceInfo.GetReleaseDate())).Append("</p>");

            // A null TaskList gives a table with only its header row, and both loops skip null
            // entries.
            OmniaWCMServiceCoreTask[] tasks = _father.TaskList ?? new OmniaWCMServiceCoreTask[0];
            html.Append("<table border=\"1\"><tr><th>Task</th><th>Status</th><th>Connections</th><th>Additional info</th><th>Mail unread</th><th>Mail received</th><th>Info</th><th>Warning</th><th>Error</th><th>Fatal</th></tr>");
            foreach (OmniaWCMServiceCoreTask task in tasks)
            {
                if (task == null)
                    continue;
                // The text fields are HTML-encoded, while Status and the counters are appended
                // through their ToString.
                html.Append("<tr><td>").Append(Encode(task.TaskName))
                    .Append("</td><td>").Append(task.Status)
                    .Append("</td><td>").Append(Encode(task.ConnectionsInfo))
                    .Append("</td><td>").Append(Encode(task.AdditionalInfo))
                    .Append("</td><td>").Append(task.MailUnread)
                    .Append("</td><td>").Append(task.MailReceived)
                    .Append("</td><td>").Append(task.InfoCounter)
                    .Append("</td><td>").Append(task.WarningCounter)
                    .Append("</td><td>").Append(task.ErrorCounter)
                    .Append("</td><td>").Append(task.FatalCounter)
                    .Append("</td></tr>");
            }
            html.Append("</table>");

            foreach (OmniaWCMServiceCoreTask task in tasks)
            {
                if (task == null)
                    continue;
                html.Append("<h2>").Append(Encode(task.TaskName)).Append("</h2><table border=\"1\"><tr><th>Time</th><th>Type</th><th>Event</th></tr>");
                // Encode turns "</BR>" into "&lt;/BR&gt;", and the Replace restores only that
                // exact, case-sensitive sequence. For example, "a</BR><b>" shows "a", a line break
                // and then a literal "<b>", while "</br>" stays as visible text.
                foreach (OmniaEvent e in task.Events)
                {
                    // Line breaks already stand as </BR> in the event's text.
                    html.Append("<tr><td>").Append(e.When.ToString("yyyy-MM-dd HH:mm:ss"))
                        .Append("</td><td>").Append(e.Type)
                        .Append("</td><td>").Append(Encode(e.Description).Replace("&lt;/BR&gt;", "</BR>"))
                        .Append("</td></tr>");
                }
                html.Append("</table>");
            }
            html.Append("</body></html>");
            return html.ToString();
        }

        private static string Encode(string text)
        {
            // WebUtility.HtmlEncode returns null for null input, and StringBuilder.Append then
            // adds nothing, so a null text leaves an empty cell.
            return WebUtility.HtmlEncode(text);
        }
    }
}
