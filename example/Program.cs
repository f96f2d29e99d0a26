/*
 * Runs the MSMQ module once, end to end, against the queue named by the first argument, and pushes
 * each later argument as a message. It saves settings that hold that one queue and runs the
 * startup on a fresh settings object. It then looks the queue up in MessagingService and reads the
 * messages back through peek, consume and the subscriber. With the queue emptied, it calls the
 * static steps by path and lists the actions offered to the system user. The lookup must come
 * after the startup, because the startup registers queue objects of its own.
 */
using System;
using System.Linq;
using System.Text;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Utilities;

namespace Decisions.Messaging.MSMQ.Example
{
    /// <summary>
    /// The host platform's part: saves the module's settings with one queue, runs the module's
    /// startup, then calls the registered queue and the flow steps as the platform would.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // At least a path and one message are needed, because args[1] is sent again by the
            // PutMessage step below. Exit code 2 means bad usage and 0 means the run finished.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <queue path> <message> [<message>...]");
                return 2;
            }
            string path = args[0];

            MSMQSettings settings = new MSMQSettings { Queues = new[] { new MSMQMessageQueue(path) { CreateIfMissing = true } } };
            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(settings);
            Console.WriteLine("Saved: " + settings.EntityName);
            // A fresh object is enough here, since the startup works from what was saved.
            // GetQueueByName gives null for an unregistered name, so the cast yields null and
            // queue.Name then throws.
            new MSMQSettings().Initialize();
            MSMQMessageQueueImpl queue = (MSMQMessageQueueImpl)MessagingService.GetQueueByName(path);
            Console.WriteLine("Registered: {0}, subscriber running: {1}", queue.Name, queue.IsRunning);

            // i starts at 1 because args[0] is the path; ids run message-1, message-2 and so on.
            for (int i = 1; i < args.Length; i++)
                queue.PushMessage("message-" + i, Encoding.UTF8.GetBytes(args[i]));
            Console.WriteLine("MessageCount: " + queue.MessageCount);
            Print("Peek", queue.GetMessage("example", MessageFetchType.Peek, false));
            Print("GetMessage", queue.GetMessage("example", MessageFetchType.Consume, false));
            // Starting at 2 skips the message already consumed, so this drains the queue. With
            // arguments "q a b", two messages are pushed: Peek and GetMessage both see a, and this
            // loop runs once and gets b.
            for (int i = 2; i < args.Length; i++)
                Print("GetMessageBySubscribing", queue.GetMessageBySubscribing(MessageFetchType.Consume));

            Console.WriteLine("QueueExists: " + MSMQSteps.QueueExists(path));
            // The queue is empty at this point, so the GetMessage step returns exactly this text,
            // or null if nothing arrives within five seconds.
            MSMQSteps.PutMessage(path, args[1]);
            Console.WriteLine("GetMessage step: " + MSMQSteps.GetMessage(path, TimeSpan.FromSeconds(5)));
            MSMQSteps.DeleteQueue(path);
            Console.WriteLine("DeleteQueue, then QueueExists: " + MSMQSteps.QueueExists(path));
            MSMQSteps.CreateQueue(path);
            Console.WriteLine("CreateQueue, then QueueExists: " + MSMQSteps.QueueExists(path));

            // SystemUserContext gives an administrator account, so Edit is expected; the
            // action-type filter is empty.
            BaseActionType[] actions = settings.GetActions(new SystemUserContext(), new EntityActionType[0]);
            Console.WriteLine("Actions for the system user: " + string.Join(", ", actions.Select(action => action.Name)));
            return 0;
        }

        /// <summary>
        /// A null message means the fetch found nothing; the payload is decoded as UTF-8, the same
        /// encoding used when pushing.
        /// </summary>
        private static void Print(string call, MessageQueueMessage message)
        {
            if (message == null)
                Console.WriteLine(call + ": no message");
            else
                Console.WriteLine("{0}: id {1}, text {2}", call, message.Id ?? "(none)", Encoding.UTF8.GetString(message.Payload));
        }
    }
}
