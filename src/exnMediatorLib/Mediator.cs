/*
 * Routes project actions to interfaces. An action id and a parameter object go to every registered
 * MediatorIntfc in registration order until one answers, and the mediator keeps the list they
 * share. Creating a MediatorIntfc on a mediator is all it takes to register it. CloseProject
 * empties the list, and the Prms classes carry the data of particular actions.
 */
using System;
using System.Collections.Generic;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdPrimaries;

namespace exnMediatorLib
{
    public enum ProjMdtrActions
    {
        pmCreateProjectModule, mtrCreateProjectModule, rmCreateProjectModule,
        mtrUpdateSheetTitle, rmUpdateSheetTitle, mtrExtDrwOpInitDwgPrms, mtrGetMsrmntAnalysis,
        LoadDrawingProps, PasteMsrmntsToDrawing, Get2dMsrmntListForAllowedRequests, GetRebarListMain
    }

    /// <summary>
    /// the project's mediator: hands each action to its registered interfaces
    /// </summary>
    public class MediatorBase : exnLib.IProjectMediator
    {
        /// <summary>
        /// Register does not check for duplicates, so an interface registered twice is asked twice.
        /// </summary>
        private readonly List<MediatorIntfc> m_Intfcs = new List<MediatorIntfc>();

        public void Register(MediatorIntfc intfc)
        {
            m_Intfcs.Add(intfc);
        }

        /// <summary>
        /// the first answer that is not null; with callAll every interface is asked
        /// </summary>
        public object Exec(ProjMdtrActions actionId, object prms, bool callAll)
        {
            object result = null;
            // The snapshot lets an interface be registered, or the list be cleared, during a call
            // without the foreach throwing for a changed list.
            foreach (MediatorIntfc i in m_Intfcs.ToArray())
            {
                object r = i.IntfcExec(actionId, prms);
                if (result == null) result = r;
                // With answers null, A and B, the loop stops after A and returns A. With callAll,
                // B is still asked but A is kept. No interfaces gives null.
                if (result != null && !callAll) break;
            }
            return result;
        }

        public void CloseProject()
        {
            m_Intfcs.Clear();
        }
    }

    public abstract class MediatorIntfc
    {
        protected MediatorIntfc(MediatorBase mediatorBase)
        {
            // Registration happens in the base constructor, before the derived constructor's body
            // runs.
            mediatorBase.Register(this);
        }

        public abstract object IntfcExec(ProjMdtrActions ActionId, object prms);
    }

    public class CreateProjectModulePrms
    {
        public exnLib.IProjectDomainExt Proj { get; set; }
    }

    public class UpdateMsrmntPrms
    {
        /// <summary>
        /// Id and Title are set only by the constructor.
        /// </summary>
        public Guid Id { get; private set; }
        public string Title { get; private set; }

        public UpdateMsrmntPrms(Guid id, string title)
        {
            Id = id;
            Title = title;
        }
    }

    public class PasteMsrmntsPrms
    {
        public ActionsList ActionsList { get; set; }
        public exnLib.IDocMsrmnts2dCtrl DocCtrl { get; set; }
        public vdLayer SourceLayer { get; set; }
        public vdLayer NewLayer { get; set; }
        public bool ClearMsrmntFigures { get; set; }
    }
}
