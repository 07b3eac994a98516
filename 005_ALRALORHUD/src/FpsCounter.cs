using ALRALOR.Physics;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace ALRALOR.HUD;

/// <summary>FPS-счётчик в правом верхнем углу HUD (ALRALOR-cb6uo): измеряет кадры за интервал
/// <see cref="refreshIntervalS"/> и пишет целое FPS в TMP-метку. Toggle через action
/// <c>ToggleFps</c> в ActionMap Flight. InputActionAsset: явный из инспектора, иначе активного
/// PilotInputController, иначе Resources/PlayerInputActions.</summary>
[DisallowMultipleComponent]
public sealed class FpsCounter : MonoBehaviour
{
    [Header("Связи")]
    [Tooltip("TMP-метка FPS в правом верхнем углу (wired билдером).")]
    [SerializeField] private TMP_Text? fpsText;

    [Tooltip("Явный InputActionAsset. Если null — берём клон активного PilotInputController.ActivePilot, иначе Resources/PlayerInputActions (ALRALOR-cb6uo).")]
    [SerializeField] private InputActionAsset? inputActions;

    [Header("Параметры")]
    [Tooltip("Интервал пересчёта FPS, секунды. Реже = стабильнее цифра.")]
    [SerializeField] private float refreshIntervalS = 0.5f;

    private InputAction? toggleAction;
    private int frameCount;
    private float elapsed;
    private int lastFps;
    private bool visible;

    public bool IsVisible => visible;

    private void Awake()
    {
        // Default — видимый.
        visible = true;
        // Включаем текст явно, если метка задана.
        if (fpsText != null) fpsText.enabled = true;
    }

    private void OnEnable()
    {
        // При смене активного pilot в runtime пересобираем bindings через ActivePilotChanged.
        PilotInputController.ActivePilotChanged += RebindToActivePilot;
        // Binds right away, because ActivePilotChanged may not fire while this component is
        // enabled.
        RebindToActivePilot();
    }

    private void OnDisable()
    {
        PilotInputController.ActivePilotChanged -= RebindToActivePilot;
        UnbindCurrent();
    }

    /// <summary>Снимает bindings со старого action-asset (если есть) и подписывается к текущему активному pilot.
    /// Caller: OnEnable + ActivePilotChanged handler.</summary>
    private void RebindToActivePilot()
    {
        // Unbinds first so a rebind never leaves OnToggle attached twice or on an old asset.
        UnbindCurrent();
        var asset = this.inputActions
                    ?? PilotInputController.ActivePilot?.ResolvedInputActionsForSiblingComponents
                    ?? Resources.Load<InputActionAsset>("PlayerInputActions");
        if (asset == null)
        {
            Debug.LogWarning("[FpsCounter] InputActionAsset не задан и не найден в Resources/PlayerInputActions — toggle [`] отключён.");
            return;
        }
        var flight = asset.FindActionMap("Flight", throwIfNotFound: false);
        // A missing map or action silently leaves the toggle disabled; only a missing asset logs a
        // warning.
        if (flight == null) return;
        this.toggleAction = flight.FindAction("ToggleFps", throwIfNotFound: false);
        if (this.toggleAction == null) return;
        this.toggleAction.performed += OnToggle;
    }

    /// <summary>Снятие binding с предыдущего action-asset (если был). Idempotent.</summary>
    private void UnbindCurrent()
    {
        if (this.toggleAction != null) this.toggleAction.performed -= OnToggle;
        this.toggleAction = null;
    }

    private void Update()
    {
        frameCount++;
        // Unscaled time keeps the count correct while the game is paused or slowed.
        elapsed += Time.unscaledDeltaTime;
        // The window always spans at least refreshIntervalS, so ComputeFps never sees zero elapsed
        // time here.
        if (elapsed < refreshIntervalS) return;

        lastFps = FpsCalc.ComputeFps(frameCount, elapsed);
        frameCount = 0;
        elapsed = 0f;

        // While hidden, counting goes on so lastFps stays current for the next show.
        if (visible && fpsText != null)
            fpsText.text = lastFps + " fps";
    }

    private void OnToggle(InputAction.CallbackContext ctx)
    {
        visible = !visible;
        if (fpsText == null) return;
        fpsText.enabled = visible;
        // На показ ставим кэшированное FPS — без этого первый видимый кадр был бы FPS=0 пока не пересчиталось.
        if (visible) fpsText.text = lastFps + " fps";
    }
}
