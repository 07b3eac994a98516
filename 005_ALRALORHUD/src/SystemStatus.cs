namespace ALRALOR.Shared.SectorTypes
{
    /// <summary>Состояние бортовой системы в строке старой панели систем (SystemsPanel).</summary>
    public enum SystemStatus { Ok, Degraded, Offline }
}
