
/*
 * Sets the flash layout: 1 MiB from 0x08000000 to 0x080FFFFF, two 512 KiB banks, 256 erase sectors
 * of 4 KiB, 512 pages of 2 KiB, and at most 0x100 bytes per read or write.
 */
namespace MiriRio
{
    [ClassName("UribSystemDefinition")]
    public class UribSystemDefinition : SystemDefinition
    {
        public UribSystemDefinition() : base()
        {
            FlashSize = 0x00100000;
            FlashFirstAddress = 0x0800_0000;
            FlashLastAddress = FlashFirstAddress + FlashSize - 1;
            FlashBankAmount = 2;
            FlashBankSize = 512 * 1024;
            FlashSectorAmount = 256;        // Min erase size
            FlashSectorSize = FlashSize / FlashSectorAmount;
            FlashPageAmount = 512;
            FlashPageSize = FlashSize / FlashPageAmount;
            MaxAllowedBytesToWriteOrRead = 0x100;
        }
    }
}
