/*
 * Rules for acting on restoration projects, based on the player session. A project id only counts
 * when it appears exactly once. Launch needs a Ready project whose requirements are all met.
 * Credits are split into a free amount and the part that could go to an Available project's single
 * credits requirement.
 */
using System;
using ALRALOR.Network.Session;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Project
{
    public static class ProjectActionPolicy
    {
        public static bool CanLaunch(PlayerSessionStore session, int projectId)
        {
            // A project with no requirements can never launch.
            var project = FindKnown(session, projectId); if (project == null || project.State != RestorationProjectStateProto.RestorationProjectStateReady || project.Requirements.Count == 0) return false;
            foreach (var requirement in project.Requirements) if (string.IsNullOrEmpty(requirement.ResourceId) || !requirement.AvailableInDemo || requirement.Required <= 0 || requirement.Contributed < requirement.Required) return false;
            return true;
        }
        internal static RestorationProjectProto FindKnown(PlayerSessionStore session, int projectId)
        {
            if (session == null || !session.HasReceivedSnapshot || projectId <= 0) return null;
            // A duplicate id returns null rather than picking one of the entries.
            RestorationProjectProto match = null; foreach (var candidate in session.RestorationProjects) if (candidate.ProjectId == projectId) { if (match != null) return null; match = candidate; }
            return match;
        }
        internal static long FreeCredits(PlayerSessionStore session)
        {
            // Example: a balance of 500 with a 200 reserve gives 300. A negative field, or a
            // reserve above the balance, gives 0.
            var wallet = session.Wallet; if (wallet.CreditsBalance < 0 || wallet.CreditsReservedDeposit < 0 || wallet.CreditsBalance < wallet.CreditsReservedDeposit) return 0; return wallet.CreditsBalance - wallet.CreditsReservedDeposit;
        }
        internal static long CreditContribution(RestorationProjectProto project, long freeCredits)
        {
            if (project.State != RestorationProjectStateProto.RestorationProjectStateAvailable || freeCredits <= 0) return 0;
            // A second credits requirement returns 0 instead of choosing one.
            ProjectRequirementProto credit = null; foreach (var item in project.Requirements) if (string.Equals(item.ResourceId, "credits", StringComparison.Ordinal)) { if (credit != null) return 0; credit = item; }
            if (credit == null || !credit.AvailableInDemo || credit.Required <= 0 || credit.Contributed < 0 || credit.Contributed >= credit.Required) return 0;
            // Example: required 1000 and contributed 400 leave 600. With 300 free credits the
            // contribution is 300, and with 900 it is capped at 600.
            return Math.Min(freeCredits, credit.Required - credit.Contributed);
        }
    }
}
