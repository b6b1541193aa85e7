using System;
using System.Linq;
using System.Text;
using System.Threading;
using DalmeTo;
using Stubs;
using Xunit;

/// <summary>
/// All tests in the "Programmer window" collection share one ProgrammerWindow, so they reuse a
/// single Form1.
/// </summary>
[Collection("Programmer window")]
public sealed class HubUpdateTests : IDisposable
{
    private readonly ProgrammerWindow window;
    private readonly HubStandIn hub;

    public HubUpdateTests(ProgrammerWindow window)
    {
        this.window = window;
        hub = HubStandIn.Plug("Calberen Hub DSP");
        // Clicking refresh makes the device list pick up the hub just plugged in, before the test
        // body runs.
        window.Refresh();
    }

    /// <summary>
    /// Each test ends with its hub unplugged, so the next test's constructor plugs in a fresh one.
    /// </summary>
    public void Dispose()
    {
        hub.Unplug();
    }

    /// <summary>
    /// Joins the records with newlines and appends the end-of-file record, so callers pass only
    /// address and data records.
    /// </summary>
    private static byte[] Hex(params string[] records)
    {
        return Encoding.ASCII.GetBytes(string.Join("\n", records) + "\n:00000001FF\n");
    }

    /// <summary>
    /// 96 bytes at 0x08020000: each record carries 16 bytes counting up from its first.
    /// </summary>
    private static readonly byte[] McuHex = Hex(new[] { ":020000040802F0" }.Concat(Enumerable.Range(0, 6).Select(r =>
    {
        // A type 0 data record of 16 bytes whose low address byte is r*16; for example, r = 2
        // gives address 0x0020 and bytes 32 to 47. The leading type 04 record puts them at
        // 0x08020000.
        byte[] record = new byte[] { 16, 0, (byte)(r * 16), 0 }.Concat(Enumerable.Range(r * 16, 16).Select(b => (byte)b)).ToArray();
        // The checksum is the low byte of the two's complement of the byte sum; a record summing
        // to 0x1E0 gets 0x20.
        return ":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-record.Sum(b => b)).ToString("X2");
    })).ToArray());

    [Fact]
    public void TheDeviceListShowsAPluggedHub()
    {
        // The device list shows a hub as its name followed by its serial number in parentheses.
        Assert.Contains("Calberen Hub DSP (" + hub.Info.SerialNumber + ")", window.Devices);
    }

    [Fact]
    public void AHubThatStopsAnsweringTheVersionQueriesFailsTheRun()
    {
        // On the first frame for the RTX task the hub is unplugged, so that query goes unanswered.
        hub.FrameReceived += (task, payload) =>
        {
            if (task == (byte)MinFrameBuilder.taskIDs.TASK_RTX)
            {
                hub.Unplug();
            }
        };

        string log = window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Contains("Device info collection failed", log);
        Assert.Equal("Programming failed ", window.Status);
    }

    [Fact]
    public void AnMcuFileIsWrittenAndTheHubReconnects()
    {
        string log = window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Contains("MCU firmware version 2.1", log);
        Assert.Contains("RTX firmware version 1.73", log);
        Assert.Contains("Resetting device", log);
        Assert.Equal("Device firmware is up to date ", window.Status);
        // The 96 counting bytes must be readable from the active bank starting at 0x08020000 once
        // the run has finished.
        Assert.Equal(Enumerable.Range(0, 96).Select(b => (byte)b), Enumerable.Range(0, 96).Select(b => hub.ActiveBank[0x08020000u + (uint)b]));
    }

    [Fact]
    public void EachReconnectionOfAPackGetsItsOwnTimeout()
    {
        hub.ResetMilliseconds = 6000;

        string log = window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex), Packs.File("again.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Equal(2, log.Split('\n').Count(line => line.Trim() == "Resetting device"));
        Assert.Equal("Device firmware is up to date ", window.Status);
    }

    [Fact]
    public void AHubUnpluggedDuringTheMcuFileFailsTheRun()
    {
        int writes = 0;
        hub.FrameReceived += (task, payload) =>
        {
            // The second write to the inactive bank unplugs the hub partway through the file.
            if (task == (byte)MinFrameBuilder.taskIDs.TASK_FLASH && payload[1] == (byte)MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_WRITE_INACTIVE_BANK && ++writes == 2)
            {
                hub.Unplug();
            }
        };

        window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Equal("Programming failed ", window.Status);
    }

    [Fact]
    public void AnMcuImageCorruptedOnTheWayIsNotFlipped()
    {
        int writes = 0;
        hub.FrameReceived += (task, payload) =>
        {
            if (task == (byte)MinFrameBuilder.taskIDs.TASK_FLASH && payload[1] == (byte)MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_WRITE_INACTIVE_BANK && ++writes == 2)
            {
                // Inverting payload byte 8 of the second inactive-bank write changes the data the
                // hub receives, so its CRC check must fail, no reset follows and the active bank
                // stays empty.
                payload[8] ^= 0xFF;
            }
        };

        string log = window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Contains("MCU flash CRC check failed", log);
        Assert.DoesNotContain("Resetting device", log);
        Assert.Equal("Programming failed ", window.Status);
        Assert.Empty(hub.ActiveBank);
    }

    [Fact]
    public void AFileForAnotherProductIsPassedOver()
    {
        // This is the same MCU file marked for PRODUCT_TYPE.CLIP, so the run reaches the end of
        // the pack without erasing or writing.
        string log = window.Update(Packs.Write(Packs.File("clip.hex", DESTINATION.MCU, 3, 0, McuHex, product: (uint)PRODUCT_TYPE.CLIP)));

        Assert.Contains("No more files in firmware pack", log);
        Assert.DoesNotContain("Erasing MCU flash memory", log);
        Assert.Empty(hub.ActiveBank);
    }

    [Fact]
    public void FlashFilesAreWrittenOnceAndThenFoundUpToDate()
    {
        byte[] first = Enumerable.Range(0, 300).Select(b => (byte)(b * 7)).ToArray();
        byte[] second = Encoding.ASCII.GetBytes("external flash file three");
        string pack = Packs.Write(Packs.File("file0.bin", DESTINATION.FLASH_FILE_0, 1, 0, first),
                                  Packs.File("file3.bin", DESTINATION.FLASH_FILE_3, 1, 0, second));

        string log = window.Update(pack);

        // Each flash file logs its own finish line, two in all.
        Assert.Equal(2, log.Split('\n').Count(line => line.Trim() == "External flash file update finished"));
        Assert.Equal(first, hub.FlashFiles[0].Data);
        Assert.Equal(second, hub.FlashFiles[3].Data);
        Assert.Equal("Device firmware is up to date ", window.Status);

        int writes = 0;
        // The second run counts NOR write-file frames. Files the hub already holds must be
        // reported up to date with zero writes.
        hub.FrameReceived += (task, payload) => writes += task == (byte)MinFrameBuilder.taskIDs.TASK_NOR && payload[1] == (byte)MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_FILE ? 1 : 0;
        log = window.Update(pack);

        Assert.Contains("External flash file 0 is up to date", log);
        Assert.Contains("External flash file 3 is up to date", log);
        Assert.Equal(0, writes);
    }

    [Fact]
    public void AudinateFirmwareWithAnotherVersionIsSentWhole()
    {
        byte[] firmware = Enumerable.Range(0, 1000).Select(b => (byte)(b % 251)).ToArray();

        // Version 4.2 with protocol 2 and two channels is sent whole, so the full 1000 bytes must
        // land in Firmware[0].
        string log = window.Update(Packs.Write(Packs.File("dante.bin", DESTINATION.DANTE, 4, 2, firmware, protocol: 2, channelCount: 2)));

        Assert.Contains("Audinate firmware update finished!", log);
        Assert.Equal(firmware, hub.Dante.Firmware[0]);
        Assert.Equal("Device firmware is up to date ", window.Status);
    }

    [Fact]
    public void AudinateFirmwareOfTheModulesOwnVersionIsUpToDate()
    {
        uint[] version = hub.Dante.AudinateVersion;

        // Taking all four version parts from the module's AudinateVersion makes the file match it,
        // so nothing is sent.
        string log = window.Update(Packs.Write(Packs.File("dante.bin", DESTINATION.DANTE, version[0], version[1], new byte[200], protocol: 2, channelCount: 2, bugFix: version[2], build: version[3])));

        Assert.Contains("Audinate firmware is up to date", log);
        Assert.Empty(hub.Dante.Firmware[0]);
    }

    [Fact]
    public void DanteFirmwareForTheTwoChannelModuleIsPassedOver()
    {
        // A one-channel file is passed over before any Audinate step is logged.
        string log = window.Update(Packs.Write(Packs.File("dante.bin", DESTINATION.DANTE, 4, 2, new byte[200], protocol: 2, channelCount: 1)));

        Assert.DoesNotContain("Audinate", log);
        Assert.Contains("No more files in firmware pack", log);
        Assert.Empty(hub.Dante.Firmware[0]);
    }

    [Fact]
    public void DanteFileOfAnotherProtocolIsPassedOverAndThePackGoesOn()
    {
        byte[] flash = Encoding.ASCII.GetBytes("after the dante file");

        // Protocol 1 instead of 2 makes the Dante file be skipped, yet the flash file after it is
        // still written.
        string log = window.Update(Packs.Write(Packs.File("dante.bin", DESTINATION.DANTE, 4, 2, new byte[200], protocol: 1, channelCount: 2),
                                               Packs.File("file1.bin", DESTINATION.FLASH_FILE_1, 1, 0, flash)));

        Assert.DoesNotContain("Audinate", log);
        Assert.Equal(flash, hub.FlashFiles[1].Data);
        Assert.Equal("Device firmware is up to date ", window.Status);
    }

    [Fact]
    public void APlainHubHasNoDanteModuleToUpdate()
    {
        // Swaps in a hub named without DSP; a Gen1 Dante file then leads to no Audinate step, and
        // the run still ends up to date.
        hub.Unplug();
        HubStandIn plain = HubStandIn.Plug("Calberen Hub");
        try
        {
            window.Refresh();

            string log = window.Update(Packs.Write(Packs.File("dante.bin", DESTINATION.DANTE, 4, 2, new byte[200], generation: (uint)GENERATION.GEN1, protocol: 2, channelCount: 2)));

            Assert.Contains("Device info collection finished", log);
            Assert.DoesNotContain("Audinate", log);
            Assert.Equal("Device firmware is up to date ", window.Status);
        }
        finally
        {
            // The plain hub is unplugged here even if an assertion fails, since Dispose unplugs
            // only the first hub.
            plain.Unplug();
        }
    }

    [Fact]
    public void UpdateWithNoFileChosenSaysSo()
    {
        // An empty path stops the run at the file check, and nothing is written.
        window.Update("");

        Assert.Equal("Firmware file not found", window.Status);
        Assert.Empty(hub.ActiveBank);
    }

    [Fact]
    public void WithNoHubPluggedInUpdateSaysSo()
    {
        // Unplugging and refreshing empties the device list, so the update stops with the
        // no-devices status.
        hub.Unplug();
        window.Refresh();

        window.Update(Packs.Write(Packs.File("hub.hex", DESTINATION.MCU, 3, 0, McuHex)));

        Assert.Equal("No Calberen devices detected", window.Status);
    }
}
