/*
 * Decodes submitted video frames on one long-running background task and bounds the backlog by
 * frame count, byte total and age. Submit enqueues frames under a single lock and pulses the
 * worker. When a bound is exceeded or Invalidate is called, Recover empties the queue, increments
 * the generation, schedules the reset callback and rejects frames until one marked refresh
 * arrives. Run calls decode outside the lock. Decode results go through Publish, which rechecks
 * the frame's generation under the lock so frames queued before a reset cannot publish.
 * VideoTimingCounter separately tracks elapsed Stopwatch ticks and a peak without locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace RemotePC;
internal sealed record VideoQueueSample(int Frames,int Bytes,bool Failed,long DiscardedFrames,bool Recovering=false,long Recoveries=0,long CompletedRecoveries=0,string? LastRecoveryReason=null);
internal sealed class VideoDecodeQueue:IDisposable{
    internal const int MaxFrames=8,MaxBytes=4*1024*1024,MaxAgeMs=250;
    readonly object gate=new();
    readonly Queue<(byte[] Data,long Timestamp,bool Refresh,long Generation)> frames=new();
    readonly Func<byte[],Func<Action,bool>,bool> decode;
    readonly Action cleanup,reset;
    readonly Task worker;
    /// <summary>
    /// needsKeyFrame gates Submit, resetPending tells the worker to call reset, and recovering
    /// stays true until a refresh frame of the current generation decodes successfully.
    /// </summary>
    int bytes;bool stopped,failed,needsKeyFrame,resetPending,recovering;long discarded;
    long generation,recoveries,completedRecoveries;string? lastRecoveryReason;
    internal Task Completion=>worker;
    internal bool NeedsKeyFrame{get{lock(gate)return needsKeyFrame;}}
    internal VideoDecodeQueue(Func<byte[],bool> decode,Action cleanup,Action reset):this(
        (data,_)=>decode(data),cleanup,reset){}
    internal VideoDecodeQueue(Func<byte[],Func<Action,bool>,bool> decode,Action cleanup,Action reset){
        this.decode=decode;
        this.cleanup=cleanup;
        this.reset=reset;
        worker=Task.Factory.StartNew(Run,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
    }
    internal void Submit(byte[] data,bool refresh=false){
        lock(gate){
            if(stopped)return;
            if(failed){discarded++;return;}
            // A frame larger than the whole byte budget can never fit, so it forces recovery and
            // is dropped even if it is a refresh.
            if(data.Length>MaxBytes){
                Recover("byte_limit");
                discarded++;
                return;
            }
            // Limits are checked before the key-frame gate. With 8 frames queued, a refresh frame
            // clears all 8 and is then accepted as the first frame of the new generation.
            if(frames.Count>=MaxFrames)Recover("frame_limit");
            else if(bytes+data.Length>MaxBytes)Recover("byte_limit");
            if(needsKeyFrame&&!refresh){discarded++;return;}
            needsKeyFrame=false;
            frames.Enqueue((data,Stopwatch.GetTimestamp(),refresh,generation));
            bytes+=data.Length;
            Monitor.Pulse(gate);
        }
    }
    internal VideoQueueSample Read(){lock(gate)return new(frames.Count,bytes,failed,discarded,recovering,recoveries,completedRecoveries,lastRecoveryReason);}
    internal void Invalidate(string reason){lock(gate){if(!stopped&&!failed)Recover(reason);}}
    bool Publish(long expectedGeneration,Action publish){
        // Do not overlap or precede a reference resynchronisation.
        lock(gate){
            if(stopped||failed||expectedGeneration!=generation)return false;
            publish();
            return true;
        }
    }
    void Recover(string reason){
        // While a key frame is already awaited, further overflows do not bump the generation or
        // the recovery count.
        if(needsKeyFrame)return;
        generation++;
        recoveries++;lastRecoveryReason=reason;
        discarded+=frames.Count;frames.Clear();bytes=0;
        needsKeyFrame=true;recovering=true;resetPending=true;
        Monitor.PulseAll(gate);
    }
    void Run(){
        try{
            while(true){
                bool doReset;(byte[] Data,long Timestamp,bool Refresh,long Generation)item=([],0,false,0);
                lock(gate){
                    while(!stopped&&!failed&&!resetPending&&frames.Count==0)Monitor.Wait(gate);
                    if(stopped||failed)return;
                    doReset=resetPending;resetPending=false;
                    if(!doReset){
                        // If the oldest frame is over 250 ms old, the queue is cleared; the next
                        // pass then sees resetPending and calls reset.
                        if(Stopwatch.GetElapsedTime(frames.Peek().Timestamp).TotalMilliseconds>MaxAgeMs){Recover("frame_age");continue;}
                        item=frames.Dequeue();bytes-=item.Data.Length;
                    }
                }
                if(doReset)reset();
                else try{
                    var decoded=decode(item.Data,publish=>Publish(item.Generation,publish));
                    // Only a refresh frame from the current generation can end recovery; a false
                    // result restarts recovery.
                    lock(gate)if(!stopped&&recovering&&item.Refresh&&item.Generation==generation){
                        if(decoded){recovering=false;completedRecoveries++;}
                        else{Recover("reference_empty");discarded++;}
                    }
                } catch { lock(gate) if(!stopped&&!failed&&item.Generation==generation)Recover("decode_error"); }
            }
        }
        catch{lock(gate){failed=true;discarded+=frames.Count;frames.Clear();bytes=0;}}
        finally{try{cleanup();}catch{lock(gate)failed=true;}}
    }
    /// <summary>
    /// Dispose does not wait for the worker; callers can await Completion, after which cleanup has
    /// run.
    /// </summary>
    public void Dispose(){lock(gate){stopped=true;discarded+=frames.Count;frames.Clear();bytes=0;Monitor.PulseAll(gate);}}
}
internal sealed record VideoTiming(long Count,double TotalMs,double PeakMs);
internal sealed class VideoTimingCounter{
    long count,ticks,peak;
    internal void Add(long started){
        var elapsed=Stopwatch.GetTimestamp()-started;
        Interlocked.Add(ref ticks,elapsed);Interlocked.Increment(ref count);
        long old;
        // The compare-exchange retries only if another thread changed peak in the meantime, and it
        // stops once elapsed no longer exceeds the stored peak.
        do{
            old=Interlocked.Read(in peak);
            if(elapsed<=old)return;
        }while(Interlocked.CompareExchange(ref peak,elapsed,old)!=old);
    }
    internal VideoTiming Read()=>new(
        Interlocked.Read(in count),
        Interlocked.Read(in ticks)*1000.0/Stopwatch.Frequency,
        Interlocked.Exchange(ref peak,0)*1000.0/Stopwatch.Frequency);
}
