using System.Windows.Forms;
using DevExpress.XtraTab;

namespace ILVSLib
{
    /// <summary>
    /// tab control holding the project's document windows, one page a document named by its id
    /// </summary>
    public class toXtraTab : XtraTabControl
    {
        public XtraTabPage FormIsOpen(string id)
        {
            foreach (TabPage pg in TabPages)
                if (pg.Name == id) return pg as XtraTabPage;
            return null;
        }

        public ContainerControl FormInTabPage(XtraTabPage page)
        {
            foreach (Control c in page.Controls)
                if (c is ContainerControl) return (ContainerControl)c;
            return null;
        }
    }
}
