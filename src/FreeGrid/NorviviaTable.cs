/*
 * Maps table, row and cell markup to the ASP.NET Table, TableRow and TableCell. Tables and rows
 * add their children through the typed Rows and Cells collections rather than Controls, and a cell
 * with no content gets a non-breaking space.
 */
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;


using XmlUsing;
using SolteTec;
using WebUsing;

using DBAdapte;

using NorviviaClassExt;

namespace FreeGrid
{
    public class NorviviaTableCell : NorviviaControl
    {
        public override string GetTag()
        {
            return "td";
        }

        protected override Control CreateWebSelf(Page p)
        {
            TableCell wc = new TableCell();
            return wc;
        }
        /// <summary>
        /// base.CreateWebEnd is not called. A cell with no child controls gets &amp;nbsp;, so the
        /// td is never written empty.
        /// </summary>
        protected override void CreateWebEnd()
        {

            Control self = this.GetWebControl();
            if (self.Controls.Count == 0)
            {
                Literal lit = new Literal();
                lit.Text = "&nbsp;";
                self.Controls.Add(lit);
            }
        }
    }

    public class NorviviaTableRow : NorviviaControl
    {
        public override string GetTag()
        {
            return "tr";
        }
        protected override Control CreateWebSelf(Page p)
        {
            TableRow wc = new TableRow();
            return wc;
        }

        /// <summary>
        /// A null child is skipped. Any other child must be a TableCell, because the as cast yields
        /// null for other types.
        /// </summary>
        protected override void AddWebChild(Control cChild)
        {
            if (cChild == null)
                return;
            (this.GetWebControl() as TableRow).Cells.Add(cChild as TableCell);
        }
    }

    public class NorviviaTableControl : NorviviaControl
    {
        public const string TAG = "table";
        public override string GetTag()
        {
            return TAG;
        }

        protected override Control CreateWebSelf(Page p)
        {
            Table wc = new Table();
            return wc;
        }
        /// <summary>
        /// A null child is skipped. Any other child must be a TableRow, for the same reason as the
        /// cells of a row.
        /// </summary>
        protected override void AddWebChild(Control cChild)
        {
            if (cChild == null)
                return;
            (this.GetWebControl() as Table).Rows.Add(cChild as TableRow);
        }
    }
}
