/*
 * Manages a file of fixed-size pages in which allocation map pages, starting at page 0, track
 * which pages are in use. A chain of data index pages starting at page 1 records the order of the
 * data pages, and the data pages are doubly linked through their next and previous numbers. Page
 * writes made by the public operations go through writePagesOnSafe. It first copies the pages into
 * a work space at the end of the file (five slots plus a header page), then writes them in place,
 * then clears the header, so a later writable open can replay an interrupted batch. Each public
 * method checks disposal, finds the map and index page it must change, mutates them in memory,
 * writes them as one batch, and undoes the in-memory changes if that write fails. ModuleTablePage
 * is a page type holding a packed table of fixed-size module records that are read and written in
 * place through ModuleTableEntry views.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Agilent.B1500.Library.ServiceInterface;
using Guid = System.Guid;

namespace Agilent.B1500.Library
{
    /// <summary>
    /// Owns the page stream for its lifetime; every public member calls verifyInstance first, so
    /// any use after Dispose throws ObjectDisposedException.
    /// </summary>
    public class PageOperator : IDisposable
    {
        /// <summary>
        /// Number of journal slots in the work space; insertPage's largest batch (new page, its
        /// successor, its predecessor, allocation map, index page) is exactly five pages, and a
        /// larger batch makes writePagesIntoWorkSpace throw InvalidOperationException.
        /// </summary>
        private const int workSpacePageCount = 5;
        /// <summary>
        /// Pages reserved per growth step (32); extendPageSpace reserves fewer when fewer than 32
        /// remain under a map's MaxPages.
        /// </summary>
        private int allocationUnit = 0x20;
        /// <summary>
        /// Set by the constructor and cleared on dispose; all reads and writes share its single
        /// position, so every access seeks before reading or writing.
        /// </summary>
        private FileStream pageStream = null;
        private bool disposed = false;

        public enum Mode
        {
            /// <summary>
            /// Create makes a new file or truncates an existing one and lays out page 0, page 1 and
            /// the work space; it is only accepted together with Access.ReadWrite.
            /// </summary>
            Create,
            /// <summary>
            /// Open keeps the existing file; with ReadWrite access the file is validated and any
            /// interrupted batch is replayed.
            /// </summary>
            Open
        }

        public enum Access
        {
            /// <summary>
            /// With Read the constructor skips validation and recovery, so a read-only view sees
            /// the file exactly as it was left, including any pending work space batch.
            /// </summary>
            Read,
            ReadWrite
        }

        public enum Share
        {
            None,
            Read,
            ReadWrite
        }

        /// <summary>
        /// Opens an existing file read-only while letting other handles read it too.
        /// </summary>
        public PageOperator(string pageFile)
            : this(pageFile, Mode.Open, Access.Read, Share.Read)
        {
        }

        public PageOperator(string pageFile, Mode mode, Access access, Share share)
        {
            // A null path and an empty path both raise ArgumentNullException.
            if (pageFile == null || pageFile.Length <= 0)
                throw new ArgumentNullException();

            pageStream = createPageStream(pageFile, mode, access, share);

            disposed = false;

            try
            {
                // Only writable opens touch the layout: Create builds it, while Open checks it and
                // replays any pending work space batch.
                if (access == Access.ReadWrite)
                {
                    if (mode == Mode.Create)
                    {
                        initPageSpace();
                    }
                    else
                    {
                        validatePageSpace();
                    }
                }
            }
            catch
            {
                // Closes the stream so a failed constructor leaves no open handle, then rethrows
                // the original exception.
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Translates the class's enums into System.IO values; Create combined with Read is refused
        /// because initPageSpace has to write.
        /// </summary>
        private FileStream createPageStream(string pageFile, Mode mode, Access access, Share share)
        {
            FileMode fileMode = FileMode.Open;
            FileAccess fileAccess = FileAccess.Read;
            FileShare fileShare = FileShare.Read;

            switch (mode)
            {
                case Mode.Create:
                    fileMode = FileMode.Create;
                    if (access == Access.Read)
                        throw new ArgumentException();
                    break;
                case Mode.Open:
                    fileMode = FileMode.Open;
                    break;
            }

            switch (access)
            {
                case Access.Read:
                    fileAccess = FileAccess.Read;
                    break;
                case Access.ReadWrite:
                    fileAccess = FileAccess.ReadWrite;
                    break;
            }

            switch (share)
            {
                case Share.None:
                    fileShare = FileShare.None;
                    break;
                case Share.Read:
                    fileShare = FileShare.Read;
                    break;
                case Share.ReadWrite:
                    fileShare = FileShare.ReadWrite;
                    break;
            }

            return new WriteThroughFileStream(pageFile, fileMode, fileAccess, fileShare, Page.Size);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing because of the disposed flag; with disposing false only the
        /// flag and the field are cleared, and the stream is left to its own finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    {
                        FileStream fileStream = pageStream;
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            pageStream = null;
                        }
                    }
                }

                disposed = true;
                pageStream = null;
            }
        }

        private void verifyInstance()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
        }

        /// <summary>
        /// Reflects the access the stream was opened with, so it is false for the single-argument
        /// constructor.
        /// </summary>
        public bool CanWrite
        {
            get
            {
                verifyInstance();

                return pageStream.CanWrite;
            }
        }

        /// <summary>
        /// Only valid for the first data page: requestDataIndexToCreate throws
        /// InvalidOperationException unless the first index page is empty. Later pages are added
        /// after an existing page with InsertDataPage.
        /// </summary>
        public Page CreateDataPage()
        {
            verifyInstance();

            AllocationMapPage ampage = requestAllocationMapToAllocate();
            DataIndexPage dipage = requestDataIndexToCreate();

            return createPage(ampage, dipage);
        }

        /// <summary>
        /// Adds a new page right after the given one, both in the linked list and in index order.
        /// The allocation map is fetched twice because requestDataIndexToInsert may split a full
        /// index page, which takes a page from that same map; the second call moves on to another
        /// map if none is left free.
        /// </summary>
        public Page InsertDataPage(Page page)
        {
            verifyInstance();
            verifyPage(page);

            AllocationMapPage ampage = requestAllocationMapToAllocate();
            DataIndexPage dipage = requestDataIndexToInsert(ampage, page.PageNumber);
            ampage = requestAllocationMapToAllocate(ampage);

            return insertPage(ampage, page, dipage);
        }

        /// <summary>
        /// Unlinks the page and frees its slot. If that leaves its index page with no entries, the
        /// index page is freed and unlinked too, except page 1, which removeDataIndex keeps.
        /// </summary>
        public void RemoveDataPage(Page page)
        {
            verifyInstance();
            verifyPage(page);

            AllocationMapPage ampage = requestAllocationMapToFree(page.PageNumber);
            DataIndexPage dipage = requestDataIndexToRemove(page.PageNumber);

            removePage(ampage, page, dipage);

            if (dipage.Entries <= 0)
            {
                // The index page can sit under a different allocation map than the data page, so
                // its map is looked up on its own.
                ampage = requestAllocationMapToFree(dipage.PageNumber);

                removeDataIndex(ampage, dipage);
            }
        }

        public void UpdateDataPage(Page page)
        {
            verifyInstance();
            verifyPage(page);

            writePagesOnSafe(new Page[] { page });
        }

        /// <summary>
        /// Writes all pages as one journaled batch, so after recovery either all or none of them
        /// reach the file. More than workSpacePageCount pages throws InvalidOperationException; a
        /// null or empty array throws ArgumentNullException.
        /// </summary>
        public void UpdateDataPage(Page[] pages)
        {
            verifyInstance();

            if (pages != null && pages.Length > 0)
            {
                foreach (Page page in pages) verifyPage(page);

                writePagesOnSafe(pages);
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Reads raw bytes at pageNumber * Page.Size; nothing here checks the number against the
        /// allocation map or the index.
        /// </summary>
        public Page ReadDataPage(long pageNumber)
        {
            verifyInstance();

            Page page = null;

            if (pageNumber >= 0)
            {
                page = readPage(pageNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }

            return page;
        }

        /// <summary>
        /// Maps a 0-based position in index order, counted across the whole index chain, to a page
        /// number and reads that page.
        /// </summary>
        public Page ReadDataPageByDataIndex(long index)
        {
            verifyInstance();

            long pageNumber = -1;

            if (index >= 0)
            {
                pageNumber = convertDataIndexToPageNumber(index);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }

            return ReadDataPage(pageNumber);
        }

        public long GetDataIndexCount()
        {
            verifyInstance();

            return getDataIndexCount();
        }

        private void verifyPage(Page page)
        {
            if (page != null)
            {
                if (page.PageNumber < 0)
                    throw new ArgumentException();
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Lays out a new file. Map page 0 reserves allocationUnit pages and marks pages 0 (itself)
        /// and 1 (the first index page) as used, the file is sized to the map's TotalPages, and
        /// createWorkSpace appends the journal area. On failure the file is cut to zero length so
        /// no half-built layout remains.
        /// </summary>
        private void initPageSpace()
        {
            AllocationMapPage ampage = new AllocationMapPage(0);
            ampage.ReservePage(allocationUnit);
            ampage.AllocatePage(0);
            ampage.AllocatePage(1);

            DataIndexPage dipage = new DataIndexPage(1);

            FileStream fileStream = pageStream;
            fileStream.SetLength(Page.Size * ampage.TotalPages);

            try
            {
                // Written directly rather than through writePagesOnSafe, because the work space
                // does not exist yet at this point.
                writePage(ampage);
                writePage(dipage);
                createWorkSpace();
            }
            catch
            {
                fileStream.SetLength(0);
                throw;
            }
        }

        /// <summary>
        /// Called when the last map has no free page. If the map still covers unreserved pages, it
        /// reserves min(32, MaxPages - TotalPages) more. For example, a map at page 0 going from 32
        /// to 64 reserved pages cuts the file to 64 pages, which drops the old work space, and
        /// createWorkSpace then appends a fresh one, giving 70 pages. Once TotalPages reaches
        /// MaxPages, a new map is chained instead.
        /// </summary>
        private AllocationMapPage extendPageSpace(AllocationMapPage ampage)
        {
            int totalPages = ampage.TotalPages;
            int maxPages = ampage.MaxPages;
            AllocationMapPage newPage = null;

            if (totalPages < maxPages)
            {
                int reservePages = maxPages - totalPages < allocationUnit ? maxPages - totalPages : allocationUnit;

                ampage.ReservePage(reservePages);

                try
                {
                    FileStream fileStream = pageStream;
                    long oldLength = fileStream.Length;

                    // Sets the file to exactly the end of the page space; the work space must be
                    // recreated afterwards because its header has to be the file's last page.
                    fileStream.SetLength(Page.Size * (ampage.PageNumber + ampage.TotalPages));

                    try
                    {
                        createWorkSpace();

                        writePagesOnSafe(new Page[] { ampage });
                    }
                    catch
                    {
                        fileStream.SetLength(oldLength);
                        throw;
                    }
                }
                catch
                {
                    // Undoes the in-memory reservation so the map object handed back to callers
                    // matches the file again.
                    ampage.ReleasePage(reservePages);
                    throw;
                }
                newPage = ampage;
            }
            else
            {
                newPage = extendAllocationMap(ampage);
            }

            return newPage;
        }

        /// <summary>
        /// Starts a new map at the first page past the old map's range (PageNumber + MaxPages), so
        /// map ranges tile the file without gaps. The new map reserves 32 pages and marks slot 0,
        /// itself, as used. Both maps are written in one batch, so the forward and backward links
        /// appear together. Throws ArgumentException if the old map already has a successor.
        /// </summary>
        private AllocationMapPage extendAllocationMap(AllocationMapPage ampage)
        {
            AllocationMapPage newAMPage = null;
            long nextPageNumber = ampage.NextPageNumber;

            if (nextPageNumber < 0)
            {
                long pageNumber = ampage.PageNumber + ampage.MaxPages;

                newAMPage = new AllocationMapPage(pageNumber);
                newAMPage.ReservePage(allocationUnit);
                newAMPage.AllocatePage(0);
                newAMPage.PreviousPageNumber = ampage.PageNumber;
                ampage.NextPageNumber = newAMPage.PageNumber;

                try
                {
                    FileStream fileStream = pageStream;
                    long oldLength = fileStream.Length;

                    fileStream.SetLength(Page.Size * (pageNumber + newAMPage.TotalPages));

                    try
                    {
                        createWorkSpace();

                        writePagesOnSafe(new Page[] { newAMPage, ampage });
                    }
                    catch
                    {
                        fileStream.SetLength(oldLength);
                        throw;
                    }
                }
                catch
                {
                    // Restores the old map's link in memory; the new map object is simply dropped.
                    ampage.NextPageNumber = nextPageNumber;
                    throw;
                }

            }
            else
            {
                throw new ArgumentException();
            }

            return newAMPage;
        }

        /// <summary>
        /// Walks the map chain from page 0 and returns the first map with a free page, growing the
        /// page space when the chain ends; the map returned by extendPageSpace then has free pages,
        /// so the loop ends on its next check.
        /// </summary>
        private AllocationMapPage requestAllocationMapToAllocate()
        {
            AllocationMapPage ampage = readAllocationMap();

            while (ampage != null)
            {
                if (ampage.FreePages > 0) break;
                else
                {
                    long nextPageNumber = ampage.NextPageNumber;

                    if (nextPageNumber >= 0) ampage = readAllocationMap(nextPageNumber);
                    else ampage = extendPageSpace(ampage);
                }
            }

            return ampage;
        }

        /// <summary>
        /// Reuses the given map, whose in-memory FreePages already reflects earlier allocations,
        /// and only searches again once it is exhausted.
        /// </summary>
        private AllocationMapPage requestAllocationMapToAllocate(AllocationMapPage ampage)
        {
            if (ampage.FreePages <= 0)
                ampage = requestAllocationMapToAllocate();

            return ampage;
        }

        /// <summary>
        /// Returns the first map whose PageNumber + MaxPages exceeds pageNumber, which is the map
        /// whose range covers it; throws ArgumentOutOfRangeException once the chain ends without
        /// one.
        /// </summary>
        private AllocationMapPage requestAllocationMapToFree(long pageNumber)
        {
            AllocationMapPage ampage = readAllocationMap();

            while (ampage != null)
            {
                if (pageNumber < ampage.PageNumber + ampage.MaxPages)
                {
                    break;
                }
                else
                {
                    long nextPageNumber = ampage.NextPageNumber;

                    if (nextPageNumber >= 0)
                    {
                        ampage = readAllocationMap(nextPageNumber);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }

            return ampage;
        }

        /// <summary>
        /// Checks page 0 on open: it must name itself page 0, have no previous map, have a next
        /// link of -1 or a positive page, and use the current Page.Size; otherwise it throws
        /// InvalidOperationException.
        /// </summary>
        private void verifyAllocationMap()
        {
            AllocationMapPage ampage = readAllocationMap();

            long pageNumber = ampage.PageNumber;
            long nextPageNumber = ampage.NextPageNumber;
            long previousPageNumber = ampage.PreviousPageNumber;
            int pageSize = ampage.PageSize;

            if (pageNumber != 0 ||
                nextPageNumber != -1 && nextPageNumber <= 0 ||
                previousPageNumber != -1 ||
                pageSize != Page.Size)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Number of pages in the page space, excluding the work space: the last map's start plus
        /// its reserved count. For example, a single map at page 0 with 64 reserved gives 64.
        /// </summary>
        private long getPageSpacePageCount()
        {
            AllocationMapPage ampage = readAllocationMap();
            long pageCount = 0;

            while (ampage != null)
            {
                long nextPageNumber = ampage.NextPageNumber;

                if (nextPageNumber >= 0)
                {
                    ampage = readAllocationMap(nextPageNumber);
                }
                else
                {
                    pageCount = ampage.PageNumber + ampage.TotalPages;
                    break;
                }
            }

            return pageCount;
        }

        private AllocationMapPage readAllocationMap()
        {
            return readAllocationMap(0);
        }

        private AllocationMapPage readAllocationMap(long pageNumber)
        {
            Page page = readPage(pageNumber);

            return new AllocationMapPage(page.Data);
        }

        /// <summary>
        /// AllocatePage returns a slot relative to the map, so the map's own page number is added;
        /// a map at page 100 handing out slot 3 yields page 103.
        /// </summary>
        private long allocatePage(AllocationMapPage ampage)
        {
            return ampage.PageNumber + ampage.AllocatePage();
        }

        /// <summary>
        /// Reclaims one specific slot; removePage uses it to undo freePage when its batch write
        /// fails.
        /// </summary>
        private long allocatePage(AllocationMapPage ampage, long pageNumber)
        {
            long number = ampage.PageNumber;

            return number + ampage.AllocatePage((int)(pageNumber - number));
        }

        /// <summary>
        /// Converts an absolute page number back to the map-relative slot that FreePage expects.
        /// </summary>
        private void freePage(AllocationMapPage ampage, long pageNumber)
        {
            ampage.FreePage((int)(pageNumber - ampage.PageNumber));
        }

        /// <summary>
        /// Links a new page after dipage in the index chain and returns that page's bytes parsed as
        /// a DataIndexPage.
        /// </summary>
        private DataIndexPage extendDataIndex(AllocationMapPage ampage, DataIndexPage dipage)
        {
            Page page = insertPage(ampage, dipage, null);

            return new DataIndexPage(page.Data);
        }

        private void removeDataIndex(AllocationMapPage ampage, DataIndexPage dipage)
        {
            // Page 1 is the fixed head that readDataIndex always starts from, so it stays in place
            // even when it is empty.
            if (dipage.PageNumber != 1)
                removePage(ampage, dipage, null);
        }

        /// <summary>
        /// Links a new index page after dipage, then hands Entries / 2 entries to it through
        /// SplitPageTable and writes both pages. For example, 10 entries means 5 move. insertPage
        /// has already written the link change, so this second batch carries only the entry split.
        /// </summary>
        private DataIndexPage splitDataIndex(AllocationMapPage ampage, DataIndexPage dipage)
        {
            Page newPage = insertPage(ampage, dipage, null);
            DataIndexPage newDIPage = new DataIndexPage(newPage.Data);
            dipage.SplitPageTable(newDIPage, dipage.Entries / 2);
            writePagesOnSafe(new Page[] { newDIPage, dipage });

            return newDIPage;
        }

        /// <summary>
        /// Walks the index chain to the page that holds pageNumber. If that page is full it is
        /// split, and the caller gets whichever half now holds pageNumber, so the new entry can go
        /// right after it. Throws ArgumentOutOfRangeException when no index page holds pageNumber.
        /// </summary>
        private DataIndexPage requestDataIndexToInsert(AllocationMapPage ampage, long pageNumber)
        {
            DataIndexPage dipage = readDataIndex();

            while (dipage != null)
            {
                if (dipage.QueryIndex(pageNumber) < 0)
                {
                    long nextPageNumber = dipage.NextPageNumber;

                    if (nextPageNumber >= 0)
                    {
                        dipage = readDataIndex(nextPageNumber);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    int freeSpace = dipage.PageTableSize - dipage.Entries;

                    if (freeSpace > 0)
                    {
                        break;
                    }
                    else
                    {
                        DataIndexPage newPage = splitDataIndex(ampage, dipage);

                        if (dipage.QueryIndex(pageNumber) >= 0)
                        {
                            break;
                        }
                        else
                        {
                            dipage = newPage;
                            break;
                        }
                    }
                }
            }

            return dipage;
        }

        /// <summary>
        /// Returns the index page that lists pageNumber, walking the chain from page 1; throws
        /// ArgumentOutOfRangeException when no page lists it.
        /// </summary>
        private DataIndexPage requestDataIndexToRemove(long pageNumber)
        {
            DataIndexPage dipage = readDataIndex();

            while (dipage != null)
            {
                if (dipage.QueryIndex(pageNumber) >= 0)
                {
                    break;
                }
                else
                {
                    long nextPageNumber = dipage.NextPageNumber;

                    if (nextPageNumber >= 0)
                    {
                        dipage = readDataIndex(nextPageNumber);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }

            return dipage;
        }

        private DataIndexPage requestDataIndexToCreate()
        {
            DataIndexPage dipage = readDataIndex();

            if (dipage.Entries != 0)
                throw new InvalidOperationException();

            return dipage;
        }

        /// <summary>
        /// Subtracts each index page's entry count until the remaining index falls inside one page.
        /// For example, with 3 entries in page 1 and 4 in the next page, index 5 becomes 2 on the
        /// second page. An index at or past the total count throws ArgumentOutOfRangeException.
        /// </summary>
        private long convertDataIndexToPageNumber(long index)
        {
            DataIndexPage dipage = readDataIndex();
            long pageNumber = -1;

            while (dipage != null)
            {
                int entries = dipage.Entries;

                if (index >= entries)
                {
                    index -= entries;

                    long nextPageNumber = dipage.NextPageNumber;

                    if (nextPageNumber >= 0)
                    {
                        dipage = readDataIndex(nextPageNumber);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    pageNumber = dipage.GetPageTable((int)index);
                    break;
                }
            }

            return pageNumber;
        }

        /// <summary>
        /// Sums Entries over the whole index chain, which is the number of data pages recorded in
        /// the index.
        /// </summary>
        private long getDataIndexCount()
        {
            DataIndexPage dipage = readDataIndex();
            long count = 0;

            while (dipage != null)
            {
                count += dipage.Entries;

                long nextPageNumber = dipage.NextPageNumber;

                if (nextPageNumber < 0)
                    break;

                dipage = readDataIndex(nextPageNumber);
            }

            return count;
        }

        private DataIndexPage readDataIndex()
        {
            return readDataIndex(1);
        }

        private DataIndexPage readDataIndex(long pageNumber)
        {
            Page page = readPage(pageNumber);

            return new DataIndexPage(page.Data);
        }

        /// <summary>
        /// Allocates a page, records it at the head of the index (previous -1), and writes the new
        /// page, the map and the index together. The nested catches undo changes in reverse order,
        /// first the index entry and then the allocation, so the in-memory map and index match the
        /// file after a failure.
        /// </summary>
        private Page createPage(AllocationMapPage ampage, DataIndexPage dipage)
        {
            Page page = null;
            long pageNumber = allocatePage(ampage);

            try
            {
                page = new Page(pageNumber);
                if (dipage != null)
                    dipage.Insert(pageNumber, -1);

                try
                {
                    Page[] pages = null;

                    if (dipage != null)
                        pages = new Page[] { page, ampage, dipage };
                    else
                        pages = new Page[] { page, ampage };

                    writePagesOnSafe(pages);
                }
                catch
                {
                    if (dipage != null)
                        dipage.Remove(pageNumber);

                    throw;
                }
            }
            catch
            {
                freePage(ampage, pageNumber);

                throw;
            }

            return page;
        }

        /// <summary>
        /// Links a new page between page (a) and a's former successor (b): new.prev = a, new.next =
        /// old a.next, b.prev = new, a.next = new. On failure, a's next link and the allocation are
        /// restored; b is a fresh read that nothing else holds, so it needs no undo.
        /// </summary>
        private Page insertPage(AllocationMapPage ampage, Page page, DataIndexPage dipage)
        {
            Page aPage = page;
            Page nPage = null;
            Page bPage = null;
            long number = allocatePage(ampage);
            long nextPageNumber = page.NextPageNumber;
            long previousPageNumber = page.PageNumber;

            try
            {
                nPage = new Page(number);
                nPage.PreviousPageNumber = previousPageNumber;
                nPage.NextPageNumber = nextPageNumber;

                if (nextPageNumber >= 0)
                {
                    bPage = readPage(nextPageNumber);
                    bPage.PreviousPageNumber = number;
                }

                aPage.NextPageNumber = number;

                try
                {
                    // The entry goes right after previousPageNumber, so index order follows list
                    // order.
                    if (dipage != null)
                        dipage.Insert(number, previousPageNumber);

                    try
                    {
                        Page[] pages = null;

                        if (bPage != null)
                        {
                            pages = new Page[] { nPage, bPage, aPage, ampage };
                        }
                        else
                        {
                            pages = new Page[] { nPage, aPage, ampage };
                        }

                        if (dipage != null)
                        {
                            // Appends the index page as the last element of the batch.
                            int plen = pages.Length + 1;
                            Page[] npages = new Page[plen];
                            pages.CopyTo(npages, 0);
                            npages[plen - 1] = dipage;
                            pages = npages;
                        }

                        writePagesOnSafe(pages);
                    }
                    catch
                    {
                        if (dipage != null)
                            dipage.Remove(number);

                        throw;
                    }
                }
                catch
                {
                    // Restores the caller's page object so it still describes what is on disk.
                    page.NextPageNumber = nextPageNumber;
                    throw;
                }
            }
            catch
            {
                freePage(ampage, number);
                throw;
            }

            return nPage;
        }

        /// <summary>
        /// Splices the page out by pointing its neighbours at each other. The neighbours are
        /// re-read from the file so their other fields are current; the removed page is not
        /// rewritten, only freed in the map. A head or tail page has a -1 link, so only neighbours
        /// that exist join the batch.
        /// </summary>
        private void removePage(AllocationMapPage ampage, Page page, DataIndexPage dipage)
        {
            Page aPage = null;
            Page bPage = null;
            long number = page.PageNumber;
            long nextPageNumber = page.NextPageNumber;
            long previousPageNumber = page.PreviousPageNumber;

            if (nextPageNumber >= 0)
            {
                bPage = readPage(nextPageNumber);
                bPage.PreviousPageNumber = previousPageNumber;
            }

            if (previousPageNumber >= 0)
            {
                aPage = readPage(previousPageNumber);
                aPage.NextPageNumber = nextPageNumber;
            }

            freePage(ampage, number);

            try
            {
                if (dipage != null)
                    dipage.Remove(number);

                try
                {
                    Page[] pages = null;

                    if (bPage != null && aPage != null)
                        pages = new Page[] { bPage, aPage, ampage };
                    else if (bPage != null)
                        pages = new Page[] { bPage, ampage };
                    else if (aPage != null)
                        pages = new Page[] { aPage, ampage };
                    else
                        pages = new Page[] { ampage };

                    if (dipage != null)
                    {
                        int plen = pages.Length + 1;
                        Page[] npages = new Page[plen];
                        pages.CopyTo(npages, 0);
                        npages[plen - 1] = dipage;
                        pages = npages;
                    }

                    writePagesOnSafe(pages);
                }
                catch
                {
                    // Re-inserts the entry after the same predecessor, which puts it back in its
                    // former position.
                    if (dipage != null)
                        dipage.Insert(number, previousPageNumber);

                    throw;
                }
            }
            catch
            {
                // Marks the slot used again so the in-memory map matches the unchanged file.
                allocatePage(ampage, number);
                throw;
            }
        }

        /// <summary>
        /// Appends workSpacePageCount slots plus one header page after the current end, then writes
        /// a header with count 0 into the new last page; if that write fails, the file goes back to
        /// its old length.
        /// </summary>
        private void createWorkSpace()
        {
            FileStream fileStream = pageStream;
            long oldLength = fileStream.Length;

            fileStream.SetLength(oldLength + Page.Size * (workSpacePageCount + 1));

            try
            {
                resetWorkSpace();
            }
            catch
            {
                fileStream.SetLength(oldLength);
                throw;
            }
        }

        private void resetWorkSpace()
        {
            setWorkSpace(0);
        }

        /// <summary>
        /// The header always lives in the file's last page, so its number is Length / Page.Size -
        /// 1; a non-zero count marks the slots in front of it as holding a pending batch.
        /// </summary>
        private void setWorkSpace(int count)
        {
            FileStream fileStream = pageStream;
            WorkSpacePage wsPage = new WorkSpacePage((fileStream.Length / Page.Size) - 1);
            wsPage.Pages = count;
            writePage(wsPage);
        }

        /// <summary>
        /// Packs n pages into the n slots just before the header; with 3 pages they land 4, 3 and 2
        /// pages before the end, in order, and the header then records 3. The header is written
        /// after the slots, so if the process stops before the header is written, the count stays 0
        /// and the partial batch is ignored.
        /// </summary>
        private void writePagesIntoWorkSpace(Page[] pages)
        {
            int pageCount = pages.Length;

            if (pageCount <= workSpacePageCount)
            {
                FileStream wsStream = pageStream;

                wsStream.Seek(-Page.Size * (pageCount + 1), SeekOrigin.End);
                foreach (Page page in pages) wsStream.Write(page.Data, 0, page.Data.Length);

                setWorkSpace(pageCount);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Replays the slots in the order they were written: pages = n reads the slot n + 1 pages
        /// from the end, which is the first one written. Each page is written back at the
        /// PageNumber stored in its own header. The finally clears the count even if the replay
        /// throws.
        /// </summary>
        private void recoverPagesFromWorkSpace()
        {
            WorkSpacePage wsPage = readWorkSpace();
            int pages = wsPage.Pages;

            if (pages > 0)
            {
                try
                {
                    FileStream fileStream = pageStream;
                    Page page = new Page();

                    for (; pages > 0; pages--)
                    {
                        fileStream.Seek(-Page.Size * (pages + 1), SeekOrigin.End);

                        fileStream.Read(page.Data, 0, page.Data.Length);

                        writePage(page);
                    }
                }
                finally
                {
                    resetWorkSpace();
                }
            }
        }

        /// <summary>
        /// The header must sit in the last page, have no links and use the current page size;
        /// integer division ignores a partial trailing page when locating it.
        /// </summary>
        private void verifyWorkSpace()
        {
            WorkSpacePage wsPage = readWorkSpace();

            long pageNumber = wsPage.PageNumber;
            long nextPageNumber = wsPage.NextPageNumber;
            long previousPageNumber = wsPage.PreviousPageNumber;
            int pageSize = wsPage.PageSize;

            FileStream fileStream = pageStream;

            if (pageNumber != fileStream.Length / Page.Size - 1 ||
                nextPageNumber != -1 ||
                previousPageNumber != -1 ||
                pageSize != Page.Size)
            {
                throw new InvalidOperationException();
            }
        }

        private WorkSpacePage readWorkSpace()
        {
            FileStream fileStream = pageStream;
            Page page = readPage(fileStream.Length / Page.Size - 1);

            return new WorkSpacePage(page.Data);
        }

        /// <summary>
        /// Journals the pages, writes them in place, then clears the journal. If the process stops
        /// after the journal step but before the reset, a non-zero count remains, and
        /// validatePageSpace replays it on the next writable open. The finally clears the journal
        /// even after a failed in-place write.
        /// </summary>
        private void writePagesOnSafe(Page[] pages)
        {
            writePagesIntoWorkSpace(pages);

            try
            {
                foreach (Page page in pages) writePage(page);
            }
            finally
            {
                resetWorkSpace();
            }
        }

        /// <summary>
        /// Pages whose offset is at or past the end of the file are not written, so callers size
        /// the file first; each write is flushed before returning.
        /// </summary>
        private void writePage(Page page)
        {
            FileStream fileStream = pageStream;
            long position = page.PageNumber * page.PageSize;

            if (position < fileStream.Length)
            {
                fileStream.Seek(position, SeekOrigin.Begin);
                fileStream.Write(page.Data, 0, page.Data.Length);
                fileStream.Flush();
            }
        }

        /// <summary>
        /// Reads one Page.Size block starting at pageNumber * Page.Size into a new Page.
        /// </summary>
        private Page readPage(long pageNumber)
        {
            FileStream fileStream = pageStream;
            Page page = new Page();
            long pos = pageNumber * Page.Size;

            fileStream.Seek(pos, SeekOrigin.Begin);
            fileStream.Read(page.Data, 0, page.Data.Length);

            return page;
        }

        /// <summary>
        /// Runs on writable opens. The expected length is the page space plus six work space pages;
        /// for example, 64 page space pages give 70. The length is rounded down to whole pages, any
        /// pending batch is replayed, and a longer file is trimmed to the expected length. If a
        /// step throws and the file is at least the expected length, it is cut to that length and
        /// the error is dropped; a shorter file rethrows.
        /// </summary>
        private void validatePageSpace()
        {
            FileStream fileStream = pageStream;

            verifyAllocationMap();

            long newLength = (getPageSpacePageCount() + workSpacePageCount + 1) * Page.Size;

            try
            {
                verifyWorkSpace();

                // For example, 70 pages plus 100 stray bytes becomes exactly 70 pages.
                newLength = fileStream.Length / Page.Size * Page.Size;
                fileStream.SetLength(newLength);

                recoverPagesFromWorkSpace();

                // Recomputed after replay, since replayed map pages can change the page count.
                newLength = (getPageSpacePageCount() + workSpacePageCount + 1) * Page.Size;
                if (newLength < fileStream.Length)
                    fileStream.SetLength(newLength);
            }
            catch
            {
                if (newLength <= fileStream.Length)
                    fileStream.SetLength(newLength);
                else
                    throw;
            }
        }
    }

    /// <summary>
    /// Page holding up to ModuleTableSize module records packed back to back after an entry count.
    /// The used records form a dense prefix of Entries records; Space and Remove shift later
    /// records to open or close a gap.
    /// </summary>
    public class ModuleTablePage : Page
    {
        public ModuleTablePage()
        {
            Entries = 0;
        }

        public ModuleTablePage(long pageNumber)
            : base(pageNumber)
        {
            Entries = 0;
        }

        /// <summary>
        /// Wraps existing page bytes and keeps whatever entry count they hold.
        /// </summary>
        public ModuleTablePage(byte[] data)
            : base(data)
        {
        }

        public int Entries
        {
            get { return GetIntValue(ModuleTablePageLayout.EntriesOffset); }
            set { SetValue(ModuleTablePageLayout.EntriesOffset, value); }
        }

        public int ModuleTableSize
        {
            get { return ModuleTablePageLayout.ModuleTableSize; }
        }

        /// <summary>
        /// Returns a view into this page's own buffer, so setting fields on it changes the page
        /// data directly. The range check uses the table capacity, not Entries, so slots past the
        /// used prefix can also be mapped.
        /// </summary>
        public ModuleTableEntry Map(int index)
        {
            ModuleTableEntry entry = null;

            if (index >= 0 && index < ModuleTableSize)
            {
                entry = new ModuleTableEntry(data, ModuleTablePageLayout.ModuleTableOffset + (index * ModuleTableEntry.Size));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }

            return entry;
        }

        /// <summary>
        /// Opens a slot at index by moving records index..Entries-1 up by one record; for example,
        /// with Entries 3 and index 1, two records move and the count becomes 4. index may equal
        /// Entries to append. A full table throws InvalidOperationException, and the opened slot
        /// keeps its old bytes until the caller fills it.
        /// </summary>
        public ModuleTableEntry Space(int index)
        {
            int newSize = Entries + 1;

            if (newSize <= ModuleTableSize)
            {
                if (index >= 0 && index <= Entries)
                {
                    int writePosition = ModuleTablePageLayout.ModuleTableOffset + (index * ModuleTableEntry.Size);
                    int blockSize = (Entries - index) * ModuleTableEntry.Size;

                    if (blockSize > 0)
                        Buffer.Move(data, writePosition, writePosition + ModuleTableEntry.Size, blockSize);

                    Entries = newSize;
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

            return Map(index);
        }

        /// <summary>
        /// Closes the gap by moving later records down one slot; when the last record is removed
        /// there is nothing to move, so its slot is zeroed instead.
        /// </summary>
        public void Remove(int index)
        {
            if (index >= 0 && index < Entries)
            {
                int writePosition = ModuleTablePageLayout.ModuleTableOffset + (index * ModuleTableEntry.Size);
                int blockSize = (Entries - index - 1) * ModuleTableEntry.Size;

                if (blockSize > 0)
                    Buffer.Move(data, writePosition + ModuleTableEntry.Size, writePosition, blockSize);
                else
                    Buffer.Clear(data, writePosition, ModuleTableEntry.Size);

                Entries = Entries - 1;
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Moves the last count records to the start of the other page's table and zeroes them
        /// here. For example, Entries 10 and count 4 copies records 6..9 into slots 0..3 of page,
        /// leaves 6 here and sets page.Entries to 4, replacing its previous count. count 0 does
        /// nothing; a negative count or one above Entries throws.
        /// </summary>
        public void SplitModuleTable(ModuleTablePage page, int count)
        {
            if (page != null)
            {
                if (count > 0)
                {
                    int newEntries = Entries - count;

                    if (newEntries >= 0)
                    {
                        int readPosition = ModuleTablePageLayout.ModuleTableOffset + (newEntries * ModuleTableEntry.Size);
                        int writePosition = ModuleTablePageLayout.ModuleTableOffset;

                        Buffer.Copy(data, page.data, readPosition, writePosition, count * ModuleTableEntry.Size);

                        Buffer.Clear(data, readPosition, count * ModuleTableEntry.Size);

                        Entries = Entries - count;
                        page.Entries = count;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else if (count < 0)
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
        /// Used only to compute offsets through Marshal.OffsetOf; Pack = 1 keeps the fields
        /// adjacent, and ContentsSize is subtracted from each offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class ModuleTablePageLayout : PageLayout
        {
            /// <summary>
            /// Capacity of the table, used both as the marshaled array length and as Map's upper
            /// bound.
            /// </summary>
            public const int ModuleTableSize = 215;

            public int Entries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ModuleTableSize)]
            public byte[] ModuleTable;

            public static int EntriesOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTablePageLayout), "Entries") - ContentsSize; }
            }

            public static int ModuleTableOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTablePageLayout), "ModuleTable") - ContentsSize; }
            }

        }

        /// <summary>
        /// A window of ModuleTableEntrySize bytes at an offset in a shared buffer; nothing is
        /// copied, so writes go straight into the owning page's data. The parameterless constructor
        /// gives the entry a private buffer of its own.
        /// </summary>
        public class ModuleTableEntry
        {
            private byte[] data;
            private int offset;

            public ModuleTableEntry()
                : this(new byte[ModuleTableEntryLayout.ModuleTableEntrySize])
            {
            }

            public ModuleTableEntry(byte[] data)
                : this(data, 0)
            {
            }

            public ModuleTableEntry(byte[] data, int offset)
            {
                if (data != null)
                {
                    // The whole record must fit inside data; otherwise
                    // ArgumentOutOfRangeException.
                    if (offset >= 0 && (offset + ModuleTableEntryLayout.ModuleTableEntrySize) <= data.Length)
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
                get { return ModuleTableEntryLayout.ModuleTableEntrySize; }
            }

            public Guid ModuleId
            {
                get { return GetGuidValue(ModuleTableEntryLayout.ModuleIdOffset); }
                set { SetValue(ModuleTableEntryLayout.ModuleIdOffset, value); }
            }

            public Guid RelationId
            {
                get { return GetGuidValue(ModuleTableEntryLayout.RelationIdOffset); }
                set { SetValue(ModuleTableEntryLayout.RelationIdOffset, value); }
            }

            public ModuleProperties Properties
            {
                get { return (ModuleProperties)GetIntValue(ModuleTableEntryLayout.PropertiesOffset); }
                set { SetValue(ModuleTableEntryLayout.PropertiesOffset, (int)value); }
            }

            public int ModuleType
            {
                get { return GetIntValue(ModuleTableEntryLayout.ModuleTypeOffset); }
                set { SetValue(ModuleTableEntryLayout.ModuleTypeOffset, value); }
            }

            public int CategoryType
            {
                get { return GetIntValue(ModuleTableEntryLayout.CategoryTypeOffset); }
                set { SetValue(ModuleTableEntryLayout.CategoryTypeOffset, value); }
            }

            private int filePathLength
            {
                get { return GetIntValue(ModuleTableEntryLayout.FilePathLengthOffset); }
                set { SetValue(ModuleTableEntryLayout.FilePathLengthOffset, value); }
            }

            public int FilePathSize
            {
                get { return ModuleTableEntryLayout.FilePathSize; }
            }

            /// <summary>
            /// Stored as UTF-8 bytes plus a byte length. The getter decodes exactly filePathLength
            /// bytes, so leftover bytes from a longer earlier value are not read back. The setter
            /// treats null as empty and rejects strings longer than 256 bytes once encoded; for
            /// example, "é" counts as 2 bytes.
            /// </summary>
            public string FilePath
            {
                get
                {
                    System.Text.Encoding utf8 = System.Text.Encoding.UTF8;

                    return utf8.GetString(data, ModuleTableEntryLayout.FilePathOffset + offset, filePathLength);
                }

                set
                {
                    string filePath = value != null ? value : string.Empty;
                    System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
                    int length = utf8.GetByteCount(filePath);

                    if (length <= ModuleTableEntryLayout.FilePathSize)
                    {
                        filePathLength = length;
                        utf8.GetBytes(filePath, 0, filePath.Length, data, ModuleTableEntryLayout.FilePathOffset + offset);
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
            }

            /// <summary>
            /// Reads an int at a record-relative index in the machine's byte order through a pinned
            /// pointer; the bound check is against the record size, so a field cannot reach into
            /// the next record.
            /// </summary>
            private unsafe int GetIntValue(int index)
            {
                byte[] dat = data;
                int val = 0;

                if (index >= 0 && index + sizeof(int) <= ModuleTableEntryLayout.ModuleTableEntrySize)
                {
                    fixed (byte* pData = dat)
                    {
                        val = *(int*)(pData + offset + index);
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }

                return val;
            }

            /// <summary>
            /// Same pattern as GetIntValue, for a 16-byte Guid read straight from the buffer.
            /// </summary>
            private unsafe Guid GetGuidValue(int index)
            {
                byte[] dat = data;
                Guid val = Guid.Empty;

                if (index >= 0 && index + sizeof(Guid) <= ModuleTableEntryLayout.ModuleTableEntrySize)
                {
                    fixed (byte* pData = dat)
                    {
                        val = *(Guid*)(pData + offset + index);
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }

                return val;
            }

            /// <summary>
            /// Writes an int in place through a pinned pointer, with the same record-relative bound
            /// check.
            /// </summary>
            private unsafe void SetValue(int index, int val)
            {
                byte[] dat = data;

                if (index >= 0 && index + sizeof(int) <= ModuleTableEntryLayout.ModuleTableEntrySize)
                {
                    fixed (byte* pData = dat)
                    {
                        *(int*)(pData + offset + index) = val;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Writes a Guid's 16 bytes in place, with the same bound check as the int setter.
            /// </summary>
            private unsafe void SetValue(int index, Guid val)
            {
                byte[] dat = data;

                if (index >= 0 && index + sizeof(Guid) <= ModuleTableEntryLayout.ModuleTableEntrySize)
                {
                    fixed (byte* pData = dat)
                    {
                        *(Guid*)(pData + offset + index) = val;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The field order and types define each record's bytes; ModuleTableEntrySize must equal
        /// the marshaled size of these fields, because the accessors bound-check against it and
        /// ModuleTablePage steps through the table by it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class ModuleTableEntryLayout
        {
            /// <summary>
            /// Maximum UTF-8 byte length accepted by the FilePath setter.
            /// </summary>
            public const int FilePathSize = 256;
            /// <summary>
            /// Record stride within a module table and the bound used by every typed accessor of
            /// ModuleTableEntry.
            /// </summary>
            public const int ModuleTableEntrySize = 304;

            public Guid ModuleId;
            public Guid RelationId;
            public ModuleProperties Properties;
            public int ModuleType;
            public int CategoryType;
            public int FilePathLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FilePathSize)]
            public string FilePath;

            public static int ModuleIdOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "ModuleId"); }
            }

            public static int RelationIdOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "RelationId"); }
            }

            public static int PropertiesOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "Properties"); }
            }

            public static int ModuleTypeOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "ModuleType"); }
            }

            public static int CategoryTypeOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "CategoryType"); }
            }

            public static int FilePathLengthOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "FilePathLength"); }
            }

            public static int FilePathOffset
            {
                get { return (int)Marshal.OffsetOf(typeof(ModuleTableEntryLayout), "FilePath"); }
            }

        }
    }

}
