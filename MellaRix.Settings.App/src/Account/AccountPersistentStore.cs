/*
 * Wraps a native account store loaded from a module. Exports are bound by name, a handle is opened
 * on a root path, and each operation is a versioned JSON request sent through the single execute
 * export, with the reply parsed back into a dictionary. The SDK key/value set is loaded at
 * construction and cached; each Write or Remove rewrites the whole set, tagged with the revision
 * the store last returned. Every member that calls the store takes the same lock, so native calls
 * are serialized. A failed SDK write sets Failed, which blocks further writes and commits until
 * PrepareRecoveryLoginAsync or a successful ClearAsync resets it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace MellaRix.Settings.App.Account {
 internal sealed class AccountPersistentStore:AccountSdkNativeClient.IStore,IDisposable {
  /// <summary>
  /// Parsed account state. UserId, Generation and Cookies are filled only when Active is true and
  /// otherwise stay null.
  /// </summary>
  internal sealed class Snapshot {
   internal string Revision,UserId,Generation,CleanupId,CleanupPhase;
   internal bool Active,LocalLogout,RecoveryPending,StorageUnavailable;
   internal int StorageError;internal string RecoveryId;
   internal Dictionary<string,string>Cookies;
  }
  [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Unicode)]
  private delegate int Open(string root,out ulong handle);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate int Execute(ulong handle,byte[]request,uint length,byte[]response,uint capacity,out uint written);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate int OpenChangeEvent(ulong handle,out ulong eventHandle);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate int Close(ulong handle);
  [DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)]
  private static extern IntPtr GetProcAddress(IntPtr module,string name);
  private readonly object gate=new object();
  private readonly Execute execute;private readonly Close close;private readonly IntPtr module;
  private ulong handle;private string sdkRevision;private Dictionary<string,string>values;
  internal bool Failed{get;private set;}
  private AccountPersistentStore(IntPtr module,string root){
   // Execute and close are bound before open, so a missing export throws before any native handle
   // exists.
   this.module=module;execute=Bind<Execute>(module,"account_store_execute");close=Bind<Close>(module,"account_store_close");Check(Bind<Open>(module,"account_store_open")(root,out handle));
   // If the first sdk_read fails, the already opened handle is closed through Dispose before the
   // error is rethrown.
   try{var load=Call(new{version=1,operation="sdk_read"});sdkRevision=(string)load["revision"];values=Strings(load["values"]);}catch{Dispose();throw;}
  }
  /// <summary>
  /// Opening the store and the first read are blocking native calls, so construction runs on the
  /// thread pool.
  /// </summary>
  internal static Task<AccountPersistentStore>CreateAsync(IntPtr module,string root){return Task.Run(()=>new AccountPersistentStore(module,root));}
  /// <summary>
  /// A missing export becomes STORAGE_UNAVAILABLE rather than a null delegate.
  /// </summary>
  private static T Bind<T>(IntPtr module,string name)where T:class{var pointer=GetProcAddress(module,name);if(pointer==IntPtr.Zero)throw new AccountPageException("STORAGE_UNAVAILABLE","Account storage unavailable");return Marshal.GetDelegateForFunctionPointer(pointer,typeof(T))as T;}
  /// <summary>
  /// Each nonzero result is logged and then mapped. Code 12 becomes STORAGE_CONFLICT, and any other
  /// nonzero code becomes STORAGE_UNAVAILABLE.
  /// </summary>
  private static void Check(int result){if(result!=0)MellaRix.Settings.App.Logging.SettingsLog.Account(MellaRix.Settings.App.Logging.SettingsLog.AccountStage.Storage,MellaRix.Settings.App.Logging.SettingsLog.AccountResult.Failed,result,0,0,0,0);if(result==12)throw new AccountPageException("STORAGE_CONFLICT","Account storage operation failed");if(result!=0)throw new AccountPageException("STORAGE_UNAVAILABLE","Account storage operation failed");}
  /// <summary>
  /// Serializes the request as UTF-8 JSON and passes it to execute with a 4 MiB response buffer.
  /// Only the first written bytes are then deserialized as a JSON object.
  /// </summary>
  private Dictionary<string,object> Call(object input){
   if(handle==0)throw new AccountPageException("STORAGE_UNAVAILABLE","Account storage closed");
   var serializer=new JavaScriptSerializer{MaxJsonLength=4*1024*1024};
   var request=Encoding.UTF8.GetBytes(serializer.Serialize(input));var response=new byte[4*1024*1024];
   // Both buffers are zeroed in the finally block whether or not the call succeeds, so request and
   // response contents do not stay in managed memory.
   try{uint written;Check(execute(handle,request,(uint)request.Length,response,(uint)response.Length,out written));
    // A written count larger than the buffer is rejected before it is used as a slice length.
    if(written>response.Length)throw new AccountPageException("STORAGE_UNAVAILABLE","Invalid storage response");
    // The strict decoder throws on invalid UTF-8 instead of substituting replacement characters.
    return serializer.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(response,0,(int)written));}
   finally{Array.Clear(request,0,request.Length);Array.Clear(response,0,response.Length);}
  }
  /// <summary>
  /// The ordinal comparer makes keys case-sensitive. A value that is not a string throws on the
  /// cast.
  /// </summary>
  private static Dictionary<string,string>Strings(object value){var result=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var item in(Dictionary<string,object>)value)result.Add(item.Key,(string)item.Value);return result;}
  /// <summary>
  /// Requires revision and active. Missing optional flags default to false, storage_error defaults
  /// to 0, and the ids and the phase default to an empty string.
  /// </summary>
  private static Snapshot Parse(Dictionary<string,object>value){
   var snapshot=new Snapshot{Revision=(string)value["revision"],Active=(bool)value["active"],
    LocalLogout=value.ContainsKey("local_logout")&&(bool)value["local_logout"],RecoveryPending=value.ContainsKey("recovery_pending")&&(bool)value["recovery_pending"],StorageUnavailable=value.ContainsKey("storage_unavailable")&&(bool)value["storage_unavailable"],StorageError=value.ContainsKey("storage_error")?Convert.ToInt32(value["storage_error"]):0,RecoveryId=value.ContainsKey("recovery_id")?(string)value["recovery_id"]:string.Empty,CleanupId=value.ContainsKey("cleanup_id")?(string)value["cleanup_id"]:string.Empty,CleanupPhase=value.ContainsKey("cleanup_phase")?(string)value["cleanup_phase"]:string.Empty};
   // An active snapshot must carry user_id, generation and cookies, or the lookup throws.
   if(snapshot.Active){snapshot.UserId=(string)value["user_id"];snapshot.Generation=(string)value["generation"];snapshot.Cookies=Strings(value["cookies"]);}return snapshot;
  }
  internal Task<Snapshot>SnapshotAsync(){return Task.Run(()=>{lock(gate)return Parse(Call(new{version=1,operation="read"}));});}
  /// <summary>
  /// The constructor's own event handle is disposed and replaced by the native one, so the returned
  /// wait handle owns and later closes it. If wrapping fails, the owning SafeWaitHandle closes the
  /// native handle.
  /// </summary>
  internal System.Threading.EventWaitHandle OpenSessionChangeEvent(){
   lock(gate){ulong changeHandle;Check(Bind<OpenChangeEvent>(module,"account_store_open_change_event")(handle,out changeHandle));
    if(changeHandle==0)throw new AccountPageException("STORAGE_UNAVAILABLE","Account event unavailable");
    var safe=new Microsoft.Win32.SafeHandles.SafeWaitHandle(new IntPtr(unchecked((long)changeHandle)),true);
    try{var wait=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset);wait.SafeWaitHandle.Dispose();wait.SafeWaitHandle=safe;return wait;}
    catch{safe.Dispose();throw;}}
  }
  /// <summary>
  /// After recovery_prepare, the SDK cache and its revision are reloaded so that later writes build
  /// on the store's current contents. Failed is cleared only after that reload succeeds.
  /// </summary>
  internal Task PrepareRecoveryLoginAsync(string recoveryId){return Task.Run(()=>{lock(gate){Call(new{version=1,operation="recovery_prepare",recovery_id=recoveryId});var load=Call(new{version=1,operation="sdk_read"});sdkRevision=(string)load["revision"];values=Strings(load["values"]);Failed=false;}});}
  /// <summary>
  /// Sends advance (0 by default) and returns the lifecycle number from the reply.
  /// </summary>
  internal Task<int>TrackingAsync(int advance=0){return Task.Run(()=>{lock(gate)return Convert.ToInt32(Call(new{version=1,operation="tracking",advance}) ["lifecycle"]);});}
  /// <summary>
  /// Commits are refused while Failed is set. A null initialToken is sent as an empty string.
  /// </summary>
  internal Task<Snapshot>CommitAsync(string revision,string userId,Dictionary<string,string>cookies,string initialToken=""){return Task.Run(()=>{lock(gate){if(Failed)throw new AccountPageException("STORAGE_UNAVAILABLE","SDK persistence failed");return Parse(Call(new{version=1,operation="commit",account_revision=revision,user_id=userId,cookies,initial_token=initialToken??""}));}});}
  internal Task<Snapshot>RevokeAsync(string generation){return Task.Run(()=>{lock(gate)return Parse(Call(new{version=1,operation="revoke",generation}));});}
  internal Task<Snapshot>PrepareCleanupAsync(string generation){return Task.Run(()=>{lock(gate)return Parse(Call(new{version=1,operation="cleanup_prepare_account",generation}));});}
  internal Task<Snapshot>CancelCleanupAsync(string id){return Task.Run(()=>{lock(gate)return Parse(Call(new{version=1,operation="cleanup_cancel",cleanup_id=id}));});}
  internal Task<Snapshot>ConfirmCleanupAsync(string id){return Task.Run(()=>{lock(gate)return Parse(Call(new{version=1,operation="cleanup_confirm",cleanup_id=id}));});}
  /// <summary>
  /// Sends the full next map along with the last known revision. The cached revision and values are
  /// replaced only after the store accepts the write, so a failed save leaves the cache unchanged.
  /// </summary>
  private void Save(Dictionary<string,string>next){var result=Call(new{version=1,operation="sdk_write",revision=sdkRevision,values=next});sdkRevision=(string)result["revision"];values=next;}
  /// <summary>
  /// Returns 0 with UTF-8 bytes when the key exists, 1 when it is absent, and -1 when Failed is set
  /// or the store is closed. In every case except 0, value is null.
  /// </summary>
  public int Read(string key,out byte[]value){
   lock(gate){value=null;if(Failed||handle==0)return -1;string text;if(!values.TryGetValue(key,out text))return 1;value=Encoding.UTF8.GetBytes(text);return 0;}
  }
  /// <summary>
  /// Edits a copy of the cache. Any exception, including invalid UTF-8 in value or a rejected save,
  /// sets Failed and returns -1.
  /// </summary>
  public int Write(string key,byte[]value){
   lock(gate){if(Failed)return -1;try{var next=new Dictionary<string,string>(values);next[key]=new UTF8Encoding(false,true).GetString(value);Save(next);return 0;}catch{Failed=true;return -1;}}
  }
  /// <summary>
  /// Removing an absent key still saves the unchanged copy.
  /// </summary>
  public int Remove(string key){
   lock(gate){if(Failed)return -1;try{var next=new Dictionary<string,string>(values);next.Remove(key);Save(next);return 0;}catch{Failed=true;return -1;}}
  }
  /// <summary>
  /// Saves an empty map. Failed is cleared only if that save succeeds.
  /// </summary>
  internal Task ClearAsync(){return Task.Run(()=>{lock(gate){Save(new Dictionary<string,string>());Failed=false;}});}
  /// <summary>
  /// Zeroing handle makes a second Dispose skip close and makes later Call attempts throw. The
  /// cached values are cleared in place.
  /// </summary>
  public void Dispose(){
   lock(gate){if(handle!=0){close(handle);handle=0;}var current=values;if(current!=null)current.Clear();}
  }
}}
