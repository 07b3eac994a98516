/*
 * Connects NetworkBootstrap's F2 readout to the module panel. Each read of Rows first
 * re-subscribes if the bootstrap's transport object has changed, then refreshes the shared binding
 * from the current readout, then builds one row per module panel. RequestRestart refreshes the
 * same binding before asking it whether a restart is allowed. Results from the transport are
 * written into the binding, and ResultRevision counts them. Dispose only detaches from the current
 * transport.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;

namespace ALRALOR.HUD;

public sealed class F2ModulePanelSourceAdapter : IF2ModulePanelSource, IF2RestartIntentSink, IDisposable
{
    private readonly NetworkBootstrap source;
    private readonly F2ModulePanelBinding binding = new();
    private WebSocketTransport? transport;
    public int ResultRevision { get; private set; }
    public bool Ready => source.F2Readout.State == F2ReadoutState.Ready;
    public F2ModulePanelSourceAdapter(NetworkBootstrap source) => this.source = source;
    public IReadOnlyList<F2ModulePanelRow> Rows
    {
        get
        {
            // Comparing references catches a replaced transport; Dispose detaches the handler from
            // the old one first, so OnResult stays attached to at most one transport.
            if (!ReferenceEquals(transport, source.Transport))
            {
                Dispose();
                transport = source.Transport;
                if (transport != null) transport.F2RestartResultReceived += OnResult;
            }
            var readout = source.F2Readout; binding.Update(readout);
            var rows = new List<F2ModulePanelRow>();
            // With no readout, the binding has already been updated but an empty list is returned.
            if (readout.Readout == null) return rows;
            for (var index = 0; index < readout.ModulePanels.Length; index++)
                rows.Add(new F2ModulePanelRow(F2ModulePanelBinding.ModuleName(readout.Descriptor, index), binding.Panel(index), binding.Detail(index, source.F2Flight), binding.Output(index, source.F2Flight)));
            return rows;
        }
    }
    public async void RequestRestart(string moduleId)
    {
        binding.Update(source.F2Readout);
        // The intent is sent only when the binding accepts the restart for moduleId; if the send
        // returns false, "NOT SENT" becomes that module's result text.
        if (binding.TryRestart(moduleId, out var index) && !await source.SendF2RestartIntent(index)) binding.Result(index, "NOT SENT");
    }
    private void OnResult(F2RestartResultProto result)
    {
        // The text is the code alone, or the code followed by " · " and the reason when the reason
        // is non-empty, e.g. code X with reason Y gives "X · Y".
        binding.Result((int)result.ModuleIndex, result.Code + (result.Reason.Length > 0 ? " · " + result.Reason : ""));
        ResultRevision++;
    }
    public void Dispose() { if (transport != null) transport.F2RestartResultReceived -= OnResult; transport = null; }
}
