/*
 * Tracks provider tasks started on the dispatcher thread so that callers can wait for them. Each
 * Start registers a completion task that is removed and completed when the provider finishes, with
 * any provider exception swallowed. DrainAsync also seals the tracker, so any later Start throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace MellaRix.Settings.App.Account {
 internal sealed class AccountProviderTasks {
  private readonly Dispatcher dispatcher;private readonly HashSet<Task>active=new HashSet<Task>();private bool sealedForDrain;internal int Count{get{return active.Count;}}
  internal AccountProviderTasks(Dispatcher dispatcher){this.dispatcher=dispatcher;}
  internal void Start(Func<Task> provide){
   dispatcher.VerifyAccess();if(sealedForDrain)throw new InvalidOperationException("Account providers are already drained");
   var cleaned=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);active.Add(cleaned.Task);RunAsync(provide,cleaned);
  }
  private async Task RunAsync(Func<Task> provide,TaskCompletionSource<bool>cleaned){
   try{await provide();}
   catch{}
   finally{
    active.Remove(cleaned.Task);cleaned.TrySetResult(true);}
  }
  /// <summary>
  /// Both waits cover only the tasks active at the time of the call. A Start after WaitCurrentAsync
  /// is not awaited.
  /// </summary>
  internal Task DrainAsync(){dispatcher.VerifyAccess();sealedForDrain=true;return Task.WhenAll(active.ToArray());}
  internal Task WaitCurrentAsync(){dispatcher.VerifyAccess();return Task.WhenAll(active.ToArray());}
 }
}
