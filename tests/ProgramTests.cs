/*
 * Tests the program's startup paths: the IsSingleInstance setting rule, a plain launch, a second
 * launch that exits and restores the first window, a GUID argument that yields an msiexec
 * uninstall command, and a UI-thread error that shows a dialog before it is logged. Helpers start
 * STA threads, poll for UI state, launch the executable under mono and build domains from a
 * temporary config file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelviLix.Win32.Utils;
using log4net.Appender;
using log4net.Core;
using Xunit;

namespace Cn.Valbevex.QrClient.Win.Tests
{
    // Each run of the program's classes gets an application domain and IsSingleInstance setting
    // of its own, which keeps their static state and single-instance listeners apart.
    public class ProgramTests
    {
        /// <summary>
        /// WinForms message loops need a single-threaded apartment, so each UI run gets its own STA
        /// thread, which the caller later joins.
        /// </summary>
        private static Thread StartSta(ThreadStart body)
        {
            Thread thread = new Thread(body);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        private static T WaitFor<T>(Func<T> find) where T : class
        {
            // Polls up to 300 times with a 50 ms sleep after each miss, so a condition gets about
            // 15 seconds before TimeoutException.
            for (int i = 0; i < 300; i++, Thread.Sleep(50))
            {
                T found = find();
                if (found != null) return found;
            }
            throw new TimeoutException();
        }

        private static Process StartProgram(string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "Cn.Valbevex.QrClient.Win.exe " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        private static AppDomain DomainWith(string setting)
        {
            string config = Path.GetTempFileName();
            // A null setting leaves appSettings empty so the default applies; any other value,
            // even an empty string, is written as the entry.
            File.WriteAllText(config, "<configuration><appSettings>" + (setting == null ? "" :
                "<add key='IsSingleInstance' value='" + setting + "'/>") + "</appSettings></configuration>");
            return AppDomain.CreateDomain("IsSingleInstance", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
        }

        /// <summary>
        /// Exposes the protected IsSingleInstance; a Probe is only read, never run, so its null
        /// form is not used.
        /// </summary>
        private class Probe : SingleInstanceManager
        {
            public Probe() : base(null) { }
            public bool SingleInstance { get { return IsSingleInstance; } }
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("TRUE", true)]
        [InlineData("", false)]
        public void IsSingleInstanceSettingRule(string value, bool expected)
        {
            AppDomain domain = DomainWith(value);
            // The value is read inside the new domain, so it sees that domain's config, and it
            // comes back through SetData because the lambda runs across the domain boundary.
            domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("on", new Probe().SingleInstance));
            // Per the cases, a missing entry and "TRUE" mean single instance, and an empty value
            // does not.
            Assert.Equal(expected, domain.GetData("on"));
        }

        [Fact]
        public void StartWithoutArgumentsShowsMainWindowUntilClosed()
        {
            DomainWith("false").DoCallBack(() =>
            {
                Thread main = StartSta(() => typeof(FrmMain).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
                FrmMain form = WaitFor(() => Application.OpenForms.OfType<FrmMain>().FirstOrDefault(f => f.Visible));
                // The entry thread must still be alive here, blocked in the message loop until the
                // window closes.
                Assert.True(main.IsAlive);
                // Forms must be closed on the thread that created them, hence Invoke.
                form.Invoke(new Action(form.Close));
                Assert.True(main.Join(10000));
            });
        }

        [Fact]
        public void SecondLaunchEndsAndRestoresFirstWindow()
        {
            DomainWith(null).DoCallBack(() =>
            {
                FrmMain form = null;
                Thread first = StartSta(() => new SingleInstanceManager(
                    form = new FrmMain { ShowInTaskbar = false, WindowState = FormWindowState.Minimized }).Run(new string[0]));
                WaitFor(() => form != null && form.Visible ? form : null);
                Process second = StartProgram("");
                Assert.True(second.WaitForExit(10000));
                Assert.Equal(0, second.ExitCode);
                // Restoration is judged by ShowInTaskbar being back on and WindowState being
                // Normal.
                WaitFor(() => form.ShowInTaskbar && form.WindowState == FormWindowState.Normal ? form : null);
                form.Invoke(new Action(form.Close));
                Assert.True(first.Join(10000));
            });
        }

        [Fact]
        public void OneGuidArgumentStartsInstallerUninstall()
        {
            // The escaped quotes make the braced GUID arrive as one quoted argument; the test only
            // reads stdout.
            Process program = StartProgram("\\\"{5C2D1E0A-7B9F-4C3E-8A61-2F4D9B0E1C77}\\\"");
            Assert.Contains("msiexec /x {5C2D1E0A-7B9F-4C3E-8A61-2F4D9B0E1C77} /qf", program.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void UiThreadErrorShowsDialogThenIsLogged()
        {
            DomainWith("false").DoCallBack(() =>
            {
                MemoryAppender log = new MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(log);
                FrmMain form = new FrmMain();
                form.Load += delegate { throw new InvalidOperationException("故障"); };
                Thread ui = StartSta(() => new SingleInstanceManager(form).Run(new string[0]));
                Form dialog = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "应用程序发生异常"));
                // Nothing may be logged while the dialog is open; the Error entry appears only
                // after it closes.
                Assert.Empty(log.GetEvents());
                dialog.Invoke(new Action(dialog.Close));
                LoggingEvent logged = WaitFor(() => log.GetEvents().FirstOrDefault());
                Assert.Equal(Level.Error, logged.Level);
                Assert.Equal("故障", logged.ExceptionObject.Message);
                form.Invoke(new Action(form.Close));
                Assert.True(ui.Join(10000));
            });
        }
    }
}
