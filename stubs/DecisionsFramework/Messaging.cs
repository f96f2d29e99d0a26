// Stand-in for the host platform's SDK (DecisionsFramework): the messaging service's registry of
// queues, keyed by queue name, and the queue types that a module plugs into it.
using System;
using System.Collections.Generic;

namespace DecisionsFramework.Data.Messaging
{
    public class MessageQueueMessage
    {
        public string Id { get; set; }
        public byte[] Payload { get; set; }
    }

    public enum MessageFetchType
    {
        Peek,
        Consume
    }

    public interface IMessageQueueSubscriber
    {
        void StartSubscriber();
        void StopSubscriber();
        bool IsRunning { get; }
        MessageQueueMessage GetMessageBySubscribing(MessageFetchType fetchType);
    }

    public static class MessagingService
    {
        internal static readonly Dictionary<string, Implementations.BaseMessageQueue> Queues =
            new Dictionary<string, Implementations.BaseMessageQueue>();

        public static void AddQueue(Implementations.BaseMessageQueue queue)
        {
            Queues[queue.Name] = queue;
        }

        public static Implementations.BaseMessageQueue GetQueueByName(string name)
        {
            return Queues.TryGetValue(name, out var queue) ? queue : null;
        }

        public static void RemoveQueue(string name)
        {
            Queues.Remove(name);
        }
    }
}

namespace DecisionsFramework.Data.Messaging.Implementations
{
    public abstract class BaseMessageQueue
    {
        protected BaseMessageQueue(string queueName)
        {
            Name = queueName;
        }

        public string Name { get; }

        public abstract long MessageCount { get; }
        public abstract bool GetMessageWhenHandlerAdded();
        public abstract MessageQueueMessage GetMessage(string handlerId, MessageFetchType messageFetchType, bool blockForMessage);
        public abstract MessageQueueMessage[] GetMessages(string handlerId, int maxNumber, MessageFetchType? messageFetchType, bool blockForMessage, DateTime? afterDateTime);
        public abstract MessageQueueMessage[] GetMessages(string handlerId, int maxNumber, MessageFetchType? messageFetchType, bool blockForMessage, long afterSequence);
        public abstract MessageQueueMessage[] QueryMessages(string handlerId, int maxNumber, MessageFetchType fetchType, string attribute1QueryValue, string attribute2QueryValue, string attribute3QueryValue, string attribute4QueryValue, string attribute5QueryValue);
        public abstract void PushMessage(MessageQueueMessage message);
        public abstract void PushMessage(string id, string message);
        public abstract void PushMessage(string id, byte[] message);
        public abstract void PushAndConsumeMessage(string consumeMessageId, string handlerId, string pushMessageId, byte[] message);
        public abstract void CompleteMessageLease(string handlerId, string id);
        public abstract void ReleaseMessageLease(string handlerId, string id);
        public abstract void RenewMessageLease(string handlerId, string id);
        public abstract bool IsMessageLocked(string id);
    }
}
