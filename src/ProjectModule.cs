/*
 * Pairs a project with a module type; ProjectDomain gets these from mediator actions.
 */
using exnLib;

namespace garneVo
{
    public class ProjectModule : IProjectModule
    {
        public IProjectDomainExt Proj
        {
            get;
            set;
        }

        /// <summary>
        /// GetProjectModule returns the first module whose type matches this value.
        /// </summary>
        public Activatar.lncModules ProjectModuleType
        {
            get;
            set;
        }

        public ProjectModule(IProjectDomainExt proj, Activatar.lncModules projectModuleType)
        {
            Proj = proj;
            ProjectModuleType = projectModuleType;
        }
    }
}
