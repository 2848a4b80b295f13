// Plain stand-in for the UI parts of the game's Mafi.Unity assembly: UI components that hold their
// text and visibility, windows and buttons that a host can click or close, the toolbar, cursor
// panels and messages, and the game speed. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiStatic.Toolbar;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace Mafi.Unity
{
    public static class MafiUnityExtensions
    {
        public static Vector3 ToGroundCenterVector3(this Tile3i tile) => new Vector3(tile.X + 0.5f, tile.Height, tile.Y + 0.5f);

        public static Color ToColor(this ColorRgba color) => new Color(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
    }
}

namespace Mafi.Unity.Camera
{
    public sealed class CameraController
    {
    }
}

namespace Mafi.Unity.Ui
{
    public sealed class UiContext
    {
        public UiContext(UiRoot uiRoot, TerrainManager terrainManager, CameraController cameraController)
        {
            UiRoot = uiRoot;
            TerrainManager = terrainManager;
            CameraController = cameraController;
        }

        public UiRoot UiRoot { get; }
        public TerrainManager TerrainManager { get; }
        public CameraController CameraController { get; }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        public readonly float Value;

        public Px(float value) { Value = value; }
    }

    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public UiComponent Parent { get; private set; }
        public IReadOnlyList<UiComponent> Children => m_children;
        public bool IsVisible { get; private set; } = true;

        public void Add(params UiComponent[] children)
        {
            foreach (UiComponent child in children)
            {
                child.RemoveFromHierarchy();
                child.Parent = this;
                m_children.Add(child);
            }
        }

        public void RemoveFromHierarchy()
        {
            Parent?.m_children.Remove(this);
            Parent = null;
        }

        public void Show() => IsVisible = true;
        public void Hide() => IsVisible = false;

        /// <summary>Every component of type T below this one.</summary>
        public IEnumerable<T> FindAll<T>() where T : UiComponent =>
            m_children.SelectMany(c => c.FindAll<T>().Prepend(c as T)).Where(c => c != null);
    }

    public sealed class UiRoot : UiComponent
    {
    }

    public class Label : UiComponent
    {
        public Label(LocStrFormatted text) { Text = text.Value; }

        public string Text { get; private set; }

        public void Value(LocStrFormatted text) => Text = text.Value;
    }

    public class Button : UiComponent
    {
        private readonly Action m_onClick;

        public Button(LocStrFormatted text, Action onClick)
        {
            Text = text.Value;
            m_onClick = onClick;
        }

        public string Text { get; }

        public void Click() => m_onClick?.Invoke();
    }

    public sealed class ButtonText : Button
    {
        public ButtonText(LocStrFormatted text, Action onClick) : base(text, onClick) { }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public static class PxExtensions
    {
        public static Px px(this int value) => new Px(value);
        public static Px pt(this int value) => new Px(value * 4f / 3f);
    }

    public sealed class Row : UiComponent
    {
        public Row(Px gap) { Gap = gap; }

        public Px Gap { get; }
    }

    /// <summary>Opens into a UI root; a host closes it or clicks outside it.</summary>
    public sealed class Window : UiComponent
    {
        private bool m_closeOnClickOutside;

        public Window(LocStrFormatted title, bool showCloseButton = true)
        {
            Title = title.Value;
            Body = new UiComponent();
            Add(Body);
        }

        public event Action<Window> OnCloseStart;

        public string Title { get; }
        public UiComponent Body { get; }
        public bool IsOpen { get; private set; }
        public bool HasDarkMask { get; private set; }
        public Px Width { get; private set; }
        public Px OffsetX { get; private set; }
        public Px OffsetY { get; private set; }

        public void DarkMask() => HasDarkMask = true;
        public void CloseOnClickOutside() => m_closeOnClickOutside = true;
        public void WindowWidth(Px width) => Width = width;
        public void AddBodySingle(params UiComponent[] components) => Body.Add(components);

        public void TranslateFrame(Px x, Px y)
        {
            OffsetX = x;
            OffsetY = y;
        }

        public void Open(UiRoot root)
        {
            root.Add(this);
            IsOpen = true;
        }

        public void ClickOutside()
        {
            if (m_closeOnClickOutside)
                Close();
        }

        public void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            OnCloseStart?.Invoke(this);
            RemoveFromHierarchy();
        }

        public void CloseNoFade() => Close();
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A panel that follows the mouse cursor; it starts hidden.</summary>
    public sealed class CursorFollowPanel : UiComponent
    {
        public CursorFollowPanel(CameraController cameraController, UiRoot root)
        {
            Body = new UiComponent();
            Add(Body);
            Hide();
            root.Add(this);
        }

        public UiComponent Body { get; }
        public float AdditionalBottomOffset { get; private set; }

        public void SetAdditionalBottomOffset(float offset) => AdditionalBottomOffset = offset;
    }

    /// <summary>A message at the mouse cursor; it starts hidden.</summary>
    public sealed class CursorMessage : UiComponent
    {
        public CursorMessage(CameraController cameraController, UiRoot root)
        {
            Hide();
            root.Add(this);
        }

        public string Message { get; private set; }
        public bool IsWarning { get; private set; }

        public void MessageWarning(LocStrFormatted message)
        {
            Message = message.Value;
            IsWarning = true;
            Show();
        }
    }
}

namespace Mafi.Unity.UiStatic.Toolbar
{
    public interface IToolbarItemController
    {
        bool IsVisible { get; }
        bool DeactivateShortcutsIfNotVisible { get; }
        ControllerConfig Config { get; }
        event Action<IToolbarItemController> VisibilityChanged;
        void Activate();
        void Deactivate();
        bool InputUpdate();
    }
}

namespace Mafi.Unity.Ui.Hud
{
    /// <summary>Holds the tool buttons; a click switches its controller on or off, and each input
    /// frame goes to the controllers that are on.</summary>
    public sealed class ToolbarHud : UiComponent
    {
        private readonly List<IToolbarItemController> m_active = new List<IToolbarItemController>();

        public IEnumerable<Button> Buttons => Children.OfType<Button>();

        public Button AddToolButton(LocStrFormatted label, IToolbarItemController controller, string iconAssetPath, float order)
        {
            var button = new Button(label, () => Toggle(controller));
            Add(button);
            return button;
        }

        public void InputUpdate()
        {
            foreach (IToolbarItemController controller in m_active.ToArray())
                controller.InputUpdate();
        }

        private void Toggle(IToolbarItemController controller)
        {
            if (m_active.Remove(controller))
            {
                controller.Deactivate();
                return;
            }
            m_active.Add(controller);
            controller.Activate();
        }
    }
}

namespace Mafi.Unity.InputControl
{
    public sealed class ControllerConfig
    {
        public static readonly ControllerConfig Mode = new ControllerConfig();
    }

    public sealed class GameSpeedController
    {
        public bool IsPaused { get; private set; }

        public void RequestPause() => IsPaused = true;
        public void RequestResume() => IsPaused = false;
    }

    public sealed class KeyBindings
    {
        public KeyBindings(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>The keys and mouse buttons of the current frame, set by the host.</summary>
    public sealed class ShortcutsManager
    {
        public readonly KeyBindings ClearDesignation = new KeyBindings("ClearDesignation");
        public readonly KeyBindings LowerTransport = new KeyBindings("LowerTransport");
        public readonly KeyBindings PickTransport = new KeyBindings("PickTransport");
        public readonly HashSet<KeyBindings> KeysOn = new HashSet<KeyBindings>();
        public readonly HashSet<KeyBindings> KeysDown = new HashSet<KeyBindings>();
        public readonly HashSet<KeyBindings> KeysUp = new HashSet<KeyBindings>();

        public bool IsPrimaryActionDown { get; set; }
        public bool IsPrimaryActionOn { get; set; }
        public bool IsPrimaryActionUp { get; set; }
        public bool IsSecondaryActionUp { get; set; }

        public bool IsOn(KeyBindings key) => KeysOn.Contains(key);
        public bool IsDown(KeyBindings key) => KeysDown.Contains(key);
        public bool IsUp(KeyBindings key) => KeysUp.Contains(key);
    }

    /// <summary>The tile under the mouse, at the terrain surface plus a relative height.</summary>
    public sealed class TerrainCursor
    {
        private readonly TerrainManager m_terrain;
        private bool m_isActivated;

        public TerrainCursor(TerrainManager terrain) { m_terrain = terrain; }

        public Tile2i Tile { get; set; }
        public ThicknessTilesI RelativeHeight { get; set; }
        public bool HasValue => m_isActivated && m_terrain.IsValidCoord(Tile);

        public Tile2i Tile2iClampedToLimits => new Tile2i(
            Math.Max(0, Math.Min(m_terrain.Width - 1, Tile.X)), Math.Max(0, Math.Min(m_terrain.Height - 1, Tile.Y)));

        public Tile3i Tile3i
        {
            get
            {
                Tile2i tile = Tile2iClampedToLimits;
                return new Tile3i(tile.X, tile.Y, m_terrain[tile].Height.Value + RelativeHeight.Value);
            }
        }

        public void Activate() => m_isActivated = true;
        public void Deactivate() => m_isActivated = false;
    }
}
