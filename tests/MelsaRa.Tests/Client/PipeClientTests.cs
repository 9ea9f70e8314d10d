/*
 * Runs DiskImageServiceClient, and the ServiceBackedEngine and OperationSession built on it,
 * against an in-process named-pipe server. The server reads ServiceRequest frames and answers each
 * one with a ServiceResponse from a handler. Each test uses a fresh GUID-based pipe name and a
 * 20-second cancellation source. Cancelling that source stops the accept loop, and awaiting the
 * server task ends the test without a stray listener. The tests cover success payloads, error
 * codes that come back as exceptions, polling a job to its end, and a service that never answers.
 */
using System.IO.Pipes;
using System.Text.Json;
using MelsaRa.DiskImage.Client;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Protocol;

namespace MelsaRa.Tests.Client;

/// <summary>The client library against a small pipe server that speaks the service's framing.</summary>
public class PipeClientTests
{
    /// <summary>
    /// Accepts connections until ct is cancelled and hands each one to a background task, so
    /// several clients can be connected at once. A connection answers requests in order until
    /// ReadAsync yields null because the client closed. Exceptions on a connection are swallowed,
    /// so one broken client does not end the loop.
    /// </summary>
    private static async Task ServeAsync(string pipeName, Func<ServiceRequest, ServiceResponse> handle, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await server.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { server.Dispose(); return; }
            _ = Task.Run(async () =>
            {
                await using (server)
                {
                    try
                    {
                        while (await MessageFraming.ReadAsync<ServiceRequest>(server, ct) is { } request)
                            await MessageFraming.WriteAsync(server, handle(request), ct);
                    }
                    catch (Exception) { }
                }
            });
        }
    }

    private static ServiceResponse Ok(object payload) => new() { Success = true, Payload = payload };

    /// <summary>
    /// Success keeps its default false, so the client sees an error carrying the code, the message
    /// and the optional details.
    /// </summary>
    private static ServiceResponse Fail(string code, string message, string details = null)
        => new() { Error = new ServiceError { Code = code, Message = message, Details = details } };

    private static string NewPipeName() => "melsara-test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task CommandsTravelTheFramedPipeAndFaultsKeepTheirCode()
    {
        var pipe = NewPipeName();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // GetJob fails with JobNotFound and echoes the requested jobId as details; the client
        // joins these into the message "No job job-7".
        var server = ServeAsync(pipe, request => request.Command switch
        {
            "GetServiceHealth" => Ok(new ServiceHealthDto { EngineLoaded = true, ServiceVersion = "9.1" }),
            "GetJob" => Fail("JobNotFound", "No job",
                ((JsonElement)request.Payload).GetProperty("jobId").GetString()),
            "GetSchedules" => Ok(new BackupDefinitionListDto { Definitions = [new() { Id = "d1",
                WeekdayStrategies = new() { [1] = BackupStrategyKind.Full }, LastRunResult = ScheduleRunResult.Warning }] }),
            _ => Fail("UnsupportedCommand", "Unknown command " + request.Command),
        }, cts.Token);

        await using (var client = new DiskImageServiceClient(new NamedPipeTransport(pipe)))
        {
            var health = await client.GetServiceHealthAsync(cts.Token);
            Assert.True(health.EngineLoaded);
            Assert.Equal("9.1", health.ServiceVersion);

            var fault = await Assert.ThrowsAsync<DiskImageServiceException>(() => client.GetJobAsync("job-7", cts.Token));
            Assert.Equal("JobNotFound", fault.ErrorCode);
            Assert.Equal("No job job-7", fault.Message);
            // FromException maps the JobNotFound code to NoLongerApplicable.
            Assert.Equal(ServiceCommandResult.NoLongerApplicable, ServiceCommandResults.FromException(fault));

            // Enums travel by name, also inside a dictionary.
            var definition = Assert.Single((await client.GetSchedulesAsync(cts.Token)).Definitions);
            Assert.Equal((BackupStrategyKind.Full, ScheduleRunResult.Warning), (definition.WeekdayStrategies[1], definition.LastRunResult));

            // The server has no case for this command and answers UnsupportedCommand; the client's
            // exception message then contains "update both".
            var unknown = await Assert.ThrowsAsync<DiskImageServiceException>(() => client.SendTestEmailAsync(cts.Token));
            Assert.Contains("update both", unknown.Message);
        }

        // Nothing listens on this fresh name, and the 200 ms timeout keeps the checks short; both
        // report the service as unavailable rather than throwing.
        await using var absent = new DiskImageServiceClient(new NamedPipeTransport(NewPipeName(), TimeSpan.FromMilliseconds(200)));
        Assert.False(await absent.IsServiceAvailableAsync());
        Assert.Equal(ServiceCompatibilityStatus.ServiceUnavailable, (await absent.CheckCompatibilityAsync()).Status);
        cts.Cancel();
        await server;
    }

    [Fact]
    public async Task SessionFollowsABackupThroughItsFolderCopyToTheEnd()
    {
        var pipe = NewPipeName();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var polls = 0;
        var server = ServeAsync(pipe, request =>
        {
            // Interlocked.Increment numbers each poll, because handlers may run on several
            // connection tasks. Poll 1 reports Running at 40%, poll 2 reports completion while the
            // second copy is running, and poll 3 onward reports the second copy completed.
            var n = Interlocked.Increment(ref polls);
            var job = new JobDto
            {
                Id = "b1", Type = JobType.Backup, State = n == 1 ? JobState.Running : JobState.CompletedWithWarnings,
                Progress = new OperationProgressDto { PercentComplete = n == 1 ? 40 : 100, CurrentPhase = "Imaging" },
                Warnings = ["source skipped"],
                SecondCopy = n == 1 ? null : new SecondCopyOutcomeDto { State = n == 2 ? SecondCopyState.Running : SecondCopyState.Completed },
            };
            return Ok(job);
        }, cts.Token);

        var engine = new ServiceBackedEngine(new DiskImageServiceClient(new NamedPipeTransport(pipe)));
        // The session follows job b1 with a 10 ms interval and raises StatusChanged for each poll
        // and Completed once at the end.
        var session = new OperationSession(engine, "b1", OperationKind.Backup, TimeSpan.FromMilliseconds(10));
        var phases = new List<string>();
        session.StatusChanged += (_, s) => phases.Add(s.Phase);
        OperationOutcome completed = null;
        session.Completed += (_, o) => completed = o;

        var outcome = await session.RunAsync(cts.Token);

        Assert.Same(outcome, completed);
        Assert.True(outcome.Confirmed);
        Assert.False(outcome.ServiceUnreachable);
        Assert.Equal(EngineJobState.Completed, outcome.FinalStatus.State);
        Assert.True(outcome.FinalStatus.CompletedWithWarnings);
        Assert.Equal(SecondCopyState.Completed, outcome.SecondCopy.State);
        Assert.Equal(["source skipped"], outcome.Warnings);
        // The phases trace the polls: Imaging while running, the session's second-copy phase while
        // the copy runs, then Imaging again once everything is done.
        Assert.Equal(["Imaging", OperationStatus.SecondCopyPhase, "Imaging"], phases);
        await engine.DisposeAsync();
        cts.Cancel();
        await server;
    }

    [Fact]
    public async Task SessionReportsAServiceThatStopsAnswering()
    {
        var engine = new ServiceBackedEngine(new DiskImageServiceClient(
            new NamedPipeTransport(NewPipeName(), TimeSpan.FromMilliseconds(50))));
        // Nothing ever listens on this name; with a 50 ms connect timeout and the trailing
        // argument 2, the run ends unreachable and unconfirmed, in the Unknown state.
        var session = new OperationSession(engine, "gone", OperationKind.Restore, TimeSpan.FromMilliseconds(10), 2);

        var outcome = await session.RunAsync();

        Assert.True(outcome.ServiceUnreachable);
        Assert.False(outcome.Confirmed);
        Assert.Equal(EngineJobState.Unknown, outcome.FinalStatus.State);
    }
}
