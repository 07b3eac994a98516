/*
 * Turns restoration project data into display rows. Each requirement row formats its progress and
 * says whether the credits it still needs are affordable. A card row adds names, kind and state
 * labels, flags for current and flight target, and whether the whole project can be restored right
 * now. The screen view reports whether any card can be restored now.
 */
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Network.Station;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Proto;
using System;
namespace ALRALOR.Network.Project
{
    public readonly struct ProjectRequirementRow
    {
        public readonly string ResourceId, Name, QuantityText;
        public readonly long Required, Contributed;
        public readonly bool AvailableInDemo, IsAffordable;
        public readonly float Fraction;
        /// <summary>
        /// Example: contributed 1234 of 5000 credits gives "1 234 / 5 000 cr" with no-break spaces
        /// and a fraction of about 0.25. Only an unblocked credits requirement can be affordable,
        /// and only when available credits cover the remainder.
        /// </summary>
        public ProjectRequirementRow(ProjectRequirementProto requirement, long availableCredits = 0, bool blocked = false)
        { ResourceId = requirement.ResourceId; Name = ResourceDisplayCatalog.GetName(ResourceId); Required = requirement.Required; Contributed = requirement.Contributed; AvailableInDemo = requirement.AvailableInDemo; QuantityText = FormatAmount(Contributed) + " / " + FormatAmount(Required); if (ResourceId == "credits") QuantityText += "\u00A0cr"; Fraction = Required <= 0 ? 0f : (float)Math.Max(0, Math.Min(1, (double)Contributed / Required)); IsAffordable = !blocked && AvailableInDemo && ResourceId == "credits" && availableCredits >= Math.Max(0, Required - Contributed); }
        /// <summary>
        /// The invariant N0 format groups with commas, and these are swapped for no-break spaces.
        /// </summary>
        private static string FormatAmount(long amount) => amount.ToString("N0", CultureInfo.InvariantCulture).Replace(",", "\u00A0");
    }
    public readonly struct ProjectCardRow
    {
        public readonly int ProjectId; public readonly string LogicalObjectId, Name, KindText, StateText, SectorName; public readonly RestorationObjectKindProto ObjectKind; public readonly RestorationProjectStateProto State; public readonly int SectorId; public readonly bool IsCurrent, CanSetCurrent, IsFlightTarget, CanRestoreNow; public readonly IReadOnlyList<ProjectRequirementRow> Requirements; public readonly string RequirementsHeading, RequirementsLegend;
        /// <summary>
        /// CanRestoreNow needs every requirement to be an available credits requirement, an
        /// Available state and a remaining total above zero that the credits cover. The total is
        /// summed as decimal, so large long differences add without long overflow. Blocked projects
        /// mark every row as unaffordable.
        /// </summary>
        public ProjectCardRow(RestorationProjectProto project, ProjectsScreenInput input)
        { ProjectId=project.ProjectId; LogicalObjectId=project.LogicalObjectId; Name=DisplayName(project,input.WorldDirectory); ObjectKind=project.ObjectKind; State=project.State; SectorId=project.SectorId; IsCurrent=project.ProjectId==input.CurrentProjectId; IsFlightTarget=input.CurrentTarget?.Kind==TargetKindProto.TargetKindProject&&input.CurrentTarget.ProjectId==ProjectId; KindText=ObjectKind==RestorationObjectKindProto.RestorationObjectKindGate?"◎ Gate route":ObjectKind==RestorationObjectKindProto.RestorationObjectKindPlatform?"⬢ Industrial object":string.Empty; StateText=State==RestorationProjectStateProto.RestorationProjectStateAvailable?"ACTIVE":State==RestorationProjectStateProto.RestorationProjectStateReady?"READY":State==RestorationProjectStateProto.RestorationProjectStateCompleted?"RESTORED":State==RestorationProjectStateProto.RestorationProjectStateBlocked?"INDUSTRY — SOON":string.Empty; SectorName=input.SectorNames!=null&&input.SectorNames.TryGetValue(SectorId,out string n)?n:string.Empty; CanSetCurrent=!IsCurrent&&(State==RestorationProjectStateProto.RestorationProjectStateAvailable||State==RestorationProjectStateProto.RestorationProjectStateReady); var rows=new List<ProjectRequirementRow>(project.Requirements.Count); decimal remain=0;bool funded=project.Requirements.Count>0;foreach(var r in project.Requirements){rows.Add(new ProjectRequirementRow(r,input.AvailableCredits,State==RestorationProjectStateProto.RestorationProjectStateBlocked));funded&=r.ResourceId=="credits"&&r.AvailableInDemo;remain+=Math.Max(0m,(decimal)r.Required-r.Contributed);} Requirements=rows;CanRestoreNow=funded&&State==RestorationProjectStateProto.RestorationProjectStateAvailable&&remain>0&&input.AvailableCredits>=remain;RequirementsHeading="REQUIRED · "+rows.Count+(rows.Count==1?" RESOURCE":" RESOURCES");RequirementsLegend=rows.Count==1&&rows[0].ResourceId=="credits"?"delivered / required":string.Empty; }
        /// <summary>
        /// A station name resolved from the world directory takes priority over the project's own
        /// localized names.
        /// </summary>
        public static string DisplayName(RestorationProjectProto project, WorldDirectoryProto directory)
        {
            var station = StationAddressDirectory.ResolveProjectStationName(directory, project.LogicalObjectId, project.SectorId);
            if (!string.IsNullOrEmpty(station)) return station;
            return ResolveName(project);
        }
        /// <summary>
        /// Tries "native" first and then "en". Empty values are skipped, and an empty string
        /// results when neither key has a value.
        /// </summary>
        private static string ResolveName(RestorationProjectProto project)
        { if(project.NameByLocale.TryGetValue("native",out var native)&&!string.IsNullOrEmpty(native))return native; return project.NameByLocale.TryGetValue("en",out var en)&&!string.IsNullOrEmpty(en)?en:string.Empty; }
    }
    public readonly struct ProjectsScreenView
    { public readonly bool Loading,HasRestorationOpportunity; public readonly IReadOnlyList<ProjectCardRow> Cards; public ProjectsScreenView(bool loading, IReadOnlyList<ProjectCardRow> cards){Loading=loading;Cards=cards;bool any=false;foreach(var c in cards)any|=c.CanRestoreNow;HasRestorationOpportunity=any;} }
}
