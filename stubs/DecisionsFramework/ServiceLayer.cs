// Stand-in for the host platform's SDK (DecisionsFramework): accounts, rights, folder permissions,
// actions, module settings and their store, and the startup of message handlers, as far as the
// module calls them and the host's part (example/) drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.ConfigurationStorage.Persistence;

namespace DecisionsFramework.ServiceLayer
{
    public interface IInitializable
    {
        void Initialize();
    }

    public abstract class AbstractUserContext
    {
        public abstract Account GetAccount();
    }

    public class SystemUserContext : AbstractUserContext
    {
        public override Account GetAccount()
        {
            return new Account { AccountID = "system", AccountType = AccountType.Administrator };
        }
    }

    public class AccountUserContext : AbstractUserContext
    {
        private readonly Account account;

        public AccountUserContext(Account account)
        {
            this.account = account;
        }

        public override Account GetAccount()
        {
            return account;
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Actions
{
    public class BaseActionType
    {
        public string Name { get; set; }
    }

    public class EntityActionType
    {
    }
}

namespace DecisionsFramework.ServiceLayer.Actions.Common
{
    public class EditEntityAction : BaseActionType
    {
        public EditEntityAction(Type entityType, string name, string description)
        {
            Name = name;
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Accounts
{
    public enum AccountType
    {
        User,
        Administrator
    }

    public class PortalAdministratorModuleRight
    {
    }

    public class Account
    {
        public string AccountID { get; set; }
        public AccountType AccountType { get; set; }
        public List<object> Rights { get; } = new List<object>();

        public bool IsAdministrator()
        {
            return AccountType == AccountType.Administrator;
        }

        public T GetUserRights<T>() where T : class
        {
            return Rights.OfType<T>().FirstOrDefault();
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Folder
{
    [Flags]
    public enum FolderPermission
    {
        None = 0,
        View = 1,
        Modify = 2
    }

    public class FolderService
    {
        public static FolderService Instance { get; } = new FolderService();

        private readonly Dictionary<(string, string), FolderPermission> granted =
            new Dictionary<(string, string), FolderPermission>();

        public void Grant(string folderId, string accountId, FolderPermission permission)
        {
            granted[(folderId, accountId)] = permission;
        }

        public FolderPermission GetAccountEffectivePermission(AbstractUserContext userContext, string folderId, string accountId)
        {
            return granted.TryGetValue((folderId, accountId), out var permission) ? permission : FolderPermission.None;
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Administration
{
    public abstract class AbstractModuleSettings
    {
        public string EntityName { get; set; }
        public string EntityFolderID { get; set; }

        public virtual void AfterRead()
        {
        }

        public virtual void BeforeSave()
        {
        }

        public virtual void AfterSave()
        {
        }

        public abstract BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types);
    }
}

namespace DecisionsFramework.ServiceLayer.Services.ConfigurationStorage.Persistence
{
    /// <summary>Keeps each saved settings object in memory, by its type.</summary>
    public static class SettingsStore
    {
        private static readonly Dictionary<Type, object> saved = new Dictionary<Type, object>();

        public static object Read(Type type)
        {
            return saved.TryGetValue(type, out var settings) ? settings : null;
        }

        public static void Keep(object settings)
        {
            saved[settings.GetType()] = settings;
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Utilities
{
    public static class ModuleSettingsAccessor<T> where T : Services.Administration.AbstractModuleSettings, new()
    {
        public static T GetSettings()
        {
            T settings = (T)SettingsStore.Read(typeof(T));
            if (settings == null)
                return new T();
            settings.AfterRead();
            return settings;
        }

        public static void SaveSettings(T settings)
        {
            settings.BeforeSave();
            SettingsStore.Keep(settings);
            settings.AfterSave();
        }
    }

    public class StartupMessageHandlers
    {
        public void Initialize()
        {
            foreach (IMessageQueueSubscriber subscriber in MessagingService.Queues.Values.OfType<IMessageQueueSubscriber>())
                subscriber.StartSubscriber();
        }
    }
}
