/*
 * Describes station services (electric charging, fuel species and repair) and the data needed to
 * price and check them. A station entry reports what it offers, a repair tier accepts ships no
 * larger or newer than itself, and a tariff turns a unit count into credits by rounding up.
 * F2RepairBasis precomputes module and hull dry masses from a profile package's ledger. The
 * catalog context gathers stations, hulls and profiles, and resolves a repair profile from the
 * loaded list before falling back to an optional lookup delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
namespace ALRALOR.Shared.Config; public sealed class F2RepairTier { public F2ShipSize Size { get; }
    public F2ShipGeneration Generation { get; } public F2RepairTier(F2ShipSize size, F2ShipGeneration generation) { Size=size; Generation=generation; }
    /// <summary>
    /// A null ship is never accepted; its size and generation must each be at most the tier's.
    /// </summary>
    public bool Accepts(F2ShipServiceClass? ship) => ship!=null && ship.Size<=Size && ship.Generation<=Generation; }
public sealed class F2ServiceTariff { public string Unit { get; } public long Credits { get; } public long PerUnits { get; }
    public F2ServiceTariff(string unit,long credits,long perUnits){Unit=unit;Credits=credits;PerUnits=perUnits;}
    /// <summary>
    /// Ceiling division of units × Credits by PerUnits: 5 units at 3 credits per 4 units gives (15
    /// + 3) / 4 = 4. Overflow in the multiply or add throws OverflowException, and a PerUnits of 0
    /// throws DivideByZeroException.
    /// </summary>
    public long Price(long units){ if(units<0) throw new ArgumentOutOfRangeException(nameof(units)); return checked(units*Credits+PerUnits-1)/PerUnits; } }
public sealed class F2StationServiceEntry { public StationAddress Address{get;} public bool ChargeElectric{get;} public IReadOnlyList<string> FuelSpecies{get;} public F2RepairTier? RepairTier{get;}
    public F2StationServiceEntry(StationAddress address,bool chargeElectric,IReadOnlyList<string> fuelSpecies,F2RepairTier? repairTier)
    {Address=address;ChargeElectric=chargeElectric;FuelSpecies=fuelSpecies;RepairTier=repairTier;}
    /// <summary>
    /// A null species gives false; matching is ordinal, so case matters.
    /// </summary>
    public bool OffersFuel(string species)=>species!=null && FuelSpecies.Contains(species,StringComparer.Ordinal);
    public bool OffersAnything=>ChargeElectric || FuelSpecies.Count>0 || RepairTier!=null; }
public sealed class F2ShipServiceClass { public string HullId{get;} public F2ShipSize Size{get;} public F2ShipGeneration Generation{get;} public string Provenance{get;}
    public F2ShipServiceClass(string hullId,F2ShipSize size,F2ShipGeneration generation,string provenance){HullId=hullId;Size=size;Generation=generation;Provenance=provenance;}}
public sealed class F2RepairBasis { public string ProfileId{get;} public string ProfileRevision{get;} public IReadOnlyDictionary<string,IReadOnlyList<string>> ModuleInstances{get;}
    public string HullInstanceId{get;} readonly Dictionary<string,double> moduleMassKg=new Dictionary<string,double>(StringComparer.Ordinal);
    public F2RepairBasis(string profileId,string profileRevision,IReadOnlyDictionary<string,IReadOnlyList<string>> moduleInstances,string hullInstanceId,F2ShipProfilePackage package)
    {ProfileId=profileId;ProfileRevision=profileRevision;ModuleInstances=moduleInstances;HullInstanceId=hullInstanceId;
        // Each module's mass is the sum of its instances' ledger dry masses; a module with an
        // empty instance list gets 0.
        foreach(var module in moduleInstances){ double sum=0; foreach(string instance in module.Value) sum+=package.LedgerDryMassKg[instance]; moduleMassKg[module.Key]=sum; }
        HullMassKg=package.LedgerDryMassKg[hullInstanceId];}
    /// <summary>
    /// Null or unknown module ids give null rather than throwing.
    /// </summary>
    public double? ModuleMassKg(string moduleId)=>moduleId!=null && moduleMassKg.TryGetValue(moduleId,out double mass)?mass:(double?)null;
    public double HullMassKg{get;} }
public sealed class F2StationServiceCatalogContext {
    readonly Func<string,string,F2ShipProfilePackage?>? exactProfile;
    public ISet<StationAddress> Stations { get; } public ISet<int>? LoadedSectorIds { get; } public IReadOnlyCollection<string> HullIds { get; }
    public IReadOnlyList<F2ShipProfilePackage> Profiles { get; }
    /// <summary>
    /// Inputs are copied into new collections; a null loadedSectorIds stays null, keeping "not
    /// supplied" distinct from an empty set.
    /// </summary>
    public F2StationServiceCatalogContext(IEnumerable<StationAddress> stations,IEnumerable<string> hullIds,
        IEnumerable<F2ShipProfilePackage> profiles,Func<string,string,F2ShipProfilePackage?>? exactProfile=null,
        IEnumerable<int>? loadedSectorIds=null)
    { Stations=new HashSet<StationAddress>(stations??throw new ArgumentNullException(nameof(stations))); LoadedSectorIds=loadedSectorIds==null?null:new HashSet<int>(loadedSectorIds);
        // Hull ids are deduplicated with ordinal comparison.
        HullIds=(hullIds??throw new ArgumentNullException(nameof(hullIds))).Distinct(StringComparer.Ordinal).ToArray(); Profiles=(profiles??throw new ArgumentNullException(nameof(profiles))).ToArray(); this.exactProfile=exactProfile; }
    internal F2ShipProfilePackage? RepairProfile(string profileId,string revision){
        F2ShipProfilePackage? candidate=Profiles.FirstOrDefault(p=>p.ProfileId==profileId&&p.Revision==revision);
        // Only a refusal with code UNKNOWN_PROFILE becomes null; any other exception from the
        // delegate propagates.
        if(candidate!=null || exactProfile==null)return candidate; try{return exactProfile(profileId,revision);}catch(F2FlightRefusalException e) when(e.Code=="UNKNOWN_PROFILE"){return null;}
    }
}
