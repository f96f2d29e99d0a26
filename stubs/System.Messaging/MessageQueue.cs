// Stand-in for Windows' Message Queuing client (System.Messaging): the members that the module
// calls, with the queue work handed on to a RabbitMQ broker on this machine (stubs/start-broker.sh).
// The queue path is the broker's queue name; queues are durable and messages persistent.
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace System.Messaging
{
    internal static class Broker
    {
        private static readonly Lazy<IConnection> connection =
            new Lazy<IConnection>(() => new ConnectionFactory().CreateConnection());

        internal static IModel OpenChannel()
        {
            return connection.Value.CreateModel();
        }
    }

    /// <summary>
    /// Each operation works on a channel of its own, or on its transaction's, so Close and Dispose
    /// have nothing to release.
    /// </summary>
    public class MessageQueue : IDisposable
    {
        private readonly string path;

        public MessageQueue(string path)
        {
            this.path = path;
        }

        public XmlMessageFormatter Formatter { get; set; } = new XmlMessageFormatter();

        public static bool Exists(string path)
        {
            try
            {
                new MessageQueue(path).Open().Dispose();
                return true;
            }
            catch (MessageQueueException)
            {
                return false;
            }
        }

        public static MessageQueue Create(string path)
        {
            return Create(path, false);
        }

        /// <summary>Any broker queue takes transactions, so transactional changes nothing here.</summary>
        public static MessageQueue Create(string path, bool transactional)
        {
            if (Exists(path))
                throw new MessageQueueException(MessageQueueErrorCode.QueueExists, "A queue named " + path + " already exists.");
            using (IModel channel = Broker.OpenChannel())
                channel.QueueDeclare(path, true, false, false, null);
            return new MessageQueue(path);
        }

        public static void Delete(string path)
        {
            using (IModel channel = new MessageQueue(path).Open())
                channel.QueueDelete(path);
        }

        /// <summary>Without a transaction, returns once the broker has taken the message.</summary>
        public void Send(object body, string label = null, MessageQueueTransaction transaction = null)
        {
            byte[] data = Formatter.Write(body);
            if (transaction != null)
            {
                Publish(Open(transaction), data, label);
                return;
            }
            using (IModel channel = Open())
            {
                channel.ConfirmSelect();
                Publish(channel, data, label);
                channel.WaitForConfirmsOrDie();
            }
        }

        /// <summary>Waits up to the timeout for a message, and leaves it at the head of the queue.</summary>
        public Message Peek(TimeSpan timeout)
        {
            // Closing the channel puts the unacknowledged message back where it was.
            using (IModel channel = Open())
                return new Message(Await(channel, timeout, false) ?? throw TimedOut(), Formatter);
        }

        /// <summary>
        /// In a transaction the message leaves the queue at its commit, and goes back at its abort.
        /// </summary>
        public Message Receive(TimeSpan timeout, MessageQueueTransaction transaction = null)
        {
            IModel channel = Open(transaction);
            try
            {
                BasicGetResult got = Await(channel, timeout, transaction == null) ?? throw TimedOut();
                if (transaction != null)
                    channel.BasicAck(got.DeliveryTag, false);
                return new Message(got, Formatter);
            }
            finally
            {
                if (transaction == null)
                    channel.Dispose();
            }
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            return new MessageEnumerator(Open(), path);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        private IModel Open(MessageQueueTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("A queue path is required.", nameof(path));
            IModel channel = transaction == null ? Broker.OpenChannel() : transaction.Channel;
            try
            {
                channel.QueueDeclarePassive(path);
                return channel;
            }
            catch (OperationInterruptedException ex)
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue " + path + " does not exist.", ex);
            }
        }

        private void Publish(IModel channel, byte[] data, string label)
        {
            IBasicProperties properties = channel.CreateBasicProperties();
            properties.Persistent = true;
            if (label != null)
                properties.Headers = new Dictionary<string, object> { { Message.LabelHeader, label } };
            channel.BasicPublish("", path, properties, data);
        }

        private static MessageQueueException TimedOut()
        {
            return new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
        }

        private BasicGetResult Await(IModel channel, TimeSpan timeout, bool autoAck)
        {
            Stopwatch waited = Stopwatch.StartNew();
            BasicGetResult got;
            while ((got = channel.BasicGet(path, autoAck)) == null && waited.Elapsed < timeout)
                Thread.Sleep(50);
            return got;
        }
    }

    public class Message
    {
        internal const string LabelHeader = "Label";
        private readonly byte[] data;
        private readonly XmlMessageFormatter formatter;

        internal Message(BasicGetResult got, XmlMessageFormatter formatter)
        {
            data = got.Body.ToArray();
            this.formatter = formatter;
            object label = null;
            got.BasicProperties.Headers?.TryGetValue(LabelHeader, out label);
            Label = label == null ? "" : Encoding.UTF8.GetString((byte[])label);
        }

        public object Body
        {
            get { return formatter.Read(data); }
        }

        public string Label { get; }
    }

    /// <summary>Sends show at Commit; received messages leave at Commit and return at Abort or Dispose.</summary>
    public class MessageQueueTransaction : IDisposable
    {
        internal IModel Channel { get; private set; }

        public void Begin()
        {
            Channel = Broker.OpenChannel();
            Channel.TxSelect();
        }

        public void Commit()
        {
            Channel.TxCommit();
            Dispose();
        }

        public void Abort()
        {
            Dispose();
        }

        public void Dispose()
        {
            Channel?.Dispose();
            Channel = null;
        }
    }

    /// <summary>Walks the queue's messages; at Dispose they are all back in the queue, in order.</summary>
    public class MessageEnumerator : IDisposable
    {
        private readonly IModel channel;
        private readonly string path;

        internal MessageEnumerator(IModel channel, string path)
        {
            this.channel = channel;
            this.path = path;
        }

        public bool MoveNext()
        {
            return channel.BasicGet(path, false) != null;
        }

        public void Dispose()
        {
            channel.Dispose();
        }
    }

    public class MessageQueueException : Exception
    {
        internal MessageQueueException(MessageQueueErrorCode errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }

    public enum MessageQueueErrorCode
    {
        IOTimeout,
        QueueExists,
        QueueNotFound
    }
}
