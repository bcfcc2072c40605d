/*
 * Supports restarting the settings process during account recovery. Start launches a hidden copy
 * of the current executable, passing the parent process id and a quoted tab, and allows the child
 * to take the foreground. The child can use WaitForParent and WaitForOwnership to wait, 15 seconds
 * by default, for the parent to exit and for a mutex. Failures are logged and reported as false or
 * ignored rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace MellaRix.Settings.App.Account {
 internal static class AccountRecoveryRestart {
  [DllImport("user32.dll",SetLastError=true)]
  private static extern bool AllowSetForegroundWindow(uint processId);
  /// <summary>
  /// WaitOne grants ownership even when it throws AbandonedMutexException, so that case counts as
  /// acquired.
  /// </summary>
  internal static bool WaitForOwnership(Mutex mutex,int timeoutMs=15000){try{return mutex.WaitOne(timeoutMs);}catch(AbandonedMutexException){return true;}catch(Exception error){MellaRix.Settings.App.Logging.SettingsLog.Warn("account recovery instance wait failed type="+error.GetType().Name);return false;}}
  internal static bool WaitForParent(int pid,int timeoutMs=15000){
   // An ArgumentException from GetProcessById means no process has that id, so the parent is
   // treated as already exited.
   try{using(var parent=Process.GetProcessById(pid)){if(parent.WaitForExit(timeoutMs))return true;}MellaRix.Settings.App.Logging.SettingsLog.Warn("account recovery parent wait timed out");}
   catch(ArgumentException){return true;}
   catch(Exception error){MellaRix.Settings.App.Logging.SettingsLog.Warn("account recovery parent wait failed type="+error.GetType().Name);}
   return false;
  }
  internal static void Start(string tab){
   try{using(var process=Process.Start(new ProcessStartInfo{
    FileName=Process.GetCurrentProcess().MainModule.FileName,
    Arguments="--account-recovery-parent="+Process.GetCurrentProcess().Id+" --open-tab "+Quote(tab),
    UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})){
    if(process!=null&&!AllowSetForegroundWindow((uint)process.Id))
     MellaRix.Settings.App.Logging.SettingsLog.Warn("account recovery foreground grant failed code="+Marshal.GetLastWin32Error());
   }}
   catch(Exception error){MellaRix.Settings.App.Logging.SettingsLog.Warn("account recovery restart failed type="+error.GetType().Name);}
  }
  /// <summary>
  /// Applies Windows command-line quoting. A run of backslashes before a quote is doubled plus one
  /// escaping backslash, other runs are kept, and a trailing run is doubled before the closing
  /// quote. For example, a\"b becomes "a\\\"b". Null and empty values are returned unquoted.
  /// </summary>
  private static string Quote(string value){
   if(string.IsNullOrEmpty(value))return value;
   var text=new StringBuilder("\"");int slashes=0;
   foreach(var ch in value){if(ch=='\\'){slashes++;continue;}text.Append('\\',ch=='"'?slashes*2+1:slashes);slashes=0;text.Append(ch);}
   return text.Append('\\',slashes*2).Append('"').ToString();
  }
 }
}
