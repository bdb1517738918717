/*
 * Builds the fixed texts that the processors write to their logs and into response descriptions.
 * Texts that take values are methods that fill the placeholders with string.Format. Fixed texts
 * are read-only properties. The tests build the same strings to check the event log and the reply
 * descriptions, so any change in wording here also changes what they expect.
 */
namespace MideVio.Neo.SharedLibrary
{
    /// <summary>
    /// Texts of the processor's log and response messages
    /// </summary>
    public class StringResources
    {
        public static string NeoProcessors_Service_OnStart(string serviceName)
        {
            return string.Format("Service {0} is starting.", serviceName);
        }

        public static string NeoProcessors_Service_OnStop(string serviceName)
        {
            return string.Format("Service {0} is stopping.", serviceName);
        }

        /// <summary>
        /// The default arrives as text. With "AbortProcessorTimerInterval" and "15000", this gives
        /// "The timer interval setting AbortProcessorTimerInterval could not be read; the default
        /// of 15000 ms is used." The tests look for an event log entry that starts with it.
        /// </summary>
        public static string NeoProcessors_Service_InvalidConfigDataTimerInterval(string settingName, string defaultInterval)
        {
            return string.Format("The timer interval setting {0} could not be read; the default of {1} ms is used.", settingName, defaultInterval);
        }

        public static string NeoProcessors_Service_WillBeStopped(string serviceName)
        {
            return string.Format("Service {0} will be stopped.", serviceName);
        }

        /// <summary>
        /// The tests expect this in the event log when the AbortQueuePath setting is missing from
        /// the configuration file.
        /// </summary>
        public static string NeoInfoRequestProcessor_ProcessController_MissingQueuePathConfigData
        {
            get { return "The queue paths could not be read from the configuration file."; }
        }

        public static string NeoAbortRequestProcessor_AbortRequestProcessor_AbMsgReadError(string queuePath, string error)
        {
            return string.Format("The abort message could not be read from queue {0}. Error: {1}", queuePath, error);
        }

        public static string NeoAbortRequestProcessor_AbortRequestProcessor_AbProcessStarting
        {
            get { return "Abort message received; processing starts."; }
        }

        public static string NeoAbortRequestProcessor_AbortRequestProcessor_AbProcessCompleted
        {
            get { return "Abort message processed."; }
        }

        /// <summary>
        /// For example, ("found", "a\1", "b\2") gives "Response message sent: found (Id: a\1,
        /// CorrelationId: b\2)".
        /// </summary>
        public static string NeoAbortRequestProcessor_AbortRequestProcessor_ResponseMsgSent(string description, string responseMsgId, string correlationId)
        {
            return string.Format("Response message sent: {0} (Id: {1}, CorrelationId: {2})", description, responseMsgId, correlationId);
        }

        public static string NeoAbortRequestProcessor_AbortRequestProcessor_AbMsgProcessError(string error)
        {
            return string.Format("The abort message could not be processed. Error: {0}", error);
        }

        /// <summary>
        /// This text goes with the AbortMessageFindReceived status.
        /// </summary>
        public static string NeoAbortRequestProcessor_AbortProcessor_ReqMsgFindReceived
        {
            get { return "The request was found in the request queue and removed."; }
        }

        /// <summary>
        /// This text goes with the AbortedMessageNotAborted status.
        /// </summary>
        public static string NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotAborted
        {
            get { return "The request is already being processed and was not aborted."; }
        }

        /// <summary>
        /// The tests expect this exact text in Description.text of an Error response.
        /// </summary>
        public static string NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotFound
        {
            get { return "The request to abort was not found in the request or process queue."; }
        }
    }
}
