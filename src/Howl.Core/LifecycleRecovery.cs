using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Howl.Core;

/// <summary>Последняя асинхронная попытка побеждает; старые результаты отбрасываются.</summary>
public sealed class SettingsApplyQueue
{
 readonly SemaphoreSlim _gate=new(1,1);
 long _revision;
 public async Task EnqueueAsync(System.Func<bool> contextCurrent,System.Func<Task> apply,int pauseMs=600)
 {
  // The revision is taken before the pause. With the default 600 ms, two calls 300 ms apart play
  // out like this: the first wakes at 600, sees revision 2 and skips, so only the second applies,
  // at 900.
  long revision=Interlocked.Increment(ref _revision);
  await Task.Delay(pauseMs);
  await _gate.WaitAsync();
  // Both checks run only after the gate is taken, because a newer call may bump the revision while
  // this one waits. A stale call, or one whose context has moved on, returns without applying.
  try{if(revision!=Volatile.Read(ref _revision)||!contextCurrent())return;await apply();}
  finally{_gate.Release();}
 }
}

/// <summary>Связь connection → leaf, который одновременно дал неуспешное слепое решение и реальный рост исходящего трафика.</summary>
public sealed record ConnectionProgress(string Id,string Start,string Leaf,long Upload,long Download);
public sealed class StalledConnectionPolicy
{
 sealed record Observation(ConnectionProgress First,ConnectionProgress Last,long Since,long At,int Failures);
 readonly Dictionary<string,Observation>_observations=new();
 public void Reset()=>_observations.Clear();

 public IReadOnlyList<ConnectionProgress> Observe(IEnumerable<ConnectionProgress> connections,string failedLeaf,long now)
 {
  var all=connections.Where(c=>c.Leaf==failedLeaf).Take(512).ToDictionary(c=>c.Id);
  foreach(var stale in _observations.Keys.Where(id=>!all.ContainsKey(id)).ToArray())_observations.Remove(stale);
  var repeat=new List<ConnectionProgress>();
  foreach(var current in all.Values)
  {
   // A new id, a changed start or leaf, a moved download, a flat upload, a clock that did not
   // advance, or a gap over 120 s all restart the observation.
   if(!_observations.TryGetValue(current.Id,out var old)||old.First.Start!=current.Start||old.First.Leaf!=current.Leaf||current.Download!=old.Last.Download||current.Upload<=old.Last.Upload||now<=old.At||now-old.At>120_000)
   {_observations[current.Id]=new(current,current,now,now,1);continue;}
   var next=old with{Last=current,At=now,Failures=old.Failures+1};_observations[current.Id]=next;
   // A connection is reported only after at least 90 s, three samples in a row and net upload
   // growth. For example, samples at 0, 45 and 90 s qualify at the third. At most 8 are returned.
   if(now-old.Since>=90_000&&next.Failures>=3&&current.Upload>old.First.Upload&&repeat.Count<8)repeat.Add(current);
  }
  return repeat;
 }
 public static bool Unchanged(ConnectionProgress before,ConnectionProgress after)=>before==after;
}

/// <summary>Общие воспроизводимые сбои запуска. Сюда нельзя включать имена, пути, handles, сертификаты и ответы сети.</summary>
public sealed class StartupSupersededException:System.InvalidOperationException
{public StartupSupersededException():base(Loc.T("err_startup_superseded"))
  {}
}
public sealed class StartupTimeoutException:System.TimeoutException
{
 public StartupTimeoutException(string message):base(message)
  {}
}

public sealed class StartupAttempts
{
 readonly object _gate=new();
 readonly Dictionary<string,long>_cancelled=new();
 /// <summary>
 /// This is set when a new cancellation is dropped because the table is full. Until it passes,
 /// MayStart refuses every start, because that cancellation could not be honoured.
 /// </summary>
 long _rejectUntil;
 /// <summary>Только канонический UUID cleartext. Неверная длина доходит до обычного fail-closed ответа.</summary>
 public static bool CanonicalId(string? id)=>id is {Length:32}&&System.Guid.TryParseExact(id,"N",out var g)&&g.ToString("N")==id;
 /// <summary>
 /// The expiry must lie in the future and at most 120 s ahead.
 /// </summary>
 public static bool Valid(string id,long expires,long now)=>CanonicalId(id)&&expires>now&&expires<=now+120_000;
 /// <summary>Возвращает false, если допустимая, но неизвестная отмена отбрасывается из-за ограниченной памяти.</summary>
 public bool Cancel(string id,long expires,long now){lock(_gate){foreach(var stale in _cancelled.Where(x=>x.Value<=now).Select(x=>x.Key).ToArray())_cancelled.Remove(stale);if(!Valid(id,expires,now))return false;if(_cancelled.Count>=128&&!_cancelled.ContainsKey(id)){_rejectUntil=System.Math.Max(_rejectUntil,expires);return false;}_cancelled[id]=System.Math.Max(expires,_cancelled.GetValueOrDefault(id));}return true;}
 /// <summary>true only when bounded memory can retain cancellation through this attempt's wall deadline.</summary>
 public bool MayStart(string id,long expires,long now)
 {
  lock(_gate){foreach(var stale in _cancelled.Where(x=>x.Value<=now).Select(x=>x.Key).ToArray())_cancelled.Remove(stale);return Valid(id,expires,now)&&now>=_rejectUntil&&_cancelled.Count<128&&!_cancelled.ContainsKey(id);}
 }
}

/// <summary>Никогда не записывает входные данные, содержимое запроса, заголовки, полные URL, cookies, имена серверов или ответы сети.</summary>
public static class StartupLog
{
 /// <summary>
 /// Only type names and the HResult are logged, never message text.
 /// </summary>
 public static string Failure(System.Exception e)=>$"type={e.GetType().Name}; hresult=0x{e.HResult:X8}; inner={e.InnerException?.GetType().Name??"none"}";
 /// <summary>Фиксированные стадии: provider, native_apply, readback, rollback, superseded, transport_probe, success.</summary>
 public static void Write(string id,string stage,string result,long elapsed)=>AppEventLog.Log("connection",$"attempt={id}; stage={stage}; result={result}; elapsedMs={elapsed}");
}
