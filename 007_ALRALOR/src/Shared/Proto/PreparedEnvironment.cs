/*
 * Bundles a token, a runtime and a clock binding with a FieldReconciliation and a tick adapter
 * built from them; Source and Presentation are views of that same reconciliation. ForPreview
 * reuses the runtime and binding under another preview token from the same source.
 */
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Proto;

public sealed class PreparedEnvironment
{
    public EnvironmentContextToken Token { get; }
    public SectorEnvironmentRuntime Runtime { get; }
    public SimulationTimeBinding Binding { get; }
    public IEnvironmentSource Source => Reconciliation;
    public FieldReconciliation Reconciliation { get; }
    public FieldPresentationAdapter Presentation => Reconciliation.Presentation;
    public FieldTickQueryAdapter TickSource { get; }

    internal PreparedEnvironment(EnvironmentContextToken token, SectorEnvironmentRuntime runtime,
        SimulationTimeBinding binding)
    {
        Token = token;
        Runtime = runtime;
        Binding = binding;
        var context = token.SourceContext;
        // The reconciliation key joins the connection generation, session generation, version and
        // ship instance; for example 3, 5, 2 and 9 give "3/5/2/9".
        Reconciliation = new FieldReconciliation(runtime, binding,
            token.ConnectionGeneration + "/" + context.SessionGeneration + "/" +
            context.Version + "/" + context.ShipInstanceId);
        TickSource = new FieldTickQueryAdapter(Reconciliation, binding);
    }

    public PreparedEnvironment ForPreview(EnvironmentContextToken token)
    {
        // Both tokens must be previews from the same source for the same sector and gate. The
        // destination jump point must also match, unless the current token's jump point is 0;
        // otherwise null is returned.
        if (!Token.IsPreview || !token.IsPreview || !Token.SameSource(token) ||
            Token.DestinationSectorId != token.DestinationSectorId ||
            Token.GateId != token.GateId ||
            (Token.DestinationJumpPointId != 0 &&
             Token.DestinationJumpPointId != token.DestinationJumpPointId))
        {
            return null;
        }
        return new PreparedEnvironment(token, Runtime, Binding);
    }
}
