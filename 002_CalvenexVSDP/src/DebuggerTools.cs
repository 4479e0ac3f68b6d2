/*
 * Checks that the Mago native debug engine can be used, and registers it if not.
 * EnsureDLLRegistered looks for a DLL that loads and has a COM class registered; if that fails, it
 * offers to run regsvr32. EnsureRegistryKeyCreated writes the engine's metrics key. Both use
 * DebuggerGuid: it is the COM class that is checked and also the CLSID value that is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using PackageUtils;

namespace Calvenex.VSDP
{
	internal static class DebuggerTools
	{
		/// <summary>
		/// This is a bare file name. LoadLibrary finds it through the DLL search path, while
		/// File.Exists and regsvr32 look for it in the current directory.
		/// </summary>
		private const string DebuggerDLLName = "MagoNatDE.dll";
		private const string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0\AD7Metrics\Engine\{97348AC0-2B6B-4B99-A245-4C7E2C09D403}";
		private const string DebuggerGuid = "{97348AC0-2B6B-4B99-A245-4C7E2C09D403}";

		[DllImport("kernel32", EntryPoint = "LoadLibrary")]
		private static extern int LoadLibrary(string lpLibFileName);

		[DllImport("kernel32", EntryPoint = "FreeLibrary")]
		private static extern bool FreeLibrary(int hLibModule);

		public static void EnsureDLLRegistered()
		{
			int Handle = LoadLibrary(DebuggerDLLName);
			// A DLL that loads counts as registered only when COM knows the engine's class, the
			// CLSID that EnsureRegistryKeyCreated names.
			if (Handle > 0)
			{
				FreeLibrary(Handle);
				if (Registry.GetValue(@"HKEY_CLASSES_ROOT\CLSID\" + DebuggerGuid + @"\InprocServer32", null, null) != null)
					return;
			}

			// Reached when the DLL failed to load, or when it loaded but no InprocServer32 key
			// exists for its class.
			if (!File.Exists(DebuggerDLLName))
			{
				OutputWindow.Errors.WriteLine("Unable to find 'MagoNatDE.dll' to ensure the debugger DLL is registered with COM! You will have to manually register the DLL using the regsvr32.exe program.");
				return;
			}

			if (MessageBox.Show("The 'MagoNatDE.dll' must be registered with COM in order to use the debugger. Would you like VSDP to automatically register it?", "Register DLL", MessageBoxButtons.YesNo) != DialogResult.Yes)
				return;

			try
			{
				ProcessStartInfo StartInfo = new ProcessStartInfo("regsvr32.exe", DebuggerDLLName);
				StartInfo.CreateNoWindow = true;
				StartInfo.UseShellExecute = false;
				// Blocks the calling thread until regsvr32 exits. The exit code is not read, so
				// this method does not confirm that registration succeeded.
				Process.Start(StartInfo).WaitForExit();
			}
			catch (Exception Ex)
			{
				OutputWindow.Errors.WriteLine("Unable to register Mago DLL. You will have to manually ensure that it is registered. Details: " + Ex.Message);
			}
		}

		public static void EnsureRegistryKeyCreated()
		{
			// HKLM needs elevated rights. When they are missing, the exception is swallowed, and
			// any values already written stay in place.
			try
			{
				Registry.SetValue(RegistryPath, "CLSID", DebuggerGuid);
				Registry.SetValue(RegistryPath, "Name", "Mago Native");
				Registry.SetValue(RegistryPath, "ENC", 0, RegistryValueKind.DWord);
				Registry.SetValue(RegistryPath, "Disassembly", 1, RegistryValueKind.DWord);
				Registry.SetValue(RegistryPath, "Exceptions", 1, RegistryValueKind.DWord);
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
