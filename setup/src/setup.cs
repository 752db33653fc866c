/*
 * Installs a Windows Installer package embedded in the executable, after a chain of checks in
 * Main: administrator membership, a desktop user found through the shell window's process, no
 * per-user copy in that user's Run key, .NET Framework 4.8, and a lock file in Program Files that
 * stops a second copy. Main then settles the connection owner against the SID stored under HKLM
 * and asks for confirmation unless run with /quiet. It calls Install directly or through
 * SetupProgress. Install unpacks the package into a new restricted folder, checks its SHA-256,
 * records the owner and hands the file to MsiInstallProduct. Most exit codes pass through Report,
 * which shows a message unless quiet.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Starts the installer compiled into this executable.
/// </summary>
internal static class Setup
{
	/// <summary>
	/// Set once in Main from the arguments and read by Report, so a quiet run never shows any
	/// message box.
	/// </summary>
	private static bool quiet;

	/// <summary>
	/// Installs the Windows package.
	/// </summary>
	/// <param name="args">The process parameters.</param>
	/// <returns>The installation result.</returns>
	[STAThread]
	public static int Main(string[] args)
	{
		// Restricts later DLL loads to the System32 directory before any P/Invoke into msi.dll or
		// user32.dll; if Windows refuses, setup exits with 50 before doing anything else.
		if (!SetDefaultDllDirectories(0x00000800)) return 50;
		try
		{
			string digest = Package.Hash;
			string options = "";
			// A missing key makes Registry.GetValue return null, and Convert.ToInt32 turns that
			// into 0, so the check fails. 528040 is the Release value Windows records for .NET
			// Framework 4.8.
			bool dotNet = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0)) >= 528040;
			// Only no arguments or exactly "/quiet" pass. "/quiet x" or "/passive" both return 87.
			quiet = args.Length == 1 && args[0] == "/quiet";
			if (!quiet && args.Length != 0) return 87;
			// The Administrators group SID. Install later grants it full control of the unpack
			// folder.
			SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
			if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(administrators)) return Report(5, "Для установки службы требуются права администратора.");
			string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			SecurityIdentifier desktop = DesktopUser();
			if (desktop == null) return Report(5, "Не удалось определить владельца. Откройте установщик из рабочего стола Windows.");
			// Calling this delegate queries the shell again, so Install can detect a desktop user
			// change between the prompt and the install.
			Func<SecurityIdentifier> current = DesktopUser;
			// A value in the desktop user's Run key counts as a per-user copy. Setup stops with
			// 1638 and asks the user to remove that copy first.
			if (Registry.GetValue(@"HKEY_USERS\" + desktop.Value + @"\Software\Microsoft\Windows\CurrentVersion\Run", "MelraVia", null) != null) return Report(1638, "Закройте ГудСеть и удалите прежнюю пользовательскую версию через «Установленные приложения». Затем повторите запуск.");
			// Level 2 turns off Windows Installer's own dialogs. Progress is then shown only by
			// SetupProgress, or not at all in quiet mode.
			MsiSetInternalUI(2, IntPtr.Zero);
			if (!dotNet) return Report(1633, "Требуется .NET Framework 4.8. Установите обновления Windows и повторите запуск.");
			// Refuses to place the lock file and unpack folder under Program Files when that
			// folder is a junction or symbolic link.
			if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return 5;
			FileStream gate;
			try
			{
				// CreateNew with FileShare.None makes a second setup instance fail here.
				// DeleteOnClose removes the file when the using block below disposes it, including
				// when an exception escapes.
				gate = new FileStream(Path.Combine(root, "MelraVia-Setup.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
			}
			catch (IOException e) when ((e.HResult & 0xFFFF) == 80 || (e.HResult & 0xFFFF) == 183 || (e.HResult & 0xFFFF) == 32)
			{
				// The low 16 bits of HResult are the Win32 error: 80 and 183 mean the file already
				// exists, and 32 means another process holds it open.
				return Report(1618, "Установка ГудСети уже открыта. Вернитесь в первое окно и завершите установку.");
			}
			using (gate)
			{
				// Returns null when no owner key exists. It returns an empty string when the key
				// exists but the value is missing or isn't a string. An empty string doesn't match
				// the desktop SID, so the next check refuses it like a different owner.
				string saved = SavedOwner();
				if (saved != null && !desktop.Value.Equals(saved))
					return Report(5, "Не удалось подтвердить владельца. Установите ГудСеть из исходной учётной записи.");
				if (saved == null)
				{
					// A first-time owner needs a visible confirmation, so a quiet run without a
					// stored owner ends with 5 and no message.
					if (quiet) return 5;
					// No is the default button, so pressing Enter does not assign ownership by
					// accident.
					if (MessageBox.Show("Назначить владельцем подключения " + desktop.Translate(typeof(NTAccount)).Value + "?\n\nТолько этот пользователь сможет управлять профилями и восстановлением. Назначение сохранится после удаления ГудСети.",
						"Владелец ГудСети", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1602;
				}
				if (!quiet && MessageBox.Show("Установить ГудСеть " + Package.Version + "?\n\nВладелец подключения — " + desktop.Translate(typeof(NTAccount)).Value + ".\nВ комплект входят приложение, адаптер и служба. Значок появится при входе в Windows. Для обновления сначала закройте ГудСеть.",
					"Установка ГудСети", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return 1602;
				int result;
				// The progress window runs Install on a worker task. Any exception it throws comes
				// back through Run and reaches the outer catch.
				if (!quiet)
				{
					Application.EnableVisualStyles();
					using (var progress = new SetupProgress())
						result = progress.Run(() => Install(root, options, digest, administrators, desktop, current, saved, progress));
				}
				else
					result = Install(root, options, digest, administrators, desktop, current, saved, null);
				// Maps Windows Installer and setup codes to messages. 3010 appears because Install
				// passes REBOOT=ReallySuppress, so a needed restart is reported rather than
				// performed.
				switch (result)
				{
					case 0:
						return Report(0, "ГудСеть установлена. Откройте её из меню «Пуск».");
					case 3010:
						return Report(result, "Для завершения установки перезагрузите Windows.");
					case 5:
						return Report(5, "Владелец не подтверждён. Повторите запуск из его учётной записи.");
					case 13:
						return Report(result, "Проверка целостности не пройдена. Получите установщик заново.");
					case 1602:
						return Report(result, "Установка отменена. Когда будете готовы, запустите установщик снова.");
					case 1618:
						return Report(result, "Windows выполняет другую установку. Дождитесь её завершения и повторите попытку.");
					default:
						return Report(result, "Установка не завершена. Закройте приложение, проверьте права и повторите попытку. Код ошибки " + result.ToString() + ".");
				}
			}
		}
		catch (Exception)
		{
			// Any unexpected exception, including a failed unpack or registry write, ends as 1603.
			return Report(1603, "Не удалось подготовить или завершить установку. Проверьте права и свободное место на диске.");
		}
	}

	/// <summary>
	/// Sets the Windows Installer display level.
	/// </summary>
	/// <param name="level">The installer display level.</param>
	/// <param name="parent">The owner window handle.</param>
	/// <returns>The previous display level.</returns>
	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern int MsiSetInternalUI(int level, IntPtr parent);

	/// <summary>
	/// Installs the packaged Windows files.
	/// </summary>
	/// <param name="package">The package path.</param>
	/// <param name="properties">The configured properties.</param>
	/// <returns>The installation result.</returns>
	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern int MsiInstallProduct(string package, string properties);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern bool SetDefaultDllDirectories(uint flags);

	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern int MsiQueryProductState(string product);

	private static readonly RegistryKey Hive = Registry.LocalMachine;
	/// <summary>
	/// Finds the user of the interactive desktop by taking the process that owns the shell window
	/// and reading its token. It returns null whenever the shell is absent, sits in another
	/// session, runs in session 0, or its token can't be opened.
	/// </summary>
	private static SecurityIdentifier DesktopUser()
	{
		uint pid;
		if (GetWindowThreadProcessId(GetShellWindow(), out pid) == 0) return null;
		// 0x1000 requests limited query access, which is enough for OpenProcessToken.
		IntPtr process = OpenProcess(0x1000, false, (int)pid);
		if (process == IntPtr.Zero) return null;
		try
		{
			IntPtr token;
			using (Process shell = Process.GetProcessById((int)pid))
				using (Process self = Process.GetCurrentProcess())
					if (shell.SessionId != self.SessionId || shell.SessionId == 0) return null;
			// 0x0008 is TOKEN_QUERY, which WindowsIdentity needs to read the user SID.
			if (!OpenProcessToken(process, 0x0008, out token)) return null;
			try
			{
				using (WindowsIdentity desktop = new WindowsIdentity(token))
				{
					SecurityIdentifier user = desktop.User;
					// Accepts only SIDs with these two prefixes. Built-in accounts such as
					// LocalSystem (S-1-5-18) yield null, so setup can't make them owner.
					return user == null || (!user.Value.StartsWith("S-1-5-21-", StringComparison.Ordinal) && !user.Value.StartsWith("S-1-12-1-", StringComparison.Ordinal)) ? null : user;
				}
			}
			finally
			{
				CloseHandle(token);
			}
		}
		finally
		{
			CloseHandle(process);
		}
	}

	private static int Report(int code, string message)
	{
		// 0, 3010 and 1602 count as expected endings and get an information icon. Every other code
		// gets a warning.
		if (!quiet) MessageBox.Show(message, "Установка ГудСети", MessageBoxButtons.OK,
			code == 0 || code == 3010 || code == 1602 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
		return code;
	}

	private static string SavedOwner()
	{
		using (RegistryKey key = Hive.OpenSubKey(Package.OperatorKey))
			return key == null ? null : key.GetValue("OperatorSid") == null || key.GetValueKind("OperatorSid") != RegistryValueKind.String ? "" : (string)key.GetValue("OperatorSid");
	}

	/// <summary>
	/// Runs on the worker task when the progress window is used. It checks for cancellation at
	/// several points, so a request made before Windows Installer starts ends with 1602 without
	/// installing. The finally block deletes the unpacked package and its folder on every path.
	/// </summary>
	private static int Install(string root, string options, string digest, SecurityIdentifier administrators, SecurityIdentifier desktop, Func<SecurityIdentifier> current, string saved, SetupProgress progress)
	{
		if (progress != null && progress.CancellationRequested) return 1602;
		// State 5 means the product is already installed. The reinstall properties make Windows
		// Installer rewrite all features and files instead of treating the run as a repair no-op.
		if (MsiQueryProductState(Package.Product) == 5)
			options += " REINSTALL=ALL REINSTALLMODE=amus";
		var security = new DirectorySecurity();
		// Drops inheritance from Program Files, so only the two rules added below apply to the
		// folder and its files.
		security.SetAccessRuleProtection(true, false);
		foreach (SecurityIdentifier identity in new[] { administrators, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
			security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
		// The random 32-digit name keeps the folder unique. If it somehow exists, Install stops
		// rather than reuse a folder with unknown contents.
		string folder = Path.Combine(root, "MelraVia-Setup-" + Guid.NewGuid().ToString("N"));
		if (Directory.Exists(folder)) return 5;
		Directory.CreateDirectory(folder, security);
		string package = Path.Combine(folder, "MelraVia.msi");
		try
		{
			using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.msi"))
				using (FileStream unpacked = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				{
					source.CopyTo(unpacked);
					// Flushes to disk before the file is reopened for hashing and handed to
					// Windows Installer.
					unpacked.Flush(true);
				}
			// FileShare.Read blocks writers while hashing. BitConverter gives uppercase pairs such
			// as "AB-01", which become "AB01" for the comparison with the uppercase digest.
			using (FileStream candidate = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (SHA256 sha256 = SHA256.Create())
					if (BitConverter.ToString(sha256.ComputeHash(candidate)).Replace("-", "") != digest) return 13;
			if (progress != null && progress.CancellationRequested) return 1602;
			// Repeats the owner checks made in Main. The stored value and the desktop user must
			// both be unchanged, or the install stops with 5.
			if (SavedOwner() != saved || !desktop.Equals(current()))
				return 5;
			if (saved == null)
			{
				using (RegistryKey key = Hive.CreateSubKey(Package.OperatorKey))
					key.SetValue("OperatorSid", desktop.Value, RegistryValueKind.String);
			}
			// Reads the value back after the write, so the install goes ahead only when the
			// registry holds this desktop user's SID.
			if (SavedOwner() != desktop.Value)
				return 5;
			if (progress != null)
			{
				if (progress.CancellationRequested) return 1602;
				// After this point cancellation depends on Windows Installer accepting the cancel
				// reply from the message handler.
				progress.WindowsInstaller();
			}
			return MsiInstallProduct(package, "REBOOT=ReallySuppress " + options);
		}
		finally
		{
			File.Delete(package);
			// Directory.Delete without recursion expects the folder to be empty, which holds once
			// the package file is gone.
			Directory.Delete(folder);
		}
	}

	[DllImport("user32.dll")]
	private static extern IntPtr GetShellWindow();

	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

	[DllImport("kernel32.dll")]
	private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr handle);
}

/// <summary>
/// Modal progress window for Install. A UI timer polls the worker task, while the installer
/// callback updates phase and canCancel from another thread. That is why those fields are volatile.
/// </summary>
internal sealed class SetupProgress : Form
{
	private delegate int Handler(IntPtr context, uint message, uint record);
	private readonly Label stage = new Label { Name = "Stage", AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
	private readonly Label elapsed = new Label { Name = "Elapsed", AutoSize = true, Anchor = AnchorStyles.Left };
	private readonly Label detail = new Label { Name = "Hint", AutoSize = true, Margin = new Padding(0, 12, 0, 18) };
	private readonly Button cancel = new Button { Name = "CancelSetup", Text = "Отменить", AutoSize = true,
		Padding = new Padding(12, 4, 12, 4), Anchor = AnchorStyles.Right };
	private readonly Stopwatch clock = new Stopwatch();
	private volatile bool requested;
	private volatile string phase = "Проверяем комплект установки";
	private volatile bool canCancel = true;
	/// <summary>
	/// Set only when the work has completed. It lets OnFormClosing allow the final Close while
	/// rejecting user closes before that.
	/// </summary>
	private bool finished;

	internal bool CancellationRequested
	{
		get { return requested; }
	}

	internal SetupProgress()
	{
		Text = "Установка ГудСети";
		Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Font = new System.Drawing.Font("Segoe UI", 10F);
		BackColor = System.Drawing.SystemColors.Window;
		ForeColor = System.Drawing.SystemColors.WindowText;
		var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 5, AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24, 18, 24, 16), Dock = DockStyle.Fill };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		var heading = new Label { Text = "ГудСеть " + Package.Version, AutoSize = true,
			Font = new System.Drawing.Font(Font.FontFamily, 16F, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, 14) };
		detail.MinimumSize = new System.Drawing.Size(450, 0);
		var bar = new ProgressBar { AccessibleName = "Ход установки", Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28,
			Width = 430, Height = 8, Margin = Padding.Empty, Anchor = AnchorStyles.Left | AnchorStyles.Right };
		foreach (Control control in new Control[] { heading, stage, bar, detail })
		{
			// Uses the current control count as the row index, putting heading, stage, bar and
			// detail in rows 0 to 3 across both columns.
			layout.Controls.Add(control, 0, layout.Controls.Count);
			layout.SetColumnSpan(control, 2);
		}
		layout.Controls.Add(elapsed, 0, 4);
		layout.Controls.Add(cancel, 1, 4);
		Controls.Add(layout);
		cancel.Click += (sender, e) => RequestCancel();
		// Esc triggers the cancel button. DialogResult None keeps that click from closing the
		// modal dialog.
		CancelButton = cancel;
		cancel.DialogResult = DialogResult.None;
		UpdateText();
	}

	/// <summary>
	/// Blocks in ShowDialog until the timer sees the task finish. The task starts in Shown, so the
	/// window is visible before installation begins. GetResult returns Install's code or rethrows
	/// its exception.
	/// </summary>
	internal int Run(Func<int> install)
	{
		Task<int> work = null;
		using (var timer = new System.Windows.Forms.Timer { Interval = 150 })
		{
			Shown += delegate
			{
				clock.Start();
				work = Task.Run(() => Execute(install));
				timer.Start();
			};
			timer.Tick += delegate
			{
				UpdateText();
				if (work.IsCompleted)
				{
					timer.Stop();
					finished = true;
					Close();
				}
			};
			ShowDialog();
			return work.GetAwaiter().GetResult();
		}
	}

	private void RequestCancel()
	{
		// Ignores clicks when cancellation is already requested, when Windows Installer has hidden
		// its cancel option, or when the work is done.
		if (finished || !canCancel || requested) return;
		requested = true;
		UpdateText();
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Closing the window with the title bar button becomes a cancel request, and the window
		// stays open until the work ends.
		if (!finished && e.CloseReason == CloseReason.UserClosing)
		{
			e.Cancel = true;
			RequestCancel();
		}
		base.OnFormClosing(e);
	}

	private void UpdateText()
	{
		stage.Text = requested ? "Отмена запрошена" : phase;
		detail.Text = requested ? "Ждём ответа Windows. Не закрывайте установщик.\nОтмена может занять несколько минут." :
			"При первом запуске Windows может потребоваться\nнесколько минут. Повторный запуск не нужен.";
		// The mm format wraps past an hour, so 61 minutes shows as 01:xx.
		elapsed.Text = "Прошло " + clock.Elapsed.ToString(@"mm\:ss");
		cancel.Enabled = canCancel && !requested;
	}

	internal void WindowsInstaller()
	{
		phase = "Windows готовит установку";
	}

	[DllImport("msi.dll")]
	private static extern int MsiSetExternalUIRecord(Handler handler, uint filter, IntPtr context, IntPtr previous);
	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern int MsiRecordGetString(uint record, uint field, System.Text.StringBuilder value, ref uint length);
	[DllImport("msi.dll")]
	private static extern int MsiRecordGetInteger(uint record, uint field);

	/// <summary>
	/// Handles Windows Installer messages: the top byte of the message is its type. Common data
	/// with field 1 equal to 2 carries cancel availability, and ActionStart records name the
	/// action, which sets the displayed phase. Returning 2 (IDCANCEL) on ActionStart or Progress
	/// messages asks Windows Installer to cancel, and 0 leaves the message unhandled.
	/// </summary>
	private int MessageFromInstaller(IntPtr context, uint message, uint record)
	{
		uint type = message >> 24;
		if (type == 0x0B)
		{
			if (MsiRecordGetInteger(record, 1) == 2)
				canCancel = MsiRecordGetInteger(record, 2) == 1;
			return 0;
		}
		if (type == 0x08)
		{
			var action = new System.Text.StringBuilder(128);
			uint length = (uint)action.Capacity;
			// An action name longer than 128 characters makes the call fail, so the phase stays as
			// it was.
			if (MsiRecordGetString(record, 1, action, ref length) == 0)
			{
				switch (action.ToString())
				{
					case "FindRelatedProducts":
					case "AppSearch":
					case "LaunchConditions":
						phase = "Проверяем условия установки";
						break;
					case "InstallInitialize":
					case "InstallFiles":
						phase = "Устанавливаем файлы ГудСети";
						break;
					case "InstallServices":
					case "StartServices":
						phase = "Настраиваем службу ГудСети";
						break;
					case "InstallFinalize":
						phase = "Завершаем установку";
						break;
				}
			}
		}
		return requested && canCancel && (type == 0x08 || type == 0x0A) ? 2 : 0;
	}

	/// <summary>
	/// Registers the record handler on the worker thread before running Install. The filter 0x0D00
	/// selects ActionStart, Progress and CommonData messages. A registration error code is returned
	/// as if it were the install result.
	/// </summary>
	private int Execute(Func<int> install)
	{
		var handler = new Handler(MessageFromInstaller);
		int rejected = MsiSetExternalUIRecord(handler, 0x0D00, IntPtr.Zero, IntPtr.Zero);
		if (rejected != 0) return rejected;
		try { return install(); }
		finally
		{
			MsiSetExternalUIRecord(null, 0, IntPtr.Zero, IntPtr.Zero);
			// Keeps the delegate reachable until the native handler is removed. Otherwise the
			// garbage collector could free it while msi.dll still calls it.
			GC.KeepAlive(handler);
		}
	}
}

/// <summary>
/// Constants for the embedded package: the HKLM subkey holding the owner SID, the product code
/// checked for an existing install, the expected uppercase SHA-256 of the package, and the version
/// shown in prompts.
/// </summary>
internal static class Package
{
	internal const string OperatorKey = @"Software\MelraVia";
	internal const string Product = "{6FF5154C-4DC5-DCA1-3084-CA3D580D80D2}";
	internal const string Hash = "D996D714BACF03E528CE69862FC172466B7E7AFDACDA8796A1C92F7B560113BA";
	internal const string Version = "0.1.14";
}
