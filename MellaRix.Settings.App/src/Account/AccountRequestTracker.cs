/*
 * Pairs SDK submissions with their completion events on the dispatcher thread. ExecuteAsync counts
 * each request against a capacity, serializes submission through a one-slot semaphore, and
 * registers the returned id, which must strictly increase. It then waits, with a timeout, for
 * Receive to complete that id. An event that arrives while submit is still awaited, before its id
 * is known, is parked on the submitting entry as Early and checked once the id is registered.
 * Close cancels all pending and in-flight requests and makes later calls fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace MellaRix.Settings.App.Account {
 internal sealed class AccountRequestTracker {
  private sealed class PendingRequest{
   internal uint Kind;
   internal readonly TaskCompletionSource<AccountSdkNativeClient.EventData>Completion=new TaskCompletionSource<AccountSdkNativeClient.EventData>(TaskCreationOptions.RunContinuationsAsynchronously);
   internal AccountSdkNativeClient.EventData Early;
  }
  private readonly Dispatcher dispatcher;private readonly int capacity;
  private readonly SemaphoreSlim submissions=new SemaphoreSlim(1,1);private readonly CancellationTokenSource stopping=new CancellationTokenSource();
  private readonly Dictionary<ulong,PendingRequest>pending=new Dictionary<ulong,PendingRequest>();
  private PendingRequest submitting;private ulong highestRegisteredId;private int accepted;private bool closed;private bool capacityReported;private bool unexpectedReported;
  internal event Action<string>Diagnostic;
  internal int PendingCount{get{return pending.Count;}}internal int AcceptedCount{get{return accepted;}}
  internal AccountRequestTracker(Dispatcher dispatcher,int capacity=128){this.dispatcher=dispatcher;this.capacity=capacity;}
  internal async Task<AccountSdkNativeClient.EventData>ExecuteAsync(Func<Task<ulong>>submit,uint expectedKind,int timeoutMilliseconds=30000){
   dispatcher.VerifyAccess();if(closed)throw new OperationCanceledException("Account runtime closed");
   // Capacity counts requests from acceptance onward, including those still waiting on the
   // semaphore. The diagnostic is raised only the first time the limit is hit.
   if(accepted>=capacity){if(!capacityReported){capacityReported=true;Diagnostic?.Invoke("request_capacity_reached");}throw new AccountPageException("BUSY","Too many pending account requests");}
   accepted++;ulong id=0;var entry=new PendingRequest{Kind=expectedKind};
   // The outer finally releases the capacity slot and removes the id, whether completion, timeout
   // or cancellation ends the wait.
   try{
    await submissions.WaitAsync(stopping.Token);
    try{
     // Closed is rechecked after each await because Close can run while this method is suspended.
     if(closed)throw new OperationCanceledException("Account runtime closed");submitting=entry;id=await submit();if(closed)throw new OperationCanceledException("Account runtime closed");
     // Ids must be nonzero and above every earlier registered id. For example, after 7 has been
     // registered, a submit returning 7 or 5 throws.
     if(id==0||id<=highestRegisteredId)throw new InvalidOperationException("Account request IDs must increase");
     highestRegisteredId=id;pending.Add(id,entry);
     if(entry.Early!=null){if(entry.Early.RequestId!=id)throw new InvalidOperationException("Account response ID did not match submission");entry.Completion.TrySetResult(entry.Early);entry.Early=null;}
    }
    finally{submitting=null;submissions.Release();}
    using(var timer=new CancellationTokenSource()){var pendingTimeout=Task.Delay(timeoutMilliseconds,timer.Token);
     if(await Task.WhenAny(entry.Completion.Task,pendingTimeout)!=entry.Completion.Task)throw new TimeoutException("Account SDK completion timed out");
     timer.Cancel();var result=await entry.Completion.Task;if(closed)throw new OperationCanceledException("Account runtime closed");return result;}
   }
   finally{if(id!=0)pending.Remove(id);entry.Early=null;accepted--;}
  }
  /// <summary>
  /// A registered id with the wrong kind fails its request instead of completing it.
  /// </summary>
  internal void Receive(AccountSdkNativeClient.EventData value){
   dispatcher.VerifyAccess();if(closed)return;PendingRequest request;
   if(pending.TryGetValue(value.RequestId,out request)){if(value.Kind==request.Kind)request.Completion.TrySetResult(value);else request.Completion.TrySetException(new InvalidOperationException("Account response kind mismatch"));return;}
   // Events at or below the highest registered id that have no pending entry belong to finished or
   // abandoned requests and are dropped silently.
   if(value.RequestId<=highestRegisteredId)return;
   // Only one early event is parked, and only if its kind matches the submission in progress.
   if(submitting!=null&&submitting.Early==null&&value.Kind==submitting.Kind){submitting.Early=value;return;}
   if(!unexpectedReported){unexpectedReported=true;Diagnostic?.Invoke("unexpected_request_result");}
  }
  internal void Close(){
   // Canceling stopping releases any caller still waiting on the semaphore. The pending entries
   // are then canceled, followed by the submission in progress.
   dispatcher.VerifyAccess();if(closed)return;closed=true;stopping.Cancel();var drained=pending.Values.ToArray();pending.Clear();
   foreach(var item in drained)item.Completion.TrySetCanceled();
   if(submitting!=null){submitting.Early=null;submitting.Completion.TrySetCanceled();}
  }
 }
}
