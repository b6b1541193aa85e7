using System;
using System.Collections.Generic;
using System.Linq;
using DalmeTo;
using Stubs;
using Xunit;

/// <summary>
/// Tests in this collection run one after another and receive the same ProgrammerWindow, so each
/// test plugs in its own hub and unplugs it in Dispose.
/// </summary>
[Collection("Programmer window")]
public sealed class RtxUpdateTests : IDisposable
{
    private static readonly byte[] NewerLinkDate = { 0x25, 0x01, 0x20, 0x09, 0x15 };
    private readonly ProgrammerWindow window;
    private readonly HubStandIn hub;
    /// <summary>
    /// The values are b*3 wrapped to a byte (100 gives 44), 300 in all; second has 201 bytes, an
    /// odd length that needs 3 padding bytes in the file.
    /// </summary>
    private readonly byte[] first = Enumerable.Range(0, 300).Select(b => (byte)(b * 3)).ToArray();
    private readonly byte[] second = Enumerable.Range(0, 201).Select(b => (byte)(255 - b)).ToArray();

    public RtxUpdateTests(ProgrammerWindow window)
    {
        this.window = window;
        hub = HubStandIn.Plug("Calberen Hub DSP");
        // The refresh comes after plugging, so it runs with the hub already present.
        window.Refresh();
    }

    public void Dispose()
    {
        hub.Unplug();
    }

    /// <summary>
    /// A version 5 FWU file for a main image: the low area names the module's main range, the high
    /// area holds the blocks, each followed by its CRC word, and a trailer ends the file.
    /// </summary>
    private byte[] MainImage(uint chipId, uint highStart, params KeyValuePair<uint, byte[]>[] blocks)
    {
        RtxModuleStandIn.Image main = hub.Rtx.Main;
        byte[] header = new byte[64];
        System.Text.Encoding.ASCII.GetBytes("FWU").CopyTo(header, 0);
        header[3] = 5;
        BitConverter.GetBytes(main.RangeStart).CopyTo(header, 8);
        BitConverter.GetBytes(main.RangeSize).CopyTo(header, 12);
        BitConverter.GetBytes(highStart).CopyTo(header, 36);
        // The high area runs from highStart up to 0x30000; for a start of 0x18000 its size is also
        // 0x18000.
        BitConverter.GetBytes(0x30000 - highStart).CopyTo(header, 40);
        BitConverter.GetBytes(chipId).CopyTo(header, 44);
        NewerLinkDate.CopyTo(header, 48);
        BitConverter.GetBytes(blocks.Length).CopyTo(header, 56);
        // The header CRC covers bytes 0 to 59, and its two bytes go at offset 60, which leaves
        // bytes 62 and 63 zero.
        BitConverter.GetBytes(Util.CRC16CCITT(header, 0xFFFF, 60)).CopyTo(header, 60);

        List<byte> file = new List<byte>(header);
        foreach (KeyValuePair<uint, byte[]> block in blocks)
        {
            byte[] blockHeader = BitConverter.GetBytes(block.Key).Concat(BitConverter.GetBytes(block.Value.Length)).ToArray();
            // The CRC runs over the 8-byte address and length header first, then continues from
            // that value over the block data.
            ushort crc = Util.CRC16CCITT(block.Value, Util.CRC16CCITT(blockHeader, 0xFFFF, 8), (uint)block.Value.Length);
            file.AddRange(blockHeader);
            file.AddRange(block.Value);
            // Pads the data to a 4-byte boundary: 300 bytes need no padding, while 201 bytes need
            // 3.
            file.AddRange(new byte[(4 - block.Value.Length % 4) % 4]);
            file.AddRange(BitConverter.GetBytes(crc));
            // The 2-byte CRC plus two zero bytes fill one 4-byte word.
            file.AddRange(new byte[2]);
        }
        // fwu_open wants at least 8 bytes after each block's data, the last block's too.
        file.AddRange(new byte[4]);
        return file.ToArray();
    }

    private string Update(byte[] fwu)
    {
        return window.Update(Packs.Write(Packs.File("rtx.fwu", DESTINATION.RTX, 1, 0, fwu)));
    }

    [Fact]
    public void ANewerMainImageIsWrittenAndThenFoundUpToDate()
    {
        byte[] fwu = MainImage(hub.Rtx.Main.ChipId, 0x18000, new KeyValuePair<uint, byte[]>(0x18000, first), new KeyValuePair<uint, byte[]>(0x19000, second));

        string log = Update(fwu);

        Assert.Contains("RTX firmware update finished!", log);
        Assert.Equal(first, hub.Rtx.Memory.Skip(0x18000).Take(first.Length));
        Assert.Equal(second, hub.Rtx.Memory.Skip(0x19000).Take(second.Length));
        Assert.Equal(NewerLinkDate, hub.Rtx.Main.LinkDate);

        // Sending the same file again meets the link date the first run just wrote, so nothing is
        // written.
        log = Update(fwu);

        Assert.Contains("RTX firmware is up to date", log);
        Assert.Equal("Device firmware is up to date ", window.Status);
    }

    [Fact]
    public void AnImageThatFailsItsVerifyIsReportedFailed()
    {
        hub.FrameReceived += (task, payload) =>
        {
            if (task == (byte)MinFrameBuilder.taskIDs.TASK_RTX && payload[1] == (byte)MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SEND_FWU_PACKET && payload[3] == 0x08) // API_FWU_GET_BLOCK_RES
            {
                // Flips every bit of byte 18 in each matching block response, so the response no
                // longer agrees with the written image and the verify fails.
                payload[18] ^= 0xFF;
            }
        };

        string log = Update(MainImage(hub.Rtx.Main.ChipId, 0x18000, new KeyValuePair<uint, byte[]>(0x18000, first)));

        Assert.DoesNotContain("RTX firmware update finished!", log);
        Assert.Equal("Programming failed ", window.Status);
    }

    [Fact]
    public void AMainImageForAnotherChipDoesNotMatch()
    {
        string log = Update(MainImage(hub.Rtx.Main.ChipId + 1, 0x18000, new KeyValuePair<uint, byte[]>(0x18000, first)));

        Assert.Contains("RTX firmware file does not match the selected device", log);
        Assert.Equal("Programming failed ", window.Status);
    }

    [Fact]
    public void BlocksInsideTheRunningMainRangeDoNotMatch()
    {
        // The address is offset from the main range start by the aux range size, and the test
        // expects blocks placed there to be refused.
        uint insideMain = hub.Rtx.Main.RangeStart + hub.Rtx.Aux.RangeSize;

        string log = Update(MainImage(hub.Rtx.Main.ChipId, insideMain, new KeyValuePair<uint, byte[]>(insideMain, first)));

        Assert.Contains("RTX firmware file does not match the selected device", log);
        // Every byte there still reads 0xFF, which shows that nothing was written.
        Assert.All(hub.Rtx.Memory.Skip((int)insideMain).Take(first.Length), b => Assert.Equal(0xFF, b));
    }
}
