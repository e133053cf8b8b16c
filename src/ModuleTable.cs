/*
 * Stores one record per module id, holding relation id, properties, module type, category type and
 * file path, in entries kept sorted by module id over pages managed by PageOperator. Each
 * operation binary-searches the pages by data index to pick the page whose range covers the id,
 * then binary-searches inside it for the id's slot or insertion point. Add rejects an id already
 * present, so ids are unique and no step walks back to an earlier page or slot. Add splits a full
 * page before inserting, and each change is written back through updateModuleTable or removes the
 * page through removeModuleTable.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library
{
    public class ModuleTable : IDisposable
    {
        /// <summary>
        /// Created in the constructor, disposed in Dispose(true) and set to null afterwards; every
        /// helper reads the page file through it.
        /// </summary>
        private PageOperator pageOperator;
        private bool disposed;

        public ModuleTable(string pageFile, PageOperator.Mode mode, PageOperator.Access access,
            PageOperator.Share share)
        {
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
        /// Marks the instance disposed on the first call; only the disposing path closes the
        /// PageOperator, and later calls do nothing.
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
        /// Writes one line per entry, with pages in data-index order: module id, relation id,
        /// properties as an integer, module type, category type and file path, joined by colons.
        /// Nothing is written for a file with no data pages.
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
                ModuleTablePage page = this.readModuleTableByIndex(pageIndex);
                int entries = page.Entries;
                for (int index = 0; index < entries; index++)
                    {
                    ModuleTablePage.ModuleTableEntry entry = page.Map(index);
                    string line = string.Join(":", new string[] {
                        entry.ModuleId.ToString(),
                        entry.RelationId.ToString(),
                        ((int)(entry.Properties)).ToString(),
                        entry.ModuleType.ToString(),
                        entry.CategoryType.ToString(),
                        entry.FilePath
                    });
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Inserts a new record at its sorted position. Throws ArgumentNullException for null info,
        /// ArgumentException when the module id is already stored, and InvalidOperationException
        /// when no page exists and none can be created.
        /// </summary>
        public void Add(ModuleInfo info)
        {
            this.verifyInstance();
            if (info != null)
            {
                Guid moduleId = info.ModuleId;
                ModuleTablePage mtpage = this.searchModuleTable(moduleId);
                if (mtpage != null)
                {
                    int index = this.seekModuleIndex(mtpage, moduleId);
                    int entries = mtpage.Entries;
                    // seekModuleIndex can return Entries as the insertion point, so the slot is
                    // only compared when it lies inside the page.
                    if (index < entries)
                    {
                        ModuleTablePage.ModuleTableEntry entry = mtpage.Map(index);
                        if (moduleId == entry.ModuleId)
                        {
                            throw new ArgumentException();
                        }
                    }
                    // Split a full page first. If the insertion index falls at or past the entries
                    // left behind, the write goes to the new page at the index minus that count.
                    // Example: with 10 entries remaining and index 13, the record goes to slot 3
                    // of the new page.
                    if (entries >= mtpage.ModuleTableSize)
                    {
                        ModuleTablePage wkpage = this.splitModuleTable(mtpage);
                        entries = mtpage.Entries;
                        if (index >= entries)
                        {
                            mtpage = wkpage;
                            index -= entries;
                        }
                    }
                    // The entry returned by Space is filled field by field, and then the whole
                    // page is written back.
                    ModuleTablePage.ModuleTableEntry entryInfo = mtpage.Space(index);
                    entryInfo.ModuleId = info.ModuleId;
                    entryInfo.RelationId = info.RelationId;
                    entryInfo.Properties = info.Properties;
                    entryInfo.ModuleType = info.ModuleType;
                    entryInfo.CategoryType = info.CategoryType;
                    entryInfo.FilePath = info.FilePath;
                    this.updateModuleTable(mtpage);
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
        /// Deletes the record if present and does nothing otherwise. When it is the page's only
        /// entry, the page is removed instead of stored empty.
        /// </summary>
        public void Remove(Guid moduleId)
        {
            this.verifyInstance();
            ModuleTablePage mtpage = this.searchModuleTable(moduleId);
            if (mtpage != null)
            {
                int index = this.seekModuleIndex(mtpage, moduleId);
                if (index < mtpage.Entries)
                {
                    ModuleTablePage.ModuleTableEntry entry = mtpage.Map(index);
                    if (moduleId == entry.ModuleId)
                    {
                        if (mtpage.Entries <= 1)
                        {
                            this.removeModuleTable(mtpage);
                        }
                        else
                        {
                            mtpage.Remove(index);
                            this.updateModuleTable(mtpage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites every stored field of an existing record in place; the module id is rewritten
        /// with the same value. Throws ArgumentException when the id is not stored,
        /// ArgumentNullException for null info, and InvalidOperationException when there is no
        /// page.
        /// </summary>
        public void Update(ModuleInfo info)
        {
            this.verifyInstance();
            if (info != null)
            {
                Guid moduleId = info.ModuleId;
                ModuleTablePage mtpage = this.searchModuleTable(moduleId);
                if (mtpage != null)
                {
                    int index = this.seekModuleIndex(mtpage, moduleId);
                    // An index equal to Entries means the id would be appended, so it is not
                    // stored.
                    if (index < mtpage.Entries)
                    {
                        ModuleTablePage.ModuleTableEntry entry = mtpage.Map(index);
                        if (moduleId == entry.ModuleId)
                        {
                            entry.ModuleId = info.ModuleId;
                            entry.RelationId = info.RelationId;
                            entry.Properties = info.Properties;
                            entry.ModuleType = info.ModuleType;
                            entry.CategoryType = info.CategoryType;
                            entry.FilePath = info.FilePath;
                            this.updateModuleTable(mtpage);
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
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
        /// Returns a new ModuleInfo built from the stored fields, or null when the id is absent or
        /// there are no pages.
        /// </summary>
        public ModuleInfo Query(Guid moduleId)
        {
            this.verifyInstance();
            ModuleInfo info = null;
            ModuleTablePage mtpage = this.searchModuleTable(moduleId);
            if (mtpage != null)
            {
                int index = this.seekModuleIndex(mtpage, moduleId);
                if (index < mtpage.Entries)
                {
                    ModuleTablePage.ModuleTableEntry entry = mtpage.Map(index);
                    if (moduleId == entry.ModuleId)
                    {
                        info = new ModuleInfo(entry.ModuleId, entry.RelationId, entry.Properties,
                            entry.ModuleType, entry.CategoryType, entry.FilePath);
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Binary search inside one page that returns the matching slot or the insertion slot, from
        /// 0 for an empty page up to Entries. Example with 4 entries: probe 2; a smaller key gives
        /// entries 2, lowerCount 1, upperCount 0 and probe 1; smaller again gives probe 0. A key
        /// larger than slot 2 moves to probe 3.
        /// </summary>
        private int seekModuleIndex(ModuleTablePage mtpage, Guid moduleId)
        {
            int index = -1;
            int entries = mtpage.Entries;
            if (entries > 0)
            {
                int lowerCount = entries / 2;
                int upperCount = entries - lowerCount - 1;
                int probeIndex = lowerCount;
                while (index < 0)
                {
                    ModuleTablePage.ModuleTableEntry entry = mtpage.Map(probeIndex);
                    int result = moduleId.CompareTo(entry.ModuleId);
                    if (result < 0)
                    {
                        // Nothing remains below the probe, so the key is inserted at the probe's
                        // slot.
                        if (lowerCount <= 0)
                        {
                            index = probeIndex;
                            continue;
                        }
                        entries = lowerCount;
                        lowerCount = entries / 2;
                        upperCount = entries - lowerCount - 1;
                        probeIndex -= upperCount + 1;
                    }
                    else if (result > 0)
                    {
                        if (upperCount > 0)
                        {
                            entries = upperCount;
                            lowerCount = entries / 2;
                            upperCount = entries - lowerCount - 1;
                            probeIndex += lowerCount + 1;
                        }
                        else
                        {
                            // Nothing remains above, so the key goes right after the probe.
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
            return index;
        }

        /// <summary>
        /// Binary search over pages by data index. A key smaller than a page's first entry moves
        /// the search down, and one larger than its last entry moves it up; these tests are skipped
        /// at the edges of the remaining range, so the end pages take out-of-range keys. An empty
        /// probe page looks for the nearest non-empty page before it, then after it, before
        /// settling on the empty page. With no pages, a first page is created if the file is
        /// writable; otherwise null is returned.
        /// </summary>
        private ModuleTablePage searchModuleTable(Guid moduleId)
        {
            PageOperator po = this.pageOperator;
            ModuleTablePage mtpage = null;
            long pageCount = po.GetDataIndexCount();
            if (pageCount > 0)
            {
                long lowerCount = pageCount / 2;
                long upperCount = pageCount - lowerCount - 1;
                long probeIndex = lowerCount;
                while (mtpage == null)
                {
                    ModuleTablePage wkpage = this.readModuleTableByIndex(probeIndex);
                    int entries = wkpage.Entries;
                    if (entries > 0)
                    {
                        if (lowerCount > 0)
                        {
                            ModuleTablePage.ModuleTableEntry entry = wkpage.Map(0);
                            int result = moduleId.CompareTo(entry.ModuleId);
                            if (result < 0)
                            {
                                pageCount = lowerCount;
                                lowerCount = pageCount / 2;
                                upperCount = pageCount - lowerCount - 1;
                                probeIndex -= upperCount + 1;
                                continue;
                            }
                        }
                        if (upperCount > 0)
                        {
                            ModuleTablePage.ModuleTableEntry entry = wkpage.Map(entries - 1);
                            int result = moduleId.CompareTo(entry.ModuleId);
                            if (result > 0)
                            {
                                pageCount = upperCount;
                                lowerCount = pageCount / 2;
                                upperCount = pageCount - lowerCount - 1;
                                probeIndex += lowerCount + 1;
                                continue;
                            }
                        }
                        mtpage = wkpage;
                    }
                    else
                    {
                        // Walk back at most lowerCount pages. If the key is not after the last
                        // entry of the first non-empty page found, restrict the search to the
                        // pages below.
                        if (lowerCount > 0)
                        {
                            ModuleTablePage pltmp = wkpage;
                            int i = 0;
                            while (i < lowerCount && entries <= 0)
                            {
                                pltmp = this.readModuleTable(pltmp.PreviousPageNumber);
                                entries = pltmp.Entries;
                                i++;
                            }
                            if (entries > 0)
                            {
                                ModuleTablePage.ModuleTableEntry entry = pltmp.Map(entries - 1);
                                int result = moduleId.CompareTo(entry.ModuleId);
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
                        // Then walk forward at most upperCount pages, and move upward if the key
                        // is not before that page's first entry.
                        if (upperCount > 0)
                        {
                            ModuleTablePage pltmp = wkpage;
                            int i = 0;
                            entries = 0;
                            while (i < upperCount && entries <= 0)
                            {
                                pltmp = this.readModuleTable(pltmp.NextPageNumber);
                                entries = pltmp.Entries;
                                i++;
                            }
                            if (entries > 0)
                            {
                                ModuleTablePage.ModuleTableEntry entry = pltmp.Map(0);
                                int result = moduleId.CompareTo(entry.ModuleId);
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
                        mtpage = wkpage;
                    }
                }
            }
            else if (po.CanWrite == true)
            {
                mtpage = new ModuleTablePage(po.CreateDataPage().Data);
            }
            return mtpage;
        }

        /// <summary>
        /// Adds a page through InsertDataPage and passes Entries / 2 to SplitModuleTable to move
        /// entries into it. Both pages are then written in one call, and the caller chooses which
        /// page receives the insert.
        /// </summary>
        private ModuleTablePage splitModuleTable(ModuleTablePage mtpage)
        {
            PageOperator po = this.pageOperator;
            Page page = po.InsertDataPage(mtpage);
            ModuleTablePage copage = new ModuleTablePage(page.Data);
            mtpage.SplitModuleTable(copage, mtpage.Entries / 2);
            po.UpdateDataPage(new Page[] { copage, mtpage });
            return copage;
        }

        private void removeModuleTable(ModuleTablePage mtpage)
        {
            PageOperator po = this.pageOperator;
            po.RemoveDataPage(mtpage);
        }

        private void updateModuleTable(ModuleTablePage mtpage)
        {
            PageOperator po = this.pageOperator;
            po.UpdateDataPage(mtpage);
        }

        /// <summary>
        /// Reads by position in the data index, as the searches use.
        /// </summary>
        private ModuleTablePage readModuleTableByIndex(long index)
        {
            PageOperator po = this.pageOperator;
            Page page = po.ReadDataPageByDataIndex(index);
            return new ModuleTablePage(page.Data);
        }

        /// <summary>
        /// Reads by page number, as stored in PreviousPageNumber and NextPageNumber.
        /// </summary>
        private ModuleTablePage readModuleTable(long pageNumber)
        {
            PageOperator po = this.pageOperator;
            Page page = po.ReadDataPage(pageNumber);
            return new ModuleTablePage(page.Data);
        }
    }
}
