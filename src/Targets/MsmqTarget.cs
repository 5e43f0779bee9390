using System;
using System.IO;
using System.Messaging;
using System.Text;

namespace WelroFen.Targets
{
    /// <summary>
    /// Writes to a Microsoft message queue. 
    /// </summary>
    [Serializable]
    public class MsmqTarget : BaseTarget
    {
        private readonly Encoding _encoding;
        private string _queue;
        private string _messageLabel;
        private bool _createNewQueue;
        private MessagePriority _priority;

        public MsmqTarget()
        {
            Name = "MsmqTarget";
            // UTF-8 is fixed here and is how readers must decode the message body.
            _encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Specifies the path of the message queue in which to find messages.
        /// </summary>
        public string Queue
        {
            get { return _queue; }
            set { _queue = value; }
        }

        /// <summary>
        /// Gets or sets an application-defined label of type String and containing up to 249 Unicode characters to identify the message.
        /// </summary>
        public string MessageLabel
        {
            get { return _messageLabel; }
            set { _messageLabel = value; }
        }

        /// <summary>
        /// Auto-create the specified queue if it doesn't exist
        /// </summary>
        public bool CreateNewQueue
        {
            get { return _createNewQueue; }
            set { _createNewQueue = value; }
        }

        /// <summary>
        /// Specifies the priority of the message to be sent.
        /// </summary>
        public MessagePriority Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        /// <summary>
        /// Prepares a message to go in the message queue
        /// </summary>
        /// <returns></returns>
        private Message PrepareMessage(LogEntry entry)
        {
            var msg = new Message();
            msg.Label = MessageLabel;
            // Recoverable messages are stored on disk, so they survive a queue service restart.
            msg.Recoverable = true;
            msg.Priority = Priority;

            //set the body of the message
            byte[] buffer = _encoding.GetBytes(FormatMessage(entry));
            msg.BodyStream.Write(buffer, 0, buffer.Length);
            return msg;
        }

        /// <summary>
        /// Attempts to create the specified Queue
        /// </summary>
        private void CreateQueue()
        {
            // A missing queue is only created when CreateNewQueue is set; otherwise the send below
            // fails.
            if (!MessageQueue.Exists(Queue))
            {
                if (CreateNewQueue)
                {
                    MessageQueue.Create(Queue);
                }
            }
        }

        /// <summary>
        /// Logs a message to the target
        /// </summary>
        /// <param name="entry">Type LogEntry</param>
        /// <returns>Boolean - true if entry was succesfully written, 
        /// false if there was an error</returns>
        public override bool LogMessage(LogEntry entry)
        {
            CreateQueue();

            // A new queue object is opened and disposed for every entry.
            using (var mq = new MessageQueue(Queue))
            {
                Message message = PrepareMessage(entry);
                if (message != null)
                {
                    mq.Send(message);
                }
            }

            return true;
        }

        /// <summary>
        /// Clears all messages in the target
        /// </summary>
        public override void ClearLog()
        {
            base.ClearLog();
            // Purge removes every message in the queue, including ones other senders put there.
            using (var mq = new MessageQueue(Queue))
                mq.Purge();
        }
    }
}
