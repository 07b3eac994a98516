using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Restoration;

/// <summary>Durable Stage objects are separate NEW progress; no-object ContractProgress stays unchanged.</summary>
public interface IRestorationProgressStore
{
    RestorationProgress GetProgress(WorldObjectKey key);
    /// <summary>
    /// Read-only view with no Add; completions go through Complete.
    /// </summary>
    IReadOnlyCollection<WorldObjectKey> GetCompleted();
    void CommitCreditContribution(WorldObjectKey key, long contribution, long creditsBalanceAfter);
    void Complete(WorldObjectKey key, GateCondition condition);
}

/// <summary>Separate NEW discovery index; dormant cues never mutate project/gate completion or navigation.</summary>
public interface IObjectDiscoveryStore
{
    /// <summary>
    /// Likewise read-only; new entries go through MarkDiscovered.
    /// </summary>
    IReadOnlyCollection<string> GetDiscovered();
    void MarkDiscovered(string logicalObjectId);
}
