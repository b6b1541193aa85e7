/*
 * Checks the CRC helpers against the standard check string, and checks that the link date and
 * timestamp conversions round-trip and keep their order.
 */
using System.Text;
using DalmeTo;
using Xunit;

public class UtilTests
{
    private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

    [Fact]
    public void CrcsGiveTheirPublishedCheckValues()
    {
        Assert.Equal(0x29B1, Util.CRC16CCITT(Check, 0xFFFF, 9));
        // The result is XORed with 0xFFFFFFFF before the comparison, so Crc32x returns its
        // register without the final inversion.
        Assert.Equal(0xCBF43926u, Util.Crc32x(Check, 0xFFFFFFFF, 9) ^ 0xFFFFFFFF);
    }

    [Fact]
    public void LinkDateAndTimestampAreInversesThatKeepTheOrder()
    {
        byte[] earlier = { 0x24, 0x12, 0x31, 0x23, 0x59 };
        byte[] later = { 0x25, 0x01, 0x01, 0x00, 0x00 };
        byte[] back = new byte[5];

        // Converting the later link date to a timestamp and back must give back the same five
        // bytes.
        Util.timestamp2linkdate(Util.linkdate2timestamp(later), back);

        Assert.Equal(later, back);
        Assert.True(Util.linkdate2timestamp(later) > Util.linkdate2timestamp(earlier));
        Assert.Equal(0u, Util.linkdate2timestamp(new byte[5]));
    }
}
