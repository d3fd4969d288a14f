// Stand-in for the DevExpress tab control suite: XtraTabControl and XtraTabPage over WinForms'
// TabControl and TabPage.
namespace DevExpress.XtraTab
{
    public class XtraTabControl : System.Windows.Forms.TabControl { }

    public class XtraTabPage : System.Windows.Forms.TabPage { }
}
