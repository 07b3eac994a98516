namespace ALRALOR.Game.Fields
{
    /// <summary>Event state for a finite requested time.</summary>
    public struct PlasmaEventState
    {
        /// <summary>
        /// Phase, height, opacity and break values of one event at a finite time.
        /// </summary>
        public float Phase;
        public float Height;
        public float Opacity;
        public float Break;
    }
}
