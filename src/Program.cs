/*
 * Launches a target application so its files stay replaceable while it runs, for updating. The
 * last command-line argument is the target path, and flags may appear anywhere before it. By
 * default the launcher copies itself to the temp folder and starts that copy with -nocopy,
 * -nodelay and -waitexit carrying its own process id, then exits. The copy waits for it to end,
 * then runs the target in a shadow-copying AppDomain, or as a plain process under -noshadow.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security.Policy;

namespace ShadowStart
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string[] argv = Environment.GetCommandLineArgs();

			try
			{
				// Index 0 holds the launcher's own path, so a length of one means no arguments
				// were given.
				if (argv.Length == 1)
				{
					MessageBox.Show(String.Format("Starts an application in Shadow Copy mode for updating.\r\nUsage: {0} [-nocopy] [-nodelay] [-noshadow] [-waitexit <processid>] <application path>", Assembly.GetExecutingAssembly().GetName().Name));
					return;
				}

				List<string> args = new List<string>(argv);

				if (!args.Contains("-nodelay"))
					Thread.Sleep(2000);

				int waitexit = args.IndexOf("-waitexit");
				if (waitexit != -1)
				{
					// A missing or non-numeric id throws here, outside the inner try, and reaches
					// the outer handler. A process that has already exited raises
					// ArgumentException, which is ignored.
					int pid = Int32.Parse(args[waitexit + 1]);
					try
					{
						Process p = Process.GetProcessById(pid);
						p.WaitForExit(60000);
					}
					catch (ArgumentException)
					{ }
					catch (SystemException)
					{ }
				}

				string appPath = argv[argv.Length - 1];
				if (!File.Exists(appPath))
				{
					MessageBox.Show(String.Format("Application \"{0}\" not found", appPath));
					return;
				}
				appPath = Path.GetFullPath(appPath);

				if (!args.Contains("-nocopy"))
				{
					// Relaunch from a temp copy so this launcher's own executable is not locked
					// while the target runs, letting updates replace it. A copy that an earlier
					// launch still runs can't be deleted, so this launch then takes a name of its own.
					string tempPath = Path.Combine(Path.GetTempPath(), "ShadowStartTemp.exe");
					try
					{
						if (File.Exists(tempPath))
							File.Delete(tempPath);
					}
					catch (UnauthorizedAccessException)
					{
						tempPath = Path.Combine(Path.GetTempPath(), String.Format("ShadowStartTemp{0}.exe", Guid.NewGuid()));
					}
					File.Copy(Assembly.GetEntryAssembly().Location, tempPath);

					// Passing this process's id lets the copy wait for the launcher to end before
					// starting the target.
					string copyArgs = String.Format("-nocopy -nodelay -waitexit {0} \"{1}\"", Process.GetCurrentProcess().Id, appPath);

					if (args.Contains("-noshadow"))
						copyArgs = "-noshadow " + copyArgs;

					Process.Start(tempPath, copyArgs);

					Environment.Exit(0);
				}
				else
				{
					if (!args.Contains("-noshadow"))
					{
						AppDomainSetup domSetup = new AppDomainSetup();
						// Assemblies the domain loads are copied to a cache first, so files under
						// ApplicationBase stay unlocked. ExecuteAssembly blocks until the target's
						// entry point returns.
						domSetup.ShadowCopyFiles = "true";
						string srcDir = Path.GetDirectoryName(appPath) + "\\";
						domSetup.ApplicationBase = srcDir;
						AppDomain dom = AppDomain.CreateDomain("ShadowStart", null, domSetup);
						dom.ExecuteAssembly(appPath);
					}
					else
						Process.Start(appPath);
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Shadow Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
