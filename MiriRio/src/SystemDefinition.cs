/*
 * Describes a flash memory layout through sizes and counts, builds bank, sector and page address
 * tables from them, and maps addresses and chunk lists onto those indexes. Subclasses set the
 * properties; each table is built on first read and then cached, so the size, count and
 * first-address values must be set before any table is read, as later changes never reach a cached
 * table. It also finalizes and checks executable images by merging chunks, checking their bounds
 * against ExecutableProperties and keeping a 32-bit checksum in the last four bytes of the
 * executable bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriRio
{
	[ClassName("SystemDefinition")]
	public abstract class SystemDefinition
	{
		private long[] _flashBankFirstAddresses;
		private long[] _flashBankLastAddresses;
		private long[] _flashSectorFirstAddresses;
		private long[] _flashSectorLastAddresses;
		private long[] _flashPageFirstAddresses;
		private long[] _flashPageLastAddresses;

		public long FlashSize { get; set; }
		public long FlashFirstAddress { get; set; }
		public long FlashLastAddress { get; set; }
		public long FlashBankAmount { get; set; }
		public long FlashBankSize { get; set; }
		public long FlashSectorAmount { get; set; }
		public long FlashSectorSize { get; set; }
		public long FlashPageAmount { get; set; }
		public long FlashPageSize { get; set; }
		public int MaxAllowedBytesToWriteOrRead { get; set; }

		public long[] FlashBankFirstAddresses
		{
			get
			{
				// Built once on first read from the current property values. With the Urib2 values
				// (first address 0x200000, bank size 0x100000, two banks) this gives 0x200000 and
				// 0x300000.
				if (_flashBankFirstAddresses == null)
				{
					_flashBankFirstAddresses = new long[FlashBankAmount];
					for (long i = 0; i < FlashBankAmount; i++)
					{
						_flashBankFirstAddresses[i] = FlashFirstAddress + i * FlashBankSize;
					}
				}
				return _flashBankFirstAddresses;
			}
		}
		public long[] FlashBankLastAddresses
		{
			get
			{
				if (_flashBankLastAddresses == null)
				{
					_flashBankLastAddresses = new long[FlashBankAmount];
					for (long i = 0; i < FlashBankAmount; i++)
					{
						// Last addresses are inclusive: the same Urib2 values give 0x2FFFFF and
						// 0x3FFFFF.
						_flashBankLastAddresses[i] = FlashFirstAddress + i * FlashBankSize + FlashBankSize - 1;
					}
				}
				return _flashBankLastAddresses;
			}
		}
		public long[] FlashSectorFirstAddresses
		{
			get
			{
				if (_flashSectorFirstAddresses == null)
				{
					_flashSectorFirstAddresses = new long[FlashSectorAmount];
					for (long i = 0; i < FlashSectorAmount; i++)
					{
						_flashSectorFirstAddresses[i] = FlashFirstAddress + i * FlashSectorSize;
					}
				}
				return _flashSectorFirstAddresses;
			}
		}
		public long[] FlashSectorLastAddresses
		{
			get
			{
				if (_flashSectorLastAddresses == null)
				{
					_flashSectorLastAddresses = new long[FlashSectorAmount];
					for (long i = 0; i < FlashSectorAmount; i++)
					{
						// Example: sector 1 of 0x1000 bytes from 0x200000 ends at 0x200000 +
						// 0x1000 + 0x1000 - 1 = 0x201FFF.
						_flashSectorLastAddresses[i] = FlashFirstAddress + (i * FlashSectorSize) + FlashSectorSize - 1;
					}
				}
				return _flashSectorLastAddresses;
			}
		}
		public long[] FlashPageFirstAddresses
		{
			get
			{
				if (_flashPageFirstAddresses == null)
				{
					_flashPageFirstAddresses = new long[FlashPageAmount];
					for (long i = 0; i < FlashPageAmount; i++)
					{
						_flashPageFirstAddresses[i] = FlashFirstAddress + (i * FlashPageSize);
					}
				}
				return _flashPageFirstAddresses;
			}
		}
		public long[] FlashPageLastAddresses
		{
			get
			{
				if (_flashPageLastAddresses == null)
				{
					_flashPageLastAddresses = new long[FlashPageAmount];
					for (long i = 0; i < FlashPageAmount; i++)
					{
						// Example: page 3 of 0x800 bytes from 0x200000 spans 0x201800 to 0x201FFF.
						_flashPageLastAddresses[i] = FlashFirstAddress + (i * FlashPageSize) + FlashPageSize - 1;
					}
				}
				return _flashPageLastAddresses;
			}
		}

		public MemorySectorList GetMemorySectorList()
		{
			// A single list entry covering all pages from FlashFirstAddress; the remaining
			// arguments are passed through to BuildSectorRange unchanged.
			return new MemorySectorList
			{
				MemorySector.BuildSectorRange(
					MemoryType.Flash,
					FlashFirstAddress,
					FlashPageSize,
					FlashPageAmount,
					4,
					MaxAllowedBytesToWriteOrRead)
			};
		}

		public MemorySectorList GetMemoryBankList()
		{
			var sectors = new MemorySectorList();
			// Each FlashBanks value is used as an index into the bank tables, so every value must
			// be below FlashBankAmount or the array read throws. Optional keeps the bank so
			// GetBanks can cast it back.
			foreach (FlashBanks bank in Enum.GetValues(typeof(FlashBanks)).Cast<FlashBanks>())
			{
				sectors.Add(new MemorySector(MemoryType.Flash, FlashBankFirstAddresses[(int)bank], FlashBankSize, 4, MaxAllowedBytesToWriteOrRead) { Optional = bank });
			}
			return sectors;
		}

		public List<FlashBanks> GetBanks(MemoryChunkList memoryChunkList, bool ifStartOfBank = false)
		{
			// Keeps banks whose range intersects any range of the chunk list; with ifStartOfBank
			// set, a bank also needs its first address to equal the lowest address of the whole
			// list.
			return GetMemoryBankList().Sectors.Where(sector => sector.Intersects(memoryChunkList.Ranges) && (!ifStartOfBank || sector.Address == memoryChunkList.Bounds.Address)).Select(s => (FlashBanks)s.Optional).ToList();
		}

		public int GetBank(long address)
		{
			// Linear scan with both ends inclusive; an address outside every bank gives -1, e.g.
			// 0x1FFFFF with the Urib2 layout, while 0x300000 gives 1.
			for (int i = 0; i < FlashBankAmount; i++)
			{
				if ((address >= FlashBankFirstAddresses[i]) && (address <= FlashBankLastAddresses[i]))
				{
					return i;
				}
			}
			return -1;
		}

		public int GetSector(long address)
		{
			// Same scan over sectors: 0x201800 falls in sector 1 (0x201000 to 0x201FFF).
			for (int i = 0; i < FlashSectorAmount; i++)
			{
				if ((address >= FlashSectorFirstAddresses[i]) && (address <= FlashSectorLastAddresses[i]))
				{
					return i;
				}
			}
			return -1;
		}

		public int GetPage(long address)
		{
			// Same scan over pages: 0x201800 gives page 3.
			for (int i = 0; i < FlashPageAmount; i++)
			{
				if ((address >= FlashPageFirstAddresses[i]) && (address <= FlashPageLastAddresses[i]))
				{
					return i;
				}
			}
			return -1;
		}

		public List<int> GetPages(MemoryChunkList memoryChunkList)
		{
			var pages = new List<int>();
			foreach (MemoryChunk chunk in memoryChunkList.Chunks)
			{
				int pageStart = GetPage(chunk.Address);
				// End is taken as one past the last byte, so a non-empty chunk ends on End - 1; a
				// zero-size chunk uses its own address. Only the first and last pages of a chunk
				// are added, so a chunk spanning pages 2 to 5 adds 2 and 5.
				int pageEnd = GetPage((chunk.Size > 0 ? chunk.End - 1 : chunk.Address));
				if ((pageStart != -1) && (!pages.Contains(pageStart)))
				{
					pages.Add(pageStart);
				}
				if ((pageEnd != -1) && (!pages.Contains(pageEnd)))
				{
					pages.Add(pageEnd);
				}
			}
			// Contains keeps each page once, and the result is in ascending order.
			pages.Sort();
			return pages;
		}

		public void ExtendWithChecksum(ref MemoryChunkList data)
		{
			// Rejected before merging, since the checks below read the list's bounds.
			if (data.Chunks.Count() == 0)
			{
				throw new ExecutableException("Can not extend empty executable set");
			}

			data.MergeAdjacentChunks();

			//make sure the bounds of the chunk list match executable
			ExecutableProperties properties = new ExecutableProperties(data);

			//make sure the bounds are square and will fit into the device
			MemoryRange dataBounds = data.Bounds;
			// The start must match exactly; the end may fall short of the executable bounds,
			// because padding fills the gap, but may not pass them.
			if (dataBounds.Address != properties.Start)
			{
				throw new ExecutableException("Invalid start address specified in executable");
			}
			if (dataBounds.End > properties.ExecutableBounds.End)
			{
				throw new ExecutableException("Invalid size specified in executable");
			}

			//pad missing data with FF's
			data.PadToRange(properties.ExecutableBounds);

			//calculate and write the checksum on the bounds range
			uint checksum = ChecksumMethods.GetFlashChecksum32(data.GetSingleChunk.Data.ToList(), properties.Size - 4);
			// The checksum covers the first Size - 4 bytes and is stored little-endian in the
			// final four bytes of the executable bounds, overwriting them; for a Size of 0x1000 it
			// covers 0xFFC bytes.
			data.Write(checksum, properties.ExecutableBounds.End - 4, 4, Endian.LittleEndian);
		}

		/// <summary>
		/// Same steps as ExtendWithChecksum, but the properties read from the data are also handed
		/// back.
		/// </summary>
		public void ConvertToBin(ref MemoryChunkList data, out ExecutableProperties properties)
		{
			if (data.Chunks.Count() == 0)
			{
				throw new ExecutableException("Can not convert empty executable set to executable");
			}

			data.MergeAdjacentChunks();

			//make sure the bounds of the chunk list match executable
			properties = new ExecutableProperties(data);

			//make sure the bounds are square and will fit into the device
			MemoryRange dataBounds = data.Bounds;
			if (dataBounds.Address != properties.Start)
			{
				throw new ExecutableException("Invalid start address specified in executable");
			}
			if (dataBounds.End > properties.ExecutableBounds.End)
			{
				throw new ExecutableException("Invalid size specified in executable");
			}

			//pad missing data with FF's
			data.PadToRange(properties.ExecutableBounds);

			//calculate and write the checksum on the bounds range
			uint checksum = ChecksumMethods.GetFlashChecksum32(data.GetSingleChunk.Data.ToList(), properties.Size - 4);
			data.Write(checksum, properties.ExecutableBounds.End - 4, 4, Endian.LittleEndian);
		}

		public void ValidateBinFile(MemoryChunkList executable, long expectedProductId = 0)
		{
			try
			{
				//make a copy so we don't modify the input and make sure the bounds match
				executable = new MemoryChunkList(executable);
				executable.MergeAdjacentChunks();

				ExecutableProperties properties = new ExecutableProperties(executable);
				MemoryRange dataBounds = executable.Bounds;
				MemorySector execMemorySector = properties.ExecutableBounds;
				//make sure the bounds match the ExecutableBounds, check if either the address or size match
				if (dataBounds.Address != execMemorySector.Address && dataBounds.Size != execMemorySector.Size)
				{
					throw new BinFileException(string.Format("Invalid bin file bounds (actual: {0} defined: {1})", dataBounds, properties.ExecutableBounds));
				}

				// An expectedProductId of zero or less skips this check.
				if (expectedProductId > 0 && properties.ProductId != expectedProductId)
				{
					throw new BinFileException(string.Format("Invalid bin file product ID (actual: 0x{0:X2} expected: 0x{1:X2})", properties.ProductId, expectedProductId));
				}

				//make sure the checksum matches
				uint loadChecksum = ChecksumMethods.GetFlashChecksum32(executable.GetSingleChunk.Data.ToList(), properties.Size - 4);
				// Reads the stored value little-endian from the last four bytes and compares it
				// with a fresh sum over the first Size - 4 bytes.
				if (loadChecksum != executable.Read(properties.ExecutableBounds.End - 4, 4, Endian.LittleEndian))
				{
					throw new BinFileException("Invalid bin file checksum");
				}
			}
			catch (BinFileException e)
			{
				// Only BinFileException is logged before being rethrown; other exceptions pass
				// through without logging.
				LogHandler.Log(e.Message);
				throw;
			}
		}

		public void ConvertToBin(ref MemoryChunkList data)
		{
			ExecutableProperties properties;
			// For callers that don't need the properties.
			ConvertToBin(ref data, out properties);
		}

		public override string ToString()
		{
			// One CRLF-separated line per layout value.
			return string.Format("Flash info:\r\nSize: {0}\r\nFirst address: {1}\r\nLast address: {2}\r\nBanks: {3}\r\nBank size: {4}\r\nSectors: {5}\r\nSector size: {6}\r\nPages: {7}\r\nPage size: {8}",
				FlashSize,
				FlashFirstAddress,
				FlashLastAddress,
				FlashBankAmount,
				FlashBankSize,
				FlashSectorAmount,
				FlashSectorSize,
				FlashPageAmount,
				FlashPageSize);
		}
	}
}
