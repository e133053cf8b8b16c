namespace Agilent.B1500.Library
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Page that stores one int, Pages, in the fields WorkSpacePageLayout adds after those of
    /// PageLayout.
    /// </summary>
    public class WorkSpacePage : Page
    {
        /// <summary>
        /// Create a new workspace page object
        /// </summary>
        public WorkSpacePage()
        {
            // A blank page starts with a count of zero so no earlier bytes are taken as a page
            // count.
            this.Pages = 0;
        }

        /// <summary>
        /// Create a workspace page object to use to read a specified page from the database
        /// </summary>
        /// <param name="pageNumber">The page number</param>
        public WorkSpacePage(long pageNumber)
            : base(pageNumber)
        {
            // The count is zeroed here too, so Pages reads 0 until the page data is loaded or
            // Pages is set; the byte[] constructor leaves it alone and keeps the stored count.
            this.Pages = 0;
        }

        /// <summary>
        /// Create a workspace page object from a byte array (used by the database access engine to line up the data after a read)
        /// </summary>
        /// <param name="data">The raw byte array read in</param>
        public WorkSpacePage(byte[] data)
            : base(data)
        {
        }

        /// <summary>
        /// Get/Set the number pages the workspace record takes
        /// </summary>
        public int Pages
        {
            get
            {
                return GetIntValue(WorkSpacePageLayout.PagesOffset);
            }

            set
            {
                this.SetValue(WorkSpacePageLayout.PagesOffset, value);
            }
        }

        /// <summary>
        /// This is used for the sizing and assignement of the contents of the raw page
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class WorkSpacePageLayout : PageLayout
        {
            /// <summary>
            /// The first part of the workspace page
            /// </summary>
            public int Pages;
            // Get the offset to the workspace layout part of the page
            public static int PagesOffset
            {
                get
                {
                    // Pack = 1 leaves no padding, so this is the field's byte offset less
                    // ContentsSize; for instance a field at byte 20 with ContentsSize 16 gives 4.
                    return Marshal.OffsetOf(typeof(WorkSpacePageLayout), "Pages").ToInt32() - ContentsSize;
                }
            }
        }
    }

}
