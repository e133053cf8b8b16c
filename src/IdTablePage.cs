/*
 * Interprets a page's bytes as a counted array of fixed-size entries, each pairing a source Guid
 * with a relation Guid. The entry count and the array start come from Marshal offsets of a packed
 * layout class. IdTableEntry objects read and write Guids directly in the page's byte array, so
 * changes made through them land in the page data. Space and Remove keep entries contiguous by
 * shifting the tail, and SplitIdTable hands the top entries to another page; ordering by key is
 * left to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library
{
    public class IdTablePage : Page
    {
        /// <summary>
        /// New pages start with a zero entry count; the byte-array constructor keeps whatever count
        /// the data already holds.
        /// </summary>
        public IdTablePage() : base()
        {
            this.Entries = 0;
        }

        public IdTablePage(long pageNumber) : base(pageNumber)
        {
            this.Entries = 0;
        }

        public IdTablePage(byte[] data) : base(data)
        {
        }

        public int Entries
        {
            get
            {
                return this.GetIntValue(IdTablePageLayout.EntriesOffset);
            }

            set
            {
                this.SetValue(IdTablePageLayout.EntriesOffset, value);
            }
        }

        /// <summary>
        /// Capacity in entries, fixed by IdTablePageLayout.IdTableSize (2047) and independent of
        /// Entries.
        /// </summary>
        public int IdTableSize
        {
            get
            {
                return IdTablePageLayout.IdTableSize;
            }
        }

        /// <summary>
        /// Bounds are checked against capacity, not Entries, so a slot past the last entry, such as
        /// an insertion point equal to Entries, can be mapped too.
        /// </summary>
        public IdTableEntry Map(int index)
        {
            IdTableEntry entry = null;
            if ((index >= 0) && (index < this.IdTableSize))
            {
                entry = new IdTableEntry(this.data,
                    IdTablePageLayout.IdTableOffset + (index * IdTableEntry.Size));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
            return entry;
        }

        /// <summary>
        /// Opens a slot at index (0 to Entries inclusive) by moving entries from index up one slot,
        /// raises Entries and returns a view of the slot. The slot's old bytes remain until the
        /// caller overwrites them. Example: with 3 entries, index 1 moves 64 bytes. Throws
        /// InvalidOperationException when the page is already full.
        /// </summary>
        public IdTableEntry Space(int index)
        {
            int entries = this.Entries + 1;
            if (entries <= this.IdTableSize)
            {
                if ((index >= 0) && (index <= this.Entries))
                {
                    int offset = IdTablePageLayout.IdTableOffset + (index * IdTableEntry.Size);
                    int length = (this.Entries - index) * IdTableEntry.Size;
                    if (length > 0)
                    {
                        Buffer.Move(this.data, offset, (offset + IdTableEntry.Size), length);
                    }
                    this.Entries = entries;
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return this.Map(index);
        }

        /// <summary>
        /// Closes the slot by moving later entries down one; when the removed entry is the last,
        /// its slot is cleared instead. Example: with 3 entries, index 1 moves 32 bytes and the
        /// count becomes 2.
        /// </summary>
        public void Remove(int index)
        {
            if ((index >= 0) && (index < this.Entries))
            {
                int offset = IdTablePageLayout.IdTableOffset + (index * IdTableEntry.Size);
                int length = (this.Entries - index - 1) * IdTableEntry.Size;
                if (length > 0)
                {
                    Buffer.Move(this.data, (offset + IdTableEntry.Size), offset, length);
                }
                else
                {
                    Buffer.Clear(this.data, offset, IdTableEntry.Size);
                }
                this.Entries--;
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Moves the last count entries of this page to the start of page, clears them here, and
        /// sets page's count to count, replacing its previous value. Count 0 changes nothing; a
        /// negative count or one above Entries throws. Example: 2047 entries and count 1023 copy
        /// slots 1024 to 2046.
        /// </summary>
        public void SplitIdTable(IdTablePage page, int count)
        {
            if (page != null)
            {
                if (count > 0)
                {
                    int offset = this.Entries - count;
                    if (offset >= 0)
                    {
                        int startPos = IdTablePageLayout.IdTableOffset + (offset * IdTableEntry.Size);
                        int copyPos = IdTablePageLayout.IdTableOffset;
                        Buffer.Copy(this.data, page.data, startPos, copyPos,
                            (count * IdTableEntry.Size));
                        Buffer.Clear(this.data, startPos, (count * IdTableEntry.Size));
                        this.Entries -= count;
                        page.Entries = count;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else
                if (count < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Exists to be measured with Marshal.OffsetOf; EntriesOffset and IdTableOffset subtract
        /// PageLayout.ContentsSize from the marshalled field offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class IdTablePageLayout : PageLayout
        {
            public const int IdTableSize = 2047;
            public int Entries = 0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdTablePageLayout.IdTableSize)]
            public byte[] IdTable = null;

            public static int EntriesOffset
            {
                get
                {
                    return Marshal.OffsetOf(typeof(IdTablePageLayout), "Entries").ToInt32()
                        - PageLayout.ContentsSize;
                }
            }

            public static int IdTableOffset
            {
                get
                {
                    return Marshal.OffsetOf(typeof(IdTablePageLayout), "IdTable").ToInt32()
                        - PageLayout.ContentsSize;
                }
            }

            protected IdTablePageLayout()
            {
            }
        }

        /// <summary>
        /// A 32-byte window at offset into a byte array; the constructor rejects a null array or a
        /// window that would run past its end. The parameterless form gets a fresh buffer of its
        /// own.
        /// </summary>
        public class IdTableEntry
        {
            private byte[] data = null;
            private int offset = 0;

            public IdTableEntry() : this(new byte[IdTableEntry.Size])
            {
            }

            public IdTableEntry(byte[] data) : this(data, 0)
            {
            }

            public IdTableEntry(byte[] data, int offset)
            {
                if (data != null)
                {
                    if ((offset >= 0) && ((offset + IdTableEntry.Size) <= data.Length))
                    {
                        this.data = data;
                        this.offset = offset;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    throw new ArgumentNullException();
                }
            }

            public static int Size
            {
                get
                {
                    return IdTableEntryLayout.IdTableEntrySize;
                }
            }

            public Guid SourceId
            {
                get
                {
                    return this.GetGuidValue(IdTableEntryLayout.SourceIdOffset);
                }

                set
                {
                    this.SetValue(IdTableEntryLayout.SourceIdOffset, value);
                }
            }

            public Guid RelationId
            {
                get
                {
                    return this.GetGuidValue(IdTableEntryLayout.RelationIdOffset);
                }

                set
                {
                    this.SetValue(IdTableEntryLayout.RelationIdOffset, value);
                }
            }

            /// <summary>
            /// Reads 16 bytes at offset + index as a Guid through a pinned pointer. Index must
            /// leave room for the whole Guid inside the 32-byte entry, so only values 0 to 16 pass.
            /// </summary>
            private Guid GetGuidValue(int index)
            {
                unsafe
                {
                    byte[] data = this.data;
                    Guid value = Guid.Empty;
                    if ((index >= 0) && ((index + System.Runtime.InteropServices.Marshal.SizeOf(
                        value)) <= IdTableEntry.Size))
                    {
                        fixed (byte* dataptr = data)
                        {
                            value = *((Guid*)(dataptr + this.offset + index));
                        }
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    return value;
                }
            }

            /// <summary>
            /// Writes the Guid's 16 bytes in place with the same range check.
            /// </summary>
            private void SetValue(int index, Guid val)
            {
                unsafe
                {
                    byte[] data = this.data;
                    if ((index >= 0) && ((index + System.Runtime.InteropServices.Marshal.SizeOf(
                        val)) <= IdTableEntry.Size))
                    {
                        fixed (byte* dataptr = data)
                        {
                            *((Guid*)(dataptr + this.offset + index)) = val;
                        }
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        /// <summary>
        /// Sequential with Pack = 1, so SourceId sits at offset 0 and RelationId at 16, filling the
        /// 32-byte entry size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class IdTableEntryLayout
        {
            public const int IdTableEntrySize = 32;
            public Guid SourceId;
            public Guid RelationId;

            public static int SourceIdOffset
            {
                get
                {
                    return Marshal.OffsetOf(typeof(IdTableEntryLayout), "SourceId").ToInt32();
                }
            }

            public static int RelationIdOffset
            {
                get
                {
                    return Marshal.OffsetOf(typeof(IdTableEntryLayout), "RelationId").ToInt32();
                }
            }

            protected IdTableEntryLayout()
            {
            }
        }
    }
}
