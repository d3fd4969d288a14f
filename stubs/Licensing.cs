// Stand-in for the licence system (Licensing and Activatar). It always refuses: no module is
// available, no feature is supported and no trial runs. Nothing turns it on.
namespace Activatar
{
    public enum lncModules { lmNone, lmProject, lmMeasurement, lmRoom_Area }
}

namespace Licensing
{
    public class LicenseController
    {
        public const string dwg = "dwg";

        public static LicenseController LicCtrl { get; } = new LicenseController();

        public bool IsTrial { get { return false; } }

        public bool ModuleIsAvailable(Activatar.lncModules module)
        {
            return false;
        }

        public static bool FeatureSupported(string feature)
        {
            return false;
        }
    }
}
