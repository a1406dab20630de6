/*
 * Hosts a Windows Forms main form inside the Visual Basic application-services startup model, so a
 * second launch wakes the running window instead of starting another copy, unless the
 * IsSingleInstance setting turns that off. OnStartup attaches two unhandled-exception handlers,
 * then runs the form's message loop itself and returns false, so the base class does not start a
 * loop of its own. Both handlers show an error dialog owned by the form and log the exception.
 * Each later launch puts the form back on the taskbar and restores it from minimized.
 */
using System;
using System.Windows.Forms;
using log4net;
using System.Configuration;

namespace BelviLix.Win32.Utils
{
    public class SingleInstanceManager : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(SingleInstanceManager));
        private readonly Form _instanceForm;

        public SingleInstanceManager(Form instance)
        {
            this._instanceForm = instance;
            // A missing setting means single-instance; any other value except "true" in any case,
            // such as "yes", turns it off.
            IsSingleInstance = ConfigurationManager.AppSettings["IsSingleInstance"] == null ||
                               ConfigurationManager.AppSettings["IsSingleInstance"].ToLower() == "true";
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            try
            {
                // The handlers are attached before Application.Run, so they also cover exceptions
                // raised while the form first loads.
                Application.ThreadException += ApplicationThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
                Application.Run(_instanceForm);
            }
            catch
            {
                // An exception that escapes the message loop kills the process at once, with no
                // dialog or log entry.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            return false;
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            // The event can come on any thread: the dialog is shown on the form's own thread.
            _instanceForm.Invoke(new Action(() => MessageBox.Show(_instanceForm, String.Format("发生异常: {0} \n详细内容:\n{1}",
                                                    ex.Message, ex.StackTrace), "应用程序域发生异常",
                            MessageBoxButtons.OK, MessageBoxIcon.Error)));
            if (_logger.IsErrorEnabled)
                _logger.Error(string.Format("未捕获应用程序域异常:{0}", ex.Message), ex);
        }

        private void ApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(_instanceForm, String.Format("发生异常: {0} \n详细内容:\n{1}",
                                                    e.Exception.Message, e.Exception.StackTrace), "应用程序发生异常",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (_logger.IsErrorEnabled)
                _logger.Error(string.Format("未捕获应用程序域异常:{0}", e.Exception.Message), e.Exception);
        }

        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);

            // Later launches only change the form's visibility; their command-line arguments are
            // not read here.
            if (!_instanceForm.ShowInTaskbar)
                _instanceForm.ShowInTaskbar = true;

            if (_instanceForm.WindowState == FormWindowState.Minimized)
                _instanceForm.WindowState = FormWindowState.Normal;
        }
    }
}
