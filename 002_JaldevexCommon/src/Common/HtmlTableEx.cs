using System;
using System.Web.UI.HtmlControls;

namespace Jaldevex.Common.Common
{
    /// <summary>
    /// Часто таблицу используют для вывода данных, поэтому имеет смысл ввести свой класс, в котором сразу
    /// зануляются наиболее часто используемые свойства.
    /// </summary>
    public class HtmlTableEx: HtmlTable
    {
        /// <summary>
        /// Spacing and padding start at zero so the table can be used straight away for data
        /// layout.
        /// </summary>
        public HtmlTableEx()
            : base()
        {
            NullifyCellSpacing();
            NullifyCellPadding();
        }

        /// <summary>
        /// Builds a rowsCount by cellsCount grid of empty cells; a zero or negative count adds
        /// nothing in that dimension.
        /// </summary>
        public HtmlTableEx(Int32 rowsCount, Int32 cellsCount)
            : this()
        {
            for (Int32 i = 0; i < rowsCount; i++)
            {
                HtmlTableRow tableRow = new HtmlTableRow();
                this.Rows.Add(tableRow);
                for (Int32 j = 0; j < cellsCount; j++)
                {
                    HtmlTableCell tableCell = new HtmlTableCell();
                    tableRow.Cells.Add(tableCell);
                }
            }
        }

        #region Public methods

        public void NullifyCellPadding()
        {
            CellPadding = 0;
        }

        public void NullifyCellSpacing()
        {
            CellSpacing = 0;
        }
        #endregion

    }
}
