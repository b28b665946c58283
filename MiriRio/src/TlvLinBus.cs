/*
 * Gives LIN buses 1 to 7 codes 0x20 apart, with Any taking the eighth step at 0xE0.
 */
namespace MiriRio
{
    // TLV LIN bus constants
    public enum TlvLinBus
    {
        Lin1        = 0x00,
        Lin2        = 0x20,
        Lin3        = 0x40,
        Lin4        = 0x60,
        Lin5        = 0x80,
        Lin6        = 0xA0,
        Lin7        = 0xC0,
        Any         = 0xE0
    }
}
