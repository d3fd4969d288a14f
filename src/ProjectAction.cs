using System;
using exnLib;
using HostServices;

namespace garneVo
{
    /// <summary>
    /// Domain specific operation
    /// </summary>
    public class ProjectAction: exnLib.exnBaseAction, IProjectAction
    {
        /// <summary>
        /// operation project reference
        /// </summary>
        public IProjectDomainExt Proj { get; set; }

        /// <summary>
        /// host services
        /// </summary>
        public override HostServices.Services Services { get { return Proj.Services; } }

        /// <summary>
        /// operation initialization
        /// </summary>
        /// <param name="operationId">project creation operation id</param>
        /// <param name="proj">operation project reference</param>
        public ProjectAction(Guid operationId, IProjectDomainExt proj):base(operationId)
        {
            Proj = proj;
        }
    }

    /// <summary>
    /// external project close operation
    /// </summary>
    public class CloseProjectAction : ProjectAction
    {
        /// <summary>
        /// Project close operation initialization
        /// </summary>
        /// <param name="operationId">project creation operation id</param>
        /// <param name="proj">operation project reference</param>
        public CloseProjectAction(Guid operationId, IProjectDomainExt proj) : base(operationId, proj) { }

        /// <summary>
        /// Close active project
        /// </summary>
        /// <param name="prms">paramters for the operation</param>
        /// <returns>False when the project could not be closed</returns>
        public override bool PerformAction(object prms)
        {
            // A missing or wrongly typed parameter object counts as nothing to close, so the
            // caller sees success.
            CloseProjectActionParameters closePrms = prms as CloseProjectActionParameters;
            if (closePrms == null)
                return true;

            if (closePrms.Proj == null)
                return true;
            
            //Clear Appmngmnt Prjecto access
            closePrms.Proj.Services.AppMngmntHostServices.ClearProjectObjectsInUse(closePrms.Proj.ProjGID);

            // Listeners may veto the close; when any of them refuses, nothing below runs and false
            // is returned.
            bool bReady = ILVSLib.Notifications.NotificationsManager.SendNotification(new ILVSLib.ApplicationNotificationMessage(ILVSLib.ApplicationNotificationCode.ClosingProject, null));
            if (bReady)
            {
                // The id is captured before closing so notification cleanup still has it after the
                // project is torn down.
                Guid projGID = closePrms.Proj.ProjGID;

                CloseProject(closePrms.Proj);

                // Runs after CloseProject so the datastore move happens once the project's host
                // services have been closed.
                closePrms.Proj.Services.ProjectsHostServices.dsSpec.MoveDB(false);

                // Only notification clients of the ProjectManager class in this project's group
                // are dropped.
                ILVSLib.Notifications.NotificationsManager.RemoveClassNotifications(ILVSLib.NotificationClientClass.ProjectManager, projGID);
            }
            return bReady;
        }

        /// <summary>
        /// Close project instance
        /// </summary>
        /// <param name="proj">project instance</param>
        private void CloseProject(IProjectDomainExt proj)
        {
            // Objects in use are cleared again here because CloseProject is reachable after the
            // notification round, in which listeners could take new objects.
            proj.Services.AppMngmntHostServices.ClearProjectObjectsInUse(proj.ProjGID);
            proj.Services.ProjectsHostServices.CloseProject();

            exnLib.exnLibExt.ClearDBXRefs(proj.ProjGID.ToString());
 
            proj.ResetDrawingsProperties();

            // A project built without a mediator is still closed and removed from the active list.
            if (proj.ProjMediator != null)
                proj.ProjMediator.CloseProject();

            // Throws when the project is not in the active list, so each instance must be closed
            // exactly once.
            ProjectDomain.RemoveFromActiveProjects(proj);
        }
    }

    /// <summary>
    /// Parameters of external project close operation
    /// </summary>
    public class CloseProjectActionParameters
    {
        /// <summary>
        /// Project instance
        /// </summary>
        public IProjectDomainExt Proj { get; set; }
    }
}
