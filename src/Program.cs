/*
 * Starts one instance of the backup and restore tool per tenant. A named mutex detects a running
 * instance; if one exists, this process raises that instance's window and exits. Otherwise it
 * shows the form, or, when the first argument contains "hidden", runs the console backup/restore
 * with the arguments. Unhandled exceptions are logged. A small Mapping type is also defined.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;
using System.Windows.Forms;

using Microsoft.Win32;

using GenericUtilsNet;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Linq;

namespace BackupAndRestoreDb {
	#region ==== PROGRAM CLASS
	internal static class Program {
		[System.Runtime.InteropServices.DllImport("User32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		[STAThread]
		static void Main( string[] args ) {
			try {
				// Failures are swallowed, so the mutex name below uses whatever TenantName holds
				// afterwards.
				GlobalProperties.SetProgramsPath(  Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), false );
			} catch {}			
			
			bool new_instance;
			Mutex my_mutex=null;
			try { 
				// The tenant suffix lets different tenants run side by side while blocking a
				// second copy for the same tenant.
				my_mutex=new Mutex(true, string.Format("BackupAndRestoreDb{0}",GlobalProperties.TenantName), out new_instance ); 
				if ( !new_instance ) {
					string tname = GlobalProperties.TenantName;
					string target = @"BRIVOLIA Phone System Backup and Restore Tool";
					if (tname != null && tname != string.Empty)
						target = string.Format("{0} {1}", target, tname);
					my_mutex.Close();
					Process[] pr=Process.GetProcessesByName( "alviTia" );
					foreach( Process p in pr ) {
                        IntPtr ptr = p.MainWindowHandle;
						// Only a window whose title matches exactly is raised; for tenant "A" that
						// title ends in " A".
						if( ptr != IntPtr.Zero && p.MainWindowTitle.Equals( target ) ) {
							SetForegroundWindow( ptr );
						}
                    }
					return;
                }

				AppDomain.CurrentDomain.UnhandledException+=new UnhandledExceptionEventHandler( OnUnhandledException );
				// The match is case-insensitive, so "/Hidden" or "runhidden" both select the
				// console path; no arguments shows the form.
				if( args.Length == 0 || ( args.Length > 0 && !args[0].ToLower().Contains( "hidden" ) ) ) {
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
					Application.Run(new BackUpRestoreForm(args));
				} else {
					bool is_initialized = true;
					BackupAndRestoreConsole.BackUpRestore backuprestore = new BackupAndRestoreConsole.BackUpRestore( ref is_initialized );
					// LoadArgs runs only if the constructor reports success through the ref flag.
					if ( is_initialized )
						backuprestore.LoadArgs(args);
				}
			} finally {
				// Runs even when the form or console throws.
				if (my_mutex!=null) {
					my_mutex.Close();
					my_mutex=null;
				}
			}
		}
	
		private static void OnUnhandledException( object o, UnhandledExceptionEventArgs e ) {
			try {
				Log.Error( "An unhandled exception occurred in one of the modules" );
				Log.Error( string.Format( "Application is terminating: {0}", e.IsTerminating ? "Y" : "N" ) );
				Log.Exception( (Exception)e.ExceptionObject );
			} catch {}
		}
	}
	#endregion
	/// <summary>
	/// References stays null unless the three-argument constructor is used.
	/// </summary>
	internal class Mapping {
		internal string FieldName=string.Empty;
		internal bool Custom;
		internal ForeignReference[] References;
		internal Mapping( string fieldname ) { FieldName=fieldname; }
		internal Mapping( string fieldname, bool custom ) { FieldName=fieldname; Custom=custom; }
		internal Mapping( string fieldname, bool custom, ForeignReference[] references ) { FieldName=fieldname; Custom=custom; References=references; }
	}
}
