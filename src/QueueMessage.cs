/*
 * Defines the XML-serialized bodies of the abort and response queue messages. The abort body
 * carries only the request owner. The response groups version, data and log file names, owner,
 * message type, status and description. Values sit in XML attributes, and each value-type
 * attribute has an XmlIgnore bool that XmlSerializer reads as "was the attribute set", so the
 * attribute is written only when it is true.
 */
using System.Xml.Serialization;

namespace MideVio.Neo.QueueMessage
{
    /// <summary>
    /// Abort message: asks that the request named by the message's CorrelationId be aborted
    /// </summary>
    public class NeoAbortInfoMessage
    {
        /// <summary>
        /// The tests expect this owner to come back unchanged in the RequestOwner of the response.
        /// </summary>
        public RequestOwnerType RequestOwner;
    }

    /// <summary>
    /// Response message sent to the response queue
    /// </summary>
    public class NeoResponseMessage
    {
        public string Version;
        public DataFileType DataFile;
        public LogFileType LogFile;
        public RequestOwnerType RequestOwner;
        public MessageInfoType MessageInfo;
        public ResponseTypes ResponseStatus;
        public DecsType Description;
    }

    public class DataFileType
    {
        [XmlAttribute]
        public string name;
    }

    public class LogFileType
    {
        [XmlAttribute]
        public string name;
    }

    public class RequestOwnerType
    {
        [XmlAttribute]
        public string locationName;
        [XmlAttribute]
        public string locationNo;
        [XmlAttribute]
        public string name;
    }

    public class MessageInfoType
    {
        [XmlAttribute]
        public MessageType type;
        /// <summary>
        /// If this stays false, XmlSerializer leaves the type attribute out when writing.
        /// </summary>
        [XmlIgnore]
        public bool typeSpecified;
    }

    public enum MessageType
    {
        RESPONSE
    }

    public class ResponseTypes
    {
        [XmlAttribute]
        public ResponseType value;
        [XmlIgnore]
        public bool valueSpecified;
    }

    /// <summary>
    /// The tests map a request found in the request queue to AbortMessageFindReceived, one found in
    /// the process queue to AbortedMessageNotAborted, and one found nowhere to Error.
    /// </summary>
    public enum ResponseType
    {
        AbortMessageFindReceived,
        AbortedMessageNotAborted,
        Error
    }

    public class DecsType
    {
        [XmlAttribute]
        public string text;
    }
}
