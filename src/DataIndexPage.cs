/*
 * Treats a page's contents area as an entry count followed by a table of long page numbers, with
 * the used entries packed at the front. Insert and Remove keep them packed by shifting bytes with
 * Buffer.Move, which leaves the vacated slot zeroed. SplitPageTable hands the last entries to
 * another page.
 */
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library {
	public class DataIndexPage : Page {
		#region DataIndexPageLayout
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public abstract class DataIndexPageLayout : PageLayout {
			public const int PageTableSize = (PageLayout.ContentsSize - 4) / 8;	// (PageLayout.PageContentSize - Entries) / sizeof(long);

			public int Entries;	// WORD

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = PageTableSize)]
			public long[] PageTable;

			/// <summary>
			/// Subtracting ContentsSize rebases each offset onto the page array. The base layout
			/// fills 65536 bytes, so Entries resolves to 65536 - 65508 = 28, the start of Contents,
			/// and PageTable to 32. The 8188 slots of (65508 - 4) / 8 then end exactly at 65536.
			/// </summary>
			public static int EntriesOffset { get { return (int) Marshal.OffsetOf(typeof(DataIndexPageLayout), "Entries") - ContentsSize; } }
			public static int PageTableOffset { get { return (int) Marshal.OffsetOf(typeof(DataIndexPageLayout), "PageTable") - ContentsSize; } }
		}
		#endregion

		public DataIndexPage() : base() {
			Entries = 0;
		}

		public DataIndexPage(long pageNumber) : base(pageNumber) {
			Entries = 0;
		}

		public DataIndexPage(byte[] data) : base(data) {
		}

		public int Entries {
			get { return this.GetIntValue(DataIndexPageLayout.EntriesOffset); }
			set { this.SetValue(DataIndexPageLayout.EntriesOffset, value); }
		}

		public int PageTableSize {
			get { return DataIndexPageLayout.PageTableSize; }
		}

		public long GetPageTable(int offset) {
			long val = 0L;

			if (0 <= offset && offset < this.PageTableSize) {
				val = this.GetLongValue(DataIndexPageLayout.PageTableOffset + (offset * 8));
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
			return val;
		}

		public void SetPageTable(int offset, long val) {
			if (0 <= offset && offset < this.PageTableSize) {
				this.SetValue(DataIndexPageLayout.PageTableOffset + (offset * 8), val);
			} else {
				throw new System.ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Find yields an absolute byte offset of at least 32 when it finds a match, so that offset
		/// is converted back to a slot: offset 48 gives (48 - 32) / 8 = 2.
		/// </summary>
		public int QueryIndex(long pageNumber) {
			int ind = -1;
			if (this.Entries > 0) {
				ind = Buffer.Find(this.data, DataIndexPageLayout.PageTableOffset, this.Entries * 8, pageNumber);
				if (ind > 0) {
					ind = (ind - DataIndexPageLayout.PageTableOffset) / 8;
				}
			}
			return ind;
		}

		/// <summary>
		/// Puts pageNumber right after baseNumber, or at slot 0 when baseNumber is absent. With
		/// Entries 5 and baseNumber in slot 1, slots 2..4 move to 3..5 and the new number lands in
		/// slot 2. When slot equals Entries, size is 0 and Move does nothing.
		/// </summary>
		public int Insert(long pageNumber, long baseNumber) {
			int slot = -1;
			int count = this.Entries + 1;
			if (count <= this.PageTableSize) {
				slot = this.QueryIndex(baseNumber);	// have to be insert position
				if (slot >= 0) {
					slot += 1;
				} else { slot = 0; }

				int offset = DataIndexPageLayout.PageTableOffset + (slot * 8);
				int size = (this.Entries - slot) * 8;

				Buffer.Move(this.data, offset, offset + 8, size);
				this.SetPageTable(slot, pageNumber);

				this.Entries = count;
			} else {
				throw new System.InvalidOperationException();
			}
			return slot;
		}

		public void Remove(long pageNumber) {
			if (this.Entries > 0) {
				int ind = this.QueryIndex(pageNumber);
				if (ind >= 0) {
					int offset = DataIndexPageLayout.PageTableOffset + (ind * 8);
					int size = (this.Entries - ind - 1) * 8;
					// The last entry has nothing after it to shift down, so its slot is zeroed
					// directly, matching what Move leaves behind.
					if (size > 0) {
						Buffer.Move(this.data, offset + 8, offset, size);
					} else {
						this.SetPageTable(ind, 0L);
					}
					this.Entries -= 1;
				}
			}
		}

		/// <summary>
		/// With Entries 10 and count 4, slots 6..9 go to page's slots 0..3 and are zeroed here.
		/// page.Entries becomes 4 whatever it held before.
		/// </summary>
		public void SplitPageTable(DataIndexPage page, int count) {

			if (page != null) {
				if (count > 0) {
					int ind = this.Entries - count;
					if (ind >= 0) {
						int srcOffset = DataIndexPageLayout.PageTableOffset + (ind * 8);
						int dstOffset = DataIndexPageLayout.PageTableOffset;

						Buffer.Copy(this.data, page.data, srcOffset, dstOffset, (count * 8));
						Buffer.Clear(this.data, srcOffset, (count * 8));
						this.Entries -= count;
						page.Entries = count;
					} else {
						throw new System.ArgumentOutOfRangeException();
					}
				} else if (count < 0) {
					throw new System.ArgumentOutOfRangeException();
				}
			} else {
				throw new System.ArgumentNullException();
			}
		}
	}
}
