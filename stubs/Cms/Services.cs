// Stand-in for small CMS host services: notifications, scheduled jobs, dynamic data attributes and the
// service accessor.
using EPiServer.Notification;

namespace EPiServer.Notification
{
    public class NotificationUser
    {
        public NotificationUser(string userName) => UserName = userName;
        public string UserName { get; }
    }

    public class NotificationMessage
    {
        public string? ChannelName { get; set; }
        public NotificationUser? Sender { get; set; }
        public IEnumerable<NotificationUser> Recipients { get; set; } = [];
        public string? Content { get; set; }
    }

    public interface INotifier
    {
        Task PostNotificationAsync(NotificationMessage message);
    }

    /// <summary>Keeps every posted message so that a user's notifications can be listed.</summary>
    public class InMemoryNotifier : INotifier
    {
        private readonly List<NotificationMessage> _messages = new();

        public Task PostNotificationAsync(NotificationMessage message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }

            return Task.CompletedTask;
        }

        public IReadOnlyList<NotificationMessage> ListFor(string userName)
        {
            lock (_messages)
            {
                return _messages.Where(m => m.Recipients.Any(r => r.UserName == userName)).ToList();
            }
        }
    }
}

namespace EPiServer.Scheduler
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScheduledJobAttribute : Attribute
    {
        public string GUID { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public bool DefaultEnabled { get; set; }
        public int IntervalLength { get; set; }
        public EPiServer.DataAbstraction.ScheduledIntervalType IntervalType { get; set; }
        public string? LanguagePath { get; set; }
        public bool Hidden { get; set; }
        public bool Restartable { get; set; }
    }

    public abstract class ScheduledJobBase
    {
        public event Action<string>? StatusChanged;

        public bool IsStoppable { get; protected set; }

        public abstract string Execute();

        public virtual void Stop() { }

        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(statusMessage);
    }
}

namespace EPiServer.Data.Dynamic
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EPiServerIgnoreDataMemberAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }
        public bool AutomaticallyRemapStore { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EPiServerDataTableAttribute : Attribute
    {
        public string? TableName { get; set; }
    }
}

namespace EPiServer.ServiceLocation
{
    public delegate T ServiceAccessor<out T>();
}
