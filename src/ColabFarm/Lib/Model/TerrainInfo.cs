/*
 * Protobuf message for one terrain object: three integer coordinates, an Id and a TerrainObjType,
 * each under a fixed field number.
 */
using ProtoBuf;

namespace ColabFarm.Lib.Model;

[ProtoContract]
public class TerrainInfo
{
    [ProtoMember(1)]
    public int X { get; set; }

    [ProtoMember(2)]
    public int Y { get; set; }

    [ProtoMember(3)]
    public int Z { get; set; }

    [ProtoMember(4)]
    public int Id { get; set; }
    
    [ProtoMember(5)]
    public TerrainObjType TypeId { get; set; }
}
