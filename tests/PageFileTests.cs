/*
 * Exercises the page-file layer directly, without starting the library. It covers PageOperator's
 * data pages and data index, the ModuleTable, IdTable and DependencyTable built on page files, the
 * in-memory AllocationMapPage and DataIndexPage, and replay of a staged page write. Files are
 * created with Mode.Create and reopened with Mode.Open to show what persists.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Xunit;

namespace FunctionLibrary.Tests {
	public class PageFileTests {
		/// <summary>
		/// Both helpers open for read-write with no sharing and differ only in Create versus Open.
		/// </summary>
		private static PageOperator create (string file) {
			return new PageOperator (file, PageOperator.Mode.Create, PageOperator.Access.ReadWrite, PageOperator.Share.None);
		}

		private static PageOperator open (string file) {
			return new PageOperator (file, PageOperator.Mode.Open, PageOperator.Access.ReadWrite, PageOperator.Share.None);
		}

		/// <summary>
		/// Sorted ids let a test predict the order of dumps and queries that follow id order.
		/// </summary>
		private static Guid[] sortedIds (int count) {
			Guid[] ids = new Guid[count];
			for (int i = 0; i < count; i++) {
				ids[i] = Guid.NewGuid ();
			}
			Array.Sort (ids);
			return ids;
		}

		[Fact]
		public void PageOperatorKeepsPagesAcrossReopening () {
			using (TempFolder folder = new TempFolder ()) {
				string file = folder["pages.dat"];
				using (PageOperator po = create (file)) {
					// Each insert goes after the previous last page, so data index i is the i-th
					// page inserted, from 0 to 39.
					Page first = po.CreateDataPage ();
					Page last = first;
					for (int i = 1; i < 40; i++) {
						last = po.InsertDataPage (last);
					}
					for (long index = 0; index < 40; index++) {
						Page page = po.ReadDataPageByDataIndex (index);
						// Byte 100 tags each page with its index so that the order can be checked
						// after reopening.
						page.Data[100] = (byte) index;
						po.UpdateDataPage (page);
					}
					// Removing index 5 shifts every later page down by one. After reopening, index
					// 5 holds the page tagged 6 and index 38 the page tagged 39.
					po.RemoveDataPage (po.ReadDataPageByDataIndex (5));
					Assert.Equal (39, po.GetDataIndexCount ());
				}
				using (PageOperator po = open (file)) {
					Assert.Equal (39, po.GetDataIndexCount ());
					Assert.Equal (4, po.ReadDataPageByDataIndex (4).Data[100]);
					Assert.Equal (6, po.ReadDataPageByDataIndex (5).Data[100]);
					Assert.Equal (39, po.ReadDataPageByDataIndex (38).Data[100]);
				}
			}
		}

		[Fact]
		public void ModuleTableStoresFindsAndDumpsRecords () {
			using (TempFolder folder = new TempFolder ()) {
				Guid relation = Guid.NewGuid ();
				Guid[] ids = sortedIds (300);
				using (ModuleTable table = new ModuleTable (folder["modules.dat"], PageOperator.Mode.Create, PageOperator.Access.ReadWrite, PageOperator.Share.None)) {
					// 7919 and 300 share no factor, so (i * 7919) % 300 visits every index once
					// but out of order (i = 1 gives 119). The records therefore go in unsorted.
					foreach (int i in Enumerable.Range (0, ids.Length).OrderBy (i => (i * 7919) % ids.Length)) {
						table.Add (new ModuleInfo (ids[i], relation, ModuleProperties.Composite, i, 2, null));
					}
					// A second record with an existing id throws ArgumentException.
					Assert.Throws<ArgumentException> (() => table.Add (new ModuleInfo (ids[10], relation, ModuleProperties.None)));

					ModuleInfo info = table.Query (ids[299]);
					Assert.Equal (299, info.ModuleType);
					Assert.Equal (ModuleProperties.Composite, info.Properties);
					// The record was added with a null path, so Query reports a derived path, the
					// same one a ModuleInfo built without a path gives.
					Assert.Equal (new ModuleInfo (ids[299], relation, ModuleProperties.Composite).FilePath, info.FilePath);

					// Update replaces the whole record: flags, both type numbers and the path.
					table.Update (new ModuleInfo (ids[0], relation, ModuleProperties.Delete, 7, 8, "moved.xml"));
					info = table.Query (ids[0]);
					Assert.Equal ("moved.xml", info.FilePath);
					Assert.Equal (8, info.CategoryType);

					table.Remove (ids[150]);
					Assert.Null (table.Query (ids[150]));

					StringWriter dump = new StringWriter ();
					table.Dump (dump);
					// 300 records minus the removed one leave 299 lines. Each line reads
					// id:relation:flags:module type:category type:path, so Delete (2), 7, 8 and
					// moved.xml give ":2:7:8:moved.xml", and ids[0] comes first because the dump
					// follows id order.
					string[] lines = dump.ToString ().Split ('\n', StringSplitOptions.RemoveEmptyEntries);
					Assert.Equal (299, lines.Length);
					Assert.Equal (string.Format ("{0}:{1}:2:7:8:moved.xml", ids[0], relation), lines[0].TrimEnd ());
				}
			}
		}

		[Fact]
		public void IdTableAndDependencyTableKeepPairsAcrossPages () {
			using (TempFolder folder = new TempFolder ()) {
				Guid[] sources = sortedIds (3);
				// Puts 2100 targets under one source so that the pairs spread across pages, as the
				// test name states.
				Guid[] many = Enumerable.Range (0, 2100).Select (i => Guid.NewGuid ()).ToArray ();
				Guid a = Guid.NewGuid (), b = Guid.NewGuid ();
				using (IdTable table = new IdTable (folder["ids.dat"], PageOperator.Mode.Create, PageOperator.Access.ReadWrite, PageOperator.Share.None)) {
					// Copy writes a whole target list for a source that has no pairs yet. Copy
					// onto a source that already has pairs throws, and so does adding the same
					// pair twice.
					table.Copy (sources[1], many);
					table.Add (sources[2], b);
					table.Add (sources[2], a);
					table.Add (sources[0], a);
					Assert.Throws<ArgumentException> (() => table.Add (sources[2], b));
					Assert.Throws<ArgumentException> (() => table.Copy (sources[1], new[] { a }));
					// Query keeps insertion order, so sources[2] yields b before a.
					Assert.Equal (many, table.Query (sources[1]));
					Assert.Equal (new[] { b, a }, table.Query (sources[2]));
					// QueryAll counts every pair: 2100 + 2 + 1 = 2103.
					Assert.Equal (2103, table.QueryAll ().Length);

					// Remove with a target drops one pair. Without a target it drops all of a
					// source's pairs, after which Query returns null.
					table.Remove (sources[2], b);
					Assert.Equal (new[] { a }, table.Query (sources[2]));
					table.Remove (sources[1]);
					Assert.Null (table.Query (sources[1]));
					StringWriter dump = new StringWriter ();
					table.Dump (dump);
					// The dump lists the remaining pairs in source id order, one id:id line each.
					// Carriage returns are stripped so the check holds for either newline style.
					Assert.Equal (string.Format ("{0}:{1}\n{2}:{1}\n", sources[0], a, sources[2]), dump.ToString ().Replace ("\r", ""));
				}

				Guid m = sources[0], n = sources[1];
				string file = folder["dependencies.dat"];
				using (DependencyTable deps = new DependencyTable (file, PageOperator.Mode.Create, PageOperator.Access.ReadWrite, PageOperator.Share.None)) {
					// Add takes all of a module's dependencies at once, so a second Add for m
					// throws ArgumentException.
					deps.Add (m, new[] { a, b });
					deps.Add (n, new[] { a });
					Assert.Throws<ArgumentException> (() => deps.Add (m, new[] { b }));
				}
				using (DependencyTable deps = new DependencyTable (file, PageOperator.Mode.Open, PageOperator.Access.ReadWrite, PageOperator.Share.None)) {
					// After reopening, m's dependencies come back in id order and a's dependents
					// are m and n. IsDependent asks whether an id has dependencies; IsDepended
					// asks whether anything depends on it.
					Assert.Equal (new[] { a, b }.OrderBy (id => id), deps.QueryDependonIds (m));
					Assert.Equal (new[] { m, n }, deps.QueryDependentIds (a));
					Assert.True (deps.IsDependent (n));
					Assert.True (deps.IsDepended (b));
					Assert.False (deps.IsDependent (a));
					// Removing m drops its pairs on both sides: m has no dependencies left, a
					// keeps only n, and nothing depends on b.
					deps.Remove (m);
				}
				using (DependencyTable deps = new DependencyTable (file, PageOperator.Mode.Open, PageOperator.Access.ReadWrite, PageOperator.Share.None)) {
					Assert.Null (deps.QueryDependonIds (m));
					Assert.Equal (new[] { n }, deps.QueryDependentIds (a));
					Assert.False (deps.IsDepended (b));
				}
			}
		}

		[Fact]
		public void AllocationMapReservesAllocatesAndFreesSlots () {
			// ReservePage(16) makes 16 free slots. AllocatePage takes the lowest free slot, 0 then
			// 1, and slot 0 is taken again once it is freed.
			AllocationMapPage map = new AllocationMapPage (0);
			map.ReservePage (16);
			Assert.Equal (0, map.AllocatePage ());
			Assert.Equal (1, map.AllocatePage ());
			map.FreePage (0);
			// 15 is the 16 slots minus slot 1, which is still allocated.
			Assert.Equal (15, map.FreePages);
			Assert.Equal (0, map.AllocatePage ());
			// Allocating a taken slot or freeing a free one throws InvalidOperationException.
			// Reserving 3, fewer than the 16 present, throws ArgumentException.
			Assert.Throws<InvalidOperationException> (() => map.AllocatePage (1));
			Assert.Throws<InvalidOperationException> (() => map.FreePage (5));
			Assert.Throws<ArgumentException> (() => map.ReservePage (3));
			// ReleasePage(8) cuts the map to 8 slots; with 0 and 1 allocated, 6 stay free, and
			// slot 8 is now out of range.
			map.ReleasePage (8);
			Assert.Equal (8, map.TotalPages);
			Assert.Equal (6, map.FreePages);
			Assert.Throws<ArgumentOutOfRangeException> (() => map.FreePage (8));
		}

		[Fact]
		public void DataIndexInsertsRemovesAndSplits () {
			DataIndexPage index = new DataIndexPage (1);
			// Insert(page, after) places a page after a given one, and -1 starts the empty table.
			// Adding 30 after 10 and then 20 after 10 gives 10, 20, 30.
			index.Insert (10, -1);
			index.Insert (30, 10);
			index.Insert (20, 10);
			Assert.Equal (new long[] { 10, 20, 30 }, new[] { 0, 1, 2 }.Select (index.GetPageTable));
			Assert.Equal (2, index.QueryIndex (30));
			// Remove shifts later entries down and leaves 0 in the freed last slot.
			index.Remove (20);
			Assert.Equal (new long[] { 10, 30, 0 }, new[] { 0, 1, 2 }.Select (index.GetPageTable));

			DataIndexPage other = new DataIndexPage (2);
			// Splitting at position 1 moves the entries from that position on into other, so index
			// keeps 10 and other receives 30.
			index.SplitPageTable (other, 1);
			Assert.Equal (1, index.Entries);
			Assert.Equal (0, index.GetPageTable (1));
			Assert.Equal (1, other.Entries);
			Assert.Equal (30, other.GetPageTable (0));
		}

		[Fact]
		public void AnInterruptedWorkSpaceWriteIsReplayedOnReadWriteOpen () {
			using (TempFolder folder = new TempFolder ()) {
				string file = folder["pages.dat"];
				long pageNumber;
				using (PageOperator po = create (file)) {
					pageNumber = po.CreateDataPage ().PageNumber;
				}
				// Leaves a staged image of the page and the work space header that counts it, as a
				// write stopped between staging and writing the page in place would.
				Page staged = new Page (pageNumber);
				staged.Data[100] = 42;
				using (FileStream stream = new FileStream (file, FileMode.Open, FileAccess.ReadWrite)) {
					long pages = stream.Length / Page.Size;
					WorkSpacePage header = new WorkSpacePage (pages - 1);
					header.Pages = 1;
					// Overwrites the file's last two pages: pages - 2 with the staged image, whose
					// byte 100 is 42, and pages - 1 with a header that counts one staged page.
					stream.Seek ((pages - 2) * Page.Size, SeekOrigin.Begin);
					stream.Write (staged.Data, 0, Page.Size);
					stream.Write (header.Data, 0, Page.Size);
				}
				// The one-argument constructor does not replay, so the page still reads 0. A
				// read-write Open replays the staged image into place, and later opens see 42 both
				// by page number and through data index 0.
				using (PageOperator po = new PageOperator (file)) {
					Assert.Equal (0, po.ReadDataPage (pageNumber).Data[100]);
				}
				using (PageOperator po = open (file)) {
					Assert.Equal (42, po.ReadDataPage (pageNumber).Data[100]);
				}
				using (PageOperator po = new PageOperator (file)) {
					Assert.Equal (42, po.ReadDataPageByDataIndex (0).Data[100]);
				}
			}
		}
	}
}
