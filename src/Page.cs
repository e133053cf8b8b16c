/*
 * Defines a fixed 65536-byte page whose first 28 bytes hold its number, the next and previous page
 * numbers and its size; the rest is a contents area that subclasses lay out. Typed fields are read
 * and written in place in the wrapped array through bounds-checked pointer accessors, at offsets
 * taken from marshaling layout classes. AllocationMapPage turns the contents into two counters and
 * a bitmap in which a set bit marks a reserved page that is free. Pages are reserved and released
 * eight at a time, allocated by clearing a bit and freed by setting it.
 */
namespace Agilent.B1500.Library {

	public class Page {

		#region PageLayout
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public abstract class PageLayout {
			/// <summary>
			/// 8 + 8 + 8 + 4 header bytes plus 65508 content bytes make 65536.
			/// </summary>
			public const int Size = 65536;
			public const int ContentsSize = 65508;

			public long PageNumber;			// page number
			public long NextPageNumber;		// next page number
			public long PreviousPageNumber;		// previous page number
			public int PageSize;			// page size(normally 64k)

			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = ContentsSize)]
			public byte[] Contents;
		
			/// <summary>
			/// With Pack = 1 these resolve to 0, 8, 16, 24 and 28.
			/// </summary>
			public static int PageNumberOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(PageLayout), "PageNumber"); } }
			public static int NextPageNumberOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(PageLayout), "NextPageNumber"); } }
			public static int PreviousPageNumberOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(PageLayout), "PreviousPageNumber"); } }
			public static int PageSizeOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(PageLayout), "PageSize"); } }
			public static int ContentsOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(PageLayout), "Contents"); } }
		}
		#endregion
		protected byte[] data = null;

		public Page() : this(-1L) {
		}

		/// <summary>
		/// The page gets a zeroed buffer, both links set to -1 and the full size. The parameterless
		/// form also uses -1 as its number.
		/// </summary>
		public Page(long pageNumber) : this(new byte[Size]) {
			this.PageNumber = pageNumber;
			this.NextPageNumber = this.PreviousPageNumber = -1L;
			this.PageSize = Size;
		}

		/// <summary>
		/// Wraps the given array without copying, so writes through the page and through the array
		/// are seen by both.
		/// </summary>
		public Page(byte[] data) {
			if (data == null) throw new System.ArgumentNullException();
			if (data.Length != Size) throw new System.ArgumentException();
			this.data = data;
		}

		public byte[] Data {
			get { return this.data; }
		}

		public static int Size {
			get { return PageLayout.Size; }
		}

		public long PageNumber {
			get { return this.GetLongValue(PageLayout.PageNumberOffset); }
			set { this.SetValue(PageLayout.PageNumberOffset, value); }
		}

		public long NextPageNumber {
			get { return this.GetLongValue(PageLayout.NextPageNumberOffset); }
			set { this.SetValue(PageLayout.NextPageNumberOffset, value); }
		}

		public long PreviousPageNumber {
			get { return this.GetLongValue(PageLayout.PreviousPageNumberOffset); }
			set { this.SetValue(PageLayout.PreviousPageNumberOffset, value); }
		}

		public int PageSize {
			get { return this.GetIntValue(PageLayout.PageSizeOffset); }
			set { this.SetValue(PageLayout.PageSizeOffset, value); }
		}

		/// <summary>
		/// Reads in the machine's byte order at any offset from 0 to Length - 4. SetValue and the
		/// long variant check the same way.
		/// </summary>
		protected unsafe int GetIntValue(int index) {
			int val = 0;

			byte[] buffer = this.data;
			if (0 <= index && index + 4 <= buffer.Length) {
				fixed (byte* p = buffer) {
					val = ((int*) (p + index))[0];
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
			return val;
		}

		protected unsafe long GetLongValue(int index) {
			long val = 0;

			byte[] buffer = this.data;
			if (0 <= index && index + 8 <= buffer.Length) {
				fixed (byte* p = buffer) {
					val = ((long*) (p + index))[0];
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
			return val;
		}

		protected unsafe void SetValue(int index, int val) {
			byte[] buffer = this.data;
			if (0 <= index && index + 4 <= buffer.Length) {
				fixed (byte* p = buffer) {
					((int*) (p + index))[0] = val;
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}

		protected unsafe void SetValue(int index, long val) {
			byte[] buffer = this.data;
			if (0 <= index && index + 8 <= buffer.Length) {
				fixed (byte* p = buffer) {
					((long*) (p + index))[0] = val;
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}
	}

	public class AllocationMapPage : Page {
		#region AllocationMapPageLayout
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
		public abstract class AllocationMapPageLayout : PageLayout {
			/// <summary>
			/// 65508 - 8 = 65500 bitmap bytes, so MaxPages is 65500 * 8 = 524000.
			/// </summary>
			public const int PageBitMaskCount = (Page.PageLayout.ContentsSize - 8);	// PageLayout.PageContentSize - TotalPages - FreePages;

			public int TotalPages;	// WORD
			public int FreePages;	// WORD

			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = PageBitMaskCount)]
			public byte[] PageBitMask;

			/// <summary>
			/// Rebased onto the page array: TotalPages at 28, FreePages at 32, bitmap at 36.
			/// </summary>
			public static int TotalPagesOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(AllocationMapPageLayout), "TotalPages") - ContentsSize; } }
			public static int FreePagesOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(AllocationMapPageLayout), "FreePages") - ContentsSize; } }
			public static int PageBitMaskOffset { get { return (int) System.Runtime.InteropServices.Marshal.OffsetOf(typeof(AllocationMapPageLayout), "PageBitMask") - ContentsSize; } }
		}
		#endregion

		public AllocationMapPage() : base() {
			this.TotalPages = 0;
			this.FreePages = 0;
		}

		public AllocationMapPage(long pageNumber) : base(pageNumber) {
			this.TotalPages = 0;
			this.FreePages = 0;
		}

		public AllocationMapPage(byte[] data) : base(data) {
		}

		public int TotalPages {
			get { return this.GetIntValue(AllocationMapPageLayout.TotalPagesOffset); }
			set { this.SetValue(AllocationMapPageLayout.TotalPagesOffset, value); }
		}

		public int FreePages {
			get { return this.GetIntValue(AllocationMapPageLayout.FreePagesOffset); }
			set { this.SetValue(AllocationMapPageLayout.FreePagesOffset, value); }
		}

		public int MaxPages {
			get { return this.PageBitMaskCount * 8; }
		}

		public int PageBitMaskCount {
			get { return AllocationMapPageLayout.PageBitMaskCount; }
		}

		public byte GetPageBitMask(int offset) {
			byte mask = 0;

			if (0 <= offset && offset < this.PageBitMaskCount) {
				mask = this.data[AllocationMapPageLayout.PageBitMaskOffset + offset];
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
			return mask;
		}

		public void SetPageBitMask(int offset, byte val) {
			if (0 <= offset && offset < this.PageBitMaskCount) {
				this.data[AllocationMapPageLayout.PageBitMaskOffset + offset] = val;
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// count must be a positive multiple of 8 that fits under MaxPages. TotalPages changes only
		/// in multiples of 8 here and in ReleasePage, so TotalPages / 8 is the first unused byte.
		/// With 16 pages, reserving 24 sets bytes 2..4 to 0xFF and adds 24 to both counters.
		/// </summary>
		public void ReservePage(int count) {
			if (0 < count && count <= (this.MaxPages - this.TotalPages)) {
				if ((count % 8) == 0) {
					int index = this.TotalPages / 8;
					for (int i = 0; i < (count / 8); i++) {
						this.SetPageBitMask(index + i, 0xFF);
					}
					this.TotalPages += count;
					this.FreePages += count;
				} else {
					throw new System.ArgumentException();
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Zeroes whole bytes from the end. FreePages drops only by the set bits found, because
		/// clear bits were already allocated. With 40 pages, releasing 16 clears bytes 4 and then
		/// 3.
		/// </summary>
		public void ReleasePage(int count) {
			if (0 < count && count <= this.TotalPages) {
				if ((count % 8) == 0) {
					int freed = 0;
					int total = this.TotalPages / 8;
					for (int i = 0; i < (count / 8); i++) {
						int index = total - i - 1;
						byte mask = this.GetPageBitMask(index);
						this.SetPageBitMask(index, 0);

						if (mask != 0) {
							for (int j = 0; j < 8; j++) {
								byte check = (byte) (0x01 << j);
								if ((mask & check) != 0) {
									freed += 1;
								}
							}
						}
					}
					this.TotalPages -= count;
					this.FreePages -= freed;
				} else {
					throw new System.ArgumentException();
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Takes the lowest free page, scanning bytes in order and bits from least significant:
		/// mask 0x04 in byte 1 gives 1 * 8 + 2 = 10.
		/// </summary>
		public int AllocatePage() {
			int bit = -1;

			if (this.FreePages > 0) {
				int total = this.TotalPages / 8;
				for (int i = 0; i < total && bit < 0; i++) {
					byte mask = this.GetPageBitMask(i);
					if (mask != 0) {
						for (int j = 0; j < 8 && bit < 0; j++) {
							byte check = (byte) (0x01 << j);
							if ((mask & check) != 0) {
								bit = (i * 8) + j;
							}
						}
					}
				}
				if (bit >= 0) {
					bit = this.AllocatePage(bit);
				} else {
					throw new System.InvalidOperationException();
				}
			} else {
				throw new System.InvalidOperationException();
			}
			return bit;
		}

		public int AllocatePage(int pageBit) {
			if (0 <= pageBit && pageBit < this.TotalPages) {
				int offset = pageBit / 8;
				byte mask = this.GetPageBitMask(offset);
				byte check = (byte) (0x01 << (pageBit % 8));
				if ((mask & check) != 0) {
					// The bit is known to be set here, so XOR clears it. Allocating a page that is
					// already allocated throws.
					this.SetPageBitMask(offset, (byte) (mask ^ check));
					this.FreePages -= 1;
				} else {
					throw new System.InvalidOperationException();
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}

			return pageBit;
		}

		public void FreePage(int pageBit) {
			if (0 <= pageBit && pageBit < this.TotalPages) {
				int offset = pageBit / 8;
				byte mask = this.GetPageBitMask(offset);
				byte check = (byte) (0x01 << (pageBit % 8));
				if ((mask & check) == 0) {
					// The bit is known to be clear here, so XOR sets it. Freeing a page that is
					// already free throws InvalidOperationException.
					this.SetPageBitMask(offset, (byte) (mask ^ check));
					this.FreePages += 1;
				} else {
					throw new System.InvalidOperationException();
				}
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}
	}
}
