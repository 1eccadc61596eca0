namespace CyreVia.Backup.Core;

/// <summary>Serializes backup activity across processes through a global mutex.</summary>
public static class BackupActivityMutex
{
    /// <summary>Canonical global mutex name shared by every runtime that must honour the invariant.</summary>
    public const string Name = @"Global\CyreViaBackupActive";

    /// <summary>
    /// Executes the operation while holding a process-wide mutual exclusion lock. The lock is acquired and
    /// released on a dedicated owner thread; an abandoned mutex still grants ownership to that thread.
    /// </summary>
    public static Task RunAsync(Func<Task> backup)
    {
        ArgumentNullException.ThrowIfNull(backup);

        // Continuations run off the owner thread, so awaiting code never runs inline there.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var mutexCreated = new ManualResetEventSlim();
        // Mutex ownership belongs to a thread, so acquire, run and release all happen on this one
        // thread. An await could resume elsewhere, and ReleaseMutex would then fail.
        var thread = new Thread(() => RunOwned(backup, completion, mutexCreated))
        {
            IsBackground = true,
            Name = "CyreVia backup activity mutex"
        };
        thread.Start();

        // This waits only until the mutex object exists or its creation failed, not until it is
        // acquired. Ownership is reported through the returned task.
        mutexCreated.Wait();
        return completion.Task;
    }

    private static void RunOwned(Func<Task> backup, TaskCompletionSource completion, ManualResetEventSlim mutexCreated)
    {
        Mutex? mutex = null;
        var ownsMutex = false;
        var mutexCreatedForWaiter = false;
        Exception? operationFailure = null;

        try
        {
            mutex = new Mutex(false, Name);
            mutexCreated.Set();
            mutexCreatedForWaiter = true;

            try
            {
                ownsMutex = mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread.
                ownsMutex = true;
            }

            // Blocking here keeps the owner thread alive until the backup finishes, so the release
            // happens on the acquiring thread.
            backup().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            operationFailure = ex;
        }
        finally
        {
            if (!mutexCreatedForWaiter)
            {
                // Avoid leaving the caller blocked if mutex creation fails.
                mutexCreated.Set();
            }

            if (ownsMutex)
            {
                try
                {
                    mutex!.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    // A release failure surfaces only when the backup itself succeeded.
                    operationFailure ??= ex;
                }
            }

            mutex?.Dispose();
        }

        if (operationFailure is null)
        {
            completion.SetResult();
        }
        else
        {
            completion.SetException(operationFailure);
        }
    }
}
