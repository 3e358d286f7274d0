/*
 * Protobuf message wrapping a TerrainInfo array and an int Cuadrant, with byte-array Encode and
 * Decode helpers built like FullTerrainContainer's.
 */
using System.IO;
using Godot;
using ProtoBuf;

namespace ColabFarm.Lib.Model;

[ProtoContract]
public class TerrainInfoContainer
{
    [ProtoMember(1)]
    public TerrainInfo[] TerrainInfo { get; set; }
    [ProtoMember(2)]
    public int Cuadrant { get; set; }
        
    public static byte[] Encode(TerrainInfoContainer container)
    {
        if (container == null)
            return new byte[0];

        using (var ms = new MemoryStream())
        {
            Serializer.Serialize(ms, container);
            return ms.ToArray();
        }
    }
        
    public static TerrainInfoContainer Decode(byte[] data)
    {
        // Null or empty input yields null rather than an empty container, matching Encode's empty
        // output for a null container.
        if (data == null || data.Length == 0)
            return null;

        using (var ms = new MemoryStream(data))
        {
            return Serializer.Deserialize<TerrainInfoContainer>(ms);
        }
    }
    
    /// <summary>
    /// Only the array is set here; Cuadrant stays 0 unless the caller assigns it afterwards.
    /// </summary>
    public static TerrainInfoContainer CreateFrom(TerrainInfo[] terrainInfos)
    {
        return new TerrainInfoContainer
        {
            TerrainInfo = terrainInfos
        };
    }
}
