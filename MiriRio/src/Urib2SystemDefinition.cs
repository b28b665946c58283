/*
 * Sets the Urib2 flash layout: 2 MB from 0x200000 in two 1 MB banks, 512 sectors of 4 kB and 1024
 * pages of 2 kB.
 */
namespace MiriRio
{
	[ClassName("Urib2SystemDefinition")]
	public class Urib2SystemDefinition : SystemDefinition
	{
		public Urib2SystemDefinition()
		{
			FlashSize = 0x20_0000; //2MB
			FlashFirstAddress = 0x20_0000; //2MB
			FlashLastAddress = 0x3F_FFFF; //4MB-1
			FlashBankAmount = 2;
			FlashBankSize = 0x10_0000; //1MB
			FlashSectorAmount = 512;
			FlashSectorSize = 0x1000; //4kB
			FlashPageAmount = 1024;
			FlashPageSize = 0x0800; //2kB
			MaxAllowedBytesToWriteOrRead = 0x100; //256B
		}
	}
}
