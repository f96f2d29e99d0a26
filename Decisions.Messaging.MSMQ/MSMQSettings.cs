/*
 * Stores the module's list of MSMQ queue definitions and keeps the framework's messaging service
 * in step with it. At startup Initialize loads the saved settings, and after each save AfterSave
 * uses the saved instance; both call SyncQueues and then remember the configured paths in a static
 * array. SyncQueues first removes the queues registered under the paths remembered from its
 * previous run. It then creates each MSMQ queue marked for it and registers an
 * MSMQMessageQueueImpl for each path the messaging service does not yet know. Initialize also
 * starts the startup message handlers, and logs its errors instead of throwing them.
 */
using System;
using System.Collections.Generic;
using Decisions.Messaging.MSMQ;
using DecisionsFramework;
using DecisionsFramework.Data.ORMapper;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using Account = DecisionsFramework.ServiceLayer.Services.Accounts.Account;
using AccountType = DecisionsFramework.ServiceLayer.Services.Accounts.AccountType;

namespace Decisions.Messaging.MSMQ
{
    public class MSMQSettings : AbstractModuleSettings, IInitializable
    {
        private static Log log = new Log("MSMQ Settings");
        /// <summary>
        /// Paths registered by the last startup or save in this process. This is null until the
        /// first of them, so that sync removes nothing.
        /// </summary>
        static string[] oldQueuePathNames = null;

        /// <summary>
        /// Stored as XML in a single ORM field. It may be null, which GetAllConfiguredPathNames and
        /// SyncQueues treat as no queues.
        /// </summary>
        [ORMField(typeof(DecisionsFramework.Data.ORMapper.ORMXmlSerializedFieldConverter))]
        [PropertyClassification("Settings")]
        public MSMQMessageQueue[] Queues { get; set; }

        /// <summary>
        /// Offers only the Edit action, and only to accounts with Modify on the settings folder,
        /// the portal administrator module right, or administrator status; all other accounts get
        /// an empty array.
        /// </summary>
        public override BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types)
        {
            Account currentAcct = userContext.GetAccount();
            FolderPermission perm = FolderService.Instance.GetAccountEffectivePermission(new SystemUserContext(), this.EntityFolderID, currentAcct.AccountID);
            bool canEditModule =
                ((perm & FolderPermission.Modify) == FolderPermission.Modify)
                || currentAcct.GetUserRights<PortalAdministratorModuleRight>() != null // this is module specific.
                || currentAcct.IsAdministrator();  // True if full folder admin or if there are no folder permissions at all.
            if (canEditModule)
                return new BaseActionType[]
                       {
                           new EditEntityAction(this.GetType(), "Edit", null),
                       };
            return new BaseActionType[0];
        }

        public void Initialize()
        {

            try
            {
                MSMQSettings settings = ModuleSettingsAccessor<MSMQSettings>.GetSettings();
                SyncQueues(settings);
                // Must run after SyncQueues, so that the next sync removes the queues registered
                // now and not the ones it is about to add.
                oldQueuePathNames = settings.GetAllConfiguredPathNames();

                // Skipped as well if loading or syncing throws, since all these steps share one
                // try block.
                new StartupMessageHandlers().Initialize();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Could not initialize MSMQ queues. Messaging may not be functional currently.");
            }

        }

        public override void AfterRead()
        {
            base.AfterRead();

        }

        public override void BeforeSave()
        {
            this.EntityName = "Messaging: MSMQ Settings";
            base.BeforeSave();
        }

        public override void AfterSave()
        {
            base.AfterSave();
            // Re-syncs from this instance, so edits take effect without a restart. For example,
            // renaming path A to B removes A's queue and registers B, while leaving A unchanged
            // removes A and then registers it again.
            SyncQueues(this);
            oldQueuePathNames = this.GetAllConfiguredPathNames();
        }

        /// <summary>
        /// Keeps order and duplicates, and returns an empty array rather than null when Queues is
        /// null.
        /// </summary>
        private string[] GetAllConfiguredPathNames()
        {
            List<string> pathnames = new List<string>();
            if (Queues != null)
            {
                foreach (var item in Queues)
                {
                    pathnames.Add(item.queuePath);
                }
            }

            return pathnames.ToArray();
        }

        private static void SyncQueues(MSMQSettings settings)
        {
            if (oldQueuePathNames != null)
            {
                // A failure to remove one queue is logged and the loop goes on, so the other
                // queues are still removed.
                foreach (var oldName in oldQueuePathNames)
                {
                    try
                    {
                        MessagingService.RemoveQueue(oldName);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Could not remove existing queue due to error: {0}", ex);
                    }
                    
                }
            }

            if (settings.Queues != null)
            {
                foreach (var item in settings.Queues)
                {
                    // Creation runs before registration and its failures are only logged, so a
                    // queue is registered even if it could not be created.
                    if (item.CreateIfMissing)
                    {
                        TryToCreateQueue(item);
                    }

                    // Skips paths the messaging service already knows, such as duplicates in the
                    // list or a queue whose removal above failed.
                    if (MessagingService.GetQueueByName(item.queuePath) == null)
                        MessagingService.AddQueue(new MSMQMessageQueueImpl(item));
                }
            }
        }

        /// <summary>
        /// Will attempt to create a queue with the given name if one does not already exist.
        /// </summary> 
        ///  
        private static void TryToCreateQueue(MSMQMessageQueue q)
        {
            try
            {
                // The queue is created as transactional or not according to IsTransactional, which
                // later decides how MSMQMessageQueueImpl sends and receives on it.
                if (!System.Messaging.MessageQueue.Exists(q.queuePath))
                {
                    System.Messaging.MessageQueue.Create(q.queuePath, q.IsTransactional);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, string.Format("Could not create MSMQ Queue {0}", q.queuePath));
            }


        }
    }
}
