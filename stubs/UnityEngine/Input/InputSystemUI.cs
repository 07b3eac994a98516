// Stand-in for Unity's Input System UI glue (UnityEngine.InputSystem.UI) and InputActionReference: the UI input module
// with its default UI actions (point, click, navigate, submit, cancel) and the pointer event data it reports.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public class InputActionReference : ScriptableObject
    {
        InputAction m_Action;
        public InputAction action => m_Action;
        public InputActionAsset asset => m_Action?.actionMap?.asset;
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.m_Action = action;
            r.name = action?.ToString();
            return r;
        }
        public void Set(InputAction action) => m_Action = action;
        public static implicit operator InputAction(InputActionReference reference) => reference?.action;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType { None, MouseOrPen, Touch, Tracked }
    public enum UIPointerBehavior { SingleUnifiedPointer, AllPointersAsIs, SingleMouseOrPenButMultiTouchAndTrack }

    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputControl control { get; set; }
        public InputDevice device { get; set; }
        public int touchId { get; set; }
        public UIPointerType pointerType { get; set; } = UIPointerType.MouseOrPen;
        public Vector3 trackedDevicePosition { get; set; }
        public Quaternion trackedDeviceOrientation { get; set; }
    }

    /// <summary>
    /// Nothing in this class reads the actions or sends pointer or navigation events, whereas
    /// Unity's module processes them on each event system update.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        InputActionAsset m_Actions;
        public UIPointerBehavior pointerBehavior { get; set; } = UIPointerBehavior.SingleMouseOrPenButMultiTouchAndTrack;
        public bool deselectOnBackgroundClick { get; set; } = true;
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;
        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
        public InputActionReference rightClick { get; set; }
        public InputActionReference middleClick { get; set; }
        public InputActionReference scrollWheel { get; set; }
        public InputActionReference move { get; set; }
        public InputActionReference submit { get; set; }
        public InputActionReference cancel { get; set; }
        public InputActionAsset actionsAsset { get => m_Actions; set => m_Actions = value; }

        protected override void Awake()
        {
            base.Awake();
            if (m_Actions == null) AssignDefaultActions();
        }
        protected override void OnEnable() { base.OnEnable(); m_Actions?.Enable(); }
        protected override void OnDisable() { m_Actions?.Disable(); base.OnDisable(); }

        // The default UI map: arrows and WASD navigate (Keyboard&Mouse group), Enter submits, Escape cancels.
        public void AssignDefaultActions()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            var ui = new InputActionMap("UI");
            asset.AddActionMap(ui);
            var nav = ui.AddAction("Navigate", InputActionType.PassThrough);
            foreach (var (u, d, l, r) in new[] { ("upArrow", "downArrow", "leftArrow", "rightArrow"), ("w", "s", "a", "d") })
                nav.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/" + u, "Keyboard&Mouse").With("Down", "<Keyboard>/" + d, "Keyboard&Mouse")
                    .With("Left", "<Keyboard>/" + l, "Keyboard&Mouse").With("Right", "<Keyboard>/" + r, "Keyboard&Mouse");
            ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter");
            ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
            ui.AddAction("Point", InputActionType.PassThrough, "<Pointer>/position");
            ui.AddAction("Click", InputActionType.PassThrough, "<Mouse>/leftButton");
            ui.AddAction("RightClick", InputActionType.PassThrough, "<Mouse>/rightButton");
            ui.AddAction("MiddleClick", InputActionType.PassThrough, "<Mouse>/middleButton");
            ui.AddAction("ScrollWheel", InputActionType.PassThrough, "<Mouse>/scroll");
            m_Actions = asset;
            move = InputActionReference.Create(ui.FindAction("Navigate"));
            submit = InputActionReference.Create(ui.FindAction("Submit"));
            cancel = InputActionReference.Create(ui.FindAction("Cancel"));
            point = InputActionReference.Create(ui.FindAction("Point"));
            leftClick = InputActionReference.Create(ui.FindAction("Click"));
            rightClick = InputActionReference.Create(ui.FindAction("RightClick"));
            middleClick = InputActionReference.Create(ui.FindAction("MiddleClick"));
            scrollWheel = InputActionReference.Create(ui.FindAction("ScrollWheel"));
            if (isActiveAndEnabled) m_Actions.Enable();
        }
    }
}
