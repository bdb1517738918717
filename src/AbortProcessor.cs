/*
 * Decides how an abort request is answered by looking for the message it targets in two MSMQ
 * queues, in a fixed order. AbortRequestProcess first looks in the request queue for a message
 * whose Id equals the abort's CorrelationId and removes it if present. If that gives no outcome,
 * it checks the process queue for a message carrying the same CorrelationId and leaves it in
 * place. Otherwise it answers with an Error. CreateResponseMessage builds the response body for
 * each case, and WriteLogMessage records each outcome through Enterprise Library logging.
 */
using System;
using System.Messaging;

namespace MideVio.Neo.AbortRequestProcessor
{
    /// <summary>
    /// Abort message processor
    /// </summary>
    public class AbortProcessor
    {
        #region Properties

        /// <summary>
        /// Gelen isteğin kuyruk bilgileri 
        /// </summary>
        private string requestQueuePath = "";
        /// <summary>
        /// Abort edilmekte olan isteğin kuyruk bilgileri 
        /// </summary>
        private string processQueuePath = "";
        /// <summary>
        /// Cevapların kuyruk bilgileri 
        /// </summary>
        private string responseQueuePath = "";
        /// <summary>
        /// Abort message kuyruk bilgileri 
        /// </summary>
        private string abortQueuePath = "";

        /// <summary>
        /// When null, WriteLogMessage adds no LogFileName property, so entries lose the per-message
        /// file name.
        /// </summary>
        private string logFilePath = null;

        #endregion

        #region Constructor

        /// <summary>
        /// AbortProcessor nesnesi için gerekli kuyruk ve log path'lerini atar
        /// </summary>
        public AbortProcessor(string logFilePath)
        {
            //Paths
            abortQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("AbortQueuePath").Path;
            // The paths are read once per instance; the service creates a new AbortProcessor for
            // every abort message it receives, so configuration is read again each time.
            responseQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("ResponseQueuePath").Path;
            requestQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("RequestQueuePath").Path;
            processQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("ProcessQueuePath").Path;
            this.logFilePath = logFilePath;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Process Abort message.
        /// </summary>
        /// <param name="abortRequest">Abort message</param>
        /// <returns>Response message için oluşturulan mesaj nesnesi</returns>
        public Message AbortRequestProcess(Message abortRequest)
        {
            // Queue objects are locals, closed in the finally blocks whatever the outcome.
            MessageQueue requestMsgQueue = null, processMsgQueue = null;
            Message requestMsg = null, processMsg = null;
            QueueMessage.NeoResponseMessage responseMsg = null;

            //Abort Message gövdesi
            Neo.QueueMessage.NeoAbortInfoMessage abortMsgBody = (Neo.QueueMessage.NeoAbortInfoMessage)abortRequest.Body;

            // Each later stage runs only while this is still false, so the first stage that
            // decides the answer wins.
            bool hasOutcome = false;

            //Request kuyruğunda abort edilecek mesaj aranır.
            try
            {
                // Each lookup opens its own queue connection, which the finally block below
                // closes.
                requestMsgQueue = new MessageQueue(requestQueuePath);
                // Asks MSMQ to fill in CorrelationId on messages read through this queue object.
                requestMsgQueue.MessageReadPropertyFilter.CorrelationId = true;
                // PeekById matches the message Id, so the abort's CorrelationId must be the Id of
                // the original request. A 2-second timeout that expires raises a
                // MessageQueueException with IOTimeout, which the catch turns into "not found".
                requestMsg = requestMsgQueue.PeekById(abortRequest.CorrelationId, new System.TimeSpan(0, 0, 2));

                if (requestMsg != null)
                {
                    // Removal uses the same Id as the peek. If the message is gone by now this
                    // throws before hasOutcome is set, so the process queue is still checked.
                    requestMsgQueue.ReceiveById(abortRequest.CorrelationId);

                    //Cevap için hazırla
                    responseMsg = CreateResponseMessage(abortMsgBody, Neo.QueueMessage.ResponseType.AbortMessageFindReceived, 
                        SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_ReqMsgFindReceived);
                    // Set only after the removal and the response are both done, so a failure in
                    // either still leads to the next stages.
                    hasOutcome = true;

                    // The finally block calls Close again on this same queue object.
                    requestMsgQueue.Close();

                    // Logs the abort's own Id together with the Id of the request it targets.
                    WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_ReqMsgFindReceived, 
                        abortRequest.Id, abortRequest.CorrelationId, logFilePath, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);

                }
            }
            catch (Exception ex)
            {
                //Message not found
                if (ex is MessageQueueException && ((MessageQueueException)ex).MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                    hasOutcome = false;
            }
            finally
            {
                // Runs on success, on timeout and on any other failure, so no connection stays
                // open into the next stage.
                if (requestMsgQueue != null) requestMsgQueue.Close();
                requestMsgQueue = null;
                requestMsg = null;
            }

            // Reached with hasOutcome still false after any failure in the request lookup, timeouts and
            // other errors alike.
            if (!hasOutcome)
            {
                //Process kuyruğunda abort edilecek mesaj aranır.
                try
                {
                    processMsgQueue = new MessageQueue(processQueuePath);
                    processMsgQueue.MessageReadPropertyFilter.CorrelationId = true;
                    // Looks up by CorrelationId here, not Id: a process-queue message correlated
                    // to the same request means that request is already in progress.
                    processMsg = processMsgQueue.PeekByCorrelationId(abortRequest.CorrelationId, new System.TimeSpan(0, 0, 2));

                    if (!hasOutcome && processMsg != null)
                    {
                        //Cevap için hazırla
                        responseMsg = CreateResponseMessage(abortMsgBody, Neo.QueueMessage.ResponseType.AbortedMessageNotAborted, 
                            SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotAborted);
                        // The in-progress message is only peeked, never received, so the abort is
                        // answered with AbortedMessageNotAborted and the work continues.
                        hasOutcome = true;

                        processMsgQueue.Close();

                        // processMsg.CorrelationId equals the abort's CorrelationId, because that
                        // value was the lookup key.
                        WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotAborted, 
                            abortRequest.Id, processMsg.CorrelationId, logFilePath, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);
                    }
                }
                catch (Exception ex)
                {
                    //Message not found
                    if (ex is MessageQueueException && ((MessageQueueException)ex).MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                        hasOutcome = false;
                }
                finally
                {
                    if (processMsgQueue != null) processMsgQueue.Close();
                    processMsgQueue = null;
                    processMsg = null;
                }
            }

            // Reached when neither queue produced an outcome, including after errors other than
            // timeouts.
            if (!hasOutcome)
            {
                //Abort işlemi başarısız.

                WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotFound, 
                    abortRequest.Id, abortRequest.CorrelationId, logFilePath, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);

                //Cevap için hazırla
                responseMsg = CreateResponseMessage(abortMsgBody, Neo.QueueMessage.ResponseType.Error, 
                    SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotFound);
            }

            //Response Message'ı oluştur
            Message responseMQMessage = new Message(responseMsg);
            // Correlating the response to the abort's own Id lets the requester match the answer
            // to its abort; the service sets the same value again before sending.
            responseMQMessage.CorrelationId = abortRequest.Id;

            // The caller sends this message to the response queue.
            return responseMQMessage;
        }

        /// <summary>
        /// Abort message için gerekli response message'ı oluşturur
        /// </summary>
        /// <param name="abortMsg">Abort message nesne gövdesi</param>
        /// <param name="respType">Response mesaj tipi</param>
        /// <param name="description">Response message açıklama</param>
        /// <returns>Response message nesnesi</returns>
        public static MideVio.Neo.QueueMessage.NeoResponseMessage CreateResponseMessage(
            Neo.QueueMessage.NeoAbortInfoMessage abortMsg, Neo.QueueMessage.ResponseType respType, string description)
        {
            //Cevap için hazırla
            MideVio.Neo.QueueMessage.NeoResponseMessage responseMsg = new MideVio.Neo.QueueMessage.NeoResponseMessage();

            // The version is read from processor settings on every call.
            responseMsg.Version = SharedLibrary.ProcessorConfigurationView.GetProcessorSettings().VersionInfo;
            responseMsg.DataFile = new MideVio.Neo.QueueMessage.DataFileType();
            // An abort response carries no data or log file, so both names are empty strings
            // rather than null objects.
            responseMsg.DataFile.name = "";
            responseMsg.LogFile = new MideVio.Neo.QueueMessage.LogFileType();
            responseMsg.LogFile.name = "";
            responseMsg.RequestOwner = new MideVio.Neo.QueueMessage.RequestOwnerType();
            // Echoes the requester's owner fields; a null RequestOwner in the abort body throws a
            // NullReferenceException here.
            responseMsg.RequestOwner.locationName = abortMsg.RequestOwner.locationName;
            responseMsg.RequestOwner.locationNo = abortMsg.RequestOwner.locationNo;
            responseMsg.RequestOwner.name = abortMsg.RequestOwner.name;
            responseMsg.MessageInfo = new MideVio.Neo.QueueMessage.MessageInfoType();
            // Under XmlSerializer, the *Specified flags must be true or the matching value fields
            // are left out of the serialized message.
            responseMsg.MessageInfo.typeSpecified = true;
            responseMsg.MessageInfo.type = MideVio.Neo.QueueMessage.MessageType.RESPONSE;
            responseMsg.ResponseStatus = new Neo.QueueMessage.ResponseTypes();
            responseMsg.ResponseStatus.valueSpecified = true;
            responseMsg.ResponseStatus.value = respType;

            // The description is the same resource text that was logged for the chosen outcome.
            responseMsg.Description = new Neo.QueueMessage.DecsType();
            responseMsg.Description.text = description;

            return responseMsg;
        }

        /// <summary>
        /// Log alanına mesaj yazar
        /// </summary>
        public static void WriteLogMessage(string logMessage, string abortMsgId, string refMsgId, string logFilePath, Microsoft.Practices.EnterpriseLibrary.Logging.Severity severity)
        {
            // The "NeoAbortProcessorLog" category selects which configured listeners receive the
            // entry.
            Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry entry = new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry();
            entry.Title = "Abort Request Processor";
            entry.Message = logMessage;
            entry.Category = "NeoAbortProcessorLog";
            entry.Severity = severity;
            // Both ids are stored as extended properties, even when they are empty strings.
            entry.ExtendedProperties.Add("MessageId", abortMsgId);
            entry.ExtendedProperties.Add("RefMessageId", refMsgId);
            // A per-message file name is added only when a path exists and the id is not blank.
            // Backslashes become '#' so the id is not split into directories; for example, path
            // "logs/" and id "abc\17" give "logs/abc#17.log".
            if (logFilePath != null && abortMsgId != null && !abortMsgId.Trim().Equals(string.Empty))
                entry.ExtendedProperties.Add("LogFileName", logFilePath + abortMsgId.Replace("\\", "#") + ".log");
            // Logger.Write routes the entry by its category and severity.
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(entry);
        }

        #endregion
    }
}
