/*
 * Checks the inventory rules in Items directly, with no server or Player: moving between slots,
 * crafting checks and transfers into a container.
 */
using AlleTo.Core;
using Xunit;

namespace AlleTo.Tests;

public class ItemRulesTests
{
    [Fact]
    public void MoveItemSwapsSlotsButKeepsToolsOutOfArmourSlots()
    {
        var slots = Items.StarterSlots();
        Assert.True(Items.MoveItem(slots, 0, 12));
        Assert.Null(slots[0]);
        Assert.Equal("hatchet", slots[12].id);
        // A tool is refused for the head armour slot and stays in slot 12.
        Assert.False(Items.MoveItem(slots, 12, GameConfig.EquipSlotHead));
        Assert.Equal("hatchet", slots[12].id);
    }

    [Fact]
    public void CanCraftNeedsTheMaterials()
    {
        Recipe club = Items.RecipeById("wooden_club");
        var slots = Items.EmptySlots();
        slots[10] = new ItemStack("wood", 3);
        Assert.False(Items.CanCraft(slots, club));
        // Three wood alone fail; adding one pine_wood in another slot makes the club craftable.
        slots[11] = new ItemStack("pine_wood", 1);
        Assert.True(Items.CanCraft(slots, club));
    }

    [Fact]
    public void TransferMovesAStackIntoAContainer()
    {
        var player = Items.EmptySlots();
        player[10] = new ItemStack("wood", 10);
        var box = Items.EmptySlots(Deployables.Get("storage_box").Slots);
        Assert.True(Items.Transfer(player, 10, true, box, 0, false));
        Assert.Null(player[10]);
        Assert.Equal("wood x10", box[0].ToString());
    }
}
