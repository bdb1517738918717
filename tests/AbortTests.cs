/*
 * Runs xUnit integration tests of the abort processor over the System.Messaging queues named in
 * App.config. All tests share these four queues, so the tests run one at a time and each starts
 * from purged queues. Some tests run the whole service through Start and StopPolling and wait for
 * its reply on the response queue. Others take the abort off the queue themselves and hand it
 * straight to AbortProcessor. To test a missing setting, the service runs in its own application
 * domain with an edited copy of the configuration file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using System.Xml.Linq;
using MideVio.Neo.QueueMessage;
using MideVio.Neo.SharedLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MideVio.Neo.AbortRequestProcessor.Tests
{
    /// <summary>
    /// The service as mono-service runs it: OnStart, then OnStop.
    /// </summary>
    public class TestService : AbortRequestService
    {
        /// <summary>
        /// Wraps the service's start and stop hooks so the tests can call them. The empty array
        /// means no start arguments.
        /// </summary>
        public void Start() { OnStart(new string[0]); }
        public void StopPolling() { OnStop(); }
    }

    /// <summary>
    /// Runs against the local RabbitMQ through System.Messaging, on the queues of App.config.
    /// </summary>
    public class AbortTests
    {
        /// <summary>
        /// Each test starts from empty queues.
        /// </summary>
        public AbortTests()
        {
            // The response queue must be empty too, so that ReceiveReply gets this test's reply
            // and not a leftover.
            foreach (string key in new[] { "AbortQueuePath", "ResponseQueuePath", "RequestQueuePath", "ProcessQueuePath" })
            {
                // Sending declares the queue on RabbitMQ, which purging needs.
                MessageQueue queue = Queue(key);
                queue.Send("declare");
                // This also purges the "declare" message, so no processor ever reads it.
                queue.Purge();
            }
        }

        private static MessageQueue Queue(string key)
        {
            MessageQueue queue = new MessageQueue(ConfigurationManager.AppSettings[key]);
            // The tests compare reply.CorrelationId, and a running request is tied to its request
            // only by CorrelationId, so that property has to be read.
            queue.MessageReadPropertyFilter.CorrelationId = true;
            return queue;
        }

        /// <summary>
        /// Returns the sent message because System.Messaging fills in its Id on Send, and the tests
        /// use that Id later.
        /// </summary>
        private static Message Send(string key, object body, string correlationId)
        {
            Message message = new Message(body);
            if (correlationId != null)
                message.CorrelationId = correlationId;
            Queue(key).Send(message);
            return message;
        }

        /// <summary>
        /// The target Id becomes the abort's CorrelationId, which names the request to abort.
        /// </summary>
        private static Message SendAbort(string targetId)
        {
            RequestOwnerType owner = new RequestOwnerType { name = "owner", locationName = "branch", locationNo = "7" };
            return Send("AbortQueuePath", new NeoAbortInfoMessage { RequestOwner = owner }, targetId);
        }

        /// <summary>
        /// The Id of a request that was queued and then taken, so that it is in no queue.
        /// </summary>
        private static string TakenRequestId()
        {
            // The Id is a real one issued by the queue, yet no queue holds the request by the time
            // of the abort.
            Message request = Send("RequestQueuePath", "request", null);
            Queue("RequestQueuePath").ReceiveById(request.Id);
            return request.Id;
        }

        private static Message ReceiveReply()
        {
            MessageQueue responses = Queue("ResponseQueuePath");
            // Receive throws once 30 s pass without a reply, so the test fails instead of hanging.
            responses.Formatter = new XmlMessageFormatter(new[] { typeof(NeoResponseMessage) });
            return responses.Receive(TimeSpan.FromSeconds(30));
        }

        private static NeoResponseMessage Process(Message abort)
        {
            MessageQueue abortQueue = Queue("AbortQueuePath");
            abortQueue.Formatter = new XmlMessageFormatter(new[] { typeof(NeoAbortInfoMessage) });
            // Takes exactly this abort off the queue, as the service would, so that no polling
            // sees it again.
            Message received = abortQueue.ReceiveById(abort.Id);
            Message reply = new AbortProcessor(null).AbortRequestProcess(received);
            Assert.Equal(abort.Id, reply.CorrelationId);
            return (NeoResponseMessage)reply.Body;
        }

        private static bool InQueue(string key, string id)
        {
            // PeekById throws, rather than returning null, for an Id that is not there, so both
            // exception types mean "not in the queue".
            try { return Queue(key).PeekById(id, TimeSpan.FromSeconds(1)) != null; }
            catch (InvalidOperationException) { return false; }
            catch (MessageQueueException) { return false; }
        }

        /// <summary>
        /// Runs the service in an application domain of its own, whose App.config lacks the setting,
        /// and with an event log of its own.
        /// </summary>
        private static void RunWithout(string key, Action<TestService> run)
        {
            // Setting the environment variable affects the whole process, so the new domain and
            // AssertInEventLog use the same fresh event log folder. Entries from earlier runs
            // therefore cannot satisfy the assertion.
            string eventLogFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Single throws if the key is missing or appears twice, so a change to App.config
            // fails the test here.
            config.Descendants("add").Single(setting => (string)setting.Attribute("key") == key).Remove();
            string file = Path.GetTempFileName();
            config.Save(file);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file };
            // ConfigurationManager reads the configuration file of the current domain, so a new
            // domain is needed for it to read the edited copy.
            AppDomain domain = AppDomain.CreateDomain(key, null, setup);
            // The instance is created inside the new domain, so Start reads the edited settings.
            // The finally block unloads the domain even when run fails.
            try { run((TestService)domain.CreateInstanceAndUnwrap(typeof(TestService).Assembly.FullName, typeof(TestService).FullName)); }
            finally { AppDomain.Unload(domain); }
        }

        private static void AssertInEventLog(string messageStart)
        {
            // StartsWith allows the entry to carry more text after the expected one.
            Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(), entry => entry.Message.StartsWith(messageStart));
        }

        [Fact]
        public void Missing_timer_interval_falls_back_to_the_default_with_a_warning_in_the_event_log()
        {
            // Without the interval the service must still start and stop without throwing.
            RunWithout("AbortProcessorTimerInterval", service => { service.Start(); service.StopPolling(); });

            AssertInEventLog(StringResources.NeoProcessors_Service_InvalidConfigDataTimerInterval("AbortProcessorTimerInterval", "15000"));
        }

        [Fact]
        public void Missing_queue_path_is_logged_and_takes_the_stop_branch()
        {
            // The branch stops the service through its ServiceController, which throws when the
            // service is not installed (Windows) or not implemented (Mono).
            RunWithout("AbortQueuePath", service => Assert.ThrowsAny<Exception>(() => service.Start()));

            AssertInEventLog(StringResources.NeoInfoRequestProcessor_ProcessController_MissingQueuePathConfigData);
        }

        [Fact]
        public void Service_answers_an_abort_message_until_it_is_stopped()
        {
            TestService service = new TestService();
            service.Start();
            Message request = Send("RequestQueuePath", "request", null);
            Message abort = SendAbort(request.Id);

            Message reply = ReceiveReply();
            service.StopPolling();

            Assert.Equal(abort.Id, reply.CorrelationId);
            NeoResponseMessage body = (NeoResponseMessage)reply.Body;
            Assert.Equal(ResponseType.AbortMessageFindReceived, body.ResponseStatus.value);
            Assert.Equal(QueueMessage.MessageType.RESPONSE, body.MessageInfo.type);
            Assert.Equal("test-1.0", body.Version);
            Assert.Equal("owner", body.RequestOwner.name);
            Assert.Equal("7", body.RequestOwner.locationNo);

            // A tick already running may still wait up to 2 s in its receive.
            Thread.Sleep(3000);
            // After the 3 s wait, no receive from before the stop can still be running. This abort
            // must therefore stay in the queue, which shows that polling ended.
            Message late = SendAbort(request.Id);
            Thread.Sleep(1000);
            Assert.True(InQueue("AbortQueuePath", late.Id));
        }

        [Fact]
        public void Queued_request_is_removed_and_reported_found()
        {
            Message request = Send("RequestQueuePath", "request", null);

            NeoResponseMessage reply = Process(SendAbort(request.Id));

            Assert.Equal(ResponseType.AbortMessageFindReceived, reply.ResponseStatus.value);
            // Being found means the request is also removed from the request queue.
            Assert.False(InQueue("RequestQueuePath", request.Id));
        }

        [Fact]
        public void Running_request_is_left_alone_and_reported_not_aborted()
        {
            string requestId = TakenRequestId();
            // The running message refers to the request only through its CorrelationId.
            Message running = Send("ProcessQueuePath", "running", requestId);

            NeoResponseMessage reply = Process(SendAbort(requestId));

            Assert.Equal(ResponseType.AbortedMessageNotAborted, reply.ResponseStatus.value);
            // NotAborted leaves the running message in the process queue.
            Assert.True(InQueue("ProcessQueuePath", running.Id));
        }

        [Fact]
        public void Unknown_request_is_reported_as_error()
        {
            // The request is in neither the request queue nor the process queue, so the reply is
            // Error.
            NeoResponseMessage reply = Process(SendAbort(TakenRequestId()));

            Assert.Equal(ResponseType.Error, reply.ResponseStatus.value);
            Assert.Equal(StringResources.NeoAbortRequestProcessor_AbortProcessor_AbortMsgNotFound, reply.Description.text);
        }

        [Fact]
        public void Per_request_log_file_is_named_from_prefix_and_message_id()
        {
            // The prefix ends in a separator, so it names a folder. The file name is the prefix
            // plus the Id with "\" turned into "#", plus ".log". For example, "<guid>\12" becomes
            // "<prefix><guid>#12.log".
            string prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            string id = Guid.NewGuid() + "\\12";

            AbortProcessor.WriteLogMessage("entry of the request", id, "ref", prefix, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);
            AbortProcessor.WriteLogMessage("entry without an id", " ", "ref", prefix, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);
            AbortProcessor.WriteLogMessage("entry without a prefix", id, "ref", null, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information);

            string file = prefix + id.Replace("\\", "#") + ".log";
            // Exactly one file is expected: neither the blank Id nor the null prefix may write
            // into this folder.
            Assert.Equal(new[] { file }, Directory.GetFiles(prefix));
            Assert.Contains("entry of the request", File.ReadAllText(file));
            // With no prefix, no file named after the Id may appear in the working directory.
            Assert.False(File.Exists(Path.GetFileName(file)));
        }

        [Fact]
        public void Message_that_is_no_abort_message_is_logged_as_error_and_the_next_is_answered()
        {
            TestService service = new TestService();
            service.Start();
            // A string body cannot be read as an abort message. The service must log an error for
            // it and still answer the next abort.
            Message bad = Send("AbortQueuePath", "no abort message", null);
            Message request = Send("RequestQueuePath", "request", null);
            Message abort = SendAbort(request.Id);

            Message reply = ReceiveReply();
            service.StopPolling();

            Assert.Equal(abort.Id, reply.CorrelationId);
            // The failed message's log file is named the same way: the LogFilePath setting, then
            // the Id with "\" turned into "#", then ".log".
            string badLog = ConfigurationManager.AppSettings["LogFilePath"] + bad.Id.Replace("\\", "#") + ".log";
            Assert.Contains("Error", File.ReadAllText(badLog));
        }
    }
}
