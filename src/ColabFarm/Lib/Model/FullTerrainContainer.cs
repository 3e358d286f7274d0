/*
 * Protobuf model mapping int keys to TerrainInfoContainer entries, with static helpers that turn
 * the whole map into a byte array and back.
 */
using System.Collections.Generic;
using System.IO;
using Godot;
using ProtoBuf;

namespace ColabFarm.Lib.Model;

[ProtoContract]
public class FullTerrainContainer
{
    [ProtoMember(1)]
    public Dictionary<int, TerrainInfoContainer> FullTerrainInfo { get; set; } = new();

    public static byte[] Encode(FullTerrainContainer container)
    {
        // A null container encodes to an empty array, which Decode turns back into null, so null
        // survives a round trip.
        if (container == null)
            return new byte[0];

        using (var ms = new MemoryStream())
        {
            Serializer.Serialize(ms, container);
            return ms.ToArray();
        }
    }
        
    public static FullTerrainContainer Decode(byte[] data)
    {
        if (data == null || data.Length == 0)
            return null;

        using (var ms = new MemoryStream(data))
        {
            return Serializer.Deserialize<FullTerrainContainer>(ms);
        }
    }
}
