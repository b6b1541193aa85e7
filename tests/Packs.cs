/*
 * Builds .cbx packs for the tests. File pairs a File_Header_V1 with its data, defaulting to a Gen2
 * hub file with zero protocol, channel count, bug fix and build. Write lays out a Global_Header,
 * then each file's header and data back to back, in a temporary file, and returns its path.
 */
using System.Collections.Generic;
using System.IO;
using DalmeTo;

/// <summary>
/// Writes .cbx packs with the program's own Global_Header, File_Header_V1 and Firmware_File.
/// </summary>
public static class Packs
{
    public static Firmware_File File(string name, DESTINATION destination, uint major, uint minor, byte[] data,
                                     uint generation = (uint)GENERATION.GEN2, uint product = (uint)PRODUCT_TYPE.HUB,
                                     uint protocol = 0, uint channelCount = 0, uint bugFix = 0, uint build = 0)
    {
        // The length field comes from the data array itself, so header and data agree unless a
        // test alters the file afterwards.
        File_Header_V1 header = new File_Header_V1(name, (uint)data.Length, 0, generation, product, 0, channelCount,
                                                   (uint)destination, protocol, major, minor, bugFix, build);
        return new Firmware_File(header, data);
    }

    public static string Write(params Firmware_File[] files)
    {
        List<byte> bytes = new Global_Header(1, File_Header_V1.Header_Length).GetBytes();
        foreach (Firmware_File file in files)
        {
            bytes.AddRange(file.Header.GetBytes());
            bytes.AddRange(file.Data);
        }
        // GetTempFileName gives a unique name on each call, and .cbx is appended to it, so each
        // pack gets its own path.
        string path = Path.GetTempFileName() + ".cbx";
        System.IO.File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }
}
