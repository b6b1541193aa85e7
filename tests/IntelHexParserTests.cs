/*
 * Tests IntelHexParser on inline hex text: records across an extended linear address change give
 * two sections, and a record with a wrong checksum throws IOException.
 */
using System.IO;
using System.Text;
using DalmeTo;
using Xunit;

public class IntelHexParserTests
{
    [Fact]
    public void SplitsSectionsAtAGapAndAcrossAnExtendedLinearAddress()
    {
        // Under base 0x0800, four bytes at offset 0 and two at offset 4 join into one six-byte
        // section at 0x08000000. The switch to base 0x0801 starts a second section at 0x08010000
        // holding two bytes.
        string hex = ":020000040800F2\n" +
                     ":0400000001020304F2\n" +
                     ":020004000506EF\n" +
                     ":020000040801F1\n" +
                     ":020000000708EF\n" +
                     ":00000001FF\n";

        IntelHexParser parser = new IntelHexParser(Encoding.ASCII.GetBytes(hex));

        Assert.Equal(2, parser.BinarySectionList.Count);
        Assert.Equal(0x08000000u, parser.BinarySectionList[0].section_start_address);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, parser.BinarySectionList[0].data);
        Assert.Equal(0x08010000u, parser.BinarySectionList[1].section_start_address);
        Assert.Equal(2u, parser.BinarySectionList[1].section_size);
    }

    [Fact]
    public void ARecordWithABadChecksumThrows()
    {
        // Checksum F3 is one more than the F2 this same record carries in the first test.
        Assert.Throws<IOException>(() => new IntelHexParser(Encoding.ASCII.GetBytes(":0400000001020304F3\n")));
    }
}
