// Stand-in for the host platform's LogisticsPlatformTools namespace: its event bus, log, JSON and time
// helpers, and the notification and database-update records. Only the members the plug-in calls;
// notifications are printed, and the host's start prints the database and active-state events.
using System;
using System.Collections.Generic;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Newtonsoft.Json;

namespace LogisticsPlatformTools
{
    public class EventData
    {
        public EventData(object sender, object message)
        {
            Message = message;
        }

        public object Message { get; private set; }
    }

    public class EventCenter
    {
        public enum EventID { Message_Camera_OnlineStatus, Msg_DataBase_Update, Msg_ActiveState_EventId }

        public static readonly EventCenter Instance = new EventCenter();

        private readonly Dictionary<EventID, Action<EventData>> handlers = new Dictionary<EventID, Action<EventData>>();

        public void Attatch(EventID id, Action<EventData> handler)
        {
            lock (handlers)
            {
                handlers.TryGetValue(id, out var current);
                handlers[id] = current + handler;
            }
        }

        public void Dettach(EventID id, Action<EventData> handler)
        {
            lock (handlers)
            {
                handlers.TryGetValue(id, out var current);
                handlers[id] = current - handler;
            }
        }

        public void Notify(EventID id, EventData data)
        {
            Action<EventData> handler;
            lock (handlers)
            {
                handlers.TryGetValue(id, out handler);
            }
            handler?.Invoke(data);
        }
    }

    public static class LogHelper
    {
        public static readonly ILog Log;

        static LogHelper()
        {
            var repository = LogManager.GetRepository(typeof(LogHelper).Assembly);
            if (!repository.Configured)
            {
                var layout = new PatternLayout("%date{HH:mm:ss.fff} [%thread] %-5level %message%newline");
                layout.ActivateOptions();
                var appender = new ConsoleAppender { Layout = layout };
                appender.ActivateOptions();
                BasicConfigurator.Configure(repository, appender);
            }
            Log = LogManager.GetLogger(typeof(LogHelper));
        }
    }

    public static class JsonHelper
    {
        public static string SerializeObject(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }

    public static class DateTimeHelper
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToUnixTimeStamp(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        public static DateTime TimestampToDateTime(long timestamp)
        {
            return Epoch.AddMilliseconds(timestamp).ToLocalTime();
        }

        public static string TimestampToDateTimeString(long timestamp)
        {
            return TimestampToDateTime(timestamp).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }

    public class DeviceStatus
    {
        public enum EStatus { ENormal, EDisconnect }
    }

    public enum GroupType { ETypePLC }

    public class StringNotificationContent
    {
        public StringNotificationContent(string name, DeviceStatus.EStatus status)
        {
            Name = name;
            Status = status;
        }

        public string Name { get; private set; }
        public DeviceStatus.EStatus Status { get; private set; }
    }

    /// <summary>
    /// The host's device-state panel: here each registration and notification is printed.
    /// </summary>
    public static class NotificationManager
    {
        public static void Register(string name, string id, DeviceStatus.EStatus status, GroupType group)
        {
            Console.WriteLine("[host] register {0} {1} {2} {3}", group, id, name, status);
        }

        public static void PushNotification(string id, StringNotificationContent content, GroupType group)
        {
            Console.WriteLine("[host] notification {0} {1} {2} {3}", group, id, content.Name, content.Status);
        }
    }

    public class SQLiteFieldVariant
    {
        public enum ValueType { Value, FromFields }

        public SQLiteFieldVariant(string field, object value, bool isParameter)
        {
            Field = field;
            Value = value;
        }

        public SQLiteFieldVariant(ValueType type, string field, object value, bool isParameter)
            : this(field, value, isParameter)
        {
        }

        public string Field { get; private set; }
        public object Value { get; private set; }
    }

    public class HistoryTableDefault
    {
        public class UpdateCondition
        {
            public string Code;
            public long Timestamp;
        }
    }

    public class DatabaseUpdateInfo
    {
        public List<SQLiteFieldVariant> Values;
        public HistoryTableDefault.UpdateCondition Condition;
    }

    /// <summary>
    /// The host's camera driver: the stand-in has no industrial camera.
    /// </summary>
    public static class CameraOperate
    {
        public static object GetDeviceInfo(string id)
        {
            return id;
        }

        public static bool isIndustrialCamera(object deviceInfo)
        {
            return false;
        }
    }
}
