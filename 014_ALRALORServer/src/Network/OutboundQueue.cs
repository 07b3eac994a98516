/*
 * Buffers outgoing server messages by kind and drains them from one background loop started in the
 * constructor, which hands one payload at a time to the supplied send delegate. Producers call
 * TryEnqueue under a shared lock; on each pass the sender takes a control message first, then the
 * single pending field checkpoint, then the latest session snapshot, then the oldest buffered
 * snapshot. Control messages also update the tracked control context and environment hash, and
 * checkpoints are accepted, and later sent, only while they match both. Complete refuses new
 * input, lets queued control, session and snapshot payloads drain, and ends the loop once nothing
 * is left.
 */
namespace ALRALOR.Server.Network;

using System.Threading;
using Google.Protobuf;
using ALRALOR.Shared.Proto;

internal sealed class OutboundQueue
{
    /// <summary>
    /// Every queue, the pending checkpoint and the context fields are read and written only while
    /// holding this lock, by producers and by the sender loop alike.
    /// </summary>
    private readonly object gate = new();
    private readonly System.Collections.Generic.Queue<byte[]> control = new();
    /// <summary>
    /// Bounded by snapshotCapacity; when it is full the oldest snapshot is dropped to make room, so
    /// producers never block or fail here.
    /// </summary>
    private readonly System.Collections.Generic.Queue<byte[]> snapshot = new();
    private readonly Func<byte[], Task> send;
    private readonly Action onControlOverflow;
    private readonly int snapshotCapacity;
    private readonly int controlCapacity;
    private readonly Task senderTask;
    private byte[] session;
    private PendingCheckpoint checkpoint;
    private ulong? lastCheckpointTick;
    private bool completed;
    private ControlContextProto context;
    private ByteString environmentSha;
    /// <summary>
    /// Maximum count of 1 means several signals raised while the sender is busy collapse into one
    /// wake-up; nothing is lost, because the sender re-checks every queue after waking.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);

    public OutboundQueue(
        Func<byte[], Task> send,
        int snapshotCapacity,
        int controlCapacity,
        Action onControlOverflow)
    {
        this.send = send ?? throw new ArgumentNullException(nameof(send));
        this.onControlOverflow =
            onControlOverflow ?? throw new ArgumentNullException(nameof(onControlOverflow));
        // A zero or negative capacity is raised to 1, so each bounded queue can always hold at
        // least one item.
        this.snapshotCapacity = Math.Max(1, snapshotCapacity);
        this.controlCapacity = Math.Max(1, controlCapacity);
        // The sender loop starts as soon as the object is built, so the send delegate may be
        // called from another thread before the constructor's caller continues.
        senderTask = Task.Run(RunSenderAsync);
    }

    public Task SenderTask => senderTask;

    public void Enqueue(byte[] data, OutboundKind kind)
    {
        // The result is discarded, but a full control queue still triggers onControlOverflow
        // inside TryEnqueue.
        _ = TryEnqueue(data, kind);
    }

    public bool TryEnqueue(byte[] data, OutboundKind kind)
    {
        var failed = false;
        lock (gate)
        {
            if (completed)
            {
                return false;
            }

            switch (kind)
            {
                // A checkpoint is taken only if it parses, matches the current context and
                // environment hash, and its tick is strictly greater than the last accepted one.
                // Example: after tick 10, another tick 10 is counted stale and rejected, while
                // tick 11 replaces any unsent checkpoint and is counted as coalesced.
                case OutboundKind.FieldCheckpoint:
                    if (!TryCheckpoint(data, out PendingCheckpoint pending)
                        || !Matches(pending)
                        || (lastCheckpointTick.HasValue && pending.Tick <= lastCheckpointTick.Value))
                    {
                        StaleCheckpoints++;
                        return false;
                    }

                    if (checkpoint is not null)
                    {
                        CoalescedCheckpoints++;
                    }

                    checkpoint = pending;
                    // This is kept after the checkpoint is sent, so ticks must keep rising until
                    // an identity or environment change clears it.
                    lastCheckpointTick = pending.Tick;
                    break;

                case OutboundKind.SessionSnapshot:
                    // Only the newest session snapshot is kept; an unsent one is overwritten.
                    session = data;
                    break;

                case OutboundKind.Snapshot:
                    if (snapshot.Count == snapshotCapacity)
                    {
                        _ = snapshot.Dequeue();
                    }

                    snapshot.Enqueue(data);
                    break;

                case OutboundKind.Control:
                    // A full control queue rejects the new message instead of dropping an older
                    // one; the overflow callback runs after the lock is released and the method
                    // returns false.
                    if (control.Count == controlCapacity)
                    {
                        failed = true;
                        break;
                    }

                    // Bytes that fail to parse are still queued, since AcceptContext ignores a
                    // null message. A checkpoint sent as Control is refused with false, without
                    // signalling and without counting as overflow.
                    ServerMessageProto message = TryParse(data);
                    if (message?.FieldCheckpoint is not null)
                    {
                        return false;
                    }

                    AcceptContext(message);
                    control.Enqueue(data);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(kind));
            }

            if (!failed)
            {
                Signal();
            }
        }

        if (failed)
        {
            onControlOverflow();
        }

        return !failed;
    }

    private static ServerMessageProto TryParse(byte[] bytes)
    {
        try
        {
            return ServerMessageProto.Parser.ParseFrom(bytes);
        }
        catch (InvalidProtocolBufferException)
        {
            return null;
        }
    }

    private static bool SameTriple(ControlContextProto a, ControlContextProto b)
        => a.SessionGeneration == b.SessionGeneration
            && a.Version == b.Version
            && a.ShipInstanceId == b.ShipInstanceId;

    /// <summary>
    /// Only messages that UdpServer.IsAdvancing accepts, or that carry a context config, can change
    /// the context. Example with current generation 3, version 5: generation 3 version 4 is
    /// ignored; generation 4 is ignored unless it carries ConnectionAccepted; generation 3 version
    /// 6 is accepted and, since the triple differs, clears the checkpoint, hash and tick history.
    /// </summary>
    private void AcceptContext(ServerMessageProto message)
    {
        if (message?.ControlContext is null)
        {
            return;
        }

        ControlContextProto next = message.ControlContext;
        bool advances = UdpServer.IsAdvancing(message);
        bool config = message.ContextConfig is not null;
        if (!advances && !config)
        {
            return;
        }

        if (context is not null
            && ((next.SessionGeneration != context.SessionGeneration
                    && message.ConnectionAccepted is null)
                || (next.SessionGeneration == context.SessionGeneration
                    && next.Version < context.Version)))
        {
            return;
        }

        bool identityChanged = context is null
            || !SameTriple(next, context)
            || next.SectorId != context.SectorId
            || message.ConnectionAccepted is not null;
        if (identityChanged)
        {
            context = next.Clone();
            checkpoint = null;
            environmentSha = null;
            lastCheckpointTick = null;
        }

        // The environment hash is recorded only when the config names the current sector and
        // triple and the hash is 32 bytes; a different hash from the one already held drops the
        // pending checkpoint and tick history.
        if (config
            && message.ContextConfig.SectorConfig is not null
            && message.ContextConfig.SectorConfig.SectorId == context.SectorId
            && message.ContextConfig.ControlContext is not null
            && SameTriple(message.ContextConfig.ControlContext, context)
            && message.ContextConfig.SectorConfig.EnvironmentRef.Length == 32)
        {
            ByteString nextSha = message.ContextConfig.SectorConfig.EnvironmentRef;
            if (environmentSha is not null && !environmentSha.Equals(nextSha))
            {
                checkpoint = null;
                lastCheckpointTick = null;
            }

            environmentSha = nextSha;
        }
    }

    /// <summary>
    /// Returns false until both a context and an environment hash are known.
    /// </summary>
    private bool Matches(PendingCheckpoint value)
        => context is not null
            && environmentSha is not null
            && SameTriple(context, value.Context)
            && context.SectorId == value.Sector
            && environmentSha.Equals(value.Sha);

    /// <summary>
    /// Rejects payloads over 65536 bytes, messages with no checkpoint or no control context, hashes
    /// that are not 32 bytes, and ticks above the fixed limit.
    /// </summary>
    private static bool TryCheckpoint(byte[] data, out PendingCheckpoint value)
    {
        value = null;
        if (data.Length > 65536)
        {
            return false;
        }

        ServerMessageProto message = TryParse(data);
        FieldCheckpointProto checkpoint = message?.FieldCheckpoint;
        if (checkpoint is null || message.ControlContext is null
            || checkpoint.EnvironmentSha256.Length != 32
            || checkpoint.SampleTick > 0x0000_ffff_ffff_fffeUL)
        {
            return false;
        }

        value = new PendingCheckpoint(
            data,
            message.ControlContext,
            checkpoint.SectorId,
            checkpoint.EnvironmentSha256,
            checkpoint.SampleTick);
        return true;
    }

    /// <summary>
    /// Clearing the context as well means any checkpoint already taken can no longer match; queued
    /// control, session and snapshot payloads are still sent.
    /// </summary>
    public void Complete()
    {
        lock (gate)
        {
            completed = true;
            checkpoint = null;
            context = null;
            environmentSha = null;
            lastCheckpointTick = null;
            Signal();
        }
    }

    private void Signal()
    {
        // The count check and the caught exception together cover a concurrent release between the
        // check and the Release call.
        if (wake.CurrentCount == 0)
        {
            try
            {
                _ = wake.Release();
            }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Both counters are updated while holding gate; stale counts checkpoints rejected on enqueue
    /// or dropped at send time, coalesced counts unsent checkpoints that were replaced.
    /// </summary>
    public long CoalescedCheckpoints { get; private set; }
    public long StaleCheckpoints { get; private set; }
    public ulong? PendingCheckpointTick
    {
        get
        {
            lock (gate)
            {
                return checkpoint?.Tick;
            }
        }
    }

    private sealed record PendingCheckpoint(
        byte[] Bytes,
        ControlContextProto Context,
        int Sector,
        ByteString Sha,
        ulong Tick);

    private async Task RunSenderAsync()
    {
        while (true)
        {
            Task pending;
            lock (gate)
            {
                byte[] payload = null;
                if (control.Count > 0)
                {
                    payload = control.Dequeue();
                }
                else if (checkpoint is not null)
                {
                    PendingCheckpoint current = checkpoint;
                    checkpoint = null;
                    // The checkpoint is checked again here because the context or hash may have
                    // changed since it was enqueued; a dropped one is counted and the same pass
                    // falls through to session and snapshot payloads.
                    if (!completed && Matches(current))
                    {
                        payload = current.Bytes;
                    }
                    else
                    {
                        StaleCheckpoints++;
                    }
                }

                if (payload is null && session is not null)
                {
                    payload = session;
                    session = null;
                }

                if (payload is null && snapshot.Count > 0)
                {
                    payload = snapshot.Dequeue();
                }

                if (payload is null && completed)
                {
                    break;
                }

                if (payload is not null)
                {
                    try
                    {
                        // send is started under the lock but awaited outside it, so producers are
                        // not blocked while a send is in flight. A synchronous throw or a faulted
                        // task is swallowed and the loop moves on.
                        pending = send(payload);
                    }
                    catch
                    {
                        pending = Task.CompletedTask;
                    }
                }
                else
                {
                    pending = null;
                }
            }

            if (pending is null)
            {
                // Sleeps only when nothing is sendable; Signal from TryEnqueue or Complete wakes
                // it.
                await wake.WaitAsync().ConfigureAwait(false);
                continue;
            }

            try
            {
                await pending.ConfigureAwait(false);
            }
            catch { }
        }
    }
}
