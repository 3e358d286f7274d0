/*
 * Kinds of terrain object; values start at 1, so 0 has no named member.
 */
using ProtoBuf;

namespace ColabFarm.Lib.Model;

[ProtoContract]
public enum TerrainObjType
{
    [ProtoEnum]
    Grass = 1,
    [ProtoEnum]
    Dirt = 2,
    [ProtoEnum]
    Tree = 3
}
