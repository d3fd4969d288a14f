using HostServices;
using ILStandardLIB.Drawing.Overrides;
using ILVSLib.Entities;
using ILVSLib.Services;
using System.Windows.Forms;
using bririzoLib;
using bririzoMediatorLib.Basic;
using System.Security.AccessControl;
using HostServices.ProjectHostServices;
using VectorDraw.Professional.vdCollections;
using ILStandardLIB.BoM;
using ILStandardLIB.BoM.Classes;

namespace garneVo
{
    /// <summary>
    /// Callback with no arguments and no result for a project data loading step.
    /// </summary>
    internal delegate void LoadProjectData();

}
