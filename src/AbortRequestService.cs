using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Messaging;

namespace MideVio.Neo.AbortRequestProcessor
{
    /// <summary>
    /// Abort Request Processor Service
    /// </summary>
    public class AbortRequestService : System.ServiceProcess.ServiceBase
    {
        #region Properties

        /// <summary>
        /// Mesajların loglanacağı windows event log kaynağı
        /// </summary>
        private const string eventSourceName = "NeoAbortRequestService";

        /// <summary>
        /// Config dosyasından timer interval okunamaz ise defaultTimerInterval kullanılacak
        /// </summary>
        private const double defaultTimerInterval = 15000;

        /// <summary>
        /// Servis status'u kontrolleri için
        /// </summary>
        private ServiceController serviceAbortController;

        /// <summary>
        /// Abort kuyruktaki mesajları almak için
        /// zaman aşımı kontrolü için
        /// </summary>
        private System.Timers.Timer timer;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Servisin durdurulması başlatıldıysa true 
        /// </summary>
        private bool stop = false;

        /// <summary>
        /// Mesajlar kuyruktan okunuyorsa true 
        /// </summary>
        private bool working = false;

        /// <summary>
        /// Servisin durdurulma saati
        /// </summary>
        private DateTime stopSignalTime;

        /// <summary>
        /// Abort message kuyruk bilgileri 
        /// </summary>
        private string abortQueuePath = "";
        /// <summary>
        /// Cevapların kuyruk bilgileri 
        /// </summary>
        private string responseQueuePath = "";

        /// <summary>
        /// Read in GetQueuePaths; stays null if that fails, which drops per-request log file names.
        /// </summary>
        private string LogFilePath = null;

        #endregion

        #region Constructor

        /// <summary>
        /// AbortRequestService nesnesinin default oluşturucusu
        /// </summary>
        public AbortRequestService()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Kuyruk bilgilerini, configuration dosyasından okur
        /// </summary>
        public void GetQueuePaths()
        {
            //Config file'dan response ve abort kuyruk bilgilerini oku
            responseQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("ResponseQueuePath").Path;
            abortQueuePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetMsmqData("AbortQueuePath").Path;
            //LogFilePath
            LogFilePath = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetProcessorSettings().LogFilePath;
        }

        /// <summary>
        /// The main entry point for the process
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new AbortRequestService() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // The name goes through the constructor: Mono's ServiceName setter closes the
            // controller, which is not implemented on Linux and throws.
            this.serviceAbortController = new System.ServiceProcess.ServiceController("NeoAbortRequestProcessor");
            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            // 
            // serviceAbortController
            // 
            // 
            // timer
            // 
            this.timer.Enabled = false;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            // 
            // AbortRequestService
            // 
            this.ServiceName = "NeoAbortRequestProcessor";
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// OnStart
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // The timer is enabled at the end only when both queue paths were read.
            bool hasQueuePaths = true;

            //İnfo
            WriteLogMessage(SharedLibrary.StringResources.NeoProcessors_Service_OnStart(this.ServiceName), string.Empty, string.Empty,
                Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, !this.AutoLog);

            //Config file'dan Timer interval için değer okumaya çalış
            try
            {
                // The interval is in milliseconds. If it cannot be read, the default 15000 ms, a
                // poll every 15 seconds, is used and a warning goes to the event log.
                timer.Interval = MideVio.Neo.SharedLibrary.ProcessorConfigurationView.GetTimerIntervalData("AbortProcessorTimerInterval").Interval;
            }
            catch (Exception ex)
            {
                //defaultTimerInterval
                timer.Interval = defaultTimerInterval;

                WriteLogMessage(SharedLibrary.StringResources.NeoProcessors_Service_InvalidConfigDataTimerInterval("AbortProcessorTimerInterval", defaultTimerInterval.ToString())
                    + " - " + ex.Message, string.Empty, string.Empty,
                    Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Warning, true);
            }

            try
            {
                GetQueuePaths();
            }
            catch (Exception ex)
            {
                //Response ve abort queue path'leri config dosyasından okunamadı
                hasQueuePaths = false;
                string errLogMsg = SharedLibrary.StringResources.NeoInfoRequestProcessor_ProcessController_MissingQueuePathConfigData + " "
                    + SharedLibrary.StringResources.NeoProcessors_Service_WillBeStopped(this.ServiceName) + " " + ex.Message;

                //Log'a hatayı yaz
                WriteLogMessage(errLogMsg, string.Empty, string.Empty, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Error, true);

                //Servisi durdur. Not waited for: the service manager stops no service before OnStart returns.
                serviceAbortController.Stop();
            }

            timer.Enabled = hasQueuePaths;

        }

        /// <summary>
        /// OnStop
        /// </summary>
        protected override void OnStop()
        {
            stop = true;
            // stop and stopSignalTime are set before the timer is disabled. A tick already queued
            // can still fire afterwards, and timer_Elapsed drops it when its signal time is later
            // than this.
            stopSignalTime = System.DateTime.Now;
            //Timer'ı durdur
            timer.Enabled = false;
            // The event log entry is written only when AutoLog is off, since ServiceBase writes
            // its own start and stop entries when it is on.
            WriteLogMessage(SharedLibrary.StringResources.NeoProcessors_Service_OnStop(this.ServiceName),
                string.Empty, string.Empty, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, !this.AutoLog);
        }

        /// <summary>
        /// Abort kuyruğu hazır mesaj içeriyor ise, mesajı al
        /// Cevabı gönder
        /// </summary>
        private void AbortMsgProcess()
        {
            string msgProcessErrMsg = null;

            // Set before the receive so an overlapping tick skips. Every path below resets it,
            // including both receive failures and the finally block.
            working = true;

            //Kuyruktan mesajı al
            MessageQueue abortMsgQueue = new MessageQueue(abortQueuePath);
            abortMsgQueue.MessageReadPropertyFilter.CorrelationId = true;
            Message abortRequest = null;

            //Abort kuyruğundan abort message al
            try
            {
                // The formatter must name NeoAbortInfoMessage or the body cast in AbortProcessor
                // fails.
                abortMsgQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(MideVio.Neo.QueueMessage.NeoAbortInfoMessage) });

                // Waits at most 2 seconds (0 days, 0 h, 0 min, 2 s). An empty queue ends in
                // IOTimeout, which is the normal idle case and is not logged.
                abortRequest = abortMsgQueue.Receive(new System.TimeSpan(0, 0, 0, 2));
                abortMsgQueue.Close();
            }
            catch (MessageQueueException MQException)
            {
                working = false;
                abortMsgQueue.Close();
                if (MQException.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                    WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_AbMsgReadError(abortQueuePath, MQException.ToString()), string.Empty, string.Empty, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Error, true);
            }
            catch (Exception ex)
            {
                working = false;
                abortMsgQueue.Close();
                WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_AbMsgReadError(abortQueuePath, ex.ToString()), string.Empty, string.Empty, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Error, true);
            }

            //Kuyruktan mesaj alındı
            if (abortRequest != null)
            {
                WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_AbProcessStarting, 
                    abortRequest.Id, abortRequest.CorrelationId, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, false);

                MessageQueue responseMessageQueue = null;
                // One abort message per tick: with the default 15000 ms interval the queue drains
                // at about four messages a minute.
                try
                {
                    //Abort process
                    Neo.AbortRequestProcessor.AbortProcessor abortProcessor = new Neo.AbortRequestProcessor.AbortProcessor(LogFilePath);

                    Message responseMessage = abortProcessor.AbortRequestProcess(abortRequest);

                    WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_AbProcessCompleted, 
                        abortRequest.Id, abortRequest.CorrelationId, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, false);

                    responseMessageQueue = new MessageQueue(responseQueuePath);
                    responseMessageQueue.MessageReadPropertyFilter.CorrelationId = true;

                    // The reply correlates to the abort message Id, the same value
                    // AbortRequestProcess already set.
                    responseMessage.CorrelationId = abortRequest.Id;
                    responseMessage.Label = "Response Message";
                    //Gönderilen cevabı kuyruğa yolla
                    responseMessageQueue.Send(responseMessage);
                    // The body is read back from the outgoing message; CreateResponseMessage
                    // always sets Description.text.
                    WriteLogMessage(SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_ResponseMsgSent(((Neo.QueueMessage.NeoResponseMessage)responseMessage.Body).Description.text, responseMessage.Id, responseMessage.CorrelationId),
                        abortRequest.Id, abortRequest.CorrelationId, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, false);

                    responseMessageQueue.Close();

                }
                catch (Exception ex)
                {
                    // Any failure while processing or sending is logged only. The abort message
                    // has already been received and is not put back.
                    msgProcessErrMsg = SharedLibrary.StringResources.NeoAbortRequestProcessor_AbortRequestProcessor_AbMsgProcessError(ex.ToString());
                    WriteLogMessage(msgProcessErrMsg, abortRequest.Id, abortRequest.CorrelationId, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Error, true);
                }
                finally
                {
                    if (responseMessageQueue != null) responseMessageQueue.Close();
                    abortMsgQueue.Close();
                    working = false;
                }
            }

        }

        /// <summary>
        /// Timer elapsed event handler
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (stop && System.DateTime.Compare(stopSignalTime, e.SignalTime) < 0)
                return;

            // System.Timers.Timer raises Elapsed on thread-pool threads, so a tick can arrive
            // while the previous one is still processing. The tick is skipped so two receives
            // never run at once.
            if (working)
                return;

            //Abort request işle
            AbortMsgProcess();

        }

        /// <summary>
        ///  Log alanına mesaj yazar
        /// </summary>
        private void WriteLogMessage(string logMessage, string abortMsgId, string refMsgId, Microsoft.Practices.EnterpriseLibrary.Logging.Severity severity, bool writeToEventLog)
        {
            // Event log entries are always typed Information whatever the severity; severity only
            // reaches the logging block. Blank Ids are left out of the event text.
            if (writeToEventLog)
                EventLog.WriteEntry(eventSourceName, string.Format("{0} {1} {2}", logMessage,
                    (abortMsgId == null || abortMsgId.Trim() == string.Empty) ? string.Empty : System.Environment.NewLine + "InfoMessageId:" + abortMsgId,
                    (refMsgId == null || refMsgId.Trim() == string.Empty) ? string.Empty : System.Environment.NewLine + "RefMessageId:" + refMsgId),
                    System.Diagnostics.EventLogEntryType.Information);


            // Always sent to the logging block, whether or not an event log entry was made.
            AbortProcessor.WriteLogMessage(logMessage, abortMsgId, refMsgId, LogFilePath, severity);
        }

        #endregion

    }
}
