/*
 * Exercises the static NotificationsManager through Listener, which joins the manager in its
 * constructor and leaves it in Dispose. Each test puts listeners in fresh random groups and sends
 * group or application messages. It then reads what each listener recorded and how the send's
 * result follows their answers.
 */
using System;
using System.Collections.Generic;
using ILVSLib;
using ILVSLib.Notifications;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace garneVo.Tests
{
    /// <summary>
    /// a listener of a group that records what reaches it and answers as told
    /// </summary>
    public class Listener : INotificationClient, IDisposable
    {
        public List<INotificationMessage> Got = new List<INotificationMessage>();
        public bool Answer = true;
        /// <summary>
        /// Every Listener reports the same empty client id and the same class, so only the group
        /// tells two listeners apart.
        /// </summary>
        public Guid NtfctnClientId { get { return Guid.Empty; } }
        public Guid NtfctnGroupId { get; set; }
        public NotificationClientClass NtfctnClass { get { return NotificationClientClass.ProjectManager; } }

        public Listener(Guid group)
        {
            NtfctnGroupId = group;
            NotificationsManager.AddNotificationClient(this);
        }

        public bool HandleNotification(INotificationMessage message)
        {
            Got.Add(message);
            return Answer;
        }

        public void Dispose()
        {
            // Removes by class and group rather than by this instance, so any other client of the
            // same class in this group is dropped too.
            NotificationsManager.RemoveClassNotifications(NtfctnClass, NtfctnGroupId);
        }
    }

    public class NotificationsTests
    {
        [Fact]
        public void GroupMessagesReachTheirGroupAndApplicationMessagesReachAll()
        {
            using (Listener a = new Listener(Guid.NewGuid()))
            using (Listener b = new Listener(Guid.NewGuid()))
            {
                // Sent to a's group only, so b should not get it; the application message after it
                // goes to both.
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshData, a.NtfctnGroupId, null));
                NotificationsManager.SendNotification(new ApplicationNotificationMessage(ApplicationNotificationCode.ReadyProject, null));

                Assert.Equal(2, a.Got.Count);
                Assert.IsType<ApplicationNotificationMessage>(Assert.Single(b.Got));
            }
        }

        [Fact]
        public void OneRefusalMakesTheSendFalse()
        {
            using (Listener a = new Listener(Guid.NewGuid()))
            using (Listener b = new Listener(Guid.NewGuid()) { Answer = false })
            {
                // b refuses, so the send yields false, while a, answering true, still records the
                // message.
                Assert.False(NotificationsManager.SendNotification(new ApplicationNotificationMessage(ApplicationNotificationCode.ClosingProject, null)));
                Assert.Single(a.Got);
                b.Answer = true;
                Assert.True(NotificationsManager.SendNotification(new ApplicationNotificationMessage(ApplicationNotificationCode.ClosingProject, null)));
            }
        }

        [Fact]
        public void NestedBlocksDeliverInOrderWhenTheOutermostEnds()
        {
            using (Listener a = new Listener(Guid.NewGuid()))
            {
                // Messages sent inside a block are held. Ending the inner block delivers nothing,
                // and only the outermost end delivers all three in send order, checked by their
                // Data: "START", null, "END".
                NotificationsManager.BeginNtfctnsBlock();
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, a.NtfctnGroupId, "START"));
                NotificationsManager.BeginNtfctnsBlock();
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshData, a.NtfctnGroupId, null));
                NotificationsManager.EndNtfctnsBlock();
                Assert.Empty(a.Got);
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, a.NtfctnGroupId, "END"));
                NotificationsManager.EndNtfctnsBlock();

                Assert.Equal(new object[] { "START", null, "END" }, a.Got.ConvertAll(m => ((ProjectViewNotificationMessage)m).Data));
            }
        }

        [Fact]
        public void RemoveClassNotificationsDropsOnlyThatGroup()
        {
            using (Listener a = new Listener(Guid.NewGuid()))
            using (Listener b = new Listener(Guid.NewGuid()))
            {
                // Both listeners share the class, so the group argument alone limits the removal
                // to a.
                NotificationsManager.RemoveClassNotifications(NotificationClientClass.ProjectManager, a.NtfctnGroupId);
                NotificationsManager.SendNotification(new ApplicationNotificationMessage(ApplicationNotificationCode.ReadyProject, null));

                Assert.Empty(a.Got);
                Assert.Single(b.Got);
            }
        }
    }
}
