/*
 * Stores pairs of Guids, a source id and a relation id, as fixed-size entries kept sorted by
 * source id across pages managed by PageOperator. Each lookup first binary-searches the pages by
 * data index (searchIdTable). It then steps back to the earliest page whose entries include the
 * source id (adjustIdTable), binary-searches inside that page, and backs up to the first entry of
 * that id (seekIdIndex, adjustIdIndex). From there the operations walk the run of equal source ids
 * forward, following NextPageNumber links and skipping empty pages, because one id's run can
 * spread over several pages. Inserts split a full page through splitIdTable, and every changed
 * page is written back with updateIdTable or dropped with removeIdTable.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library
{
    /// <summary>
    /// A source id may carry many relation ids, but a given (source, relation) pair is stored once,
    /// which Add enforces. The PageOperator belongs to the instance; after Dispose, Add, Copy,
    /// Remove, Query and QueryAll throw ObjectDisposedException.
    /// </summary>
    public class IdTable : IDisposable
    {
        /// <summary>
        /// Created in the constructor and disposed and cleared in Dispose; every private helper
        /// reaches the page file through it.
        /// </summary>
        private PageOperator pageOperator;
        /// <summary>
        /// Set by Dispose(bool) and checked by verifyInstance.
        /// </summary>
        private bool disposed;

        public IdTable(string pageFile, PageOperator.Mode mode, PageOperator.Access access,
            PageOperator.Share share)
        {
            // The page file is opened immediately, so any exception from PageOperator leaves the
            // constructor and no instance is produced.
            PageOperator po = new PageOperator(pageFile, mode, access, share);
            this.pageOperator = po;
            this.disposed = false;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the PageOperator; with false the instance is just marked
        /// disposed and the reference dropped. The flag turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    PageOperator po = this.pageOperator;
                    if (po != null)
                    {
                        po.Dispose();
                        this.pageOperator = null;
                    }
                }

                this.disposed = true;
                this.pageOperator = null;
            }
        }

        private void verifyInstance()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.ToString());
            }
        }

        /// <summary>
        /// Writes one line per entry, the source id and relation id joined by a colon. Pages are
        /// visited in data-index order rather than by following NextPageNumber links. An empty file
        /// writes nothing.
        /// </summary>
        public void Dump(TextWriter writer)
        {
            PageOperator po = this.pageOperator;
            long pageCount = po.GetDataIndexCount();
            if (pageCount <= 0)
            {
                return;
            }

            for (long pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                IdTablePage page = this.readIdTableByIndex(pageIndex);
                int entries = page.Entries;
                for (int index = 0; index < entries; index++)
                {
                    IdTablePage.IdTableEntry entry = page.Map(index);
                    string line = string.Join(":", new string[] {
                        entry.SourceId.ToString(),entry.RelationId.ToString() });
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Inserts the pair after the existing entries for sourceId, so entries stay sorted by
        /// source id and a run keeps insertion order. Throws ArgumentException if the pair already
        /// exists. Throws InvalidOperationException when searchIdTable returns null, which happens
        /// when there are no pages and the file cannot be written.
        /// </summary>
        public void Add(Guid sourceId, Guid relationId)
        {
            this.verifyInstance();
            IdTablePage itpage = this.searchIdTable(sourceId);
            if (itpage != null)
            {
                int index = this.seekIdIndex(itpage, sourceId);
                int entries = itpage.Entries;
                // Scans the run of sourceId entries for a duplicate relation id. The loop ends
                // with itpage and index at the first slot past the run, which is where the new
                // entry goes.
                while (index < entries)
                {
                    for (; index < entries; index++)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        if (sourceId != entry.SourceId)
                        {
                            break;
                        }
                        if (relationId == entry.RelationId)
                        {
                            throw new ArgumentException();
                        }
                    }
                    // The scan stopped at a different source id inside this page, so the insertion
                    // point is found.
                    if (index < entries)
                    {
                        break;
                    }
                    // The run reached the end of the page; look for the next non-empty page in the
                    // chain to see whether the run continues there.
                    IdTablePage wkpage = itpage;
                    long pageNumber = wkpage.NextPageNumber;
                    index = 0;
                    entries = 0;
                    while (pageNumber >= 0 && entries <= 0)
                    {
                        wkpage = this.readIdTable(pageNumber);
                        entries = wkpage.Entries;
                        pageNumber = wkpage.NextPageNumber;
                    }
                    // No later page has entries, so insert at the end of the last page scanned.
                    // Setting index to entries also ends the outer loop.
                    if (entries <= 0)
                    {
                        entries = itpage.Entries;
                        index = entries;
                    }
                    else
                    {
                        // Continue scanning from slot 0 of the next non-empty page; if its first
                        // entry has another source id, the new entry is placed at its start.
                        itpage = wkpage;
                    }
                }
                // A full page is split first. SplitIdTable moves the upper Entries / 2 entries to
                // the new page, so with 2047 entries 1024 stay and 1023 move. An insertion index
                // of 1500 becomes index 476 on the new page, while 900 stays on the old one.
                if (entries >= itpage.IdTableSize)
                {
                    IdTablePage copage = this.splitIdTable(itpage);
                    entries = itpage.Entries;
                    if (index >= entries)
                    {
                        itpage = copage;
                        index -= entries;
                    }
                }
                // Space shifts later entries up and returns a view into the page buffer, so the
                // two assignments write straight into the page, which is then persisted.
                IdTablePage.IdTableEntry entryInfo = itpage.Space(index);
                entryInfo.SourceId = sourceId;
                entryInfo.RelationId = relationId;
                this.updateIdTable(itpage);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Writes a set of relation ids, in array order, for a source id that has no entries yet.
        /// Throws ArgumentException if the entry at the seek position already has sourceId. Throws
        /// ArgumentNullException for a null or empty array, and InvalidOperationException when no
        /// page can be found or created. Repeated relation ids inside the array are not checked.
        /// </summary>
        public void Copy(Guid sourceId, Guid[] relationIds)
        {
            this.verifyInstance();
            if (relationIds != null && relationIds.Length > 0)
            {
                IdTablePage itpage = this.searchIdTable(sourceId);
                if (itpage != null)
                {
                    int index = this.seekIdIndex(itpage, sourceId);
                    int entries = itpage.Entries;
                    // seekIdIndex lands on the first existing entry for sourceId when there is
                    // one, so checking that single slot detects an existing run.
                    if (index < entries)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        if (sourceId == entry.SourceId)
                        {
                            throw new ArgumentException();
                        }
                    }
                    int idTableSize = itpage.IdTableSize;
                    // index and entries are tracked locally as entries are added, so the full-page
                    // check before each insert sees the growing page. After a split, the write
                    // position moves to the new page with the same arithmetic as Add.
                    foreach (Guid relationId in relationIds)
                    {
                        if (entries >= idTableSize)
                        {
                            IdTablePage copage = this.splitIdTable(itpage);
                            entries = itpage.Entries;
                            if (index >= entries)
                            {
                                itpage = copage;
                                index -= entries;
                                entries = itpage.Entries;
                            }
                        }
                        IdTablePage.IdTableEntry entry = itpage.Space(index);
                        entry.SourceId = sourceId;
                        entry.RelationId = relationId;
                        index++;
                        entries++;
                    }
                    // Split pages were already written by splitIdTable; this write stores the page
                    // being filled last.
                    this.updateIdTable(itpage);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Deletes one (sourceId, relationId) pair and does nothing when the pair is absent.
        /// Removing the only entry of a page removes the page itself instead of writing back an
        /// empty one.
        /// </summary>
        public void Remove(Guid sourceId, Guid relationId)
        {
            this.verifyInstance();
            IdTablePage itpage = this.searchIdTable(sourceId);
            if (itpage != null)
            {
                int index = this.seekIdIndex(itpage, sourceId);
                int entries = itpage.Entries;
                while (index < entries)
                {
                    for (; index < entries; index++)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        if (sourceId != entry.SourceId)
                        {
                            break;
                        }
                        if (relationId.Equals(entry.RelationId))
                        {
                            if (entries <= 1)
                            {
                                this.removeIdTable(itpage);
                            }
                            else
                            {
                                itpage.Remove(index);
                                this.updateIdTable(itpage);
                            }
                            break;
                        }
                    }
                    // Stopping inside the page means either a removal or the end of the run, so
                    // the search is over.
                    if (index < entries)
                    {
                        break;
                    }
                    // Reached the end of the page without stopping, so continue with the next
                    // non-empty page in the chain. If there is none, entries stays 0 and the loop
                    // ends.
                    long pageNumber = itpage.NextPageNumber;
                    index = 0;
                    entries = 0;
                    while (pageNumber >= 0 && entries <= 0)
                    {
                        itpage = this.readIdTable(pageNumber);
                        entries = itpage.Entries;
                        pageNumber = itpage.NextPageNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every entry for sourceId across the pages its run spans. Each changed page is
        /// collected, all are written in one UpdateDataPage call, and then any page left empty is
        /// removed.
        /// </summary>
        public void Remove(Guid sourceId)
        {
            this.verifyInstance();
            IdTablePage itpage = this.searchIdTable(sourceId);
            if (itpage != null)
            {
                int index = this.seekIdIndex(itpage, sourceId);
                int entries = itpage.Entries;
                ArrayList updatedPages = new ArrayList();
                while (index < entries)
                {
                    // Each match is removed at the same slot index because Remove shifts the
                    // following entries down into it; i only counts how many slots were examined.
                    int i = index;
                    for (; i < entries; i++)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        if (sourceId != entry.SourceId)
                        {
                            break;
                        }
                        itpage.Remove(index);
                    }
                    // The run went to the end of this page, so it may continue on the next
                    // non-empty page.
                    if (i >= entries)
                    {
                        updatedPages.Add(itpage);
                        long pageNumber = itpage.NextPageNumber;
                        index = 0;
                        entries = 0;
                        while (pageNumber >= 0 && entries <= 0)
                        {
                            itpage = this.readIdTable(pageNumber);
                            entries = itpage.Entries;
                            pageNumber = itpage.NextPageNumber;
                        }
                    }
                    else if (i != index)
                    {
                        // Entries were removed and the run ended inside this page.
                        updatedPages.Add(itpage);
                        break;
                    }
                    else
                    {
                        // The first entry examined already differs, so nothing changed on this
                        // page.
                        break;
                    }
                }
                if (updatedPages.Count > 0)
                {
                    IdTablePage[] pages = new IdTablePage[updatedPages.Count];
                    updatedPages.CopyTo(pages);
                    this.updateIdTable(pages);
                    // Empty pages are removed only after all pages are written, and each is reread
                    // by page number before removal.
                    foreach (IdTablePage page in pages)
                    {
                        if (page.Entries <= 0)
                        {
                            this.removeIdTable(this.readIdTable(page.PageNumber));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the relation ids stored for sourceId in stored order, following the run across
        /// pages. Returns null, not an empty array, when none exist. On an empty writable file the
        /// lookup creates the first data page.
        /// </summary>
        public Guid[] Query(Guid sourceId)
        {
            this.verifyInstance();
            Guid[] relations = null;
            IdTablePage itpage = this.searchIdTable(sourceId);
            if (itpage != null)
            {
                int index = this.seekIdIndex(itpage, sourceId);
                int entries = itpage.Entries;
                ArrayList idlist = new ArrayList();
                while (index < entries)
                {
                    for (; index < entries; index++)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        if (sourceId != entry.SourceId)
                        {
                            break;
                        }
                        idlist.Add(entry.RelationId);
                    }
                    if (index < entries)
                    {
                        break;
                    }
                    long pageNumber = itpage.NextPageNumber;
                    index = 0;
                    entries = 0;
                    while (pageNumber >= 0 && entries <= 0)
                    {
                        itpage = this.readIdTable(pageNumber);
                        entries = itpage.Entries;
                        pageNumber = itpage.NextPageNumber;
                    }
                }
                if (idlist.Count > 0)
                {
                    relations = new Guid[idlist.Count];
                    idlist.CopyTo(relations);
                }
            }
            return relations;
        }

        /// <summary>
        /// Lists every pair by starting at data index 0 and following NextPageNumber until it is
        /// negative, so the order is chain order. Returns null when there are no entries; on an
        /// empty writable file readIdTable creates a first page.
        /// </summary>
        public IdSet[] QueryAll()
        {
            this.verifyInstance();
            IdSet[] sets = null;
            IdTablePage itpage = this.readIdTable();
            if (itpage != null)
            {
                int index = 0;
                int entries = itpage.Entries;
                ArrayList idlist = new ArrayList();
                while (true)
                {
                    while (index < entries)
                    {
                        IdTablePage.IdTableEntry entry = itpage.Map(index);
                        idlist.Add(new IdSet(entry.SourceId, entry.RelationId));
                        index++;
                    }
                    long pageNumber = itpage.NextPageNumber;
                    if (pageNumber < 0)
                    {
                        break;
                    }
                    itpage = this.readIdTable(pageNumber);
                    index = 0;
                    entries = itpage.Entries;
                }
                if (idlist.Count > 0)
                {
                    sets = new IdSet[idlist.Count];
                    idlist.CopyTo(sets);
                }
            }
            return sets;
        }

        /// <summary>
        /// Binary search within one page. Returns the slot of a matching source id, or the slot
        /// where it would be inserted, which can equal Entries; an empty page gives 0.
        /// adjustIdIndex then moves back to the first entry of the run.
        /// </summary>
        private int seekIdIndex(IdTablePage itpage, Guid sourceId)
        {
            int index = -1;
            int entries = itpage.Entries;
            if (entries > 0)
            {
                // lowerCount is the size of the lower half and upperCount the upper half around
                // the probe. Example: 7 entries probe slot 3 with 3 on each side.
                int lowerCount = entries / 2;
                int upperCount = entries - lowerCount - 1;
                int probeIndex = lowerCount;
                while (index < 0)
                {
                    IdTablePage.IdTableEntry entry = itpage.Map(probeIndex);
                    int result = sourceId.CompareTo(entry.SourceId);
                    if (result < 0)
                    {
                        // No entries remain below the probe, so the key belongs at the probe's own
                        // slot.
                        if (lowerCount <= 0)
                        {
                            index = probeIndex;
                            continue;
                        }
                        entries = lowerCount;
                        lowerCount = entries / 2;
                        upperCount = entries - lowerCount - 1;
                        // Move to the middle of the lower part. With 7 entries and probe 3, a
                        // smaller key gives entries 3, lowerCount 1, upperCount 1 and probe 3 - 2
                        // = 1.
                        probeIndex -= upperCount + 1;
                    }
                    else if (result > 0)
                    {
                        if (upperCount > 0)
                        {
                            entries = upperCount;
                            lowerCount = entries / 2;
                            upperCount = entries - lowerCount - 1;
                            // Mirror step: from probe 3 of 7, a larger key moves to probe 3 + 2 =
                            // 5.
                            probeIndex += lowerCount + 1;
                        }
                        else
                        {
                            // Nothing remains above, so the key goes just after this probe; past
                            // the last entry that is Entries.
                            probeIndex++;
                            index = probeIndex;
                        }
                    }
                    else
                    {
                        index = probeIndex;
                    }
                }
            }
            else
            {
                index = 0;
            }
            return this.adjustIdIndex(itpage, sourceId, index);
        }

        /// <summary>
        /// Walks back from index while the slots hold sourceId and returns the first slot of the
        /// run, so scans start at its beginning. Index 0 needs no walk, and an index at IdTableSize
        /// is returned unchanged.
        /// </summary>
        private int adjustIdIndex(IdTablePage itpage, Guid sourceId, int index)
        {
            if (index > 0 && index < itpage.IdTableSize)
            {
                for (int i = index; i >= 0; i--)
                {
                    IdTablePage.IdTableEntry entry = itpage.Map(i);
                    if (sourceId != entry.SourceId)
                    {
                        break;
                    }
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// Binary search over pages in data-index order. The key is compared with a page's first
        /// entry to go lower and its last entry to go higher; a page that brackets the key, or the
        /// last page reached, is chosen. With no pages, a first data page is created when the file
        /// is writable; otherwise null is returned.
        /// </summary>
        private IdTablePage searchIdTable(Guid sourceId)
        {
            PageOperator po = this.pageOperator;
            IdTablePage itpage = null;
            long pageCount = po.GetDataIndexCount();
            if (pageCount > 0)
            {
                long lowerCount = pageCount / 2;
                long upperCount = pageCount - lowerCount - 1;
                long probeIndex = lowerCount;
                while (itpage == null)
                {
                    IdTablePage wkpage = this.readIdTableByIndex(probeIndex);
                    int entries = wkpage.Entries;
                    if (entries > 0)
                    {
                        // The first-entry test runs only while lower pages remain, so the lowest
                        // page of a range accepts keys smaller than its first entry.
                        if (lowerCount > 0)
                        {
                            IdTablePage.IdTableEntry entry = wkpage.Map(0);
                            int result = sourceId.CompareTo(entry.SourceId);
                            if (result < 0)
                            {
                                pageCount = lowerCount;
                                lowerCount = pageCount / 2;
                                upperCount = pageCount - lowerCount - 1;
                                probeIndex -= upperCount + 1;
                                continue;
                            }
                        }
                        // Likewise, the highest page of a range accepts keys greater than its last
                        // entry, which is where an append goes.
                        if (upperCount > 0)
                        {
                            IdTablePage.IdTableEntry entry = wkpage.Map(entries - 1);
                            int result = sourceId.CompareTo(entry.SourceId);
                            if (result > 0)
                            {
                                pageCount = upperCount;
                                lowerCount = pageCount / 2;
                                upperCount = pageCount - lowerCount - 1;
                                probeIndex += lowerCount + 1;
                                continue;
                            }
                        }
                        itpage = wkpage;
                    }
                    else
                    {
                        // The probe page is empty. Find the nearest earlier page with entries, at
                        // most lowerCount steps back, and move the search toward it if the key is
                        // not after its last entry.
                        if (lowerCount > 0)
                        {
                            IdTablePage pltmp = wkpage;
                            int i = 0;
                            while (i < lowerCount && entries <= 0)
                            {
                                pltmp = this.readIdTable(pltmp.PreviousPageNumber);
                                entries = pltmp.Entries;
                                i++;
                            }
                            if (entries > 0)
                            {
                                IdTablePage.IdTableEntry entry = pltmp.Map(entries - 1);
                                int result = sourceId.CompareTo(entry.SourceId);
                                if (result <= 0)
                                {
                                    pageCount = lowerCount - i + 1;
                                    lowerCount = pageCount / 2;
                                    upperCount = pageCount - lowerCount - 1;
                                    probeIndex -= upperCount + i;
                                    continue;
                                }
                            }
                        }
                        // Otherwise look forward, at most upperCount steps, for a non-empty page
                        // whose first entry is not above the key, and move the search toward it.
                        if (upperCount > 0)
                        {
                            IdTablePage pltmp = wkpage;
                            int i = 0;
                            entries = 0;
                            while (i < upperCount && entries <= 0)
                            {
                                pltmp = this.readIdTable(pltmp.NextPageNumber);
                                entries = pltmp.Entries;
                                i++;
                            }
                            if (entries > 0)
                            {
                                IdTablePage.IdTableEntry entry = pltmp.Map(0);
                                int result = sourceId.CompareTo(entry.SourceId);
                                if (result >= 0)
                                {
                                    pageCount = upperCount - i + 1;
                                    lowerCount = pageCount / 2;
                                    upperCount = pageCount - lowerCount - 1;
                                    probeIndex += lowerCount + i;
                                    continue;
                                }
                            }
                        }
                        // Neither neighbour redirects the search, so the empty page itself takes
                        // the key.
                        itpage = wkpage;
                    }
                }
            }
            else if (po.CanWrite == true)
            {
                itpage = new IdTablePage(po.CreateDataPage().Data);
            }
            return this.adjustIdTable(itpage, sourceId);
        }

        /// <summary>
        /// A run of equal source ids can cross page boundaries. This steps back through earlier
        /// non-empty pages while the current page starts with sourceId and the previous non-empty
        /// page ends with it, returning the page that holds the start of the run.
        /// </summary>
        private IdTablePage adjustIdTable(IdTablePage itpage, Guid sourceId)
        {
            if (itpage != null)
            {
                int entries = itpage.Entries;
                while (entries > 0)
                {
                    IdTablePage.IdTableEntry entry = itpage.Map(0);
                    if (sourceId != entry.SourceId)
                    {
                        break;
                    }
                    IdTablePage wkpage = itpage;
                    long pageNumber = wkpage.PreviousPageNumber;
                    entries = 0;
                    while (pageNumber >= 0 && entries <= 0)
                    {
                        wkpage = this.readIdTable(pageNumber);
                        entries = wkpage.Entries;
                        pageNumber = wkpage.PreviousPageNumber;
                    }
                    if (entries > 0)
                    {
                        entry = wkpage.Map(entries - 1);
                        if (sourceId != entry.SourceId)
                        {
                            break;
                        }
                        itpage = wkpage;
                    }
                }
            }
            return itpage;
        }

        /// <summary>
        /// Inserts a new page through InsertDataPage, moves the upper half of itpage's entries into
        /// it, and writes both pages in one call. Callers then decide which of the two receives the
        /// pending insert.
        /// </summary>
        private IdTablePage splitIdTable(IdTablePage itpage)
        {
            PageOperator po = this.pageOperator;
            Page page = po.InsertDataPage(itpage);
            IdTablePage copage = new IdTablePage(page.Data);
            itpage.SplitIdTable(copage, itpage.Entries / 2);
            po.UpdateDataPage(new Page[] { copage, itpage });
            return copage;
        }

        private void removeIdTable(IdTablePage itpage)
        {
            PageOperator po = this.pageOperator;
            po.RemoveDataPage(itpage);
        }

        private void updateIdTable(IdTablePage itpage)
        {
            PageOperator po = this.pageOperator;
            po.UpdateDataPage(itpage);
        }

        private void updateIdTable(IdTablePage[] itpages)
        {
            PageOperator po = this.pageOperator;
            po.UpdateDataPage(itpages);
        }

        /// <summary>
        /// Reads by position in the data index, the order the binary searches use.
        /// </summary>
        private IdTablePage readIdTableByIndex(long index)

        {
            PageOperator po = this.pageOperator;
            Page page = po.ReadDataPageByDataIndex(index);
            return new IdTablePage(page.Data);
        }

        /// <summary>
        /// Reads by page number, the value stored in NextPageNumber and PreviousPageNumber links.
        /// </summary>
        private IdTablePage readIdTable(long pageNumber)
        {
            PageOperator po = this.pageOperator;
            Page page = po.ReadDataPage(pageNumber);
            return new IdTablePage(page.Data);
        }

        /// <summary>
        /// Returns the first page in data-index order. It creates one when the file has no data
        /// pages and can be written, and returns null otherwise.
        /// </summary>
        private IdTablePage readIdTable()
        {
            PageOperator po = this.pageOperator;
            IdTablePage itpage = null;
            long count = po.GetDataIndexCount();
            if (count > 0)
            {
                itpage = this.readIdTableByIndex(0);
            }
            else
                if (po.CanWrite == true)
            {
                itpage = new IdTablePage(po.CreateDataPage().Data);
            }
            return itpage;
        }

        /// <summary>
        /// Immutable pair returned by QueryAll.
        /// </summary>
        public class IdSet
        {
            public readonly Guid SourceId;
            public readonly Guid RelationId;
            public IdSet(Guid sourceId, Guid relationId)
            {
                this.SourceId = sourceId;
                this.RelationId = relationId;
            }
        }
    }
}
