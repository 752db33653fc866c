/*
 * Calls the installer's private Install method through reflection with a fresh temp folder, then
 * checks exit codes, the operator SID saved in the registry, the properties of the last install
 * run, and the stage texts SetupProgress shows while installing and when cancelled. Tests in this
 * assembly share the updates cache, that registry value, native state and an environment variable,
 * so the assembly attribute runs them one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Native helper returning an ANSI string of the properties used by the most recent install
        /// run.
        /// </summary>
        [DllImport("libwinapi.so")]
        static extern IntPtr LastInstallProperties();

        /// <summary>
        /// A fixed user SID, passed both as an argument and through the callback, so the test can
        /// compare it with the saved OperatorSid.
        /// </summary>
        static readonly SecurityIdentifier Desktop = new SecurityIdentifier("S-1-5-21-1-2-3-1001");

        /// <summary>
        /// The positional arguments must match the private signature of Install in order and count,
        /// and the call returns a boxed int exit code. The operator SID saved by an earlier run is
        /// passed back in.
        /// </summary>
        static int Install(string root, string digest = Package.Hash, SetupProgress progress = null) =>
            (int)typeof(Setup).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[]
            {
                root, "", digest, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), Desktop,
                (Func<SecurityIdentifier>)(() => Desktop), Saved(), progress
            });

        static string Saved()
        {
            // Null when the key is missing or when the value is not a string.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Package.OperatorKey))
                return key?.GetValue("OperatorSid") as string;
        }

        static string Root()
        {
            // Each call makes a new GUID-named folder, so runs don't see each other's files.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        [Fact]
        public void OtherArgumentsGive87()
        {
            // 87 is the Windows invalid-parameter code, returned for an unsupported switch and for
            // /quiet with an extra argument.
            Assert.Equal(87, Setup.Main(new[] { "/passive" }));
            Assert.Equal(87, Setup.Main(new[] { "/quiet", "x" }));
        }

        [Fact]
        public void InstallUnpacksChecksRecordsAndCleansUp()
        {
            var root = Root();
            // A digest other than Package.Hash makes Install stop with 13 and leave the folder
            // empty.
            Assert.Equal(13, Install(root, new string('0', 64)));
            Assert.Empty(Directory.GetFileSystemEntries(root));
            // A successful run records Desktop as the operator and still removes everything it
            // unpacked into root.
            Assert.Equal(0, Install(root));
            Assert.Equal(Desktop.Value, Saved());
            Assert.Empty(Directory.GetFileSystemEntries(root));
            // The stand-in now reports the product installed, so the next run reinstalls.
            Assert.Equal(0, Install(root));
            Assert.Contains("REINSTALL=ALL", Marshal.PtrToStringAnsi(LastInstallProperties()));
        }

        [Fact]
        public void ProgressShowsPhasesAndCancels()
        {
            var root = Root();
            using (var progress = new SetupProgress())
            {
                var phases = new System.Collections.Generic.List<string>();
                var stage = progress.Controls.Find("Stage", true)[0];
                // Every stage change is recorded, in order.
                stage.TextChanged += (_, e) => phases.Add(stage.Text);
                Assert.Equal(0, progress.Run(() => Install(root, progress: progress)));
                // The Windows-preparation text is filtered out, so only the four fixed phases are
                // compared, in order.
                Assert.Equal(new[] { "Проверяем условия установки", "Устанавливаем файлы ГудСети", "Настраиваем службу ГудСети", "Завершаем установку" },
                    phases.FindAll(phase => phase != "Windows готовит установку"));
            }
            using (var progress = new SetupProgress())
            {
                // A cancel before the installer starts ends with 1602 without installing.
                progress.Shown += (_, e) => Cancel(progress);
                // 1602 is the Windows Installer code for a user cancel.
                Assert.Equal(1602, progress.Run(() => Install(root, progress: progress)));
            }
            using (var progress = new SetupProgress())
            {
                // A cancel while Windows Installer runs makes the handler answer 2.
                var stage = progress.Controls.Find("Stage", true)[0];
                // The cancel leaves the stage showing the cancel text, which raises TextChanged
                // again; the check stops that from clicking a second time.
                stage.TextChanged += (_, e) => { if (stage.Text != "Отмена запрошена") Cancel(progress); };
                Assert.Equal(1602, progress.Run(() => Install(root, progress: progress)));
                Assert.Equal("Отмена запрошена", stage.Text);
            }
        }

        /// <summary>
        /// Finds CancelSetup anywhere in the form's control tree and raises its Click as a user
        /// would.
        /// </summary>
        static void Cancel(SetupProgress progress) => ((Button)progress.Controls.Find("CancelSetup", true)[0]).PerformClick();
    }
}
