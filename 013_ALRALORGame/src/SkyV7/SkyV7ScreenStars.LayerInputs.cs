namespace ALRALOR.Game.SkyV7
{
    internal sealed partial class SkyV7ScreenStars
    {
        private readonly partial struct LayerInputs
        {
            /// <summary>
            /// A clean layer is reused only when every input that shapes it is the same: view,
            /// projection, star and motion switches, the skybox, the frame generation, the
            /// motion, gamma and colour profile, and the revisions of profile and attenuation.
            /// </summary>
            internal bool Matches(in LayerInputs other)
                => View == other.View && Projection == other.Projection
                   && DrawStars == other.DrawStars && Moving == other.Moving && color == other.color
                   && ReferenceEquals(skybox, other.skybox) && generation == other.generation
                   && motion == other.motion && gamma == other.gamma
                   && ReferenceEquals(profile, other.profile)
                   && profileRevision == other.profileRevision
                   && attenuationRevision == other.attenuationRevision;
        }
    }
}
