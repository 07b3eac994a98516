/*
 * Chooses one line of HUD text from three sources: a persistent message that overrides the others,
 * a timed stage message, and a timed feedback message. Callers push text through Observe with the
 * current time and read Visible using the same clock.
 */
namespace ALRALOR.HUD;

public sealed class Hud22AttentionModel
{
    private string? persistent;
    private string? stage;
    private string? feedback;
    private double stageUntil;
    private double feedbackUntil;
    private int stagePriority = int.MaxValue;
    public void SetPersistent(string? text) => persistent = text;
    public void Observe(string text, int priority, bool isStage, double now, double seconds = 3)
    {
        if (string.IsNullOrEmpty(text) || double.IsNaN(now))
        {
            return;
        }
        if (!isStage)
        {
            feedback = text;
            feedbackUntil = now + seconds;
            return;
        }
        // A new stage message replaces the current one only once the current one has expired or
        // when the new priority number is lower. For example, priority 1 at now=10 replaces a
        // priority 3 message that runs until 12.
        if (now >= stageUntil || priority < stagePriority)
        {
            stage = text;
            stagePriority = priority;
            stageUntil = now + seconds;
        }
    }
    public string? Visible(double now)
    {
        return persistent ?? (now < stageUntil ? stage : now < feedbackUntil ? feedback : null);
    }
    public void ClearStages()
    {
        stage = null;
        stageUntil = 0;
        stagePriority = int.MaxValue;
    }
    public void Reset()
    {
        persistent = feedback = null;
        feedbackUntil = 0;
        ClearStages();
    }
    /// <summary>
    /// Lower results mean more urgent stage messages, and any kind not listed gets 5.
    /// </summary>
    public static int Priority(int kind) => kind switch
    {
        16 or 17 => 2,
        6 => 1,
        4 => 0,
        1 or 2 or 11 => 3,
        12 or 13 => 4,
        _ => 5
    };
}
