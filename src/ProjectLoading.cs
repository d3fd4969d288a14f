/*
 * Declares a parameterless void delegate type for loading project data.
 */
using HostServices;
using System.Windows.Forms;
using System.Security.AccessControl;
using HostServices.ProjectHostServices;
using VectorDraw.Professional.vdCollections;

namespace garneVo
{
    internal delegate void LoadProjectData();

}
