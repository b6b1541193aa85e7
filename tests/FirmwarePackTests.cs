/*
 * Tests Firmware_Pack against packs written by Packs: a pack with two files reads back its file
 * count, data, destination and minor version, and a pack cut short by one byte is refused with
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalmeTo;
using Xunit;

public class FirmwarePackTests
{
    [Fact]
    public void ReadsThePackItsHeadersWrite()
    {
        string path = Packs.Write(Packs.File("mcu.hex", DESTINATION.MCU, 1, 2, new byte[] { 9, 8, 7 }),
                                  Packs.File("flash.bin", DESTINATION.FLASH_FILE_3, 0, 0, new byte[] { 1 }));

        // The text callback gets an empty lambda, so nothing passed to it is kept.
        Firmware_Pack pack = new Firmware_Pack(path, text => { });

        Assert.Equal(2, pack.Files.Count);
        Assert.Equal(new byte[] { 9, 8, 7 }, pack.Files[0].Data);
        Assert.Equal((uint)DESTINATION.FLASH_FILE_3, pack.Files[1].Header.Destination);
        Assert.Equal(2u, pack.Files[0].Header.Minor_Version);
    }

    [Fact]
    public void ATruncatedPackIsRefused()
    {
        string path = Packs.Write(Packs.File("mcu.hex", DESTINATION.MCU, 1, 2, new byte[] { 9, 8, 7 }));
        byte[] bytes = File.ReadAllBytes(path);
        // Dropping the last byte leaves the single file's data one byte shorter than the pack its
        // header describes.
        File.WriteAllBytes(path, new List<byte>(bytes).GetRange(0, bytes.Length - 1).ToArray());

        Assert.Throws<ArgumentException>(() => new Firmware_Pack(path, text => { }));
    }
}
