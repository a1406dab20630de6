/*
 * Defines the program's main window; its layout comes from InitializeComponent.
 */
using System.Windows.Forms;

namespace Cn.Valbevex.QrClient.Win
{
    /// <summary>
    /// 程序主窗口。
    /// </summary>
    public partial class FrmMain : Form
    {
        public FrmMain()
        {
            InitializeComponent();
        }
    }
}
