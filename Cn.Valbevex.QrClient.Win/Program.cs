/*
 * Runs the client in one of two modes depending on the argument count. A single argument is taken
 * as an installer product code. Its quotes are removed, and msiexec from the system directory is
 * started to uninstall it with full UI, after which the program exits. Any other argument count
 * sets up WinForms rendering and passes the main form and the arguments to SingleInstanceManager.
 */
using BelviLix.Win32.Utils;
using System;
using System.Windows.Forms;

namespace Cn.Valbevex.QrClient.Win
{
    static class Program
    {
        /// <summary>
        /// 应用程序主入口点。
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            // Exactly one argument selects uninstall, while none or several start the UI.
            if (args.Length == 1)
            {
                // This is declared outside try so that finally can close the process handle.
                System.Diagnostics.Process p = null;
                try
                {
                    //被称为应用场景2：由Custom触发MSI完成软件卸载
                    string systemSysDir = System.Environment.SystemDirectory;
                    //这里是需要卸载的软件GUID 
                    string installGuid = args[0].Replace("\"", string.Empty);
                    // D:\windows\system32\msiexec.exe
                    string msiexec = string.Format("{0}\\msiexec.exe", systemSysDir);
                    //这里的参数表示带完整界面卸载
                    string param = string.Format("/x \"{0}\" /qf", installGuid);
                    p = System.Diagnostics.Process.Start(msiexec, param);
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(string.Format("{0}\n详细内容:\n{1}", ex.Message, ex.StackTrace)
                        , "卸载程序发生错误");
                }
                finally
                {
                    if (p != null) p.Close();
                }
                // This returns without waiting for msiexec to finish.
                return;
            }
            else
            {
                Application.EnableVisualStyles();
                // This must run before any window exists, which is why it comes before FrmMain is
                // constructed.
                Application.SetCompatibleTextRenderingDefault(false);
                SingleInstanceManager manager = new SingleInstanceManager(new FrmMain());
                manager.Run(args);
            }
        }
    }
}
