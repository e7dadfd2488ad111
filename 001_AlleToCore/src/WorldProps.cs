/*
 * Serializable records for placed trees and bushes, each with position, scale, rotation and
 * integer cx and cz, with bushes adding a flowering flag; the list classes wrap collections of
 * them.
 */
using System;
using System.Collections.Generic;

namespace AlleTo.Core;

[Serializable]
public sealed class TreeDef
{
    public string species;
    public string id;
    public int cx;
    public int cz;
    public float x;
    public float y;
    public float z;
    public float scale;
    public float rot;
}

[Serializable]
public sealed class TreeList
{
    public List<TreeDef> trees;
}

[Serializable]
public sealed class BushDef
{
    public string id;
    public int cx;
    public int cz;
    public int k;
    public float x;
    public float y;
    public float z;
    public float scale;
    public float rot;
    public bool flowering;
}

[Serializable]
public sealed class BushList
{
    public List<BushDef> bushes;
}
