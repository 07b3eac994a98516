namespace ALRALOR.HUD
{
    /// <summary>Что показывает индикатор FA: ожидание подтверждения, включён, выключен, ошибка.</summary>
    public enum FaVisual { Pending, On, Off, Err }

    /// <summary>Тон карточки объекта и её строк.</summary>
    public enum ObjectInteractionHudTone { Work, Ready, Warning, Muted, Neutral, Unknown, Disabled }

    /// <summary>Главное действие карточки объекта.</summary>
    public enum ObjectInteractionHudAction { None, Dock, Inspect, Contribute, Launch }

    /// <summary>Принадлежность активного эха радара.</summary>
    public enum RadarTrackAffiliation { Neutral, Ally, Hostile }

    /// <summary>Картинки радиопанели (рисуются в <see cref="RadioPanelArt"/>).</summary>
    public enum RadioArt
    {
        AlbumFallback, ChevronLeft, ChevronRight, CommsMuted, CommsSignal, CommsSound, Headset, HeadsetMuted,
        HeartFilled, HeartOn, HeartOutline, HeartOutlineReversed, HeartPressed, Muted, NoSignal, Note, Radio,
        RadioAntenna, Ship, Silhouette, Speaker, SpeakerMuted, Station, StationArrow, Wave,
    }
}
