/*
 * Fills placeholders in an .xls template opened with NPOI and returns the workbook in memory,
 * leaving saving to the caller. For each sheet it first collects every string cell whose whole
 * text is {Name} and only then writes, so cells written while spreading lists are not scanned as
 * placeholders. A List<string> value runs downward from the placeholder, creating rows and cells
 * as needed and copying the placeholder's style. Any other value goes into the cell through
 * Convert.ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace SolteTec.Fill
{
    /// <summary>
    /// 填表数据：名称 → 值（List&lt;string&gt; 为一列多行）
    /// </summary>
    public class Content : Dictionary<string, object>
    {
    }

    public static class ExcelFiller
    {
        private static readonly Regex regName = new Regex(@"^\{(\w+)\}$");

        /// <summary>
        /// 打开 .xls 模板，把文本为 {名称} 的单元格填上该名称的值：List&lt;string&gt; 从该格向下每行一个（用该格的样式），
        /// 其他值写入该格；没有的名称写空
        /// </summary>
        public static HSSFWorkbook FillExcel(string strTemplate, Content data)
        {
            HSSFWorkbook wb;
            using (FileStream fs = File.OpenRead(strTemplate))
            {
                wb = new HSSFWorkbook(fs);
            }

            for (int s = 0; s < wb.NumberOfSheets; s++)
            {
                ISheet sheet = wb.GetSheetAt(s);
                List<ICell> lstCell = new List<ICell>();
                for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row == null) continue;
                    foreach (ICell c in row.Cells)
                    {
                        // The braces must wrap the whole text and the name must be word
                        // characters, so "x {Total}" or "{a-b}" is left unchanged.
                        if (c.CellType == CellType.String && regName.IsMatch(c.StringCellValue)) lstCell.Add(c);
                    }
                }

                foreach (ICell c in lstCell)
                {
                    object o;
                    data.TryGetValue(regName.Match(c.StringCellValue).Groups[1].Value, out o);
                    List<string> lst = o as List<string>;
                    if (lst == null)
                    {
                        // A missing name leaves o null, and Convert.ToString of null gives an
                        // empty string.
                        c.SetCellValue(Convert.ToString(o));
                        continue;
                    }
                    for (int i = 0; i < lst.Count; i++)
                    {
                        // With three items at row 5, the column's cells in rows 5 to 7 are
                        // overwritten, whatever they held.
                        IRow row = sheet.GetRow(c.RowIndex + i) ?? sheet.CreateRow(c.RowIndex + i);
                        ICell cell = row.GetCell(c.ColumnIndex) ?? row.CreateCell(c.ColumnIndex);
                        cell.CellStyle = c.CellStyle;
                        cell.SetCellValue(lst[i]);
                    }
                    if (lst.Count == 0) c.SetCellValue("");
                }
            }
            return wb;
        }
    }
}
