/*
 * Declares the enums that name the menu's child screens and the sections of the credits screen.
 */
using ALRALOR.Input;
using ALRALOR.UI;
using UnityEngine;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
namespace ALRALOR.UI.Menu{public enum ChildScreenKind{Keybindings,About,Credits}
 public enum CreditsSectionId{Engine,ArtAndVisualAssets,Audio,Fonts,ThirdPartySoftware,LicenseNotices}}
