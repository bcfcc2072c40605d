/*
 * Resolves the signing export once, from the module handle given to the constructor. SignAsync
 * then copies an AccountPageRequest into a native SignRequest whose strings live in an
 * AccountSdkNativeClient.Memory scope, and calls the export on a pool thread. Headers arrive
 * through the callback and are gathered into a Result. The callback fills the same Result object
 * the task later returns, so the outcome is whatever the callback last recorded, unless the
 * export's own return value overrides it. Text turns each native UTF-8 span into a string after
 * checking its size and pointer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MellaRix.Settings.App.Account
{
    /// <summary>
    /// Signs page requests through the network module's signing export, which answers through a
    /// callback with the headers to add. Status 0 carries those headers; any other status is a
    /// degraded result with none: 1 when the module lacks the export, 2 when the export refuses
    /// the request, otherwise the BridgeStatus the callback reports.
    /// </summary>
    internal sealed class AccountBdmsSigner
    {
        /// <summary>
        /// Headers starts empty, and SignAsync swaps in a fresh empty dictionary whenever the final
        /// status is not 0, so callers never see headers left over from a failed callback.
        /// </summary>
        internal sealed class Result
        {
            internal int Status;
            internal IDictionary<string, string> Headers = new Dictionary<string, string>();
        }
        /// <summary>
        /// Sequential layout with Pack = 8 fixes the field order and alignment of the marshaled
        /// struct; SignAsync fills Size with that marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct SignRequest
        {
            public uint Size, Reserved;
            public AccountSdkNativeClient.Text Url, Method, Body;
            public AccountSdkNativeClient.Pairs Headers;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Callback(IntPtr context, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Sign(ref SignRequest request, Callback callback, IntPtr context);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private readonly Sign sign;

        internal AccountBdmsSigner(IntPtr networkModule)
        {
            // A zero module handle skips the lookup, so sign stays null and SignAsync answers
            // Status 1 without starting a task.
            IntPtr pointer = networkModule == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(networkModule, "settings_account_network_sign");
            if (pointer != IntPtr.Zero) sign = (Sign)Marshal.GetDelegateForFunctionPointer(pointer, typeof(Sign));
        }

        internal Task<Result> SignAsync(AccountPageRequest request, CancellationToken cancellation)
        {
            if (sign == null) return Task.FromResult(new Result { Status = 1 });
            return Task.Run(() =>
            {
                // Cancellation is checked again inside the task, because Task.Run skips the
                // delegate only if the token is already cancelled when scheduled; a cancelled call
                // ends as a cancelled task, not as a Result.
                cancellation.ThrowIfCancellationRequested();
                // Starts at 2, so an export that returns 0 without ever calling back still yields
                // a degraded result.
                Result result = new Result { Status = 2 };
                // The export calls back before it returns, so the callback only has to live for
                // the call. No exception may cross back into native code.
                Callback callback = (context, value) =>
                {
                    try
                    {
                        AccountSdkNativeClient.NativeEvent e = Marshal.PtrToStructure<AccountSdkNativeClient.NativeEvent>(value);
                        result.Status = e.BridgeStatus;
                        if (e.BridgeStatus != 0) return;
                        // More than 128 pairs, or a nonzero count with a null array, throws into
                        // the catch below and becomes Status 2; the reset after the native call
                        // then clears any pairs copied before the failure.
                        if (e.Headers.Count > 128u || (e.Headers.Count != 0 && e.Headers.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid signed headers");
                        int pairSize = Marshal.SizeOf(typeof(AccountSdkNativeClient.Pair));
                        for (int i = 0; i < (int)e.Headers.Count; i++)
                        {
                            // Pairs sit in one contiguous array, so pair i is at Data + i ×
                            // pairSize; for example, i = 2 reads at Data + 2 × pairSize. A
                            // repeated name keeps its last value.
                            AccountSdkNativeClient.Pair pair = Marshal.PtrToStructure<AccountSdkNativeClient.Pair>(IntPtr.Add(e.Headers.Data, i * pairSize));
                            result.Headers[Text(pair.Name)] = Text(pair.Value);
                        }
                    }
                    catch { result.Status = 2; }
                };
                using (AccountSdkNativeClient.Memory memory = new AccountSdkNativeClient.Memory())
                {
                    SignRequest native = new SignRequest
                    {
                        Size = (uint)Marshal.SizeOf(typeof(SignRequest)),
                        Url = memory.Add(request.Url), Method = memory.Add(request.Method), Body = memory.Add(request.Body),
                        Headers = memory.AddPairs(request.Headers)
                    };
                    // A nonzero return discards whatever the callback set and reports 2.
                    if (sign(ref native, callback, IntPtr.Zero) != 0) return new Result { Status = 2 };
                    // Keeps the delegate reachable until the native call has returned, so its
                    // thunk is not collected during the call.
                    GC.KeepAlive(callback);
                }
                if (result.Status != 0) result.Headers = new Dictionary<string, string>();
                return result;
            }, cancellation);
        }

        private static string Text(AccountSdkNativeClient.Text text)
        {
            // Each span is capped at 65536 bytes, and a nonzero size with a null pointer is
            // refused; either throws into the callback's catch. A zero size gives an empty string
            // without reading Data.
            if (text.Size > 65536u || (text.Size != 0 && text.Data == IntPtr.Zero)) throw new InvalidOperationException("Invalid signed header");
            byte[] bytes = new byte[(int)text.Size];
            if (bytes.Length != 0) Marshal.Copy(text.Data, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
