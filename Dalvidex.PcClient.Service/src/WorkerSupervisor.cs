using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalvidex.PcClient.Service;

/// <summary>
/// Program tells the host to ignore a background service that throws, so one fault can't take
/// the lock screen down with it; this is the other half: it notices a background service that
/// stopped by a fault, logs it and starts it again after a pause.
/// </summary>
public sealed class WorkerSupervisor : BackgroundService
{
    private static readonly TimeSpan RestartPause = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StartPoll = TimeSpan.FromSeconds(1);

    private readonly IServiceProvider _services;
    private readonly ILogger<WorkerSupervisor> _log;

    public WorkerSupervisor(IServiceProvider services, ILogger<WorkerSupervisor> log)
    {
        _services = services;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Resolved here, not in the constructor: the supervisor is itself one of them.
        var workers = _services.GetServices<IHostedService>().OfType<BackgroundService>().Where(s => s != this);
        return Task.WhenAll(workers.Select(w => WatchAsync(w, stoppingToken)));
    }

    private async Task WatchAsync(BackgroundService worker, CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                // The host starts the services after this one, so the task may not exist yet.
                if (worker.ExecuteTask is not { } task)
                {
                    await Task.Delay(StartPoll, stoppingToken).ConfigureAwait(false);
                    continue;
                }
                try { await task.WaitAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception) when (task.IsFaulted) { }
                if (!task.IsFaulted) return; // finished its work or was stopped: nothing to restart

                var name = worker.GetType().Name;
                _log.LogError(task.Exception!.GetBaseException(), "{Worker} stopped by a fault; starting it again in {Pause}", name, RestartPause);
                await Task.Delay(RestartPause, stoppingToken).ConfigureAwait(false);
                await worker.StartAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }
}
