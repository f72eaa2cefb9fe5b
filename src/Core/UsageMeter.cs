/*
 * Tracks free usage time per calendar day through a pluggable store. Begin marks a start time.
 * Checkpoint folds the elapsed time into the store and moves the start forward. End checkpoints
 * and then stops. UsedSeconds combines the saved total with the running time, so it stays current
 * between checkpoints.
 */
using System.Globalization;

namespace Simul.Core;
public interface IUsageStore{string? Day{get;set;}double Seconds{get;set;}}
public sealed class MemoryUsageStore:IUsageStore{public string? Day{get;set;}public double Seconds{get;set;}}

public sealed class UsageMeter
{
    public const int DailyFreeSeconds=600;
    private readonly IUsageStore _store;private readonly Func<DateTimeOffset> _clock;private DateTimeOffset? _startedAt;
    public UsageMeter(IUsageStore store,Func<DateTimeOffset>? clock=null){_store=store;_clock=clock??(()=>DateTimeOffset.Now);}
    public bool IsRunning=>_startedAt.HasValue;
    public double UsedSeconds=>SavedToday(_clock())+RunningSeconds(_clock());
    public double RemainingSeconds=>Math.Max(0,DailyFreeSeconds-UsedSeconds);
    public bool CanStart(bool unlocked)=>unlocked||RemainingSeconds>0;
    public void Begin(){if(!_startedAt.HasValue)_startedAt=_clock();}
    public void Checkpoint()
    {if(!_startedAt.HasValue)return;var now=_clock();_store.Day=DayKey(now);_store.Seconds=SavedToday(now)+RunningSeconds(now);_startedAt=now;}
    public void End(){Checkpoint();_startedAt=null;}
    /// <summary>
    /// Saved seconds count only when the stored day key matches today. Otherwise the day has rolled
    /// over and the total starts again at zero.
    /// </summary>
    private double SavedToday(DateTimeOffset now)=>_store.Day==DayKey(now)?Math.Max(0,_store.Seconds):0;
    private double RunningSeconds(DateTimeOffset now)
    {
        if(_startedAt is not{} started)return 0;var dayStart=new DateTimeOffset(now.Year,now.Month,now.Day,0,0,0,now.Offset);
        // Running time is clamped to start at midnight in now's offset. For example, a start at
        // 23:59:50 checked at 00:00:05 yields 5 seconds.
        return Math.Max(0,(now-(started>dayStart?started:dayStart)).TotalSeconds);
    }
    private static string DayKey(DateTimeOffset value)=>value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
}
