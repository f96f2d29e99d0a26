/*
 * Drives the module's settings, registered queue implementation and static steps the way the host
 * does, on broker queues with random names. NewPath records every name it hands out, and Dispose
 * deletes those that exist. Before that, Dispose saves empty settings, so no queue stays
 * registered into the next test. SaveQueue saves settings holding one queue that can be created if
 * missing, then returns the object that the save registered under that name. The tests show that a
 * save registers queues without starting their subscribers, and that the startup replaces them
 * with started ones.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Text;
using Decisions.Messaging.MSMQ;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.ConfigurationStorage.Persistence;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using Xunit;

// The module's settings and MessagingService are static: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Decisions.Messaging.MSMQ.Tests
{
    /// <summary>
    /// Drives the module as the host does, on the broker that stubs/start-broker.sh starts. Each
    /// test works on queues of its own, deleted afterwards.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        /// <summary>
        /// Not every recorded path ends up with a queue, for example in the failing-steps test, so
        /// Dispose checks Exists before deleting.
        /// </summary>
        private readonly List<string> paths = new List<string>();

        public void Dispose()
        {
            // A save with no queues unregisters the earlier ones, as the first test asserts; it
            // also resets the static settings for the next test.
            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(new MSMQSettings());
            foreach (string path in paths)
            {
                if (MessageQueue.Exists(path))
                    MessageQueue.Delete(path);
            }
        }

        private string NewPath()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets queue names
            // that no other run shares.
            string path = "test-" + Guid.NewGuid().ToString("N");
            paths.Add(path);
            return path;
        }

        private MSMQMessageQueueImpl SaveQueue(bool transactional)
        {
            string path = NewPath();
            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(new MSMQSettings
            {
                Queues = new[] { new MSMQMessageQueue(path) { CreateIfMissing = true, IsTransactional = transactional } }
            });
            // This returns null if the save registered nothing under the path.
            return (MSMQMessageQueueImpl)MessagingService.GetQueueByName(path);
        }

        [Fact]
        public void SaveCreatesAndRegistersQueuesAndALaterSaveUnregistersThem()
        {
            string path = NewPath();
            MSMQSettings settings = new MSMQSettings { Queues = new[] { new MSMQMessageQueue(path) { CreateIfMissing = true } } };

            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(settings);

            Assert.Equal("Messaging: MSMQ Settings", settings.EntityName);
            Assert.True(MessageQueue.Exists(path));
            Assert.Equal(path, Assert.IsType<MSMQMessageQueueImpl>(MessagingService.GetQueueByName(path)).QueueDefinition.queuePath);

            // A later save without the queue must drop the registration, though the queue itself
            // stays on the broker until Dispose.
            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(new MSMQSettings());
            Assert.Null(MessagingService.GetQueueByName(path));
        }

        [Fact]
        public void StartupRegistersTheSavedQueuesAndStartsTheirSubscribers()
        {
            MSMQMessageQueueImpl saved = SaveQueue(false);
            // Saving alone registers the queue but leaves its subscriber stopped.
            Assert.False(saved.IsRunning);

            new MSMQSettings().Initialize();

            MSMQMessageQueueImpl started = (MSMQMessageQueueImpl)MessagingService.GetQueueByName(saved.Name);
            Assert.NotSame(saved, started);
            Assert.True(started.IsRunning);

            // As after a restart, the store holds a queue that no save in this process registered:
            // the first save after the startup unregisters it.
            string stored = NewPath();
            // Keep writes to the store directly and skips SaveSettings, so BeforeSave and
            // AfterSave never run, as with settings loaded after a restart.
            SettingsStore.Keep(new MSMQSettings { Queues = new[] { new MSMQMessageQueue(stored) { CreateIfMissing = true } } });
            new MSMQSettings().Initialize();
            ModuleSettingsAccessor<MSMQSettings>.SaveSettings(new MSMQSettings());
            Assert.Null(MessagingService.GetQueueByName(stored));
        }

        [Fact]
        public void EditIsGivenToAdministratorsRightHoldersAndFolderModifiersOnly()
        {
            // Folder permissions are looked up under EntityFolderID, so the grants below must use
            // the same id. New accounts default to AccountType.User.
            MSMQSettings settings = new MSMQSettings { EntityFolderID = "settings-folder" };
            Account administrator = new Account { AccountID = "administrator", AccountType = AccountType.Administrator };
            Account rightHolder = new Account { AccountID = "right-holder" };
            rightHolder.Rights.Add(new PortalAdministratorModuleRight());
            Account modifier = new Account { AccountID = "modifier" };
            // Only Modify counts here: View plus Modify gets Edit, while the viewer's View alone
            // gets an empty array.
            FolderService.Instance.Grant("settings-folder", "modifier", FolderPermission.View | FolderPermission.Modify);
            Account viewer = new Account { AccountID = "viewer" };
            FolderService.Instance.Grant("settings-folder", "viewer", FolderPermission.View);

            foreach (Account account in new[] { administrator, rightHolder, modifier })
                Assert.Equal("Edit", Assert.Single(settings.GetActions(new AccountUserContext(account), null)).Name);
            Assert.Empty(settings.GetActions(new AccountUserContext(viewer), null));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PushedMessageIsReceivedWithItsId(bool transactional)
        {
            MSMQMessageQueueImpl queue = SaveQueue(transactional);

            queue.PushMessage("order-1", Encoding.UTF8.GetBytes("first"));
            MessageQueueMessage received = queue.GetMessage("handler", MessageFetchType.Consume, false);

            Assert.Equal("order-1", received.Id);
            Assert.Equal("first", Encoding.UTF8.GetString(received.Payload));
            // A consumed message must no longer be counted, in both the plain and the
            // transactional case.
            Assert.Equal(0, queue.MessageCount);
        }

        [Fact]
        public void GetMessageOnAnEmptyQueueGivesNullAfterItsTimeout()
        {
            MSMQMessageQueueImpl queue = SaveQueue(false);

            // With blockForMessage false, an empty queue gives null after the fetch's timeout, for
            // peek as well as consume, and not an exception.
            Assert.Null(queue.GetMessage("handler", MessageFetchType.Consume, false));
            Assert.Null(queue.GetMessage("handler", MessageFetchType.Peek, false));
        }

        [Fact]
        public void ATextBodyFailsAndStaysOnATransactionalQueue()
        {
            MSMQMessageQueueImpl queue = SaveQueue(true);
            // The step sends a string body, while the queue's fetches expect a byte payload, so
            // both fetches below throw InvalidCastException.
            MSMQSteps.PutMessage(queue.Name, "text");

            Assert.Throws<InvalidCastException>(() => queue.GetMessage("handler", MessageFetchType.Consume, false));
            Assert.Throws<InvalidCastException>(() => queue.GetMessageBySubscribing(MessageFetchType.Consume));
            // The message must still be there: the transactional receive did not keep it after the
            // failure.
            Assert.Equal(1, queue.MessageCount);
        }

        [Fact]
        public void PeekGivesTheHeadAndLeavesItCounted()
        {
            MSMQMessageQueueImpl queue = SaveQueue(false);
            queue.PushMessage("order-1", Encoding.UTF8.GetBytes("first"));
            queue.PushMessage("order-2", Encoding.UTF8.GetBytes("second"));

            // Peek returns the head, which is the first message pushed; the count stays at 2, and
            // a consume afterwards still gets order-1.
            Assert.Equal("first", Encoding.UTF8.GetString(queue.GetMessage("handler", MessageFetchType.Peek, false).Payload));
            Assert.Equal(2, queue.MessageCount);
            Assert.Equal("order-1", queue.GetMessage("handler", MessageFetchType.Consume, false).Id);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SubscriberReceivesPushedMessages(bool transactional)
        {
            MSMQMessageQueueImpl queue = SaveQueue(transactional);
            queue.PushMessage("order-1", Encoding.UTF8.GetBytes("first"));

            MessageQueueMessage received = queue.GetMessageBySubscribing(MessageFetchType.Consume);

            Assert.Equal("order-1", received.Id);
            Assert.Equal("first", Encoding.UTF8.GetString(received.Payload));
            Assert.Equal(0, queue.MessageCount);
        }

        [Fact]
        public void StepsCreatePutGetAndDeleteAQueue()
        {
            string path = NewPath();

            MSMQSteps.CreateQueue(path);
            Assert.True(MSMQSteps.QueueExists(path));
            MSMQSteps.PutMessage(path, "hello");
            Assert.Equal("hello", MSMQSteps.GetMessage(path, TimeSpan.FromSeconds(5)));
            // With the queue now empty, the step returns null once 200 ms pass.
            Assert.Null(MSMQSteps.GetMessage(path, TimeSpan.FromMilliseconds(200)));
            MSMQSteps.DeleteQueue(path);
            Assert.False(MSMQSteps.QueueExists(path));
        }

        [Fact]
        public void StepsFailOnAnEmptyPathAnExistingOrAMissingQueue()
        {
            string path = NewPath();

            // An empty path fails with ArgumentNullException. Steps on a queue that does not exist
            // fail with LoggedException.
            Assert.Throws<ArgumentNullException>(() => MSMQSteps.CreateQueue(""));
            Assert.Throws<LoggedException>(() => MSMQSteps.PutMessage(path, "hello"));
            Assert.Throws<LoggedException>(() => MSMQSteps.GetMessage(path, TimeSpan.FromMilliseconds(200)));
            Assert.Throws<LoggedException>(() => MSMQSteps.DeleteQueue(path));
            MSMQSteps.CreateQueue(path);
            // A second create on an existing queue surfaces as MessageQueueException rather than
            // LoggedException.
            Assert.Throws<MessageQueueException>(() => MSMQSteps.CreateQueue(path));
        }
    }
}
