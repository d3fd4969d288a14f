/*
 * Ties a mediator interface to one project; IntfcExec answers every action with null.
 */
using exnMediatorLib;
using exnLib;

namespace garneVo
{
    public class ProjectIntfc : MediatorIntfc
    {
        /// <summary>
        /// Set from the constructor's proj argument.
        /// </summary>
        public IProjectDomainExt m_Proj;
        public ProjectIntfc(MediatorBase mediatorBase, IProjectDomainExt proj)
            : base(mediatorBase)
        {
            m_Proj = proj;
        }

        public override object IntfcExec(ProjMdtrActions ActionId, object prms)
        {
            return null;
        }
    }
}
