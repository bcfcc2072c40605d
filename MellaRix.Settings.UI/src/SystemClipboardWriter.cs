/*
 * Builds a WPF data object holding Unicode text plus two extra named clipboard formats, and places
 * it on the system clipboard. When the write throws, it finds which process holds the clipboard
 * open, sends a one-line description through the Diagnostic event, and then rethrows the original
 * exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using MellaRix.Settings.ViewModels.Clipboard;

namespace MellaRix.Settings.UI
{
    public sealed class SystemClipboardWriter : IClipboardWriter
    {
        public const string ExcludeFromMonitorFormat = "ExcludeClipboardContentFromMonitorProcessing";
        public const string IncludeInHistoryFormat = "CanIncludeInClipboardHistory";
        public static readonly SystemClipboardWriter Instance = new SystemClipboardWriter();
        public event Action<string> Diagnostic;
        public void WriteText(string text)
        {
            try
            {
                // Passing true asks WPF to leave the data on the clipboard after this process
                // exits.
                Clipboard.SetDataObject(CreateDataObject(text), true);
            }
            catch (Exception exception)
            {
                ReportFailure(exception);
                // Rethrowing keeps the failure visible to callers, and the report above only adds
                // detail.
                throw;
            }
        }

        private void ReportFailure(Exception error)
        {
            var ownerPid = 0U;
            var ownerProcess = string.Empty;
            // This returns zero when no window holds the clipboard open; then ownerPid stays 0 and
            // ownerProcess stays empty in the message.
            var owner = GetOpenClipboardWindow();
            if (owner != IntPtr.Zero && GetWindowThreadProcessId(owner, out ownerPid) != 0 && ownerPid != 0)
            {
                try
                {
                    using (var process = Process.GetProcessById((int)ownerPid))
                    {
                        ownerProcess = process.ProcessName;
                    }
                }
                catch (Exception exception)
                {
                    // A failed lookup, such as when the process has already exited, is recorded as
                    // query_ plus the exception type name in place of a process name.
                    ownerProcess = "query_" + exception.GetType().Name;
                }
            }
            // An exception from a subscriber is swallowed so it cannot replace the exception that
            // WriteText is about to rethrow.
            try
            {
                Diagnostic?.Invoke(string.Format("clipboard write failed type={0} hresult=0x{1:X8} ownerPid={2} ownerProcess={3}", error.GetType().FullName, error.HResult, ownerPid, ownerProcess));
            }
            catch
            {
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetOpenClipboardWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        public static DataObject CreateDataObject(string text)
        {
            var data = new DataObject();
            // Null text is stored as an empty string.
            data.SetData(DataFormats.UnicodeText, text ?? string.Empty);
            data.SetData(ExcludeFromMonitorFormat, new byte[] { 0, 0, 0, 0 });
            data.SetData(IncludeInHistoryFormat, new byte[] { 0, 0, 0, 0 });
            return data;
        }
    }
}
