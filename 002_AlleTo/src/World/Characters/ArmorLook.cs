/*
 * Armor appearance categories. None comes first, so it is the enum's default value.
 */
using AlleTo.Core;
using UnityEngine;

namespace AlleTo.World.Characters
{
    internal enum ArmorLook { None, Hide, Copper, Steel, Mail, Cloth }
}
