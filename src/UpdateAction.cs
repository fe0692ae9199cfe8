/*
 * Coordinates background downloads, a user-started update-and-restart, and an install attempt at
 * close. A one-slot semaphore lets only one of these download or install at a time. Background and
 * close attempts give up at once when the slot is taken. The manual path waits for a running
 * download and then continues. Errors other than cancellation become report messages.
 */
namespace Valvalin;
public sealed class UpdateAction
{
    private Func<CancellationToken,Task<bool>> download;
    private Func<bool,Task<bool>> install;
    private Func<bool> ready;
    private Action<string> report;
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Set to 1 while ManualAsync runs, so a second click is refused instead of queued.
    /// </summary>
    private int manualActive;
    public UpdateAction(Func<CancellationToken,Task<bool>> download,Func<bool,Task<bool>> install,
        Func<bool> ready,Action<string> report)
    {
        this.download=download;this.install=install;this.ready=ready;this.report=report;
        gate=new SemaphoreSlim(1);
    }
    public async Task BackgroundAsync(CancellationToken cancellation=default)
    {
        if(!await gate.WaitAsync(0,cancellation))return;
        try{await download(cancellation);}
        catch(OperationCanceledException){}catch(Exception fault){report(fault.Message);}finally{gate.Release();}
    }
    public async Task<bool> ManualAsync(Func<Task<bool>> prepare,CancellationToken cancellation=default)
    {
        if(Interlocked.Exchange(ref manualActive,1)!=0)
        {report("Update & restart is already running.");return false;}
        // This becomes true only after a wait succeeds, so a cancelled wait never releases a slot
        // it did not take.
        bool acquired=false;
        try
        {
            if(!await gate.WaitAsync(0,cancellation))
            {report("An update is downloading. VALVALIN will install it when ready.");await gate.WaitAsync(cancellation);}
            acquired=true;
            if(!await download(cancellation))return false;
            cancellation.ThrowIfCancellationRequested();
            if(!await prepare())
            {report("Restart cancelled. Update is ready for another click.");return false;}
            return await install(true);
        }
        catch(OperationCanceledException){return false;}
        catch(Exception fault){report(fault.Message);return false;}
        finally{if(acquired)gate.Release();Volatile.Write(ref manualActive,0);}
    }
    public async Task<bool> OnCloseAsync(CancellationToken cancellation=default)
    {
        if(!await gate.WaitAsync(0,cancellation))return false;
        // Install runs only when ready returns true, and its own result is what gets returned.
        try{bool ready=this.ready();if(ready)ready=await install(false);return ready;}
        catch(Exception fault){report(fault.Message);return false;}
        finally{gate.Release();}
    }
}
