/*
 * Builds and runs the in-game overlay entirely in code on its own canvas: the hotbar, the vitals
 * placard, the oxygen bar, the clock, toasts, the death screen, the tooltip, the drag ghost, the
 * world map, and the backpack screen with its armour, crafting and container panels. The network
 * side pushes state in through the public setters (SetSlots, SetHealth, OpenContainer,
 * UpdateContainer and the rest), which store it in _display or _cDisplay and re-render. Player
 * gestures go back out only as events. A GameUiDriver on the canvas calls Tick and LateTick every
 * frame to animate bars, flashes, toasts, burner progress and the pointer-following tooltip and
 * ghost. UiSlot components report hover, click and drag through the ISlotHost methods, which share
 * _dragFrom, _dragFromContainer, _splitSource and _distribution; every public method returns early
 * once Dispose has set _disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AlleTo.Core;
using AlleTo.Game;
using AlleTo.Net;

namespace AlleTo.UI
{
  /// <summary>
  /// The in-game overlay, built in code (so no scene prefabs): a status HUD, a
  /// tooltip that clears when the pointer leaves the target, the death screen,
  /// and a full backpack.
  ///
  /// The backpack: left-drag moves or stacks, shift-click transfers,
  /// double-click collects matching material, right-click splits, and
  /// alt-dragging a stack across slots distributes it. Nothing is worn until
  /// you drag it to the Armour slot.
  /// </summary>
  public sealed class GameUi : IGameUi, IDisposable, ISlotHost
  {
    /// <summary>
    /// Requests to whoever drives the game. They go out through the static Raise helpers or local
    /// copies that skip a null delegate, so an unsubscribed event is simply dropped. Dispose sets
    /// all ten to null.
    /// </summary>
    public event Action<int, int> MoveItemRequested;
    public event Action<string> CraftRequested;
    public event Action<int> SelectSlotRequested;
    public event Action<int> DropRequested;
    /// <summary>
    /// Arguments are source container id, source slot, target container id and target slot; a
    /// container id of null means the player's own slots. Raised only by SlotDrop, after
    /// Items.Transfer has accepted the move.
    /// </summary>
    public event Action<string, int, string, int> TransferRequested;
    /// <summary>
    /// Carries the quick, collect, quantity and distribute gestures as one TransferMsg, which is
    /// built by SlotClick and SlotDrop and sent through Gesture.
    /// </summary>
    public event Action<TransferMsg> InventoryGestureRequested;
    public event Action<string> ToggleFireRequested;
    public event Action<string> StartTanningRequested;
    /// <summary>
    /// Raised from CloseInventory with the id of the container that was open. It is not raised when
    /// the server closes the container through CloseContainer.
    /// </summary>
    public event Action<string> ContainerClosedByUser;
    public event Action<int> EatRequested;

    /// <summary>
    /// Grows on demand in LayoutContainer and never shrinks; a slot past the current container's
    /// size is hidden rather than destroyed, so a larger chest reuses the earlier GameObjects.
    /// </summary>
    private readonly List<UiSlot> _cSlots = new List<UiSlot>();
    /// <summary>
    /// Last state the fire button was drawn for: 0 is unlit with fuel, 1 is lit, 2 is out of fuel.
    /// -1 forces the next TickContainer to rewrite the button's label, colours and interactability.
    /// </summary>
    private int _fireBtnState = -1;

    /// <summary>
    /// The container the backpack panel is showing, or null. Its id gates UpdateContainer and is
    /// sent with every container gesture.
    /// </summary>
    private ContainerView _container;
    /// <summary>
    /// The container slots padded with nulls up to the deployable's full slot count, so an empty
    /// slot still has an index to drop on.
    /// </summary>
    private List<ItemStack> _cDisplay;
    /// <summary>
    /// Time.unscaledTime of the last container snapshot. TickContainer adds the time since then to
    /// the server's progress and fuel figures so bars move between updates.
    /// </summary>
    private float _cReceivedAt;
    /// <summary>
    /// True when opening a container also had to open the backpack. CloseContainer then closes the
    /// backpack too, leaving a backpack the player had opened alone.
    /// </summary>
    private bool _openedByContainer;

    private ScrollRect _craftScroll;
    private GameObject _craftPanel;
    private Image _stationIcon;
    private Text _stationText;
    private bool _furnaceNearby;
    private bool _workbenchNearby;

    /// <summary>
    /// Outer size of the bottom-left vitals placard. The oxygen panel reuses the width so the two
    /// read as one style.
    /// </summary>
    private const float VitalsW = 340f;
    private const float VitalsH = 124f;
    private RectTransform _hpFill;
    private Image _hpFillImg;
    private RectTransform _hpTrail;
    private Text _hpText;
    private float _flash;
    private Image _staminaFill;
    private Image _staminaIcon;
    private bool _staminaExhausted;
    private GameObject _oxygenPanel;
    private Text _oxygenText;
    private Image _oxygenFill;
    private VitalGauge _foodGauge;
    private VitalGauge _waterGauge;

    /// <summary>
    /// Shared layout metrics for the backpack screen: panel padding, the gap between panels, and
    /// the widths of the armour column and the crafting/container column.
    /// </summary>
    private const float Pad = 24f;
    private const float PanelGap = 16f;
    private const float EquipW = 196f;
    private const float RightW = 470f;
    private const float GridY = 90f;

    private readonly Font _font;
    private readonly Canvas _canvas;
    private readonly RectTransform _root;
    private readonly GameUiDriver _driver;
    private readonly RawImage _vignette;
    private readonly GameObject _death;
    private readonly Text _deathTitle;
    private readonly Text _deathSub;
    private readonly RectTransform _toastRoot;
    private readonly GameObject _inventory;
    private UiSlot _dropZone;
    private Text _invCount;
    private Text _armorSummary;
    private readonly RectTransform _tooltip;
    private readonly Text _tooltipText;
    private readonly RectTransform _ghost;
    private readonly Image _ghostIcon;
    private readonly Text _ghostCount;
    private readonly MapScreen _map;
    /// <summary>
    /// The hotbar index drawn as selected. It is set by SetSlots and by a left click on a hotbar
    /// slot.
    /// </summary>
    private int _selected;
    private bool _dead;
    /// <summary>
    /// Respawn moment on the Time.realtimeSinceStartup clock, which UpdateDeathCountdown subtracts
    /// from.
    /// </summary>
    private float _respawnAt;
    /// <summary>
    /// The slot under the pointer, or null. UpdateFrame draws its hover ring, and re-renders call
    /// ShowTooltip on it again.
    /// </summary>
    private UiSlot _hover;
    private bool _dragFromContainer;
    private bool _disposed;
    /// <summary>
    /// First click of a right-click split: the slot holding the half stack. It is cleared when
    /// placing runs out, when a drag consumes it, or when the backpack or container closes.
    /// </summary>
    private SlotRef _splitSource;
    /// <summary>
    /// How many items of the split are still to place; each single-item placement subtracts one.
    /// </summary>
    private int _splitCount;

    /// <summary>
    /// Null after Dispose or while no container is open, so callers can compare it against an
    /// incoming container id.
    /// </summary>
    public string OpenContainerId => _disposed ? null : _container?.id;

    /// <summary>
    /// Builds the container panel once, hidden, over the same rectangle as the crafting panel; only
    /// one of the two is ever active. It also builds the burner/tanning subtree, _fireRoot, whose
    /// vertical position LayoutContainer sets later under the slot grid.
    /// </summary>
    private void BuildContainerPanel(Transform root, float x, float top, float width, float height)
    {
      _cWidth = width; _cHeight = height;
      var panel = InvPanel("Container", root, x, top, width, height);
      _containerPanel = panel.gameObject;
      _cPanelRt = panel.rectTransform;
      _cTitle = Label("Title", panel.transform, "", 24, UiTheme.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(_cTitle.rectTransform, Pad, 18, width - 48 - 110, 36);
      // The Close button reuses CloseInventory, so closing the chest from here also hides the
      // backpack and raises ContainerClosedByUser.
      var close = UiFactory.Button("Close", panel.transform, "Close",
        new Color(0.18f, 0.22f, 0.28f, 0.95f), UiTheme.Text, CloseInventory, 17);
      TopLeft(close.transform as RectTransform, width - Pad - 96, 18, 96, 36);
      _cSub = Label("Sub", panel.transform, "", 15, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Normal);
      TopLeft(_cSub.rectTransform, Pad, 56, width - 48, 22);
      _cFooter = Label("Footer", panel.transform, "Drag items to and from your inventory  ·  I or Esc to close",
        15, UiTheme.Muted, TextAnchor.MiddleCenter);
      TopLeft(_cFooter.rectTransform, Pad, height - 18 - 30, width - 48, 30);

      // Each page button cancels a live drag first, because its ghost refers to a slot index that
      // may no longer be visible. LayoutContainer clamps _containerPage back into range, and it
      // disables the buttons at either end.
      _cPrevious = UiFactory.Button("PreviousPage", panel.transform, "< Previous", UiTheme.Accent, UiTheme.Text,
        () => { CancelDrag(); _containerPage -= 1; LayoutContainer(); RenderContainer(); }, 15);
      _cNext = UiFactory.Button("NextPage", panel.transform, "Next >", UiTheme.Accent, UiTheme.Text,
        () => { CancelDrag(); _containerPage += 1; LayoutContainer(); RenderContainer(); }, 15);
      TopLeft(_cPrevious.transform as RectTransform, Pad, height - 96, 120, 32);
      TopLeft(_cNext.transform as RectTransform, width - Pad - 120, height - 96, 120, 32);

      // Local copy of the grid offset, used to line the fire button and the cooking line up
      // against the fire row.
      const float gridY = 88f;
      _fireRootRt = UiFactory.Rect("Campfire", panel.transform);
      TopLeft(_fireRootRt, 0, 0, width, 150);
      _fireRoot = _fireRootRt.gameObject;
      var fr = _fireRootRt.transform;
      _fireIcon = UiFactory.Panel("Flame", fr, Color.white, false);
      _fireIcon.sprite = ItemIcons.Flame;
      _fireIcon.preserveAspect = true;
      TopLeft(_fireIcon.rectTransform, Pad, 0, 34, 34);
      // The bottom-centre pivot makes the flicker in TickContainer stretch the flame upward from
      // its base. The anchored position puts that base at the bottom of the 34 px icon box, whose
      // centre is x = Pad + 17.
      _fireIcon.rectTransform.pivot = new Vector2(0.5f, 0);
      _fireIcon.rectTransform.anchoredPosition = new Vector2(Pad + 17, -34);
      _fireStatus = Label("Status", fr, "", 19, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(_fireStatus.rectTransform, 68, 0, 190, 34);
      _fireBtn = UiFactory.Button("Light", fr, "Light fire",
        UiTheme.Accent, new Color(0.1f, 0.08f, 0.03f, 1), OnFireButton, 18);
      _fireBtnImg = (Image)_fireBtn.targetGraphic;
      _fireBtnText = _fireBtn.GetComponentInChildren<Text>();
      // gridY - 91 gives y = -3, so TopLeft places the button's top edge 3 px above the row, level
      // with the status text.
      TopLeft(_fireBtn.transform as RectTransform, width - Pad - 170, gridY - 91, 170, 40);
      TopLeft(Label("FuelLabel", fr, "FUEL", 13, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, Pad, 46, 60, 18);
      _fuelText = Label("FuelText", fr, "", 14, UiTheme.Text, TextAnchor.MiddleRight, FontStyle.Normal);
      TopLeft(_fuelText.rectTransform, Pad + 60, 46, width - 48 - 60, 18);
      var fuelTrack = UiFactory.Panel("FuelTrack", fr, UiTheme.Field, true, 6f);
      TopLeft(fuelTrack.rectTransform, Pad, 67, width - 48, 12);
      _fuelFill = UiFactory.Panel("Fill", fuelTrack.transform, UiTheme.Hex(0xE8742A), true, 6f);
      // The fuel bar starts empty. TickContainer drives its width through anchorMax.x, as a
      // fraction of one fuel unit.
      FillRect(_fuelFill, 0);
      _cookText = Label("Cooking", fr, "", 15, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Normal);
      TopLeft(_cookText.rectTransform, Pad, gridY, width - 48, 22);
      _fireHint = Label("Hint", fr, "", 16, WarnRed, TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(_fireHint.rectTransform, Pad, 114, width - 48, 24);
      // Hidden until LayoutContainer finds a campfire, furnace or tanning rack.
      _fireRoot.SetActive(false);

      _containerPanel.SetActive(false);
    }

    /// <summary>A chest or campfire was opened: it shares the backpack panel.</summary>
    public void OpenContainer(ContainerView c)
    {
      // The map is closed first because only one overlay is up at a time.
      if (_disposed || c == null) return;
      if (_map.IsOpen) _map.Close();
      // Ownership is recorded only when no container is open yet. Switching straight from one
      // chest to another keeps the first answer, so a backpack the player opened is never closed
      // on their behalf.
      bool backpackWasOpen = InventoryOpen;
      if (_container == null) _openedByContainer = !backpackWasOpen;
      CancelDrag();
      // Every new container starts on its first page; LayoutContainer still clamps the page
      // afterwards.
      _containerPage = 0;
      SetContainerData(c);
      LayoutContainer();
      // Crafting and the container share one rectangle, so crafting is hidden while a container is
      // shown and ClearContainer restores it.
      _craftPanel.SetActive(false);
      _containerPanel.SetActive(true);
      if (!backpackWasOpen)
      {
        _inventory.SetActive(true);
      }
      // Container slots can be created after the constructor's font pass, so any Text under the
      // panel still on another font is switched here.
      foreach (var t in _containerPanel.GetComponentsInChildren<Text>(true))
        if (t.font != _font) t.font = _font;
      // Renders the player slots, the recipes and, through RenderContainer, the new container
      // grid.
      Render();
    }

    /// <summary>Another player changed the chest or campfire you have open.</summary>
    public void UpdateContainer(ContainerView c)
    {
      // Updates for any other container id are ignored, so a late snapshot of a chest already
      // closed cannot reopen it.
      if (_disposed || c == null || _container == null || c.id != _container.id) return;
      // The slot count is kept from before so the grid is only re-laid out, and the page only
      // re-clamped, when the container actually changed size.
      int before = _cDisplay != null ? _cDisplay.Count : 0;
      // Captured before the new data replaces _cDisplay, since the check below must see whether
      // the dragged slot still holds something.
      bool draggingFrom = _dragFrom >= 0 && _dragFromContainer;
      SetContainerData(c);
      if (_cDisplay.Count != before) LayoutContainer();
      if (draggingFrom)
      {
        // A drag whose source slot is now empty or gone is cancelled; otherwise the drop would act
        // on a stack that has moved.
        bool valid = _dragFrom < _cDisplay.Count && _cDisplay[_dragFrom] != null;
        if (!valid) CancelDrag();
      }
      RenderContainer();
      // The hovered container slot's tooltip is rebuilt so it shows the new count or item.
      if (_hover != null && _hover.InContainer) ShowTooltip(_hover);
    }

    /// <summary>The server walked away, or explicitly closed the container.</summary>
    public void CloseContainer()
    {
      // Does nothing when no container is open, so a close from the server after the player's own
      // close is harmless.
      if (_disposed || _container == null) return;
      // Read before ClearContainer resets _openedByContainer to false.
      bool ownedBackpack = _openedByContainer;
      // _container is null after this, so the CloseInventory below does not echo
      // ContainerClosedByUser back to the server.
      ClearContainer();
      if (ownedBackpack && InventoryOpen) CloseInventory();
      else Render();
    }

    /// <summary>
    /// Stores a snapshot and stamps its arrival. The slot count is the larger of what was sent and
    /// the deployable's declared Slots: a chest declared with 12 slots whose snapshot lists 3 is
    /// shown as 12, with 9 empty entries.
    /// </summary>
    private void SetContainerData(ContainerView c)
    {
      _container = c;
      var def = Deployables.Get(c.type);
      int total = Math.Max(c.slots != null ? c.slots.Count : 0, def != null ? def.Slots : 0);
      var display = Items.Clone(c.slots);
      while (display.Count < total) display.Add(null);
      _cDisplay = display;
      // Unscaled time, so a paused or slowed game still extrapolates fuel and progress on real
      // time.
      _cReceivedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Drops every piece of state tied to the open container. It hides the container panel, brings
    /// crafting back, and only cancels a drag or clears a hover that belonged to the container.
    /// </summary>
    private void ClearContainer()
    {
      if (_dragFrom >= 0 && _dragFromContainer) CancelDrag();
      if (_hover != null && _hover.InContainer)
      {
        _hover = null;
        HideTooltip();
      }
      // A pending split may point at a container slot, so it is dropped with the container.
      _splitSource = null;
      _container = null;
      _cDisplay = null;
      _openedByContainer = false;
      // Forces the next burner to redraw its button from scratch instead of trusting the old
      // state.
      _fireBtnState = -1;
      _containerPanel.SetActive(false);
      _craftPanel.SetActive(true);
    }

    /// <summary>
    /// Container behaviour is chosen by its type string: campfire and furnace burn fuel, and the
    /// tanning rack gets its own row.
    /// </summary>
    private bool IsCampfire => _container != null && _container.type == "campfire";
    private bool IsFurnace => _container != null && _container.type == "furnace";
    private bool IsBurner => IsCampfire || IsFurnace;
    private bool IsTanningRack => _container != null && _container.type == "tanning_rack";
    /// <summary>
    /// Fuel seconds that fill the fuel bar: the furnace and the campfire each use their own
    /// GameConfig value.
    /// </summary>
    private float BurnerSecondsPerFuel => IsFurnace ? GameConfig.FurnaceSecondsPerFuel : GameConfig.CampfireSecondsPerFuel;

    /// <summary>
    /// Seconds one item takes in the burner. A furnace always uses FurnaceSmeltSeconds. A campfire
    /// uses the CookSeconds of the item in the cooking slot, falling back to CampfireCookSeconds
    /// when the slot is out of range, empty, unknown or has no positive CookSeconds.
    /// </summary>
    private float BurnerProcessSeconds
    {
      get
      {
        if (IsFurnace) return GameConfig.FurnaceSmeltSeconds;
        var cooking = _container != null ? _container.cooking : null;
        var cooked = cooking != null && _cDisplay != null && cooking.slot >= 0 && cooking.slot < _cDisplay.Count
          ? _cDisplay[cooking.slot] : null;
        var def = cooked != null ? Items.Get(cooked.id) : null;
        return def != null && def.CookSeconds > 0 ? def.CookSeconds : GameConfig.CampfireCookSeconds;
      }
    }

    /// <summary>
    /// An item counts as processable by what it turns into: SmeltsInto in a furnace, CooksInto on a
    /// campfire. A null definition never counts.
    /// </summary>
    private bool BurnerProcesses(ItemDef d)
    {
      if (d == null) return false;
      return IsFurnace ? !string.IsNullOrEmpty(d.SmeltsInto) : !string.IsNullOrEmpty(d.CooksInto);
    }

    /// <summary>
    /// The slot the server reports as cooking, and only for a burner. SlotBase tints that slot.
    /// </summary>
    private bool IsCookingSlot(int index) =>
      _container != null && _container.cooking != null && _container.cooking.slot == index && IsBurner;

    // ---------- the container layout ----------

    private void LayoutContainer()
    {
      // Pages of ContainerPageSize slots, never fewer than one. For example, 45 slots give ceil(45
      // / 20) = 3 pages, and page 2 starts at slot 40.
      int total = _cDisplay != null ? _cDisplay.Count : 0;
      int pages = Math.Max(1, Mathf.CeilToInt(total / (float)ContainerPageSize));
      _containerPage = Mathf.Clamp(_containerPage, 0, pages - 1);
      int first = _containerPage * ContainerPageSize;
      _cPrevious.gameObject.SetActive(pages > 1);
      _cNext.gameObject.SetActive(pages > 1);
      _cPrevious.interactable = _containerPage > 0;
      _cNext.interactable = _containerPage + 1 < pages;
      _cFooter.text = pages <= 1
        ? "Drag stacks to swap  |  I or Esc to close"
        : "Page " + (_containerPage + 1) + " / " + pages + "  |  Drag stacks to swap";

      // The grid is centred by its nominal width of five 72 px slots plus four 6 px gaps, 384 px.
      // In the 470 px column that puts the first column at x = 43, and each later one 78 px
      // further right.
      float gridW = ContainerCols * InvSlot + 4 * InvGap;
      float lx = (_cWidth - gridW) * 0.5f;
      // Creates missing slot objects up to the container's size. They are made at the origin and
      // placed by the loop below.
      while (_cSlots.Count < total)
      {
        int i = _cSlots.Count;
        var s = MakeSlot(_cPanelRt, i, InvSlot, Vector2.zero, false, 15);
        // Marked before rendering so SlotBase, ListOf and the ISlotHost handlers treat this slot
        // as the container's.
        s.InContainer = true;
        // The one place a progress ribbon belongs is the slot that is working.
        var cook = UiFactory.Panel("Cook", s.transform, new Color(0, 0, 0, 0.65f), true, 6f);
        var ck = cook.rectTransform;
        ck.anchorMin = new Vector2(0, 1);
        ck.anchorMax = new Vector2(1, 1);
        ck.pivot = new Vector2(0.5f, 1);
        // The ribbon is a 7 px strip 6 px below the slot's top edge, inset 7 px from each side.
        // Its fill width is set by TickContainer.
        ck.offsetMin = new Vector2(7, -13);
        ck.offsetMax = new Vector2(-7, -6);
        var ckf = UiFactory.Panel("Fill", cook.transform, UiTheme.Hex(0xF2A03A), true, 6f);
        s.ProgressFill = FillRect(ckf, 0);
        s.ProgressRoot = cook.gameObject;
        s.ProgressRoot.SetActive(false);
        foreach (var t in s.GetComponentsInChildren<Text>(true)) t.font = _font;
        _cSlots.Add(s);
      }
      for (int i = 0; i < _cSlots.Count; i++)
      {
        var s = _cSlots[i];
        // A slot is shown only if it exists in this container and falls on the current page; its
        // position is relative to the page, so every page starts at the top-left cell.
        bool on = i < total && i >= first && i < first + ContainerPageSize;
        if (s.gameObject.activeSelf != on) s.gameObject.SetActive(on);
        if (!on) continue;
        int slot = i - first;
        int row = slot / ContainerCols, col = slot % ContainerCols;
        ((RectTransform)s.transform).anchoredPosition = new Vector2(lx + col * 78, -(ContainerGridY + row * 78));
      }
      // The campfire row sits under whatever rows the grid actually grew to.
      int rows = Mathf.CeilToInt(Mathf.Min(total, ContainerPageSize) / (float)ContainerCols);
      // Example: a 12-slot chest gives 3 rows, so actionY = 88 + 3 * 72 + 2 * 6 + 18 = 334, and
      // the fire row sits 334 px below the panel top. A container larger than one page uses the
      // rows of a full page.
      float actionY = ContainerGridY + rows * 72 + Math.Max(0, rows - 1) * 6 + 18;
      _fireRootRt.anchoredPosition = new Vector2(0, -actionY);

      var def = _container != null ? Deployables.Get(_container.type) : null;
      string defName = def != null ? def.Name : (_container != null ? _container.type : "");
      // The type string can come from the server, so it is escaped before it enters the rich-text
      // label.
      _cTitle.text = Escape(defName).ToUpperInvariant();
      bool burner = IsBurner;
      if (IsFurnace) _cSub.text = "Wood is fuel. Copper ore smelts into ingots one at a time.";
      else if (IsCampfire) _cSub.text = "Wood is fuel. Raw meat and fish cook one at a time.";
      else _cSub.text = total.ToString(CultureInfo.InvariantCulture) + " slots. Drag stacks in and out.";
      // Campfires and furnaces use the whole row. The tanning rack reuses the same icon, button
      // and bar with its own text.
      _fireRoot.SetActive(burner || IsTanningRack);
      // The layout may have switched container kind, so the fire button is redrawn on the next
      // tick.
      _fireBtnState = -1;
    }

    private void RenderContainer()
    {
      if (_container == null || _cDisplay == null) return;
      // Bounded by both lists, so a slot object left over from a larger container is never given
      // data.
      for (int i = 0; i < _cSlots.Count && i < _cDisplay.Count; i++)
        RenderSlot(_cSlots[i], _cDisplay[i]);
      // Runs the burner update at once so the fire row matches the new data this frame, not the
      // next one.
      TickContainer(Time.unscaledTime);
    }

    private void OnFireButton()
    {
      // The single button starts tanning on a rack and toggles the fire on a campfire or furnace;
      // in both cases only the container id is sent and the server decides.
      if (IsTanningRack) Raise(StartTanningRequested, _container.id);
      else if (_container != null) Raise(ToggleFireRequested, _container.id);
    }

    /// <summary>
    /// Redraws every time-based part of the container each frame. Server figures are extrapolated
    /// by the time since _cReceivedAt: cooking progress 0.4 with a 10 s process, while lit, becomes
    /// 0.7 three seconds after the snapshot, clamped to 1. Fuel counts down the same way. Progress
    /// and fuel only advance while the fire is lit.
    /// </summary>
    private void TickContainer(float now)
    {
      if (_container == null || _cDisplay == null) return;
      bool burner = IsBurner;
      bool furnace = IsFurnace;
      // At least one second, so an unset process time cannot divide by zero.
      float processTarget = Mathf.Max(1, BurnerProcessSeconds);
      float fuelTarget = BurnerSecondsPerFuel;
      float age = Mathf.Max(0, now - _cReceivedAt);

      var cooking = burner ? _container.cooking : null;
      for (int i = 0; i < _cSlots.Count; i++)
      {
        var s = _cSlots[i];
        if (s.ProgressRoot == null) continue;
        // Only the reported cooking slot shows a ribbon, and only while it holds an item.
        bool on = cooking != null && cooking.slot == i &&
          i < _cDisplay.Count && _cDisplay[i] != null;
        if (s.ProgressRoot.activeSelf != on) s.ProgressRoot.SetActive(on);
        if (!on) continue;
        float trueProgress = Mathf.Clamp01(cooking.progress + (_container.lit ? age / processTarget : 0));
        s.ProgressFill.anchorMax = new Vector2(trueProgress, 1);
      }

      // The tanning rack takes this branch and returns. Its progress advances with time alone,
      // with no lit check, and the button is usable only while no batch exists.
      if (IsTanningRack)
      {
        var tan = _container.tanning;
        float trueProgress = tan != null ? Mathf.Clamp01(tan.progress + age / GameConfig.PrimitiveTanningSeconds) : 0;
        _fireIcon.sprite = ItemIcons.Get("leather");
        _fireIcon.rectTransform.localScale = Vector3.one;
        _fireIcon.color = Color.white;
        _fireStatus.text = tan == null ? "Ready to tan" : (tan.ready ? "Output waiting" : "Tanning leather");
        _fireBtnText.text = tan == null ? "Start tanning" : "Tanning";
        _fireBtn.interactable = tan == null;
        _fireBtnImg.color = UiTheme.Accent;
        _fuelFill.rectTransform.anchorMax = new Vector2(trueProgress, 1);
        _fuelText.text = tan == null
          ? 10 + " real minutes per batch"
          : Mathf.RoundToInt(trueProgress * 100) + "%";
        _cookText.text = string.Format("{0} hide + {1} bark + 1 waterskin drink → {2} leather",
          2, 4, 5);
        _fireHint.text = tan != null && tan.ready
          ? string.Format("Make room for {0} leather.", 5)
          : "Put the inputs and a charged waterskin inside.";
        return;
      }

      // Puts the flame back in case the icon was last showing leather for a tanning rack.
      _fireIcon.sprite = ItemIcons.Flame;
      if (!burner) return;
      bool isLit = _container.lit;
      // Remaining burn time of the fuel already in the fire, counted down only while lit.
      float fuel = Mathf.Max(0, _container.fuelSeconds - (isLit ? age : 0));
      int wood = Items.Count(_cDisplay, "wood");
      var woodDef = Items.Get("wood");
      // Seconds of burn per wood from the wood definition, or one full fuel unit when that is not
      // set.
      float perStack = woodDef != null && woodDef.FuelSeconds > 0 ? woodDef.FuelSeconds : fuelTarget;
      _fuelFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(fuel / Mathf.Max(1, fuelTarget)), 1);
      // Total burn time left: the fire's current fuel plus every wood in the container. For
      // example, 20 s left with 3 wood at 60 s each gives 200 s, shown as "3 wood · burns 3:20"
      // while lit.
      float reserve = fuel + wood * perStack;
      // Anything under 0.05 s counts as empty, so float residue after a burn does not keep the
      // fire looking fuelled.
      if (reserve <= 0.05f)
      {
        _fuelText.text = "<color=#ef6b5e>Empty</color>";
      }
      else
      {
        _fuelText.text = (wood > 0 ? wood.ToString(CultureInfo.InvariantCulture) + " wood  ·  " : "")
          + (isLit ? "burns " : "") + Clock(reserve) + (isLit ? "" : " of fuel");
      }
      _fireStatus.text = isLit ? "<color=#f2b544>Burning</color>" : "<color=#a8b6c4>Not lit</color>";

      if (isLit)
      {
        // Two sines at different rates keep the flame from pulsing regularly; the vertical scale
        // wanders between about 0.89 and 1.11.
        float flicker = 1f + 0.07f * Mathf.Sin(now * 13f) + 0.04f * Mathf.Sin(now * 21f + 1.3f);
        _fireIcon.rectTransform.localScale = new Vector3(1, flicker, 1);
        _fireIcon.color = Color.white;
      }
      else
      {
        _fireIcon.rectTransform.localScale = Vector3.one;
        _fireIcon.color = new Color(0.55f, 0.55f, 0.55f, 0.45f);
      }

      // The button changes name and colour but only when that actually flips.
      int btn = isLit ? 1 : (reserve > 0.05f ? 0 : 2);
      if (btn != _fireBtnState)
      {
        _fireBtnState = btn;
        _fireBtnText.text = isLit ? "Extinguish" : (furnace ? "Light furnace" : "Light fire");
        _fireBtnImg.color = isLit ? new Color(0.20f, 0.3f, 0.4f, 0.95f) : UiTheme.Accent;
        _fireBtnText.color = isLit ? UiTheme.Text : new Color(0.1f, 0.08f, 0.03f);
        // An empty firebox cannot be lit: the server would refuse and this
        // would just look like the button is broken.
        _fireBtn.interactable = btn != 2;
      }

      // The item being processed, if the reported cooking slot is in range and occupied.
      var cooked = cooking != null && cooking.slot >= 0 && cooking.slot < _cDisplay.Count
        ? _cDisplay[cooking.slot] : null;
      bool processable = false;
      // Looks for any item in the container the burner can process; this picks which hint to show
      // when nothing is cooking yet.
      for (int i = 0; i < _cDisplay.Count; i++)
      {
        var st = _cDisplay[i];
        if (st != null && BurnerProcesses(Items.Get(st.id))) { processable = true; break; }
      }
      if (cooked != null)
      {
        // Progress extrapolated the same way as the slot ribbon, then floored to whole percent, so
        // 0.999 shows 99%, not 100%.
        float progress = Mathf.Clamp01(cooking.progress + (isLit ? age / processTarget : 0));
        _cookText.text = "<color=#f2b544>" + (furnace ? "Smelting " : "Cooking ") + Escape(ItemName(cooked.id))
          + (string.IsNullOrEmpty(cooking.product) ? "" : " → " + Escape(ItemName(cooking.product)))
          + "</color>  " + Mathf.FloorToInt(progress * 100).ToString(CultureInfo.InvariantCulture) + "%";
      }
      else if (processable && !isLit)
      {
        _cookText.text = furnace ? "Light the furnace to smelt." : "Light the fire to cook.";
      }
      else
      {
        _cookText.text = furnace ? "Oak fuel: copper or steel. Pine fuel: iron." : "Put raw pork or fish here to cook it.";
      }

      // Out of fuel: obvious and unmissable, since nothing else moves.
      if (reserve <= 0.05f)
      {
        // A sine at 5 rad/s pulses the empty warning between red and a lighter pink.
        float pulse = 0.5f + 0.5f * Mathf.Sin(now * 5f);
        _fireHint.text = furnace ? "Needs wood: drag Wood in to fuel the furnace." : "Needs wood: drag Wood in to fuel the fire.";
        _fireHint.color = Color.Lerp(WarnRed, UiTheme.Hex(0xFFB0A8), pulse * 0.6f);
      }
      else if (furnace && !processable && cooked == null)
      {
        _fireHint.text = "Add copper ore to smelt.";
        _fireHint.color = LowAmber;
      }
      else if (isLit && wood == 0 && fuel < 15)
      {
        _fireHint.text = "Running low on wood."; _fireHint.color = LowAmber;
      }
      else _fireHint.text = "";
    }

    /// <summary>
    /// Minutes and seconds, rounding up so time remains until the very end: 125.2 s becomes 126 s
    /// and reads "2:06".
    /// </summary>
    private static string Clock(float seconds)
    {
      int s = Mathf.CeilToInt(seconds);
      return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Whether a furnace or workbench is close enough to craft at.</summary>
    public void SetCraftingStation(bool furnaceNearby, bool workbenchNearby = false)
    {
      // An unchanged station state returns before RenderRecipes, so callers can report proximity
      // every frame.
      if (_disposed) return;
      if (_furnaceNearby == furnaceNearby && _workbenchNearby == workbenchNearby) return;
      _furnaceNearby = furnaceNearby;
      _workbenchNearby = workbenchNearby;
      RenderRecipes();
    }

    /// <summary>
    /// No recipe or no station means craftable anywhere. "furnace" and "workbench" check the
    /// matching flag, and any other station name is never available.
    /// </summary>
    private bool StationAvailable(Recipe r)
    {
      string s = r != null ? r.Station : null;
      if (string.IsNullOrEmpty(s)) return true;
      if (s == "furnace") return _furnaceNearby;
      return s == "workbench" && _workbenchNearby;
    }

    /// <summary>
    /// Builds the article-prefixed, lower-case phrase used in recipe station lines.
    /// </summary>
    private static string StationName(string station)
    {
      var def = Deployables.Get(station);
      return "a " + (def != null ? def.Name : station).ToLowerInvariant();
    }

    /// <summary>
    /// Shows the header and rows of one category, hides the rest, and disables the active tab as
    /// the selected-tab cue.
    /// </summary>
    private void SelectCraftCategory(string category)
    {
      foreach (var item in _craftHeaders) item.Value.SetActive(category == item.Key);
      foreach (var row in _recipes)
      {
        var def = Items.Get(row.Recipe.Output);
        row.Root.SetActive(Items.CraftCategory(def) == category);
      }
      foreach (var item in _craftTabs) item.Value.interactable = item.Key != category;
      // Layout is forced to rebuild before the scroll resets, so the reset measures the visible
      // rows, not the previous category's. 1 is the top for a vertical normalised position.
      Canvas.ForceUpdateCanvases();
      _craftScroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Builds the crafting column: title, station indicator, a grid of category tabs, and a
    /// scrolling list with one row per recipe, grouped by category under a header each. Row texts
    /// and Craft buttons are filled later by RenderRecipes.
    /// </summary>
    private void BuildCrafting(Transform root, float x, float top, float width, float height)
    {
      var panel = InvPanel("Crafting", root, x, top, width, height);
      _craftPanel = panel.gameObject;
      TopLeft(Label("Title", panel.transform, "CRAFTING", 24, UiTheme.Accent,
        TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, Pad, 18, 200, 36);
      TopLeft(Label("Sub", panel.transform,
        "Materials are taken from your backpack and hotbar.", 15, UiTheme.Muted,
        TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, Pad, 54, width - 48, 22);
      _stationIcon = UiFactory.Panel("StationIcon", panel.transform, Color.white, false);
      _stationIcon.sprite = ItemIcons.Get("furnace");
      _stationIcon.preserveAspect = true;
      TopLeft(_stationIcon.rectTransform, width - Pad - 28, 22, 28, 28);
      _stationText = Label("Station", panel.transform, "", 13, UiTheme.Muted,
        TextAnchor.MiddleRight, FontStyle.Bold);
      TopLeft(_stationText.rectTransform, width - Pad - 28 - 6 - 200, 22, 200, 28);

      // Four tabs per row. With the 470 px column each is (470 - 48 - 18) / 4 = 101 px wide, and
      // the fifteen groups fill four rows ending at y = 214, above the list at 226.
      float catW = (width - 48 - 18) / 4f;
      for (int i = 0; i < CraftGroupIds.Length; i++)
      {
        string group = CraftGroupIds[i];
        string label = CraftGroupNames[i];
        var tab = UiFactory.Button("Category_" + group, panel.transform, label,
          UiTheme.Accent, new Color(0.1f, 0.08f, 0.03f), () => SelectCraftCategory(group), 12);
        TopLeft(tab.transform as RectTransform, Pad + i % 4 * (catW + 6f), 84f + i / 4 * 34f, catW, 28f);
        // Matches the SelectCraftCategory("tools") call below, so the first tab starts pressed.
        tab.interactable = group != "tools";
        _craftTabs.Add(group, tab);
      }

      // A scrollable recipe list — the wheel pages it.
      var scroll = UiFactory.Rect("Recipes", panel.transform);
      TopLeft(scroll, Pad - 6, 226, width - 48 + 12, height - 226 - 18);
      var sr = scroll.gameObject.AddComponent<ScrollRect>();
      _craftScroll = sr;
      // A near-transparent viewport is still hit by raycasts, so the wheel scrolls over the gaps
      // between rows; the RectMask2D clips rows outside it.
      var viewport = UiFactory.Panel("Viewport", scroll, new Color(0f, 0f, 0f, 0.001f), false);
      viewport.raycastTarget = true;
      UiFactory.Stretch(viewport.rectTransform);
      viewport.gameObject.AddComponent<RectMask2D>();
      var content = UiFactory.Rect("Content", viewport.transform);
      content.anchorMin = new Vector2(0, 1);
      content.anchorMax = new Vector2(1, 1);
      content.pivot = new Vector2(0.5f, 1);
      content.offsetMin = new Vector2(6, 0);
      content.offsetMax = new Vector2(-18, 0);
      // The vertical stack with content fitting makes the content as tall as its visible rows,
      // which is what the ScrollRect scrolls across.
      UiFactory.VStack(content.gameObject, 0, 0, 6);
      UiFactory.FitContent(content.gameObject, false);
      sr.viewport = viewport.rectTransform;
      sr.content = content;
      sr.horizontal = false;
      sr.vertical = true;
      sr.movementType = ScrollRect.MovementType.Clamped;
      sr.scrollSensitivity = 30f;
      var sbTrack = UiFactory.Rect("Scrollbar", scroll);
      sbTrack.anchorMin = new Vector2(1, 0);
      sbTrack.anchorMax = new Vector2(1, 1);
      sbTrack.pivot = new Vector2(1, 0.5f);
      sbTrack.sizeDelta = new Vector2(8, -8);
      sbTrack.anchoredPosition = new Vector2(-4, 0);
      var sbBack = sbTrack.gameObject.AddComponent<Image>();
      sbBack.sprite = UiFactory.Rounded;
      sbBack.type = Image.Type.Sliced;
      sbBack.pixelsPerUnitMultiplier = 6f;
      sbBack.color = new Color(1, 1, 1, 0.06f);
      var sbArea = UiFactory.Rect("SlidingArea", sbTrack);
      UiFactory.Stretch(sbArea);
      var sbHandle = UiFactory.Panel("Handle", sbArea, UiTheme.WithAlpha(UiTheme.Accent, 0.6f), true, 6f);
      sbHandle.raycastTarget = true;
      sbHandle.rectTransform.offsetMin = sbHandle.rectTransform.offsetMax = Vector2.zero;
      var sb = sbTrack.gameObject.AddComponent<Scrollbar>();
      sb.handleRect = sbHandle.rectTransform;
      sb.targetGraphic = sbHandle;
      sb.direction = Scrollbar.Direction.BottomToTop;
      // Navigation is switched off so the scrollbar takes no part in keyboard or controller
      // selection.
      var nav = sb.navigation;
      nav.mode = Navigation.Mode.None;
      sb.navigation = nav;
      sr.verticalScrollbar = sb;
      // The bar hides when the visible rows fit.
      sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

      // A header before the first recipe of each category.
      for (int i = 0; i < CraftGroupNames.Length; i++)
      {
        bool first = false;
        foreach (var r in Items.Recipes)
        {
          if (Items.CraftCategory(Items.Get(r.Output)) != CraftGroupIds[i]) continue;
          if (!first)
          {
            // Only the very first header of the list is told it is first, which makes it shorter.
            _craftHeaders.Add(CraftGroupIds[i], MakeGroupHeader(content, CraftGroupNames[i], _recipes.Count == 0));
            first = true;
          }
          _recipes.Add(MakeRecipeRow(content, r));
        }
      }
      SelectCraftCategory("tools");
      // The fallback label only appears when no recipe matched any category.
      if (_recipes.Count == 0)
        Label("Empty", content, "Nothing to craft yet.", 17, UiTheme.Muted,
          TextAnchor.MiddleLeft, FontStyle.Italic);
    }

    /// <summary>
    /// A category divider: the label sits over a 1 px hairline on the bottom edge. The first header
    /// is 26 px tall and later ones 34 px, leaving gaps above them.
    /// </summary>
    private GameObject MakeGroupHeader(Transform parent, string text, bool first)
    {
      // A divider: the label over a hairline.
      var go = UiFactory.Rect("Header_" + text, parent);
      UiFactory.Size(go, -1, first ? 26 : 34, -1);
      var t = Label("Text", go, text, 14, UiTheme.Accent2, TextAnchor.LowerLeft, FontStyle.Bold);
      UiFactory.Stretch(t.rectTransform);
      t.rectTransform.offsetMin = new Vector2(4, 5);
      var rule = UiFactory.Panel("Line", go, new Color(1f, 1f, 1f, 0.12f), false).rectTransform;
      rule.anchorMin = new Vector2(0, 0);
      rule.anchorMax = new Vector2(1, 0);
      rule.pivot = new Vector2(0.5f, 0);
      rule.sizeDelta = new Vector2(0, 1);
      rule.anchoredPosition = Vector2.zero;
      return go.gameObject;
    }

    /// <summary>
    /// Builds one recipe row: the output icon, a station badge if the recipe needs one, the name
    /// with its output count, an empty cost label and a Craft button. The returned view keeps the
    /// parts RenderRecipes updates.
    /// </summary>
    private RecipeView MakeRecipeRow(Transform parent, Recipe r)
    {
      var def = Items.Get(r.Output);
      var panel = UiFactory.Panel("Recipe_" + r.Id, parent, new Color(0.03f, 0.05f, 0.08f, 0.7f), true);
      var layout = UiFactory.Size(panel, -1, 82, -1);
      var iconBg = UiFactory.Panel("IconBg", panel.transform, SlotColor, true);
      TopLeft(iconBg.rectTransform, 10, 10, 62, 62);
      var icon = UiFactory.Panel("Icon", iconBg.transform, Color.white, false);
      icon.sprite = ItemIcons.Get(r.Output);
      icon.preserveAspect = true;
      UiFactory.Stretch(icon.rectTransform, 6);
      Image station = null;
      if (!string.IsNullOrEmpty(r.Station))
      {
        var badge = UiFactory.Panel("StationBadge", iconBg.transform, new Color(0.1f, 0.07f, 0.05f, 0.96f), true, 3f);
        var br = badge.rectTransform;
        br.anchorMin = br.anchorMax = new Vector2(1, 0);
        br.pivot = new Vector2(1, 0);
        // The badge sits on the icon's bottom-right corner and overhangs it by 5 px each way.
        br.anchoredPosition = new Vector2(5, -5);
        br.sizeDelta = new Vector2(27, 27);
        station = UiFactory.Panel("Icon", badge.transform, Color.white, false);
        station.sprite = ItemIcons.Get(r.Station);
        station.preserveAspect = true;
        UiFactory.Stretch(station.rectTransform, 2.5f);
      }
      // The output count appears only when above one, for example "Arrow  ×4".
      string name = (def != null ? def.Name : r.Output) + (r.Count > 1 ? "  ×" + r.Count : "");
      var nameText = Label("Name", panel.transform, name, 18, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
      nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
      TopLeft(nameText.rectTransform, 84, 8, 210, 24);
      var costText = Label("Cost", panel.transform, "", 15, UiTheme.Muted, TextAnchor.UpperLeft, FontStyle.Normal);
      costText.lineSpacing = 1.05f;
      costText.horizontalOverflow = HorizontalWrapMode.Overflow;
      TopLeft(costText.rectTransform, 84, 34, 210, 44);
      // Copied into a local so the button's lambda captures this recipe's id, not the loop
      // variable of the caller.
      var recipeId = r.Id;
      var craftBtn = UiFactory.Button("Craft", panel.transform, "Craft", UiTheme.Accent,
        new Color(0.1f, 0.08f, 0.03f), () => Raise(CraftRequested, recipeId), 18);
      var cb = craftBtn.transform as RectTransform;
      cb.anchorMax = cb.anchorMin = new Vector2(1, 0.5f);
      cb.pivot = new Vector2(1, 0.5f);
      cb.anchoredPosition = new Vector2(-12, 0);
      cb.sizeDelta = new Vector2(96, 42);
      return new RecipeView { Recipe = r, Root = panel.gameObject, Name = nameText, Cost = costText, Craft = craftBtn, Layout = layout, Badge = station };
    }

    /// <summary>
    /// Rewrites each recipe row from the current _display: one cost line per ingredient, green when
    /// enough is held and red otherwise, plus a station line when required. It then resizes the row
    /// and sets the Craft button.
    /// </summary>
    private void RenderRecipes()
    {
      var sb = new StringBuilder();
      foreach (var view in _recipes)
      {
        sb.Clear();
        int lines = 0;
        foreach (var kv in view.Recipe.Cost)
        {
          var def = Items.Get(kv.Key);
          // Have-counts are taken over every player slot in _display, not only the backpack.
          int have = Items.Count(_display, kv.Key);
          if (lines++ > 0) sb.Append('\n');
          sb.Append("<color=#").Append(have >= kv.Value ? "7fd77f" : "ef6b5e").Append('>')
            .Append(def != null ? def.Name : kv.Key).Append("  ")
            .Append(have.ToString(CultureInfo.InvariantCulture)).Append(" / ")
            .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append("</color>");
        }

        bool stationOk = StationAvailable(view.Recipe);
        if (!string.IsNullOrEmpty(view.Recipe.Station))
        {
          if (lines++ > 0) sb.Append('\n');
          sb.Append(stationOk
            ? "<color=#7fd77f><i>At " + StationName(view.Recipe.Station) + "</i></color>"
            : "<color=#e0b24a><i>Requires " + StationName(view.Recipe.Station) + " nearby</i></color>");
          if (view.Badge != null)
            view.Badge.color = stationOk ? Color.white : new Color(1f, 1f, 1f, 0.45f);
        }

        view.Cost.text = sb.ToString();
        // 82 px holds up to two lines; each line past that adds 20 px, so three lines give 42 + 3
        // * 20 = 102 px.
        float height = Mathf.Max(82f, 42f + lines * 20f);
        // Only written on change, since a layout height write dirties the list's layout.
        if (!Mathf.Approximately(view.Layout.preferredHeight, height))
        {
          view.Layout.preferredHeight = height;
          view.Layout.minHeight = height;
        }
        // Craftable needs both the station and the items; a red ingredient line or a missing
        // station disables the button and dims the name.
        bool craftable = stationOk && Items.CanCraft(_display, view.Recipe);
        view.Craft.interactable = craftable;
        view.Name.color = craftable ? UiTheme.Text : UiTheme.WithAlpha(UiTheme.Text, 0.6f);
      }
      if (_stationText != null)
      {
        // A nearby workbench wins the indicator over a furnace.
        _stationText.text = _workbenchNearby ? "<color=#f2b544>WORKBENCH NEARBY</color>"
          : _furnaceNearby ? "<color=#f2b544>FURNACE NEARBY</color>" : "NO FURNACE NEARBY";
        _stationIcon.color = _furnaceNearby || _workbenchNearby ? Color.white : new Color(1f, 1f, 1f, 0.3f);
      }
    }

    // ---------- the persistent HUD ----------

    private void BuildVitals()
    {
      // Health, stamina and the two needs in one placard; oxygen gets its own
      // panel at the top of the screen.
      var placard = UiFactory.Panel("Vitals", _root, UiTheme.Panel, true, 1.4f);
      // The placard is anchored to the bottom-left corner, 18 px in from each edge.
      UiFactory.Place(placard.rectTransform, new Vector2(0, 0), new Vector2(18, 18), new Vector2(VitalsW, VitalsH));
      var vitals = placard.transform;

      var cross = UiFactory.Panel("Cross", vitals, Color.white, false);
      cross.sprite = ItemIcons.HealthCross;
      TopLeft(cross.rectTransform, 14, 18, 28, 28);
      TopLeft(Label("Label", vitals, "HEALTH", 14, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform,
        54, 8, 120, 20);
      _hpText = Label("Value", vitals, "100 / 100", 17, UiTheme.Text, TextAnchor.MiddleRight, FontStyle.Bold);
      TopLeft(_hpText.rectTransform, 174, 7, 150, 22);

      var track = UiFactory.Panel("Track", vitals, UiTheme.Field, true, 6f);
      TopLeft(track.rectTransform, 54, 34, 270, 14);
      // The trail is made first so the live fill draws over it; the paler band between them is
      // health just lost.
      var trail = UiFactory.Panel("Trail", track.transform, new Color(1f, 0.85f, 0.75f, 0.55f), true, 6f);
      _hpTrail = FillRect(trail, 1);
      _hpFillImg = UiFactory.Panel("Fill", track.transform, UiTheme.Hex(0x6CC070), true, 6f);
      _hpFill = FillRect(_hpFillImg, 1);

      _staminaIcon = UiFactory.Panel("StaminaIcon", vitals, Color.white, false);
      _staminaIcon.sprite = ItemIcons.Stamina;
      _staminaIcon.preserveAspect = true;
      TopLeft(_staminaIcon.rectTransform, PanelGap, 54, Pad, Pad);
      var staminaTrack = UiFactory.Panel("StaminaTrack", vitals, UiTheme.Field, true, 6f);
      TopLeft(staminaTrack.rectTransform, 54, 60, 270, 11);
      _staminaFill = UiFactory.Panel("Fill", staminaTrack.transform, StaminaColor, true, 6f);
      FillRect(_staminaFill, 1);
      // A notch at 15 stamina, the point the player may sprint again after
      // running dry.
      var resume = UiFactory.Panel("ResumeMark", staminaTrack.transform, new Color(1, 1, 1, 0.35f), false);
      // The notch position is the resume threshold as a fraction of StaminaMax, clamped to the
      // bar.
      float mark = Mathf.Clamp01(GameConfig.StaminaResumeAt / GameConfig.StaminaMax);
      resume.rectTransform.anchorMin = new Vector2(mark, 0);
      resume.rectTransform.anchorMax = new Vector2(mark, 1);
      resume.rectTransform.pivot = new Vector2(0.5f, 0.5f);
      resume.rectTransform.sizeDelta = new Vector2(2, 0);
      resume.rectTransform.anchoredPosition = Vector2.zero;

      // The oxygen panel is anchored top-centre and stays hidden until SetOxygen sees less than
      // full oxygen.
      var oxy = UiFactory.Panel("Oxygen", _root, UiTheme.Panel, true, 1.4f);
      UiFactory.Place(oxy.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -18), new Vector2(VitalsW, 44));
      _oxygenText = Label("OxygenText", oxy.transform, "OXYGEN 60s", 16, UiTheme.Text,
        TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(_oxygenText.rectTransform, 14, 2, 310, 24);
      var oxTrack = UiFactory.Panel("Track", oxy.transform, UiTheme.Field, true, 6f);
      TopLeft(oxTrack.rectTransform, 14, 30, 310, 8);
      _oxygenFill = UiFactory.Panel("Fill", oxTrack.transform, UiTheme.Hex(0x68C9D2), true, 6f);
      FillRect(_oxygenFill, 1);
      _oxygenPanel = oxy.gameObject;
      _oxygenPanel.SetActive(false);

      // Both gauges share the placard's bottom row, at x = 8 and x = 172, and turn amber below 20
      // %.
      _foodGauge = MakeGauge(vitals, "Food", "FOOD", "STARVING", ItemIcons.Food, FoodColor, 8f, 0.2f);
      _waterGauge = MakeGauge(vitals, "Water", "WATER", "DEHYDRATED", ItemIcons.Water, WaterColor, 172f, 0.2f);
    }

    /// <summary>
    /// Builds one hunger or thirst gauge: a hidden red warning plate, an icon, the name and the
    /// number on one line, and a bar beneath. It returns the parts SetGauge and TickGauge animate.
    /// </summary>
    private VitalGauge MakeGauge(Transform p, string name, string label, string emptyLabel,
      Sprite icon, Color color, float x, float low)
    {
      var g = new VitalGauge { Name = label, EmptyName = emptyLabel, Color = color, Low = low };
      const float w = 160f;
      // Top row, below the stamina bar: icon, name left, number right.
      g.Warn = UiFactory.Panel(name + "Warn", p, new Color(WarnRed.r, WarnRed.g, WarnRed.b, 0f), true, 2.4f);
      TopLeft(g.Warn.rectTransform, x, 82, w, 36);
      g.Icon = UiFactory.Panel(name + "Icon", p, Color.white, false);
      g.Icon.sprite = icon;
      g.Icon.preserveAspect = true;
      TopLeft(g.Icon.rectTransform, x + 6, 87, 26, 26);
      // The pivot is moved to the centre so TickGauge's pulsing scale grows from the middle. The
      // position is recomputed to keep the same spot: x + 6 + 13 and 87 + 13 = 100 are the centre
      // of the 26 px box.
      g.Icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
      g.Icon.rectTransform.anchoredPosition = new Vector2(x + 6 + 13, -100);
      g.Label = Label(name + "Label", p, label, 13, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(g.Label.rectTransform, x + 38, 82, w - 44, 18);
      // The value shares the label's rectangle; right alignment keeps it clear of the left-aligned
      // name.
      g.Value = Label(name + "Value", p, "", 14, UiTheme.Text, TextAnchor.MiddleRight, FontStyle.Bold);
      TopLeft(g.Value.rectTransform, x + 38, 82, w - 46, 18);
      var track = UiFactory.Panel(name + "Track", p, UiTheme.Field, true, 6f);
      TopLeft(track.rectTransform, x + 38, 103, w - 46, 10);
      g.Fill = UiFactory.Panel("Fill", track.transform, color, true, 6f);
      FillRect(g.Fill, 1);
      return g;
    }

    /// <summary>
    /// The clock panel is shown on the first SetClock. _clockShown holds the last text so repeated
    /// pushes of the same time are skipped.
    /// </summary>
    private GameObject _clock;
    private Image _clockIcon;
    private Text _clockText;
    private string _clockShown;

    /// <summary>The world clock, in the top-right corner.</summary>
    private void BuildClock()
    {
      // Anchored to the top-right corner, 18 px in; the icon is vertically centred in the 42 px
      // panel.
      var panel = UiFactory.Panel("Clock", _root, UiTheme.Panel, true, 1.4f);
      UiFactory.Place(panel.rectTransform, new Vector2(1, 1), new Vector2(-18, -18), new Vector2(132, 42));
      _clockIcon = UiFactory.Panel("Icon", panel.transform, Color.white, false);
      _clockIcon.sprite = ItemIcons.Sun;
      _clockIcon.preserveAspect = true;
      TopLeft(_clockIcon.rectTransform, 12, (42f - 28f) * 0.5f, 28, 28);
      _clockText = Label("Time", panel.transform, "--:--", 23, UiTheme.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
      TopLeft(_clockText.rectTransform, 48, 0, 80, 42);
      _clock = panel.gameObject;
      _clock.SetActive(false);
    }

    public void SetHealth(float hp, float maxHp)
    {
      if (_disposed) return;
      // A non-positive max falls back to the configured player max so the fraction below never
      // divides by zero.
      if (maxHp <= 0) maxHp = GameConfig.PlayerMaxHp;
      hp = Mathf.Clamp(hp, 0, maxHp);
      // Flash strength grows with the fraction of max lost: 10 of 100 gives 0.4 + 0.1 * 2.5 =
      // 0.65, clamped to 0.4-0.9. It never lowers a flash already running, and _hp < 0 means no
      // value yet, so the first update never flashes.
      if (_hp >= 0 && hp < _hp - 0.01f)
      {
        float lost = (_hp - hp) / maxHp;
        _flash = Mathf.Max(_flash, Mathf.Clamp(0.4f + lost * 2.5f, 0.4f, 0.9f));
      }
      // The echo catches up a beat late, only when we take damage.
      if (_hp < 0 || hp > _hp) _trail = hp / maxHp;
      _hp = hp; _maxHp = maxHp;

      float frac = hp / maxHp;
      _hpFill.anchorMax = new Vector2(frac, 1);
      // Above half health the colour runs from amber at 0.5 to green at 1, below half from red at
      // 0 to amber at 0.5; at 0.75 it is halfway between amber and green.
      _hpFillImg.color = frac > 0.5f
        ? Color.Lerp(UiTheme.Hex(0xE0B24A), UiTheme.Hex(0x6CC070), (frac - 0.5f) * 2)
        : Color.Lerp(UiTheme.Hex(0xD9473B), UiTheme.Hex(0xE0B24A), frac * 2);
      // Health rounds up, so 0.3 hp still shows 1 and a living player never reads 0.
      _hpText.text = Mathf.CeilToInt(hp).ToString(CultureInfo.InvariantCulture) + " / "
        + Mathf.RoundToInt(maxHp).ToString(CultureInfo.InvariantCulture);
    }

    public void SetOxygen(float oxygen)
    {
      if (_disposed) return;
      // The panel shows only while oxygen is below the configured maximum, so it disappears once
      // it refills.
      oxygen = Mathf.Clamp(oxygen, 0, GameConfig.OxygenSeconds);
      _oxygenPanel.SetActive(oxygen < GameConfig.OxygenSeconds);
      _oxygenFill.rectTransform.anchorMax = new Vector2(oxygen / GameConfig.OxygenSeconds, 1);
      // At 12 s or less the bar turns red, and at zero the label switches to the drowning warning.
      _oxygenFill.color = oxygen <= 12 ? WarnRed : UiTheme.Hex(0x68C9D2);
      _oxygenText.text = oxygen <= 0
        ? "DROWNING — SWIM UP!"
        : "OXYGEN " + Mathf.CeilToInt(oxygen).ToString(CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>Sprint juice, with the amber blink once the tank has run dry.</summary>
    public void SetStamina(float stamina, float maxStamina)
    {
      if (_disposed) return;
      // A non-positive max falls back to the configured maximum so the fill fraction stays
      // defined.
      if (maxStamina <= 0) maxStamina = GameConfig.StaminaMax;
      stamina = Mathf.Clamp(stamina, 0, maxStamina);
      // Hysteresis: the blink starts when stamina hits empty and stops only once it climbs back to
      // the resume threshold, scaled by maxStamina / StaminaMax, so a max twice the configured one
      // needs twice the threshold.
      if (stamina <= 0.01f) _staminaExhausted = true;
      else if (stamina >= GameConfig.StaminaResumeAt * (maxStamina / GameConfig.StaminaMax)) _staminaExhausted = false;
      // The blink flag is updated above before this early return; only the bar write is skipped
      // for tiny changes.
      if (Mathf.Abs(stamina - _stamina) < 0.001f && Mathf.Approximately(maxStamina, _maxStamina)) return;
      _stamina = stamina; _maxStamina = maxStamina;
      _staminaFill.rectTransform.anchorMax = new Vector2(stamina / maxStamina, 1f);
    }

    /// <summary>Hunger and thirst.</summary>
    public void SetVitals(float food, float maxFood, float water, float maxWater)
    {
      if (_disposed) return;
      // A non-positive max falls back to the configured survival maximum for that need.
      SetGauge(_foodGauge, food, maxFood > 0 ? maxFood : GameConfig.SurvivalMaxFood);
      SetGauge(_waterGauge, water, maxWater > 0 ? maxWater : GameConfig.SurvivalMaxWater);
    }

    /// <summary>
    /// Updates one need gauge. The number is the value rounded up and is rewritten only when that
    /// changes. An empty gauge shows no number and the empty label (STARVING or DEHYDRATED); under
    /// its Low fraction it turns amber and the bar shifts toward red.
    /// </summary>
    private void SetGauge(VitalGauge g, float v, float max)
    {
      v = Mathf.Clamp(v, 0, max);
      float frac = v / max;
      g.Value01 = frac;
      g.Fill.rectTransform.anchorMax = new Vector2(frac, 1);
      g.Empty = v <= 0.001f;
      int shown = Mathf.CeilToInt(v);
      if (shown != g.Shown)
      {
        g.Shown = shown;
        g.Value.text = g.Empty ? "" : shown.ToString(CultureInfo.InvariantCulture);
      }
      bool low = !g.Empty && frac < g.Low;
      g.Label.text = g.Empty ? g.EmptyName : g.Name;
      g.Value.color = low ? LowAmber : UiTheme.Text;
      g.Fill.color = low ? Color.Lerp(g.Color, WarnRed, 0.45f) : g.Color;
      // A gauge that is not empty gets its warning visuals reset here, since TickGauge only
      // animates the empty state and would leave them mid-pulse.
      if (!g.Empty)
      {
        g.Label.color = UiTheme.Muted;
        g.Warn.color = new Color(WarnRed.r, WarnRed.g, WarnRed.b, 0);
        g.Icon.rectTransform.localScale = Vector3.one;
        g.Icon.color = Color.white;
      }
    }

    /// <summary>The world time, pushed from the server.</summary>
    public void SetClock(string text)
    {
      // Null and repeated text return early, so the server can push the same time every tick for
      // free.
      if (_disposed || text == null || text == _clockShown) return;
      _clockShown = text;
      if (!_clock.activeSelf) _clock.SetActive(true);
      _clockText.text = Escape(text);
      // Only "hours:minutes" text with integer parts changes the icon; anything else keeps the
      // previous icon and colour but is still displayed.
      int h, m;
      int colon = text.IndexOf(':');
      if (colon > 0
        && int.TryParse(text.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out h)
        && int.TryParse(text.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out m))
      {
        // The time becomes a fraction of a day: "18:30" gives (18 * 60 + 30) / 1440 = 0.771, which
        // is compared against the configured sunrise and sunset fractions.
        double day = (h * 60.0 + m) / 1440.0;
        bool daylight = day >= GameConfig.DaySunrise && day < GameConfig.DaySunset;
        _clockIcon.sprite = daylight ? ItemIcons.Sun : ItemIcons.Moon;
        _clockText.color = daylight ? UiTheme.Text : UiTheme.Hex(0xBFD0EA);
      }
    }

    /// <summary>
    /// Per-frame HUD animation, given unscaled time and a delta capped at 0.1 s by Tick.
    /// </summary>
    private void TickVitals(float now, float dt)
    {
      // The trailing bar eases down to chase the live one.
      float frac = _hp >= 0 ? _hp / _maxHp : 1f;
      // The trail falls at 0.35 of the bar per second but never below the live value, so a 35 %
      // hit takes about one second to catch up.
      if (_trail > frac) _trail = Mathf.Max(frac, _trail - dt * 0.35f);
      else _trail = frac;
      _hpTrail.anchorMax = new Vector2(_trail, 1);

      // The hit flash fades at 1.3 per second, so the strongest flash of 0.9 is gone in about 0.7
      // s.
      _flash = Mathf.Max(0, _flash - dt * 1.3f);
      // Under a quarter of health the screen pulses red while alive, stronger the lower it gets:
      // the pulse is scaled by 1 at zero health and by 0.4 at 25 %.
      float lowPulse = !_dead && _hp >= 0 && frac < 0.25f
        ? (0.18f + 0.1f * Mathf.Sin(now * 4f)) * (1f - (frac / 0.25f) * 0.6f) : 0f;
      float vig = Mathf.Max(_flash, lowPulse);
      // The vignette object is only toggled when it crosses the threshold, and its colour is only
      // written while visible.
      bool vigOn = vig > 0.005f;
      if (_vignette.gameObject.activeSelf != vigOn) _vignette.gameObject.SetActive(vigOn);
      if (vigOn) _vignette.color = new Color(0.85f, 0.04f, 0.03f, vig);

      // While exhausted the stamina bar blinks between red and amber and its icon fades in and
      // out, at 9 rad/s.
      if (_staminaExhausted)
      {
        float wink = 0.5f + 0.5f * Mathf.Sin(now * 9f);
        _staminaFill.color = Color.Lerp(WarnRed, LowAmber, wink);
        _staminaIcon.color = new Color(1f, 1f, 1f, 0.45f + 0.55f * wink);
      }
      else
      {
        _staminaFill.color = StaminaColor;
        _staminaIcon.color = Color.white;
      }

      TickGauge(_foodGauge, now);
      TickGauge(_waterGauge, now);
    }

    /// <summary>The Dehydrated/Starving warnings pulse while a gauge is empty.</summary>
    private static void TickGauge(VitalGauge g, float now)
    {
      // A null or non-empty gauge is left alone; SetGauge has already reset it.
      if (g == null || !g.Empty) return;
      float alarm = 0.5f + 0.5f * Mathf.Sin(now * 6f);
      g.Warn.color = new Color(WarnRed.r, WarnRed.g, WarnRed.b, 0.12f + 0.30f * alarm);
      g.Label.color = Color.Lerp(WarnRed, Color.white, alarm * 0.5f);
      g.Icon.rectTransform.localScale = Vector3.one * (1f + 0.14f * alarm);
      g.Icon.color = Color.Lerp(new Color(1f, 0.55f, 0.50f, 1f), Color.white, alarm);
    }

    // ---------- the backpack ----------

    private readonly List<RecipeView> _recipes = new List<RecipeView>();
    /// <summary>
    /// Category id to header object and tab button, keyed by CraftGroupIds, for
    /// SelectCraftCategory.
    /// </summary>
    private readonly Dictionary<string, GameObject> _craftHeaders = new Dictionary<string, GameObject>();
    private readonly Dictionary<string, Button> _craftTabs = new Dictionary<string, Button>();

    /// <summary>
    /// _hp and _stamina start at -1 as "no value yet": SetHealth does not flash the first value,
    /// and SetStamina always draws the first one.
    /// </summary>
    private float _hp = -1, _maxHp = GameConfig.PlayerMaxHp, _trail = 1;
    private float _stamina = -1, _maxStamina = GameConfig.StaminaMax;
    /// <summary>
    /// One HUD slot per hotbar index, always shown at the bottom of the screen.
    /// </summary>
    private readonly UiSlot[] _hudSlots = new UiSlot[GameConfig.InventoryHotbarSlots];
    private readonly List<ToastView> _toasts = new List<ToastView>();

    /// <summary>
    /// Indexed by player slot number: hotbar slots first, backpack slots after them, and armour
    /// slots from InventoryEquipStart. BuildInventory fills all of them.
    /// </summary>
    private readonly UiSlot[] _invSlots = new UiSlot[GameConfig.InventoryTotalSlots];
    /// <summary>
    /// Slots whose background is animating; RenderSlot leaves those backgrounds to TickFlashes.
    /// </summary>
    private readonly List<UiSlot> _flashing = new List<UiSlot>();
    /// <summary>
    /// The player's slots, which SetSlots pads or trims to InventoryTotalSlots, so every index in
    /// _invSlots has an entry.
    /// </summary>
    private List<ItemStack> _display = Items.EmptySlots();
    /// <summary>
    /// The last countdown second written, with int.MinValue forcing the first write.
    /// </summary>
    private int _deathShown = int.MinValue;

    private int _dragFrom = -1;  // slot index, or -1 when no drag is in progress
    /// <summary>
    /// Slots entered during the current drag, each at most once and never the source, in the order
    /// the pointer reached them; an Alt-drop sends them as distribute targets.
    /// </summary>
    private readonly List<SlotRef> _distribution = new List<SlotRef>();

    /// <summary>
    /// Builds every overlay once, hidden where needed, then wires the per-frame callbacks. The
    /// order matters: slots exist before Render, the map needs EventCamera, and the font pass runs
    /// after all the built-in text but before the first Render.
    /// </summary>
    public GameUi(Transform uiRoot, Font font, WorldData world, TerrainSampler terrain, MapMeta mapMeta, IReadOnlyDictionary<string, byte[]> mapImages)
    {
      // Falls back to the factory's default font when none is given.
      _font = font != null ? font : UiFactory.Font;
      _canvas = UiFactory.CreateCanvas("AlleToGameUi", 20);
      if (uiRoot != null)
      {
        _canvas.transform.SetParent(uiRoot, false);
        _canvas.gameObject.layer = 5; // the UI layer
        _canvas.overrideSorting = true;
        UiFactory.Stretch(_canvas.transform as RectTransform);
      }
      _root = (RectTransform)_canvas.transform;
      // The driver component supplies Update and LateUpdate calls to this plain object.
      _driver = _canvas.gameObject.AddComponent<GameUiDriver>();

      // A full-screen pain tint: invisible until we take a hit or run low.
      var fx = UiFactory.Rect("DamageVignette", _root);
      // The vignette ignores raycasts and starts inactive; TickVitals switches it on only while a
      // flash or low-health pulse is visible.
      UiFactory.Stretch(fx);
      _vignette = fx.gameObject.AddComponent<RawImage>();
      _vignette.texture = ItemIcons.Vignette;
      _vignette.raycastTarget = false;
      _vignette.color = new Color(0.85f, 0.04f, 0.03f, 0f);
      fx.gameObject.SetActive(false);

      // The hotbar, centred at the bottom: the quickslots.
      // Ten 64 px slots plus nine 6 px gaps plus 16 px of padding gives a 710 px panel. Slots are
      // placed 70 px apart from x = 8.
      float hotbarWidth = GameConfig.InventoryHotbarSlots * HudSlot + (GameConfig.InventoryHotbarSlots - 1) * HudGap + PanelGap;
      // The hotbar panel is anchored bottom-centre, PanelGap above the screen edge, at half the
      // usual panel alpha.
      var panel = UiFactory.Panel("Hotbar", _root, UiTheme.WithAlpha(UiTheme.Panel, 0.5f), true, 1.4f);
      UiFactory.Place(panel.rectTransform,
        new Vector2(0.5f, 0), new Vector2(0, PanelGap), new Vector2(hotbarWidth, 80));
      for (int i = 0; i < GameConfig.InventoryHotbarSlots; i++)
        _hudSlots[i] = MakeSlot(panel.transform, i, HudSlot, new Vector2(8 + i * 70, -8), true, 14);

      BuildVitals();
      BuildClock();
      // Notices, stacked in the bottom-right corner.
      _toastRoot = UiFactory.Rect("Toasts", _root);
      // Zero-height root anchored bottom-right, 130 px up; LayoutToasts stacks toasts upward from
      // it.
      UiFactory.Place(_toastRoot, new Vector2(1, 0), new Vector2(-24, 130), new Vector2(520, 0));

      // The backpack overlay, hidden until you press I or Esc.
      _inventory = UiFactory.Rect("Inventory", _root).gameObject;
      // The backpack root fills the screen, so its panels can be placed with centre-relative
      // coordinates.
      UiFactory.Stretch((RectTransform)_inventory.transform);
      var dim = UiFactory.Panel("Dim", _inventory.transform, new Color(0.005f, 0.01f, 0.02f, 0.5f), false);
      dim.raycastTarget = true;  // stops drags and scrolls reaching the world
      UiFactory.Stretch(dim.rectTransform);
      BuildInventory();

      // The world map, also a full-screen overlay.
      _map = new MapScreen(_root, world, terrain, mapMeta, mapImages ?? new Dictionary<string, byte[]>(), EventCamera);

      // The death overlay, hidden until you actually die.
      var death = UiFactory.Panel("Death", _root, new Color(0.1f, 0f, 0f, 0.55f), false);
      // The death overlay is a dark red fill plus a vignette, and it lies under the tooltip and
      // drag ghost created after it.
      UiFactory.Stretch(death.rectTransform);
      var dv = UiFactory.Rect("Vignette", death.transform);
      UiFactory.Stretch(dv);
      var dvImg = dv.gameObject.AddComponent<RawImage>();
      dvImg.texture = ItemIcons.Vignette;
      dvImg.color = new Color(0.55f, 0f, 0f, 0.9f);
      dvImg.raycastTarget = false;
      _deathTitle = Label("Title", death.transform, "", 46, UiTheme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
      // The title is raised by ToastHeight above centre and the subtitle sits 20 px below it.
      UiFactory.Place(_deathTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, ToastHeight), new Vector2(1400, 70));
      _deathTitle.rectTransform.pivot = new Vector2(0.5f, 0.5f);
      _deathTitle.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
      _deathSub = Label("Sub", death.transform, "", 26, new Color(1f, 0.86f, 0.82f, 0.95f), TextAnchor.MiddleCenter, FontStyle.Normal);
      UiFactory.Place(_deathSub.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(1000, 44));
      _deathSub.rectTransform.pivot = new Vector2(0.5f, 0.5f);
      _death = death.gameObject;
      _death.SetActive(false);

      // Anchored at the centre with a top-left pivot, so FollowPointer can place its corner with
      // centre-relative coordinates. Its height comes from the vertical stack and content fitter.
      var tip = UiFactory.Panel("Tooltip", _root, UiTheme.PanelStrong, true, 1.6f);
      _tooltip = tip.rectTransform;
      _tooltip.anchorMin = _tooltip.anchorMax = new Vector2(0.5f, 0.5f);
      _tooltip.pivot = new Vector2(0, 1);
      _tooltip.sizeDelta = new Vector2(330, 0);
      UiFactory.VStack(tip.gameObject, 16, 12, 2);
      UiFactory.FitContent(tip.gameObject, false);
      _tooltipText = Label("Text", tip.transform, "", 17, UiTheme.Text);
      _tooltipText.lineSpacing = 1.1f;
      tip.gameObject.SetActive(false);

      _ghost = UiFactory.Rect("DragGhost", _root);
      _ghost.anchorMin = _ghost.anchorMax = new Vector2(0.5f, 0.5f);
      _ghost.pivot = new Vector2(0.5f, 0.5f);
      _ghost.sizeDelta = new Vector2(InvSlot, InvSlot);
      // The ghost must not block raycasts, or the slot under the cursor would never receive the
      // drop.
      var cg = _ghost.gameObject.AddComponent<CanvasGroup>();
      cg.blocksRaycasts = false; cg.interactable = false; cg.alpha = 0.9f;
      _ghostIcon = UiFactory.Panel("Icon", _ghost, Color.white, false);
      UiFactory.Stretch(_ghostIcon.rectTransform, 4);
      _ghostIcon.preserveAspect = true;
      _ghostCount = Label("Count", _ghost, "", 17, Color.white, TextAnchor.LowerRight, FontStyle.Bold);
      UiFactory.Stretch(_ghostCount.rectTransform, 4);
      _ghostCount.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);
      _ghost.gameObject.SetActive(false);

      // Every Text built so far switches to the chosen font; container slots made later are
      // switched in LayoutContainer and OpenContainer.
      foreach (var t in _canvas.GetComponentsInChildren<Text>(true)) t.font = _font;

      // The backpack was active while being built; it is hidden before the first Render.
      _inventory.SetActive(false);
      Render();
      SetHealth(GameConfig.PlayerMaxHp, GameConfig.PlayerMaxHp);
      _hp = -1;  // the first real value must not flash as damage
      // Per-frame work starts only once everything above exists.
      _driver.OnUpdate = Tick;
      _driver.OnLateUpdate = LateTick;

      // Visual QA only: opens the backpack on a requested crafting category
      // before the automated screenshot.
      if (DevOptions.AutoPlay
        && !string.IsNullOrEmpty(DevOptions.Screenshot)
        && !string.IsNullOrEmpty(DevOptions.CraftCategory)
        && _craftTabs.ContainsKey(DevOptions.CraftCategory))
      {
        ToggleInventory();
        SelectCraftCategory(DevOptions.CraftCategory);
      }
    }

    /// <summary>
    /// InventoryOpen and MapOpen read false after Dispose, so CapturesInput reads false too.
    /// </summary>
    public bool InventoryOpen => !_disposed && _inventory.activeSelf;
    public bool MapOpen => !_disposed && _map.IsOpen;
    /// <summary>True while a backpack or the map is up: every interaction path
    /// stands down and the cursor is unlocked.</summary>
    public bool CapturesInput => InventoryOpen || MapOpen;
    public void SetSlots(IReadOnlyList<ItemStack> slots, int selected)
    {
      // The incoming list is padded with nulls or trimmed to exactly InventoryTotalSlots, so every
      // player-slot index used below is in range.
      if (_disposed) return;
      var copy = Items.Clone(slots);
      while (copy.Count < GameConfig.InventoryTotalSlots) copy.Add(null);
      if (copy.Count > GameConfig.InventoryTotalSlots) copy.RemoveRange(GameConfig.InventoryTotalSlots, copy.Count - GameConfig.InventoryTotalSlots);
      _display = copy;
      _selected = selected;
      Render();

      // The layout moved, so re-ask what is under the pointer. ShowTooltip hides
      // itself for an empty slot or one whose host overlay is closed.
      if (_hover != null) ShowTooltip(_hover);
    }

    // ---------- health ----------

    public void ShowDeath(string killer, float respawnAtLocalTime)
    {
      if (_disposed) return;
      // Closing overlays first also closes an open container and cancels any drag.
      CloseAll();
      _dead = true;
      _respawnAt = respawnAtLocalTime;
      // Resetting the last shown second forces UpdateDeathCountdown to write the subtitle.
      _deathShown = int.MinValue;
      // The killer name comes from outside, so it is escaped before it goes inside the colour tag.
      _deathTitle.text = string.IsNullOrEmpty(killer)
        ? "You died"
        : "You were killed by <color=#ef6b5e>" + Escape(killer) + "</color>";
      _death.SetActive(true);
      UpdateDeathCountdown();
    }

    public void HideDeath()
    {
      if (_disposed) return;
      _dead = false;
      _death.SetActive(false);
    }

    // ---------- toasts ----------

    /// <summary>Shows a transient notice. "+N item label" lines get the item's
    /// icon in place of the word, which is what keeps pickups legible.</summary>
    public void Toast(string text)
    {
      if (_disposed || string.IsNullOrEmpty(text)) return;

      // Each toast is its own panel under _toastRoot, laid out as a row sized by its content and
      // 40 px tall.
      var panel = UiFactory.Panel("Toast", _toastRoot, new Color(0.05f, 0.08f, 0.12f, 0.82f), true, 1.2f);
      var rt = panel.rectTransform;
      rt.anchorMin = rt.anchorMax = new Vector2(1, 0);
      rt.pivot = new Vector2(1, 0);
      var row = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
      row.padding = new RectOffset(12, 18, 5, 5);
      row.spacing = 10f;
      row.childAlignment = TextAnchor.MiddleRight;
      row.childControlWidth = row.childControlHeight = true;
      row.childForceExpandWidth = row.childForceExpandHeight = false;
      UiFactory.FitContent(panel.gameObject, true, false);
      rt.sizeDelta = new Vector2(0f, ToastHeight);

      // The escaped original text is the fallback when the line is not a recognised gain.
      string display = Escape(text);
      // A gain line looks like "+3 Wood": group 1 is the amount, and group 2, trimmed, is matched
      // against item names and ids ignoring case.
      var match = GainPattern.Match(text);
      var def = match.Success ? FindItemByName(match.Groups[2].Value.Trim()) : null;
      if (def != null)
      {
        var icon = UiFactory.Panel("Icon", panel.transform, Color.white, false);
        icon.sprite = ItemIcons.Get(def.Id);
        icon.preserveAspect = true;
        // On a match the icon comes before the number and the item's own name replaces the raw
        // text.
        UiFactory.Size(icon, 30, 30, -1); // centred by the row, against the label
        display = "<color=#7fd77f><b>+" + match.Groups[1].Value + "</b></color>  "
          + Escape(def.Name);
      }
      Label("Text", panel.transform, display, 19, UiTheme.Text, TextAnchor.MiddleLeft).horizontalOverflow = HorizontalWrapMode.Overflow;

      var group = panel.gameObject.AddComponent<CanvasGroup>();
      // The toast starts invisible and lets clicks through; LayoutToasts fades it in.
      group.alpha = 0;
      group.blocksRaycasts = false;
      _toasts.Add(new ToastView { Rt = rt, Group = group, BornAt = Time.unscaledTime });
      // Beyond MaxToasts the oldest is destroyed at once, so at most six are ever on screen.
      while (_toasts.Count > MaxToasts)
      {
        UnityEngine.Object.Destroy(_toasts[0].Rt.gameObject);
        _toasts.RemoveAt(0);
      }
      // Lays the stack out now so the new toast never shows one frame at its default position.
      LayoutToasts(Time.unscaledTime);
    }

    public void ToggleInventory()
    {
      if (_disposed) return;
      if (InventoryOpen)
      {
        CloseInventory();
        return;
      }
      // Opening the backpack closes the map; ToggleMap does the reverse.
      if (_map.IsOpen) _map.Close();  // one overlay at a time
      _inventory.SetActive(true);
      // Each opening returns to the tools tab, scrolled to the top.
      SelectCraftCategory("tools");
      GameSound.Instance?.Play("open", 1f, false);
      Render();
    }

    /// <summary>Toggles the world map; an open backpack closes first.</summary>
    public void ToggleMap()
    {
      if (_disposed) return;
      if (_map.IsOpen)
      {
        _map.Close();
        return;
      }
      if (InventoryOpen) CloseInventory();
      _map.Open();
    }

    /// <summary>Closes any open overlay, the backpack with its container and the map.</summary>
    public void CloseAll()
    {
      if (_disposed) return;
      // An open container closes the backpack path even if the backpack itself is hidden, so the
      // server is always told.
      if (InventoryOpen || _container != null) CloseInventory();
      if (_map.IsOpen) _map.Close();
    }

    /// <summary>A new map frame pushed by the network layer.</summary>
    public void UpdateMap(MapFrame frame)
    {
      if (_disposed) return;
      _map.SetFrame(frame);
    }

    public void Dispose()
    {
      // A second Dispose does nothing.
      if (_disposed) return;
      _disposed = true;
      // The driver is a Unity component: clear its delegates so it stops
      // calling into this object.
      if (_driver != null)
      {
        _driver.OnUpdate = null;
        _driver.OnLateUpdate = null;
      }
      // The map is disposed before the events are cleared and the canvas with all its objects is
      // destroyed.
      _map.Dispose();
      MoveItemRequested = null;
      CraftRequested = null;
      SelectSlotRequested = null;
      DropRequested = null;
      TransferRequested = null;
      InventoryGestureRequested = null;
      ToggleFireRequested = null;
      StartTanningRequested = null;
      ContainerClosedByUser = null;
      EatRequested = null;
      if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject);
    }

    // ---------- per-frame ----------

    private void Tick()
    {
      if (_disposed) return;
      float now = Time.unscaledTime;
      // The delta is capped at 0.1 s so a long frame does not jump the trail and flash fades.
      float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
      // O drops the hovered player-slot stack while the backpack is open, unless a drag is live or
      // a text field has focus.
      if (InventoryOpen && _hover != null && _hover.Index >= 0 && !_hover.InContainer && _dragFrom < 0 && Input.GetKeyDown(KeyCode.O) && !InputService.IsTypingInUi())
        TryDrop(_hover.Index);

      TickVitals(now, dt);

      if (_dead) UpdateDeathCountdown();
      LayoutToasts(now);
      TickFlashes(now);
      // The container is ticked even with the backpack hidden, though it only ever exists while
      // the backpack is open.
      if (_container != null) TickContainer(now);
      // The pointer is only tracked while a ghost or tooltip is showing.
      if (_dragFrom >= 0 || _tooltip.gameObject.activeSelf) FollowPointer();
      _map.Tick(dt);
    }

    private void LateTick()
    {
      if (_disposed) return;
      _map.LateTick();
    }

    private void UpdateDeathCountdown()
    {
      // Seconds left round up: 4.2 s shows "Respawning in 5…". Once the time passes it shows a
      // plain "Respawning…". The text is only rewritten when the whole number changes.
      int left = Mathf.CeilToInt(_respawnAt - Time.realtimeSinceStartup);
      if (left == _deathShown) return;
      _deathShown = left;
      _deathSub.text = left > 0
        ? "Respawning in " + left.ToString(CultureInfo.InvariantCulture) + "…"
        : "Respawning…";
    }

    /// <summary>
    /// Removes expired toasts, then places the rest: the newest sits at the bottom and each older
    /// one 46 px higher.
    /// </summary>
    private void LayoutToasts(float now)
    {
      // Removal walks backwards so RemoveAt does not skip the entry after a removed one.
      for (int i = _toasts.Count - 1; i >= 0; i--)
      {
        var t = _toasts[i];
        if (now - t.BornAt >= ToastSeconds)
        {
          UnityEngine.Object.Destroy(t.Rt.gameObject);
          _toasts.RemoveAt(i);
        }
      }
      for (int i = 0; i < _toasts.Count; i++)
      {
        var t = _toasts[i];
        float age = now - t.BornAt;
        int fromBottom = _toasts.Count - 1 - i;
        // A new toast slides in from 60 px right, easing in quadratically over 0.18 s.
        float slide = 1f - Mathf.Clamp01(age / 0.18f);
        t.Rt.anchoredPosition = new Vector2(slide * slide * 60f, fromBottom * 46f);
        float fadeIn = Mathf.Clamp01(age / 0.15f);
        // Fade-in takes 0.15 s; fade-out starts at 2.6 s and reaches zero at 3.2 s, the same
        // moment ToastSeconds destroys the toast.
        float fadeOut = 1f - Mathf.Clamp01((age - 2.6f) / 0.6f);
        t.Group.alpha = fadeIn * fadeOut;
      }
    }

    // Each call restarts the sweep, so a slot being dropped on never gets stuck red.
    private void Flash(UiSlot s, Color c)
    {
      // Only slots with a background can flash; the list keeps each slot once.
      if (s == null || s.Background == null) return;
      s.FlashStart = Time.unscaledTime;
      s.FlashColor = c;
      if (!_flashing.Contains(s)) _flashing.Add(s);
    }

    /// <summary>
    /// Walks the flashing slots backwards so finished ones can be removed in place, and drops any
    /// that were destroyed.
    /// </summary>
    private void TickFlashes(float now)
    {
      for (int i = _flashing.Count - 1; i >= 0; i--)
      {
        var s = _flashing[i];
        if (s == null || s.Background == null) { _flashing.RemoveAt(i); continue; }
        // t runs from 1 down to 0 over FlashSeconds. The cosine at 4π gives two full pulses, and
        // the strength fades with t.
        float t = 1f - (now - s.FlashStart) / FlashSeconds;
        if (t <= 0)
        {
          // A finished flash restores the slot's normal colour for its current state.
          s.Background.color = SlotBase(s);
          _flashing.RemoveAt(i);
          continue;
        }
        float pulse = 0.55f + 0.45f * Mathf.Cos((1f - t) * Mathf.PI * 4f);
        s.Background.color = Color.Lerp(SlotBase(s), s.FlashColor, t * pulse);
      }
    }

    /// <summary>
    /// A container page is 20 slots in 5 columns, so four rows at most per page.
    /// </summary>
    private const int ContainerCols = 5;
    private const int ContainerPageSize = 20;
    private int _containerPage;
    private Button _cPrevious;
    private Button _cNext;
    private const float ContainerGridY = 88f;

    private GameObject _containerPanel;
    private RectTransform _cPanelRt;
    private Text _cTitle;
    private Text _cSub;
    private Text _cFooter;
    private float _cWidth;
    private float _cHeight;

    /// <summary>
    /// HUD slots are 64 px and backpack slots 72 px, both with 6 px gaps. The backpack grids
    /// advance 78 px per cell.
    /// </summary>
    private const float HudSlot = 64f;
    private const float HudGap = 6f;
    private const float InvSlot = 72f;
    private const float InvGap = 6f;
    private const float ToastSeconds = 3.2f;
    private const float ToastHeight = 40f;
    private const int MaxToasts = 6;
    private const float FlashSeconds = 0.5f;

    /// <summary>
    /// Built once on first use and shared by every slot frame; DontSave keeps the texture and
    /// sprite out of saved scenes.
    /// </summary>
    private static Sprite _ring;

    private static Sprite Ring
    {
      get
      {
        if (_ring != null) return _ring;
        // A 48 px texture; the 16 px border lets the sprite stretch as nine-slice without
        // distorting its corners.
        const int n = 48, b = 16;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "AlleToRing", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
          for (int x = 0; x < n; x++)
          {
            // A signed-distance rounded square: half-extents of 14 plus a 10 px corner radius put
            // the outer edge at 24 px from the centre, the texture's edge.
            float dx = Mathf.Abs(x + 0.5f - n / 2) - 14;
            float dy = Mathf.Abs(y + 0.5f - n / 2) - 14;
            float ox = Mathf.Max(dx, 0), oy = Mathf.Max(dy, 0);
            float d = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0) - 10;
            // Alpha is non-zero only for distances from -3.5 to 0.5, which draws a ring about
            // three pixels wide with soft edges just inside the outline.
            float a = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(0.5f + d + 3f);
            px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
          }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        _ring = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
        _ring.name = "AlleToRing"; _ring.hideFlags = HideFlags.DontSave;
        return _ring;
      }
    }

    /// <summary>
    /// Parallel arrays: each id has the tab and header name at the same index, fifteen of each.
    /// Their order sets tab order and recipe grouping.
    /// </summary>
    private static readonly string[] CraftGroupIds = { "tools", "weapons", "ranged", "ammunition", "armor", "wood_building", "stone_building", "reinforced_building", "components", "materials", "food", "cooking", "storage", "survival", "transport" };
    private static readonly string[] CraftGroupNames = { "TOOLS", "MELEE", "RANGED", "AMMO", "ARMOR", "WOOD BUILDING", "STONE BUILDING", "REINFORCED", "COMPONENTS", "MATERIALS", "FOOD", "COOKING", "STORAGE", "SURVIVAL & STATIONS", "TRANSPORT" };
    private static readonly Color FoodColor = UiTheme.Hex(0xE8913A);
    private static readonly Color WaterColor = UiTheme.Hex(0x4FA3E0);
    private static readonly Color StaminaColor = UiTheme.Hex(0xE6CF5C);
    private static readonly Color WarnRed = UiTheme.Hex(0xE5473B);
    private static readonly Color LowAmber = UiTheme.Hex(0xE0B24A);
    private static readonly Color SlotColor = new Color(0.03f, 0.05f, 0.08f, 0.78f);
    private static readonly Color SlotSelectedColor = new Color(0.16f, 0.13f, 0.06f, 0.88f);
    private static readonly Color EquipSlotColor = new Color(0.06f, 0.08f, 0.11f, 0.9f);
    private static readonly Color CookingSlotColor = new Color(0.22f, 0.11f, 0.04f, 0.9f);
    private static readonly Color DropZoneColor = new Color(0.3f, 0.1f, 0.09f, 0.75f);
    private static readonly Color FlashBad = UiTheme.Hex(0xD9473B, 0.95f);
    private static readonly Color FlashGood = UiTheme.Hex(0x6CC070, 0.9f);
    private static readonly Color GoodText = UiTheme.Hex(0x7FD77F);
    private static readonly Color BadText = UiTheme.Hex(0xEF6B5E);
    /// <summary>
    /// Matches toast lines that begin with '+', then an integer, then at least one space and the
    /// rest as a name.
    /// </summary>
    private static readonly Regex GainPattern = new Regex(@"^\+\s*(\d+)\s+(.+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Armour names by offset from InventoryEquipStart; ArmorSlotName falls back to "Armour"
    /// outside this range.
    /// </summary>
    private static readonly string[] ArmorSlotNames = { "Head", "Chest", "Legs", "Feet" };

    private GameObject _fireRoot;
    private RectTransform _fireRootRt;
    private Image _fireIcon;
    private Text _fireStatus;
    private Button _fireBtn;
    private Image _fireBtnImg;
    private Text _fireBtnText;
    private Image _fuelFill;
    private Text _fuelText;
    private Text _cookText;
    private Text _fireHint;

    /// <summary>
    /// Lays out the backpack screen left to right: the backpack with its grid, hotbar row and drop
    /// zone; the armour column; then crafting and the container in one shared column. Positions are
    /// counted downward from the top of the combined block, which is centred on screen.
    /// </summary>
    private void BuildInventory()
    {
      const int backpackCols = 10;
      int rows = Mathf.CeilToInt((float)GameConfig.InventoryBackpackSlots / backpackCols);
      // Ten columns give 10 * 72 + 9 * 6 + 48 = 822 px, with 24 px of padding on each side.
      float panelW = backpackCols * InvSlot + (backpackCols - 1) * InvGap + 48;
      float titleY = 18f;
      float labelY = titleY + 44;                          // BACKPACK label
      float gridY = labelY + 28;
      // The hotbar label sits one gap below the last backpack row: for r rows, gridY + r * 72 + (r
      // - 1) * 6 + 16.
      float hotbarLabelY = gridY + (rows * InvSlot + (rows - 1) * InvGap + PanelGap);
      float hotbarY = hotbarLabelY + 28;
      // The drop zone is 88 px below the hotbar row's top, and the panel ends 62 px below that.
      float dropY = hotbarY + ContainerGridY;
      float backpackPanelH = dropY + 62;
      float totalW = panelW + PanelGap + EquipW + PanelGap + RightW;
      // The block is centred vertically and then raised by 40 px.
      float top = backpackPanelH * 0.5f + ToastHeight;     // panel top edge, screen-centre space
      // The three panels and two gaps span 822 + 16 + 196 + 16 + 470 = 1520 px, so the backpack's
      // left edge is at -760.
      float backpackX = -totalW * 0.5f;                     // left edge, likewise

      var panel = _inventory.transform;

      var panelImg = InvPanel("Backpack", panel, backpackX, top, panelW, backpackPanelH);
      var bt = panelImg.transform;

      TopLeft(Label("Title", bt, "INVENTORY", 24, UiTheme.Accent, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform,
        Pad, titleY, 300, 36);
      _invCount = Label("Count", bt, "", 16, UiTheme.Muted, TextAnchor.MiddleRight, FontStyle.Normal);
      TopLeft(_invCount.rectTransform, panelW - Pad - 300, titleY, 300, 36);

      TopLeft(Label("BackpackLabel", bt, "BACKPACK", 14, UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform,
        Pad, labelY, 300, 22);

      for (int i = 0; i < GameConfig.InventoryBackpackSlots; i++)
      {
        int r = i / backpackCols, c = i % backpackCols;
        // Backpack cells take the player slot numbers that follow the hotbar's.
        int sl = GameConfig.InventoryHotbarSlots + i;
        _invSlots[sl] = MakeSlot(bt, sl, InvSlot, new Vector2(Pad + c * 78, -(gridY + r * 78)), false, 15);
      }

      TopLeft(Label("HotbarLabel", bt, "HOTBAR  <color=#8a96a3>(keys 1 – 0 · food: press to eat)</color>", 14,
        UiTheme.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, Pad, hotbarLabelY, 500, 22);
      for (int i = 0; i < GameConfig.InventoryHotbarSlots; i++)
        _invSlots[i] = MakeSlot(bt, i, InvSlot, new Vector2(Pad + i * 78, -(hotbarY)), true, 15);

      // The drop zone sits below the hotbar.
      var drop = UiFactory.Panel("DropZone", bt, DropZoneColor, true);
      drop.raycastTarget = true;
      TopLeft(drop.rectTransform, Pad, dropY, 250, 44);
      UiFactory.Stretch(Label("Text", drop.transform, "Drop here  <color=#d9b3ad>(or hover + O)</color>",
        16, UiTheme.Text, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform);
      // The drop zone is a UiSlot with Index -1. SlotDrop treats that index as dropping, and
      // SlotBase, ShowTooltip and SlotClick all single it out.
      _dropZone = drop.gameObject.AddComponent<UiSlot>();
      _dropZone.Index = -1;
      _dropZone.Host = this;
      _dropZone.Background = drop;

      TopLeft(Label("Hint", bt,
        "Shift-click transfers · Double-click collects · Right-click splits / places one · Drag distributes",
        15, UiTheme.Muted, TextAnchor.MiddleRight).rectTransform, 284, dropY, panelW - 48 - 260, 44);

      float equipX = backpackX + panelW + PanelGap;
      var equipPanel = InvPanel("Equipment", panel, equipX, top, EquipW, backpackPanelH);
      TopLeft(Label("Title", equipPanel.transform, "ARMOUR",
        24, UiTheme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, titleY, EquipW, 36);
      TopLeft(Label("Label", equipPanel.transform, "WORN", 14, UiTheme.Muted, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, labelY, EquipW, 22);

      const int eq = GameConfig.InventoryEquipSlots;
      float eqH = eq * InvSlot + (eq - 1) * InvGap;
      var body = UiFactory.Panel("Body", equipPanel.transform, new Color(1, 1, 1, 0.06f), false);
      body.sprite = ItemIcons.Body;
      body.preserveAspect = true;
      // The body picture is centred on the column of armour slots and offset left of the panel.
      TopLeft(body.rectTransform, -52, gridY + eqH * 0.5f - 150, 300, 300);

      float equipColX = 62f;
      for (int i = 0; i < eq; i++)
      {
        int sl = GameConfig.InventoryEquipStart + i;
        var slot = MakeSlot(equipPanel.transform, sl, InvSlot, new Vector2(equipColX, -(gridY + i * 78)), false, 15);
        // The silhouette is placed first among the slot's children so it draws behind the item
        // icon; RenderSlot shows it only while the slot is empty.
        var sil = UiFactory.Panel("Silhouette", slot.transform, new Color(1, 1, 1, 0.16f), false);
        sil.sprite = ItemIcons.Silhouette(Items.EquipSlotType(sl));
        sil.preserveAspect = true;
        UiFactory.Stretch(sil.rectTransform, InvSlot * 0.16f);
        sil.transform.SetAsFirstSibling();
        slot.Placeholder = sil;
        _invSlots[sl] = slot;
      }
      _armorSummary = Label("Summary", equipPanel.transform, "", 15, UiTheme.Muted, TextAnchor.UpperCenter);
      _armorSummary.lineSpacing = 1.1f;
      TopLeft(_armorSummary.rectTransform, 10, gridY + eqH + 14, 176, backpackPanelH - (gridY + eqH + 14) - 12);

      float craftX = equipX + EquipW + PanelGap;
      BuildCrafting(panel, craftX, top, RightW, backpackPanelH);
      // Crafting and the container get the same rectangle, and only one is shown at a time.
      BuildContainerPanel(panel, craftX, top, RightW, backpackPanelH);
    }

    /// <summary>
    /// Places a panel by its top-left corner, in coordinates from the screen centre.
    /// </summary>
    private Image InvPanel(string name, Transform parent, float x, float top, float w, float h)
    {
      var img = UiFactory.Panel(name, parent, UiTheme.PanelStrong, true, 1.2f);
      UiFactory.Place(img.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w, h));
      img.rectTransform.pivot = new Vector2(0, 1);
      img.rectTransform.anchoredPosition = new Vector2(x, top);
      img.raycastTarget = true;  // empty space inside the panel stays interactive
      return img;
    }

    // ---------- slots ----------

    private UiSlot MakeSlot(Transform parent, int index, float size, Vector2 topLeft, bool hotbar, int countSize)
    {
      // Creates one slot: background, hidden hover/selection ring, hidden icon, count label, and a
      // key label on hotbar slots. The UiSlot component routes its pointer events back through
      // ISlotHost.
      var bg = UiFactory.Panel("Slot" + index, parent, SlotColor, true);
      bg.raycastTarget = true;
      var rt = (RectTransform)bg.transform;
      rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
      rt.pivot = new Vector2(0, 1);
      rt.anchoredPosition = topLeft;
      rt.sizeDelta = new Vector2(size, size);

      var frame = UiFactory.Panel("Frame", bg.transform, UiTheme.Accent, false);
      frame.sprite = Ring;
      frame.type = Image.Type.Sliced;
      UiFactory.Stretch(frame.rectTransform, -1);
      // The ring and icon start disabled; UpdateFrame and RenderSlot switch them on.
      frame.enabled = false;

      var icon = UiFactory.Panel("Icon", bg.transform, Color.white, false);
      icon.preserveAspect = true;
      // The icon is inset by 11 % of the slot size, about 8 px in a 72 px slot.
      UiFactory.Stretch(icon.rectTransform, size * 0.11f);
      icon.enabled = false;

      var count = Label("Count", bg.transform, "", countSize + 2, Color.white, TextAnchor.LowerRight, FontStyle.Bold);
      UiFactory.Stretch(count.rectTransform, 5);
      count.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);

      Text key = null;
      if (hotbar)
      {
        key = Label("Key", bg.transform, KeyLabel(index), countSize - 1,
          UiTheme.WithAlpha(UiTheme.Muted, 0.9f), TextAnchor.UpperLeft, FontStyle.Bold);
        UiFactory.Stretch(key.rectTransform, 5);
        key.rectTransform.offsetMin = new Vector2(6, 4);
      }

      var slot = bg.gameObject.AddComponent<UiSlot>();
      slot.Index = index;
      slot.Host = this;
      slot.Background = bg;
      slot.Frame = frame;
      slot.Icon = icon;
      slot.Count = count;
      slot.Key = key;
      return slot;
    }

    /// <summary>
    /// Hotbar keys are numbered from 1, with slot 9 labelled "0".
    /// </summary>
    private static string KeyLabel(int index) => ((index + 1) % 10).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Redraws everything that depends on _display: both hotbars, the backpack and armour slots,
    /// the slot counter, the armour summary, the recipe rows and, if one is open, the container.
    /// </summary>
    private void Render()
    {
      int stocked = 0;
      int capacity = GameConfig.InventoryHotbarSlots + GameConfig.InventoryBackpackSlots;
      for (int i = 0; i < _invSlots.Length; i++)
      {
        var st = i < _display.Count ? _display[i] : null;
        // The counter covers hotbar and backpack slots only; worn armour does not count against
        // capacity.
        if (st != null && i < capacity) stocked++;
        RenderSlot(_invSlots[i], st);
      }
      for (int i = 0; i < _hudSlots.Length; i++)
        RenderSlot(_hudSlots[i], i < _display.Count ? _display[i] : null);

      _invCount.text = stocked.ToString(CultureInfo.InvariantCulture) + " / " +
        capacity.ToString(CultureInfo.InvariantCulture) + " slots";
      int pieces = Items.ArmorPieces(_display);
      if (pieces == 0)
      {
        _armorSummary.text = "No armour worn.\n<color=#6f7a86>Drag hide or copper\narmour onto its slot.</color>";
      }
      else
      {
        // Example: a damage multiplier of 0.85 reads "-15% damage taken".
        float cut = (1f - Items.DamageMultiplier(_display)) * 100f;
        float slow = (1f - Items.SpeedMultiplier(_display)) * 100f;
        _armorSummary.text = pieces.ToString(CultureInfo.InvariantCulture) + " / " +
          ArmorSlotNames.Length.ToString(CultureInfo.InvariantCulture) + " pieces\n<color=#7fd77f>-" + Pct(cut) +
          "% damage taken</color>\n<color=#e0b24a>-" + Pct(slow) + "% speed</color>";
      }

      RenderRecipes();
      if (_container != null) RenderContainer();
    }

    private void RenderSlot(UiSlot s, ItemStack st)
    {
      if (s == null) return;
      // A null stack or a non-positive count both render as empty.
      if (st == null || st.count <= 0)
      {
        s.ItemId = null;
        s.Icon.enabled = false;
        s.Count.text = "";
      }
      else
      {
        s.ItemId = st.id;
        s.Icon.sprite = ItemIcons.Get(st.id);
        s.Icon.enabled = true;
        var def = Items.Get(st.id);
        // The count label depends on the item: a waterskin shows its water over 5, a torch shows
        // its remaining fuel as minutes and seconds (95 s reads "1:35", and a missing value uses
        // the configured torch seconds), and other items show the count unless a single one is not
        // stackable.
        s.Count.text = st.id == "waterskin" ? st.water.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + "/" + 5
          : st.id == "torch" ? TimeSpan.FromSeconds(Math.Ceiling(st.fuel.GetValueOrDefault(GameConfig.PrimitiveTorchSeconds))).ToString("m\\:ss")
          : def == null || def.Stack > 1 || st.count > 1 ? st.count.ToString(CultureInfo.InvariantCulture) : "";
      }
      if (s.Placeholder != null) s.Placeholder.enabled = s.ItemId == null;
      // The item being dragged stays in place, shown faded, until it is dropped.
      bool dragging = _dragFrom >= 0 && s.Index == _dragFrom && s.InContainer == _dragFromContainer;
      s.Icon.color = dragging ? new Color(1, 1, 1, 0.3f) : Color.white;
      // A flashing slot keeps its animated colour; TickFlashes restores the base at the end.
      if (!_flashing.Contains(s)) s.Background.color = SlotBase(s);
      UpdateFrame(s);
    }

    /// <summary>
    /// Only a player hotbar slot can be the selected one.
    /// </summary>
    private bool IsSelected(UiSlot s) => s != null && !s.InContainer && Items.IsHotbar(s.Index) && s.Index == _selected;

    /// <summary>
    /// Background colour by priority: drop zone, then container slots (the cooking slot tinted),
    /// then the selected hotbar slot, then armour slots, then the plain slot colour.
    /// </summary>
    private Color SlotBase(UiSlot s)
    {
      if (s.Index == -1) return DropZoneColor;
      if (s.InContainer) return IsCookingSlot(s.Index) ? CookingSlotColor : SlotColor;
      if (IsSelected(s)) return SlotSelectedColor;
      // Equipment slots carry a faint tint so their purpose reads at a glance.
      if (Items.IsEquipSlot(s.Index)) return EquipSlotColor;
      return SlotColor;
    }

    /// <summary>
    /// The ring shows for the selected hotbar slot in the accent colour, or for the hovered slot in
    /// faint white; selection wins when both apply.
    /// </summary>
    private void UpdateFrame(UiSlot s)
    {
      if (s.Frame == null) return;
      bool selected = IsSelected(s);
      bool hovered = _hover == s;
      s.Frame.enabled = selected || hovered;
      s.Frame.color = selected ? UiTheme.Accent : new Color(1f, 1f, 1f, 0.45f);
    }

    /// <summary>
    /// Leaves the inventory overlay. Any open container goes with it, and the
    /// server is told.
    /// </summary>
    private void CloseInventory()
    {
      // The sound plays only when the backpack was actually open.
      if (InventoryOpen) GameSound.Instance?.Play("open", 1f, false);
      _splitSource = null;
      CancelDrag();
      HideTooltip();
      _hover = null;
      _inventory.SetActive(false);
      // An open container is cleared first and the server told after, with the id saved before
      // ClearContainer nulls it.
      if (_container != null)
      {
        string id = _container.id;
        ClearContainer();
        Raise(ContainerClosedByUser, id);
      }
      Render();
    }

    private void CancelDrag()
    {
      // With no live drag this returns without re-rendering.
      if (_dragFrom < 0) return;
      _dragFrom = -1;
      _dragFromContainer = false;
      _ghost.gameObject.SetActive(false);
      // Re-render so the source slot's faded icon goes back to full opacity.
      Render();
    }

    private void TryDrop(int index)
    {
      // Out-of-range or empty slots are ignored; permanent items get a toast instead of a drop
      // request.
      if (index < 0 || index >= _display.Count) return;
      var st = _display[index];
      if (st == null) return;
      var def = Items.Get(st.id);
      if (def != null && def.Permanent)
      {
        Toast(def.Name + " can't be dropped");
        return;
      }
      Raise(DropRequested, index);
    }

    // ---------- dragging ----------

    /// <summary>The list a slot belongs to: the player's slots or the open container's.</summary>
    private List<ItemStack> ListOf(UiSlot s)
    {
      // Player slots read _display and container slots read _cDisplay, which is null while no
      // container is open.
      if (s == null) return null;
      if (!s.InContainer) return _display;
      return _cDisplay;
    }

    private ItemStack StackAt(UiSlot s)
    {
      var list = ListOf(s);
      if (list == null || s.Index < 0 || s.Index >= list.Count) return null;
      return list[s.Index];
    }

    /// <summary>
    /// Whether a swap is legal, since equipment slots only take matching armour,
    /// in either direction of the swap.
    /// </summary>
    private static bool DropAllowed(IList<ItemStack> a, int from, bool aPlayer,
      IList<ItemStack> b, int to, bool bPlayer)
    {
      // An empty source is always allowed. The target must accept the dragged item. If the target
      // holds a different item, the swap is refused unless the source slot accepts that item back;
      // the same item merges, so no reverse check is made.
      var av = from >= 0 && from < a.Count ? a[from] : null;
      if (av == null) return true;
      if (!Items.SlotAccepts(to, av.id, bPlayer)) return false;
      var b2 = to >= 0 && to < b.Count ? b[to] : null;
      if (b2 != null && b2.id != av.id && !Items.SlotAccepts(from, b2.id, aPlayer))
        return false;
      return true;
    }

    /// <summary>The message for a refused swap, so the player is never left guessing.</summary>
    private string RejectReason(IList<ItemStack> a, int from, bool aPlayer,
      IList<ItemStack> b, int to, bool bPlayer)
    {
      // Called only after DropAllowed refused. It names the armour piece a slot needs, or why an
      // item cannot swap into an armour slot, and returns null when neither explains it, in which
      // case only the red flash shows.
      var av = a[from];
      if (bPlayer && Items.IsEquipSlot(to) && !Items.SlotAccepts(to, av.id, true))
        return "Only " + ArmorSlotName(to).ToLowerInvariant() + " armour fits there";
      var bv = b[to];
      if (bv != null && aPlayer && Items.IsEquipSlot(from))
        return "Can't swap " + ItemName(bv.id) + " into the " + ArmorSlotName(from).ToLowerInvariant() + " slot";
      return null;
    }

    private static string ArmorSlotName(int index)
    {
      // Converts a player slot number to its armour offset.
      int i = index - GameConfig.InventoryEquipStart;
      return i >= 0 && i < ArmorSlotNames.Length ? ArmorSlotNames[i] : "Armour";
    }

    /// <summary>Raises a GameUi event, ignoring it when nothing is listening.</summary>
    private static void Raise(Action<int> a, int v) { if (a != null) a(v); }
    private static void Raise(Action<string> a, string v) { if (a != null) a(v); }
    private static void Raise(Action<int, int> a, int x, int y) { if (a != null) a(x, y); }

    void ISlotHost.SlotHover(UiSlot slot, bool entered)
    {
      if (_disposed || slot == null) return;
      if (entered)
      {
        // During a drag, each slot entered is added once to the distribution targets; the source
        // slot and the drop zone never are.
        if (_dragFrom >= 0 && slot.Index >= 0)
        {
          var reference = Ref(slot);
          bool sameSource = slot.Index == _dragFrom && slot.InContainer == _dragFromContainer;
          if (!sameSource && !_distribution.Exists(x => x.slot == reference.slot && x.container == reference.container))
            _distribution.Add(reference);
        }
        var previous = _hover;
        _hover = slot;
        // The previous hover loses its ring and the new one gets it; the drop zone has no ring to
        // update.
        if (previous != null && previous != slot) UpdateFrame(previous);
        if (slot.Index >= 0) UpdateFrame(slot);  // the drop zone has no frame
        if (_dragFrom < 0) ShowTooltip(slot);    // no popups across a drag
      }
      else if (_hover == slot)
      {
        _hover = null;
        if (slot.Index >= 0) UpdateFrame(slot);
        HideTooltip();
      }
    }

    /// <summary>
    /// A player slot has a null container id, and so does a container slot once no container is
    /// open.
    /// </summary>
    SlotRef Ref(UiSlot slot) => new SlotRef { slot = slot.Index, container = slot.InContainer && _container != null ? _container.id : null };
    void Gesture(TransferMsg msg) { var h = InventoryGestureRequested; if (h != null) h(msg); }

    void ISlotHost.SlotClick(UiSlot slot, PointerEventData e)
    {
      // Gestures are tried in order and the first to match returns. While the backpack is open:
      // Alt-right-click eats from an edible player slot; Shift-left-click with a container open
      // quick-transfers to the other side (slot 0 is sent as the target); a left double-click
      // collects; a right click splits or places.
      if (_disposed || slot == null || slot.Index < 0) return;
      if (InventoryOpen)
      {
        if (e.button == PointerEventData.InputButton.Right && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && !slot.InContainer && Items.IsEdible(_display, slot.Index)) { Raise(EatRequested, slot.Index); return; }
        var gestureSlot = Ref(slot);
        if (e.button == PointerEventData.InputButton.Left && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && _container != null)
        { Gesture(new TransferMsg { from = gestureSlot, to = new SlotRef { slot = 0, container = slot.InContainer ? null : _container.id }, mode = "quick" }); return; }
        if (e.button == PointerEventData.InputButton.Left && e.clickCount >= 2) { Gesture(new TransferMsg { from = gestureSlot, to = gestureSlot, mode = "collect" }); return; }
        // The first right click on a stack picks half of it, rounded up: 7 selects 4. Each later
        // right click on another slot places one from it, until none are left.
        if (e.button == PointerEventData.InputButton.Right)
        {
          if (_splitSource != null)
          {
            // A right click on the split source itself is ignored.
            if (_splitSource.slot == gestureSlot.slot && _splitSource.container == gestureSlot.container) return;
            // The source is read from the player slots when its container id is null, otherwise
            // from the container.
            var source = _splitSource.container == null ? _display : _cDisplay;
            if (_splitSource.slot < 0 || _splitSource.slot >= source.Count) { _splitSource = null; return; }
            var stack = source[_splitSource.slot]; var occupied = StackAt(slot);
            // Placing one needs a stack still at the source, a target that accepts the item, and a
            // target that is empty or holds the same item below its stack limit; otherwise the
            // click does nothing.
            if (stack == null || !Items.SlotAccepts(slot.Index, stack.id, !slot.InContainer) || (occupied != null && (occupied.id != stack.id || occupied.count >= Items.Get(stack.id).Stack))) return;
            Gesture(new TransferMsg { from = _splitSource, to = gestureSlot, mode = "quantity", count = 1 });
            // Placing is requested one item at a time; the local counter stops placing when the
            // chosen half is used up.
            if (--_splitCount <= 0) _splitSource = null;
          }
          else
          {
            var stack = StackAt(slot);
            if (stack != null) { _splitSource = gestureSlot; _splitCount = (stack.count + 1) / 2; Toast("Half stack selected: " + _splitCount + ". Right-click places one; drag places the half."); }
          }
          return;
        }
      }
      // Otherwise only a left click on a player hotbar slot acts: it selects the slot locally,
      // re-renders and tells the game. This runs with the backpack open or closed.
      if (e.button != PointerEventData.InputButton.Left || slot.InContainer || !Items.IsHotbar(slot.Index)) return;
      _selected = slot.Index;
      Render();
      Raise(SelectSlotRequested, slot.Index);
    }

    bool ISlotHost.SlotBeginDrag(UiSlot slot, PointerEventData e)
    {
      // A drag only starts with the backpack open, a left button and a non-empty slot that is not
      // the drop zone. The return value tells the slot whether a drag began.
      if (_disposed || slot == null || !InventoryOpen || e.button != PointerEventData.InputButton.Left) return false;
      if (slot.Index < 0) return false;
      var stack = StackAt(slot);
      if (stack == null) return false;
      // Each drag starts with a fresh list of distribution targets.
      _distribution.Clear();
      _dragFrom = slot.Index;
      _dragFromContainer = slot.InContainer;
      _ghostIcon.sprite = ItemIcons.Get(stack.id);
      _ghostCount.text = stack.count > 1 ? stack.count.ToString(CultureInfo.InvariantCulture) : "";
      _ghost.gameObject.SetActive(true);
      // Moved to the end of the canvas so the ghost draws over every panel.
      _ghost.SetAsLastSibling();
      HideTooltip();
      Render();                 // shows the vacated slot while the drag is live
      FollowPointer();
      return true;
    }

    void ISlotHost.SlotDrag(PointerEventData e)
    {
      if (_dragFrom >= 0) FollowPointer();
    }

    void ISlotHost.SlotDrop(UiSlot target, PointerEventData e)
    {
      if (_disposed || _dragFrom < 0 || target == null) return;
      // The drag source is copied first because CancelDrag clears it in every branch below.
      int from = _dragFrom;
      bool fromContainer = _dragFromContainer;

      if (target.Index == -1)
      {
        CancelDrag();
        // A stack in a container can't be dropped straight to the ground.
        if (fromContainer) { Flash(target, FlashBad); return; }
        TryDrop(from);
        return;
      }

      bool toContainer = target.InContainer;
      int to = target.Index;
      // A container-side drop after the container has closed is abandoned.
      if ((fromContainer || toContainer) && _container == null) { CancelDrag(); return; }
      var a = fromContainer ? _cDisplay : _display;
      var b = toContainer ? _cDisplay : _display;
      // Dropping on the source slot changes nothing.
      if (fromContainer == toContainer && to == from) return;   // dropped back where it was
      if (to < 0 || to >= b.Count || from >= a.Count) return;
      var msgFrom = new SlotRef { slot = from, container = fromContainer ? _container.id : null };
      var msgTo = Ref(target);
      // Alt with at least two entered slots sends a distribute gesture over them. If this stack
      // was split, only the split amount is spread; otherwise the count is 0.
      if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && _distribution.Count > 1) { Gesture(new TransferMsg { from = msgFrom, to = msgTo, mode = "distribute", targets = _distribution.ToArray(), count = _splitSource != null && _splitSource.slot == from && _splitSource.container == msgFrom.container ? _splitCount : 0 }); _splitSource = null; CancelDrag(); return; }
      // A drag from the split source moves only the selected half, as a quantity gesture.
      if (_splitSource != null && _splitSource.slot == from && _splitSource.container == msgFrom.container) { Gesture(new TransferMsg { from = msgFrom, to = msgTo, mode = "quantity", count = _splitCount }); _splitSource = null; CancelDrag(); return; }
      CancelDrag();
      // Plain moves are checked locally first; a refusal flashes the target red and toasts the
      // reason if there is one.
      if (!DropAllowed(a, from, !fromContainer, b, to, !toContainer))
      {
        Flash(target, FlashBad);
        var reason = RejectReason(a, from, !fromContainer, b, to, !toContainer);
        if (reason != null) Toast(reason);
        return;
      }
      // Moves within the player's slots go through Items.MoveItem on _display; a move between the
      // player and the container goes through Items.Transfer. Either way, only a reported success
      // re-renders and raises the request.
      if (!fromContainer && !toContainer)
      {
        if (Items.MoveItem(_display, from, to))
        {
          Render();
          Raise(MoveItemRequested, from, to);
        }
      }
      else if (Items.Transfer(a, from, !fromContainer, b, to, !toContainer))
      {
        // The id is read before the re-render.
        var cid = _container.id;
        Render();
        var h = TransferRequested;
        if (h != null) h(fromContainer ? cid : null, from, toContainer ? cid : null, to);
      }
      // Tooltips are suppressed during a drag, so the hovered slot's tooltip is shown again now
      // that it ended.
      if (_hover != null) ShowTooltip(_hover);
    }

    void ISlotHost.SlotEndDrag(UiSlot slot, PointerEventData e)
    {
      // Dragging off without releasing over a slot is an explicit cancel.
      CancelDrag();
    }

    // ---------- tooltip ----------

    private void ShowTooltip(UiSlot slot)
    {
      // Tooltips need a real slot and either the backpack open or a free cursor.
      if (slot == null || slot.Index < 0 || !CapturesInputOrHud(slot))
      {
        HideTooltip();
        return;
      }
      var st = StackAt(slot);
      var sb = new StringBuilder();
      if (st == null)
      {
        // An empty slot has a tooltip only when it is an armour slot with the backpack open; it
        // names the first defined item for that armour type as an example.
        if (slot.InContainer || !Items.IsEquipSlot(slot.Index) || !InventoryOpen) { HideTooltip(); return; }
        string label = ArmorSlotName(slot.Index);
        sb.Append("<b>").Append(label).Append(" armour</b>\n<color=#8a96a3>Empty. Drag a ");
        string want = null;
        foreach (var d in Items.All)
          if (d.Armor != null && d.Armor == Items.EquipSlotType(slot.Index)) { want = d.Name; break; }
        sb.Append(want ?? "matching piece").Append(" here to wear it.</color>");
        SetTooltip(sb.ToString());
        return;
      }
      var def = Items.Get(st.id);
      string name = def != null ? def.Name : st.id;
      // The item name is coloured by kind and escaped. The second line shows kind and count, over
      // the stack limit when the item is known.
      sb.Append("<b><color=#").Append(KindColor(def != null ? def.Kind : null)).Append('>')
        .Append(Escape(name)).Append("</color></b>\n");
      sb.Append("<color=#8a96a3>").Append(KindName(def)).Append("  ·  ")
        .Append(st.count.ToString(CultureInfo.InvariantCulture));
      if (def != null) sb.Append(" / ").Append(def.Stack.ToString(CultureInfo.InvariantCulture));
      sb.Append("</color>");

      if (def != null)
      {
        if (!string.IsNullOrEmpty(def.Description))
          sb.Append("\n<i>").Append(Escape(def.Description)).Append("</i>");
        if (def.Damage > 0)
          sb.Append("\nDamage <b>").Append(def.Damage.ToString(CultureInfo.InvariantCulture))
            .Append("</b>  ·  Reach <b>").Append(ItemDef.MeleeReach(def).ToString("0.#", CultureInfo.InvariantCulture)).Append(" m</b>");
        // Trees, rocks and a yield above 1 share one stat line; AppendPart opens its colour tag
        // with the first part, and the tag is closed here only if a part was added.
        int hardstats = 0;
        float yield = ItemDef.Gather(def);
        if (def.HarvestsTrees) AppendPart(sb, "Chops trees", ref hardstats);
        if (def.HarvestsRocks) AppendPart(sb, "Mines rocks", ref hardstats);
        if (yield > 1.001f && (def.HarvestsTrees || def.HarvestsRocks))
          AppendPart(sb, "<b>" + yield.ToString("0.#", CultureInfo.InvariantCulture) + "x yield</b>", ref hardstats);
        if (hardstats > 0) sb.Append("</color>");
        if (def.FoodValue != null)
        {
          sb.Append("\nEat: ");
          int parts = 0;
          AppendFood(sb, def.FoodValue.Food, "food", ref parts);
          AppendFood(sb, def.FoodValue.Water, "water", ref parts);
          AppendFood(sb, def.FoodValue.Health, "health", ref parts);
          // Food that changes nothing still prints "nothing", so the Eat line is never left empty.
          if (parts == 0) sb.Append("nothing");
        }
        if (!string.IsNullOrEmpty(def.CooksInto))
          sb.Append("\n<color=#e0b24a>Cooks into ").Append(Escape(ItemName(def.CooksInto))).Append(" on a lit campfire</color>");
        if (!string.IsNullOrEmpty(def.SmeltsInto))
          sb.Append("\n<color=#e0b24a>Smelt in a furnace: makes ").Append(Escape(ItemName(def.SmeltsInto))).Append("</color>");
        if (def.FuelSeconds > 0)
          sb.Append("\n<color=#e0b24a>Fuel (campfire, furnace): burns ").Append(def.FuelSeconds.ToString(CultureInfo.InvariantCulture)).Append(" s</color>");
        if (!string.IsNullOrEmpty(def.Armor))
          sb.Append("\nWorn (").Append(def.Armor).Append("): <color=#7fd77f>-")
            .Append(Pct(ArmorReductionOf(def) * 100f)).Append("% damage</color>, <color=#e0b24a>-")
            .Append(Pct(ArmorSlowOf(def) * 100f)).Append("% speed</color>");
        if (!string.IsNullOrEmpty(def.Structure) || !string.IsNullOrEmpty(def.Deployable))
          sb.Append("\nHold in the hotbar + left click to place");
        if (def.Permanent) sb.Append("\n<color=#7fd1e6>Permanent: never lost on death</color>");
      }

      // The last line lists controls: dragging, O to drop and Alt-right-click to eat inside the
      // backpack, or the number key on the HUD hotbar.
      if (InventoryOpen)
      {
        sb.Append("\n<color=#8a96a3>Drag to move / distribute");
        if (!slot.InContainer && def != null && !def.Permanent) sb.Append("  ·  O to drop");
        if (!slot.InContainer && def?.FoodValue != null) sb.Append("  ·  Alt-right-click to eat");
        sb.Append("</color>");
      }
      else if (!slot.InContainer && Items.IsHotbar(slot.Index))
      {
        sb.Append("\n<color=#8a96a3>Key ").Append(KeyLabel(slot.Index))
          .Append(def?.FoodValue != null ? " to eat" : " to select").Append("</color>");
      }

      SetTooltip(sb.ToString());
    }

    private void SetTooltip(string text)
    {
      // Shown, moved in front of other overlays and positioned in the same call, so it never
      // appears at its old spot for a frame.
      _tooltipText.text = text;
      _tooltip.gameObject.SetActive(true);
      _tooltip.SetAsLastSibling();
      FollowPointer();
    }

    /// <summary>Appends one stat clause, joined by a middot once the line has one.</summary>
    private static void AppendPart(StringBuilder sb, string text, ref int parts)
    {
      // The first part starts a new line and opens the colour tag; later parts are joined with a
      // middot. The caller closes the tag.
      sb.Append(parts++ == 0 ? "\n<color=#7fd1e6>" : "  ·  ").Append(text);
    }

    /// <summary>
    /// A non-positive per-item value falls back to the configured per-piece reduction or slowdown.
    /// </summary>
    private static float ArmorReductionOf(ItemDef d) => d != null && d.ArmorReduction > 0 ? (float)d.ArmorReduction : (float)GameConfig.ArmorDamageReductionPerPiece;
    private static float ArmorSlowOf(ItemDef d) => d != null && d.ArmorSlow > 0 ? (float)d.ArmorSlow : (float)GameConfig.ArmorSpeedPenaltyPerPiece;

    private static void AppendFood(StringBuilder sb, int v, string what, ref int parts)
    {
      // Zero amounts are skipped; positive ones are green with a plus sign and negative ones red.
      if (v == 0) return;
      if (parts++ > 0) sb.Append("  ");
      sb.Append("<color=#").Append(v > 0 ? "7fd77f" : "ef6b5e").Append('>')
        .Append(v > 0 ? "+" : "").Append(v.ToString(CultureInfo.InvariantCulture))
        .Append(' ').Append(what).Append("</color>");
    }

    /// <summary>The backpack capturing the cursor, or the cursor being free for it.</summary>
    private bool CapturesInputOrHud(UiSlot slot)
    {
      // Tooltips appear whenever the backpack is open or the cursor is not locked.
      return InventoryOpen || !InputService.CursorLocked;
    }

    private void HideTooltip()
    {
      if (_tooltip.gameObject.activeSelf) _tooltip.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tooltip and ghost follow the pointer, kept inside the canvas. The tooltip
    /// hangs below-right of the pointer and flips when there is no room; the
    /// ghost sits directly under the cursor. Both are anchored at the canvas
    /// centre, so all positions are centre-relative.
    /// </summary>
    private void FollowPointer()
    {
      // The pointer is converted into the root's local space, which is centred on the screen; if
      // that fails nothing moves.
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
        _root, Input.mousePosition, EventCamera(), out var p)) return;
      var canvasSize = _root.rect.size;

      if (_dragFrom >= 0) _ghost.anchoredPosition = p;

      if (_tooltip.gameObject.activeSelf)
      {
        var size = _tooltip.rect.size;
        // The tooltip sits 20 px below-right of the pointer and flips to the other side when it
        // would come within 8 px of the canvas edge. On a 1920 px-wide canvas the right limit is
        // 952, so a 330 px tooltip at x = 800 moves to 800 - 20 - 330 = 450.
        float x = p.x + 20, y = p.y - 20;                    // below-right of the pointer
        if (x + size.x > canvasSize.x * 0.5f - 8f) x = p.x - 20 - size.x;
        if (y - size.y < -canvasSize.y * 0.5f + 8f) y = p.y + 20 + size.y;
        _tooltip.anchoredPosition = new Vector2(x, y);
      }
    }

    /// <summary>The camera for ScreenPointToLocalPointInRectangle: null for an
    /// overlay canvas, otherwise the root canvas's world camera, read on every
    /// call.</summary>
    private Camera EventCamera()
    {
      var c = _canvas != null ? _canvas.rootCanvas : null;
      return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
    }

    /// <summary>
    /// The factory label, with this overlay's font applied when one is set.
    /// </summary>
    private Text Label(string name, Transform parent, string text, int size, Color color,
      TextAnchor align = TextAnchor.MiddleLeft, FontStyle style = FontStyle.Normal)
    {
      var t = UiFactory.Label(name, parent, text, size, color, align, style);
      if (_font != null) t.font = _font;
      return t;
    }

    /// <summary>
    /// Pins a rect by its top-left corner; y is given downward and stored as a negative anchored
    /// position.
    /// </summary>
    private static void TopLeft(RectTransform rt, float x, float y, float w, float h)
    {
      rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
      rt.pivot = new Vector2(0, 1);
      rt.anchoredPosition = new Vector2(x, -y);
      rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Turns an image into a horizontal fill bar. The width is the anchorMax.x fraction, clamped to
    /// 0-1, with zero offsets, so a fraction of 0.5 covers the left half of its parent.
    /// </summary>
    private static RectTransform FillRect(Image img, float frac)
    {
      var rt = img.rectTransform;
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = new Vector2(Mathf.Clamp01(frac), 1);
      rt.offsetMin = rt.offsetMax = Vector2.zero;
      return rt;
    }

    /// <summary>
    /// Up to two decimals with invariant formatting: 15 reads "15" and 12.5 reads "12.5".
    /// </summary>
    private static string Pct(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Falls back to the raw id when the item is unknown.
    /// </summary>
    private static string ItemName(string id)
    {
      var def = Items.Get(id);
      return def != null ? def.Name : id;
    }

    /// <summary>Resolves a toast's item name to a definition so it can carry the item's own icon.</summary>
    private static ItemDef FindItemByName(string name)
    {
      // The first item whose display name or id matches, ignoring case, wins.
      foreach (var d in Items.All)
        if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
          || string.Equals(d.Id, name, StringComparison.OrdinalIgnoreCase)) return d;
      return null;
    }

    /// <summary>
    /// Unknown or missing kinds read "Item"; "armor" and "deployable" get custom names, and any
    /// other kind is capitalised, so "tool" becomes "Tool".
    /// </summary>
    private static string KindName(ItemDef def)
    {
      if (def == null || string.IsNullOrEmpty(def.Kind)) return "Item";
      return def.Kind == "armor" ? "Armour"
        : def.Kind == "deployable" ? "Placeable"
        : char.ToUpperInvariant(def.Kind[0]) + def.Kind.Substring(1);
    }

    /// <summary>
    /// A colour code for each known kind, with a default for anything unlisted.
    /// </summary>
    private static string KindColor(string kind)
    {
      switch (kind)
      {
        case "tool": return "4fb0c6";
        case "weapon": return "ef8a6b";
        case "resource": return "d8b071";
        case "food": return "e58f86";
        case "structure": return "f2b544";
        case "deployable": return "e8c25a";
        case "armor": return "c9a172";
        default: return "eef2f6";
      }
    }

    /// <summary>Server-provided text is untrusted; strip the characters that would break our rich-text tags.</summary>
    private static string Escape(string s)
    {
      // Each angle bracket is swapped for a lookalike angle quotation mark, so no string passed in
      // can open or close a tag; null and empty give "".
      return string.IsNullOrEmpty(s) ? "" : s.Replace('<', '‹').Replace('>', '›');
    }

    /// <summary>
    /// One crafting row's parts: the recipe, the row to show or hide by category, the texts and
    /// button RenderRecipes updates, the layout element resized to fit the cost lines, and the
    /// station badge, which is null when no station is needed.
    /// </summary>
    private sealed class RecipeView
    {
      public Recipe Recipe;
      public GameObject Root;
      public Text Name;
      public Text Cost;
      public Button Craft;
      public LayoutElement Layout;
      public Image Badge;
    }

    /// <summary>
    /// One need gauge: the images and texts SetGauge writes and TickGauge animates, its normal and
    /// empty labels, its base colour, the low fraction and its current state.
    /// </summary>
    private sealed class VitalGauge
    {
      public Image Warn;
      public Image Icon;
      public Text Label;
      public Text Value;
      public Image Fill;
      public string Name;
      public string EmptyName;
      public Color Color;
      public float Low;
      public bool Empty;
      /// <summary>
      /// int.MinValue forces the first SetGauge to write the number; Value01 holds the last fill
      /// fraction.
      /// </summary>
      public int Shown = int.MinValue;
      public float Value01 = 1f;
    }

    /// <summary>
    /// One live toast: the rect LayoutToasts positions, the group it fades, and its creation time
    /// on the unscaled clock.
    /// </summary>
    private sealed class ToastView
    {
      public RectTransform Rt;
      public CanvasGroup Group;
      public float BornAt;
    }
  }
}
