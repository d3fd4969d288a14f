/*
 * Carries typed notifications from senders to registered clients through a process-wide static
 * manager. Each message has a code, a data object and an optional group. A client receives a
 * message when its group is null or equals the client's NtfctnGroupId. Begin and End calls nest:
 * while any block is open, sends are queued, and the end of the outermost block delivers them in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ILVSLib
{
    public enum NotificationClientClass { ProjectManager }

    public enum ApplicationNotificationCode { ClosingProject, ReadyProject }

    public enum ProjectDomainNotificationCode { ProjectCreated, SheetsLoaded, Categories, ProjectInfo, Sheets, UpdateTitle, RefreshAll, RefreshStarted, WBS, WBSSubset }

    public enum ProjectViewNotificationCode { SheetUpdate, RefreshData, RefreshWBS }

    public enum DrawingNotificationCode { StoreToProject }

    /// <summary>
    /// a message with its code and data; one with no group goes to every client
    /// </summary>
    public abstract class NotificationMessage<TCode> : Notifications.INotificationMessage
    {
        public TCode Code { get; private set; }
        public object Data { get; private set; }
        public Guid? GroupId { get; private set; }

        protected NotificationMessage(TCode code, Guid? groupId, object data)
        {
            Code = code;
            GroupId = groupId;
            Data = data;
        }
    }

    public class ApplicationNotificationMessage : NotificationMessage<ApplicationNotificationCode>
    {
        /// <summary>
        /// Application messages have no group, so every client gets them.
        /// </summary>
        public ApplicationNotificationMessage(ApplicationNotificationCode code, object data) : base(code, null, data) { }
    }

    public class ProjectDomainNotificationMessage : NotificationMessage<ProjectDomainNotificationCode>
    {
        public ProjectDomainNotificationMessage(ProjectDomainNotificationCode code, Guid groupId, object data) : base(code, groupId, data) { }
    }

    public class ProjectViewNotificationMessage : NotificationMessage<ProjectViewNotificationCode>
    {
        public ProjectViewNotificationMessage(ProjectViewNotificationCode code, Guid groupId, object data) : base(code, groupId, data) { }
    }

    public class SheetNotificationMessage : NotificationMessage<DrawingNotificationCode>
    {
        public SheetNotificationMessage(DrawingNotificationCode code, Guid groupId, object data) : base(code, groupId, data) { }
    }
}

namespace ILVSLib.Notifications
{
    public interface INotificationMessage
    {
        /// <summary>the group the message goes to; null for every client</summary>
        Guid? GroupId { get; }
    }

    public interface INotificationClient
    {
        Guid NtfctnClientId { get; }
        Guid NtfctnGroupId { get; }
        NotificationClientClass NtfctnClass { get; }
        bool HandleNotification(INotificationMessage message);
    }

    public static class NotificationsManager
    {
        /// <summary>
        /// This list is static, so clients stay registered until RemoveClassNotifications removes
        /// them by class and group.
        /// </summary>
        private static readonly List<INotificationClient> m_Clients = new List<INotificationClient>();
        private static readonly Queue<INotificationMessage> m_Blocked = new Queue<INotificationMessage>();
        /// <summary>
        /// The depth of nested blocks.
        /// </summary>
        private static int m_BlockLevel = 0;

        public static void AddNotificationClient(INotificationClient client)
        {
            m_Clients.Add(client);
        }

        public static void RemoveClassNotifications(NotificationClientClass cls, Guid groupId)
        {
            m_Clients.RemoveAll(c => c.NtfctnClass == cls && c.NtfctnGroupId == groupId);
        }

        /// <summary>
        /// delivers the message to its clients; false when any of them answered false.
        /// Inside a block the message waits for the end of the outermost block.
        /// </summary>
        public static bool SendNotification(INotificationMessage message)
        {
            if (m_BlockLevel > 0)
            {
                // A queued message reports true; its clients' answers are never returned to
                // anyone.
                m_Blocked.Enqueue(message);
                return true;
            }
            bool ok = true;
            // ToList copies the list, so a handler may add or remove clients during delivery.
            foreach (INotificationClient c in m_Clients.ToList())
                if (message.GroupId == null || c.NtfctnGroupId == message.GroupId.Value)
                    ok &= c.HandleNotification(message);
            return ok;
        }

        public static void BeginNtfctnsBlock()
        {
            m_BlockLevel++;
        }

        public static void EndNtfctnsBlock()
        {
            // Only the call that takes the level from 1 to 0 flushes the queue, and the loop stops
            // if a handler opens a new block, leaving the rest queued. For example, Begin, Begin,
            // send A, End keeps A queued, and the second End delivers it. At level 0 the call does
            // nothing.
            if (m_BlockLevel > 0 && --m_BlockLevel == 0)
                while (m_Blocked.Count > 0 && m_BlockLevel == 0)
                    SendNotification(m_Blocked.Dequeue());
        }
    }
}
