/*
 * Declares the keybinding enums and the interfaces that menu code uses to look up bindings, check
 * suppression, and load or save controls overrides.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace ALRALOR.UI.Menu{public enum KeybindingGroupId{Flight,NavigationAndObjectives,CameraSystem,TunerComms}
 public enum KeybindingCarrier{InputAction,HardcodedModifier}
 public enum KeybindingSuppressionKind{Reserved,Disabled}
 public interface IKeybindingSource{bool HasAction(string action);string Label(KeybindingKeyRef reference);}
 public interface IKeybindingSuppressionSource{bool IsSuppressed(string actionId);}
 public interface IControlsSettingsStore{ControlsOverride Load();void Save(ControlsOverride value);}}
