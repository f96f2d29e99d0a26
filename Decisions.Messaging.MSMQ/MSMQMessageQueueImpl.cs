/*
 * Connects one configured MSMQ queue to the framework's message-queue interface, for sending and
 * receiving byte payloads. Each method that touches the queue opens a new
 * System.Messaging.MessageQueue on QueueDefinition.queuePath and disposes it afterwards, so the
 * only state kept between calls is QueueDefinition and the isRunning flag. Sends and receives run
 * inside a MessageQueueTransaction when the definition is transactional. The message label carries
 * the id and the body carries the payload, read with an XML formatter for byte[] or string. Lease
 * and lock methods do nothing, several query and push overloads throw NotImplementedException, and
 * GetMessageBySubscribing returns null after a timeout or queue error so callers can keep polling.
 */
using System;
using System.Messaging;
using System.Threading;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.Data.Messaging.Implementations;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.ConfigurationStorage.Persistence;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using Account = DecisionsFramework.ServiceLayer.Services.Accounts.Account;
using AccountType = DecisionsFramework.ServiceLayer.Services.Accounts.AccountType;

namespace Decisions.Messaging.MSMQ
{
    public class MSMQMessageQueueImpl : BaseMessageQueue, IMessageQueueSubscriber
    {
        

        /// <summary>
        /// Must be set before any queue method runs, since each one reads queuePath and
        /// IsTransactional from it; the parameterless constructor leaves it null.
        /// </summary>
        public MSMQMessageQueue QueueDefinition { get; set; }
        /// <summary>
        /// The base gets an empty name, and QueueDefinition has to be assigned separately.
        /// </summary>
        public MSMQMessageQueueImpl() : base(String.Empty)
        {
            
        }

        /// <summary>
        /// The base queue name is the configured path, the same name SyncQueues uses to check
        /// whether the queue is already registered.
        /// </summary>
        public MSMQMessageQueueImpl(MSMQMessageQueue queueDefinition) : base(queueDefinition.GetFullQueueName())
        {
            this.QueueDefinition = queueDefinition;
        }

        #region IMessageQueue

        /// <summary>
        /// Receives here take the message off the queue directly, so there is no lease to complete,
        /// release or renew.
        /// </summary>
        public override void CompleteMessageLease(string handlerId, string id)
        {
        }

        public override bool GetMessageWhenHandlerAdded()
        {
            return false;
        }

        /// <summary>
        /// Waits up to 15 seconds for one message. On Peek the message stays queued; otherwise it
        /// is removed and its label becomes Id. A MessageQueueException, which is also what a
        /// timeout raises, is logged and turned into null.
        /// </summary>
        public override MessageQueueMessage GetMessage(string handlerId, MessageFetchType messageFetchType, bool blockForMessage)
        {
            MessageQueueMessage rslt = null;

            LOG.Info("Message Received from handler {0}", handlerId);

            using MessageQueue msgQueue = new MessageQueue(this.QueueDefinition.queuePath);
            // The formatter must list byte[] so that the (byte[])msg.Body casts below can
            // deserialize the XML body; a body of another type makes the cast throw
            // InvalidCastException, which the catch below does not handle.
            msgQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(byte[]), typeof(string) });
            try
            {
                // Peek leaves the message in the queue and sets no Id. Like Receive below, it waits
                // up to 15 seconds for a message.
                if (messageFetchType == MessageFetchType.Peek)
                {
                    rslt = new MessageQueueMessage();
                    System.Messaging.Message msg = msgQueue.Peek(TimeSpan.FromSeconds(15));
                    rslt.Payload = (byte[])msg.Body;
                }
                else
                {
                    rslt = new MessageQueueMessage();
                    // The choice follows the configured flag, which has to match how the queue was
                    // created; TryToCreateQueue uses the same flag when it creates the queue.
                    if (this.QueueDefinition.IsTransactional)
                    {
                        using (MessageQueueTransaction mqt = new MessageQueueTransaction())
                        {
                            mqt.Begin();
                            System.Messaging.Message msg = msgQueue.Receive(TimeSpan.FromSeconds(15), mqt);
                            rslt.Payload = (byte[])msg.Body;
                            rslt.Id = msg.Label;
                            // Committed only once the body is read: a failed cast leaves the
                            // message in the queue.
                            mqt.Commit();
                        }
                    }
                    else
                    {
                        System.Messaging.Message msg = msgQueue.Receive(TimeSpan.FromSeconds(15));
                        rslt.Payload = (byte[])msg.Body;
                        rslt.Id = msg.Label;
                    }
                }
                
            }
            catch (MessageQueueException ex)
            {
                LOG.Info("Timeout or queue error getting next message: {0}", ex.ToString());
                //Just ignore the exception and continue polling... blockForMessage is ignored.
                return null;
            }

            return rslt;
        }

        /// <summary>
        /// Counts by walking a new enumerator over the whole queue, so the cost grows with the
        /// queue's length; the int count is widened to long on return.
        /// </summary>
        public override long MessageCount
        {
            get
            {
                using MessageQueue msgQueue = new MessageQueue(this.QueueDefinition.queuePath);
                int count =0;
                using MessageEnumerator mEnum = msgQueue.GetMessageEnumerator2();
                while (mEnum.MoveNext())
                {
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// This overload and the string overload throw; only the byte[] overload sends.
        /// </summary>
        public override void PushMessage(MessageQueueMessage message)
        {
            throw new NotImplementedException();
        }

        public override MessageQueueMessage[] QueryMessages(string handlerId, int maxNumber, MessageFetchType fetchType, string attribute1QueryValue, string attribute2QueryValue, string attribute3QueryValue, string attribute4QueryValue, string attribute5QueryValue)
        {
            throw new NotImplementedException();
        }

        // does not push or consume on same queue
        public override void PushAndConsumeMessage(string consumeMessageId, string handlerId, string pushMessageId, byte[] message)
        {
            throw new NotImplementedException("Functionality Not Supported by MSMQ Messaging");
        }


        public override MessageQueueMessage[] GetMessages(string handlerId, int maxNumber, MessageFetchType? messageFetchType, bool blockForMessage, DateTime? afterDateTime)
        {
            throw new NotImplementedException("Functionality Not Supported by MSMQ Messaging");
        }


        

        public override MessageQueueMessage[] GetMessages(string handlerId, int maxNumber, MessageFetchType? messageFetchType, bool blockForMessage, long afterSequence)
        {
            throw new NotImplementedException("Functionality Not Supported by MSMQ Messaging");
        }

        public override void PushMessage(string id, string message)
        {
            throw new NotImplementedException("Functionality Not Supported by MSMQ Messaging");
        }

        /// <summary>
        /// Sends the bytes as the body with id as the label, which is where GetMessage and the
        /// subscriber read Id from. On a transactional queue the send runs in its own transaction
        /// and is delivered only once Commit runs.
        /// </summary>
        public override void PushMessage(string id, byte[] message)
        {
            using MessageQueue msgQueue = new MessageQueue(this.QueueDefinition.queuePath);
            if (this.QueueDefinition.IsTransactional)
            {
                using (MessageQueueTransaction mqt = new MessageQueueTransaction())
                {
                    mqt.Begin();
                    msgQueue.Send(message, id, mqt);
                    mqt.Commit();
                }
            }
            else
            {
                msgQueue.Send(message, id);
            }
        }

        public override void ReleaseMessageLease(string handlerId, string id)
        {
        }

        public override void RenewMessageLease(string handlerId, string id)
        {
        }

        /// <summary>
        /// No lease exists, so no message is ever reported as locked.
        /// </summary>
        public override bool IsMessageLocked(string id)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Holds nothing to release, because every queue object is disposed in the method that
        /// opens it.
        /// </summary>
        public void Dispose()
        {
            
        }


        static Log LOG = new Log("MSMQ");
        /// <summary>
        /// Set only by StartSubscriber and StopSubscriber and reported by IsRunning; no receive
        /// method here checks it.
        /// </summary>
        private bool isRunning = false;

        #region IMessageQueueSubscriber

        public void StartSubscriber()
        {
            this.isRunning = true;
        }

        public void StopSubscriber()
        {
            this.isRunning = false;
        }

        public bool IsRunning
        {
            get { return isRunning; }
        }

        /// <summary>
        /// Waits up to 30 seconds for one message and uses a transaction when the queue is
        /// transactional. fetchType is not used, so every call removes the message. A
        /// MessageQueueException yields null: a timeout is logged at Info and any other error at
        /// Error.
        /// </summary>
        public MessageQueueMessage GetMessageBySubscribing(MessageFetchType fetchType)
        { 
            using (MessageQueue msgQueue = new MessageQueue(this.QueueDefinition.queuePath))
            {
                msgQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(byte[]), typeof(string) });
                try
                {
                    if (this.QueueDefinition.IsTransactional)
                    {
                        return GetMessageWithTransaction(msgQueue);
                    }
                    else
                    {
                        return GetMessageWithoutTransaction(msgQueue);
                    }

                }
                catch (MessageQueueException ex)
                {
                    // Timeouts are told apart from other failures only by how the exception's
                    // message text begins.
                    if (ex!= null && ex.Message.StartsWith("Timeout for"))
                    {
                        LOG.Info("Subscriber timed out, just looping and re-attaching.");
                    }
                    else
                    {
                        LOG.Error(ex);

                    }
                }
                finally
                {
                    // Close runs on every path, and the using block then disposes the same queue
                    // object.
                    msgQueue.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Aborts and rethrows on any failure, so the caller's catch decides how it is logged;
        /// returns null only if Receive returns no message without throwing.
        /// </summary>
        private MessageQueueMessage GetMessageWithTransaction(MessageQueue queue)
        {
            using (MessageQueueTransaction mqt = new MessageQueueTransaction())
            {
                try
                {
                    mqt.Begin();
                    System.Messaging.Message msg = queue.Receive(TimeSpan.FromSeconds(30), mqt);
                    if (msg != null)
                    {
                        // The commit runs after the body is read, so a failed cast to byte[] leaves
                        // the message in the queue.
                        MessageQueueMessage rslt = new MessageQueueMessage();
                        rslt.Payload = (byte[])msg.Body;
                        rslt.Id = msg.Label;
                        mqt.Commit();
                        return rslt;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, a timeout included, aborts the transaction, so a received
                    // message stays in the queue, and goes on to the caller's timeout and error
                    // logging.
                    LOG.Debug(ex.ToString());
                    mqt.Abort();
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// With no transaction, Receive removes the message as soon as it returns, so a failed cast
        /// to byte[] here loses it.
        /// </summary>
        private MessageQueueMessage GetMessageWithoutTransaction(MessageQueue queue)
        {
            System.Messaging.Message msg = queue.Receive(TimeSpan.FromSeconds(30));
            if (msg != null)
            {
                MessageQueueMessage rslt = new MessageQueueMessage();
                rslt.Payload = (byte[])msg.Body;
                rslt.Id = msg.Label;
                return rslt;
            }
            return null;
        }
        #endregion
    }
    
}
