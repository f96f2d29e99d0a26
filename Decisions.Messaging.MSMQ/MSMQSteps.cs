/*
 * Exposes System.Messaging queue operations as registered flow steps: checking, creating and
 * deleting a queue, sending a string and receiving one. Send and receive each open their own
 * MessageQueue for the given path and dispose it on return. Failures are wrapped in
 * LoggedException with the path, except that a receive timeout returns null.
 */
using System;
using DecisionsFramework;
using DecisionsFramework.Design.Flow;
using System.Messaging;

namespace Decisions.Messaging.MSMQ
{
    [AutoRegisterMethodsOnClass(true,"Integration","MSMQ")]
    public static class MSMQSteps
    {
        private static Log log = new Log(typeof(MSMQSteps));

        public static bool QueueExists(string pathQueue)
        {
            return MessageQueue.Exists(pathQueue);
        }

        public static void CreateQueue(string pathQueue)
        {
            // Null or empty paths are rejected before Create is attempted.
            if (string.IsNullOrEmpty(pathQueue))
            {
                throw new ArgumentNullException(nameof(pathQueue));
            }

            MessageQueue queue = null;
            try
            {
                // Only the queue's existence is needed here, so the returned handle is released at
                // once.
                queue = MessageQueue.Create(pathQueue);
                queue.Dispose();
            }
            catch (Exception ex)
            {
                // When Create throws, queue is still null, so only the exception is logged.
                log.LogError(queue, ex, "The queue could not be created");
                throw;
            }
        }
        public static void DeleteQueue(string pathQueue)
        {
            try
            {
                MessageQueue.Delete(pathQueue);
            }
            catch (Exception ex)
            {
                throw new LoggedException("Failed to delete queue by path: " + pathQueue , ex);
            }
        }

        public static void PutMessage(string pathQueue, string message)
        {
            // The using declaration disposes the queue when the method exits, even after the
            // wrapping exception is thrown.
            using var msgQueue = new MessageQueue(pathQueue);
	            
            try
            {
                msgQueue.Send(message);
            }
            catch (Exception ex)
            {
                throw new LoggedException("Failed to put a message by path: " + pathQueue, ex);
            }
        }

        public static String GetMessage(string pathQueue, TimeSpan? timeOut)
        {
            // The formatter reads bodies as XML-serialized strings, matching what PutMessage
            // sends.
            using var msgQueue = new MessageQueue(pathQueue)
            {
                Formatter = new XmlMessageFormatter(new String[] {"System.String,mscorlib"})
            };


            try
            {
                // A null timeout defaults to five minutes, so Receive blocks for up to that long.
                if (timeOut == null)
                    timeOut = new TimeSpan(0, 5, 0);
                var message = msgQueue.Receive(timeOut.Value);
                return message.Body.ToString();
            }
            catch (MessageQueueException mqe)
            {
                // IOTimeout means no message arrived within the timeout, which callers see as null
                // rather than an error.
                if (mqe.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                    log.Info(mqe, "The queue doesn't contain messages yet!");
                    return null;
                }

                throw new LoggedException("Failed to get message by path: " + pathQueue, mqe);
            }
            catch (Exception ex)
            {
                throw new LoggedException("Failed to get message by path: " + pathQueue, ex);
            }


        }




    }
}
