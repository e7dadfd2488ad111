/*
 * Contract for the game HUD. The game pushes state in through setters such as SetSlots, SetHealth
 * and SetVitals, and the HUD reports player actions back through events rather than acting on them
 * itself. Container panels are opened, updated and closed by passing a ContainerView. The
 * interface extends IDisposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.Net;

namespace AlleTo.UI
{
    public interface IGameUi : IDisposable
    {
        void SetSlots(IReadOnlyList<ItemStack> slots, int selected);
        void SetHealth(float hp, float maxHp);
        void ShowDeath(string killer, float respawnAtLocalTime);
        void HideDeath();
        void Toast(string text);

        bool InventoryOpen { get; }
        bool MapOpen { get; }
        void ToggleInventory();
        void ToggleMap();
        void CloseAll();
        bool CapturesInput { get; }

        void UpdateMap(MapFrame frame);

        event Action<int, int> MoveItemRequested;
        event Action<string> CraftRequested;
        event Action<int> SelectSlotRequested;
        event Action<int> DropRequested;

        void SetVitals(float food, float maxFood, float water, float maxWater);
        void SetStamina(float stamina, float maxStamina);
        void SetOxygen(float oxygen);
        void SetClock(string text);

        /// <summary>
        /// workbenchNearby defaults to false, so a one-argument call reports the workbench as
        /// absent.
        /// </summary>
        void SetCraftingStation(bool furnaceNearby, bool workbenchNearby = false);

        void OpenContainer(ContainerView c);
        void UpdateContainer(ContainerView c);
        void CloseContainer();
        string OpenContainerId { get; }

        /// <summary>
        /// Carries two string and int pairs, in contrast to the single int or string that most
        /// other events carry.
        /// </summary>
        event Action<string, int, string, int> TransferRequested;
        event Action<TransferMsg> InventoryGestureRequested;
        event Action<string> ToggleFireRequested;
        event Action<string> StartTanningRequested;
        event Action<string> ContainerClosedByUser;
        event Action<int> EatRequested;
    }
}
