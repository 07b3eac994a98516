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
        ChevronLeft, ChevronRight, Headset, HeadsetMuted, HeartFilled, HeartOutline, HeartPressed, NoSignal, Note, Radio,
        Ship, Silhouette, Speaker, SpeakerMuted, Station, Wave,
    }
}
