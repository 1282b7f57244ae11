using System;
using System.Data;
using System.Windows.Forms;

namespace GarleVik
{
    /// <summary>
    /// The paging file grid of the restore and delete windows: SetPagedDataSource splits a table
    /// into pages of PageSize rows; the BindingNavigator moves through the pages (bs holds one
    /// entry a page) and the grid shows the current page's rows.
    /// </summary>
    public class SuperGrid : DataGridView
    {
        public int PageSize { get; set; } = 1000;
        public BindingSource bs = new BindingSource();
        private DataTable dtSource;

        public SuperGrid()
        {
            bs.CurrentChanged += (s, e) => ShowPage(bs.Position);
        }

        public void SetPagedDataSource(DataTable dataTable, BindingNavigator bnav)
        {
            dtSource = dataTable;
            int iPages = dataTable == null || dataTable.Rows.Count == 0 ? 0 : (dataTable.Rows.Count + PageSize - 1) / PageSize;
            System.Collections.Generic.List<int> lstPages = new System.Collections.Generic.List<int>();
            for (int i = 0; i < iPages; i++) lstPages.Add(i);
            bs.DataSource = lstPages;
            if (bnav != null) bnav.BindingSource = bs;
            ShowPage(0);
        }

        private void ShowPage(int iPage)
        {
            if (dtSource == null) return;
            DataTable dtPage = dtSource.Clone();
            for (int i = Math.Max(iPage, 0) * PageSize; i < dtSource.Rows.Count && i < (Math.Max(iPage, 0) + 1) * PageSize; i++)
                dtPage.ImportRow(dtSource.Rows[i]);
            DataSource = dtPage;
        }

        /// <summary>Empties the pages and the grid.</summary>
        public void Clear_BindingList()
        {
            dtSource = null;
            bs.DataSource = null;
            DataSource = null;
        }
    }
}
