// Replacement for the SmartXLS spreadsheet library (a paid library) with only the members that
// Galrelia's ExportToExcel calls. It keeps the cells, styles, sizes and pictures that are set and
// hands them on to NPOI when the file is written: writeXLSX gives an .xlsx, write an .xls.
// Units are those of the callers: column widths in 1/256 of a character, row heights and font
// sizes in twips (1/20 point); a picture is anchored by its first column and row and the column
// and row where it ends.
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace SmartXLS
{
    /// <summary>
    /// Font and wrapping of a range; setRangeStyle applies only the properties that were set.
    /// </summary>
    public class RangeStyle
    {
        internal bool? Bold;
        internal int? Size;
        internal string Name;
        internal bool? Wrap;

        public bool FontBold { get { return Bold ?? false; } set { Bold = value; } }
        public int FontSize { get { return Size ?? 200; } set { Size = value; } }
        public string FontName { get { return Name ?? "Arial"; } set { Name = value; } }
        public bool WordWrap { get { return Wrap ?? false; } set { Wrap = value; } }

        internal RangeStyle Clone()
        {
            return (RangeStyle)MemberwiseClone();
        }

        internal void Apply(RangeStyle changes)
        {
            Bold = changes.Bold ?? Bold;
            Size = changes.Size ?? Size;
            Name = changes.Name ?? Name;
            Wrap = changes.Wrap ?? Wrap;
        }
    }

    public class WorkBook
    {
        private class Picture
        {
            public int Col1, Row1, Col2, Row2;
            public string File;
        }

        private readonly Dictionary<long, object> _values = new Dictionary<long, object>();
        private readonly Dictionary<long, RangeStyle> _styles = new Dictionary<long, RangeStyle>();
        private readonly Dictionary<int, int> _colWidths = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _rowHeights = new Dictionary<int, int>();
        private readonly List<Picture> _pictures = new List<Picture>();
        private int _row1, _col1, _row2, _col2;

        private static long Key(int row, int col)
        {
            // Row and column share one key, with the column in the low 16 bits: row 2, column 3
            // gives 0x20003. Only columns below 65536 keep a cell of their own.
            return ((long)row << 16) | (uint)col;
        }

        public void setText(int row, int col, string text)
        {
            _values[Key(row, col)] = text;
        }

        public void setNumber(int row, int col, double number)
        {
            _values[Key(row, col)] = number;
        }

        public void setSelection(int row1, int col1, int row2, int col2)
        {
            _row1 = row1; _col1 = col1; _row2 = row2; _col2 = col2;
        }

        /// <summary>The style of the first cell of the selection.</summary>
        public RangeStyle getRangeStyle()
        {
            RangeStyle style;
            return _styles.TryGetValue(Key(_row1, _col1), out style) ? style.Clone() : new RangeStyle();
        }

        public void setRangeStyle(RangeStyle style)
        {
            for (int r = _row1; r <= _row2; r++)
                for (int c = _col1; c <= _col2; c++)
                {
                    RangeStyle cell;
                    if (!_styles.TryGetValue(Key(r, c), out cell))
                        _styles[Key(r, c)] = cell = new RangeStyle();
                    cell.Apply(style);
                }
        }

        public void setColWidth(int col, int width)
        {
            _colWidths[col] = width;
        }

        public void setRowHeight(int row, int height)
        {
            _rowHeights[row] = height;
        }

        public void addPicture(double col1, double row1, double col2, double row2, string file)
        {
            // The fractional parts of the positions are dropped, so a picture starts and ends on
            // cell edges; SmartXLS places it inside the cells by those fractions.
            _pictures.Add(new Picture { Col1 = (int)col1, Row1 = (int)row1, Col2 = (int)col2, Row2 = (int)row2, File = file });
        }

        public void writeXLSX(string file)
        {
            Write(new XSSFWorkbook(), file);
        }

        public void write(string file)
        {
            Write(new HSSFWorkbook(), file);
        }

        private void Write(IWorkbook book, string file)
        {
            ISheet sheet = book.CreateSheet("Sheet1");
            Dictionary<string, ICellStyle> cellStyles = new Dictionary<string, ICellStyle>();
            HashSet<long> keys = new HashSet<long>(_values.Keys);
            keys.UnionWith(_styles.Keys);
            foreach (long key in keys)
            {
                ICell cell = Cell(sheet, (int)(key >> 16), (int)(key & 0xFFFF));
                object value;
                if (_values.TryGetValue(key, out value))
                {
                    if (value is double)
                        cell.SetCellValue((double)value);
                    else
                        cell.SetCellValue((string)value);
                }
                RangeStyle style;
                if (_styles.TryGetValue(key, out style))
                    cell.CellStyle = CellStyle(book, cellStyles, style);
            }
            foreach (KeyValuePair<int, int> width in _colWidths)
                sheet.SetColumnWidth(width.Key, Math.Min(width.Value, 255 * 256));
            foreach (KeyValuePair<int, int> height in _rowHeights)
                (sheet.GetRow(height.Key) ?? sheet.CreateRow(height.Key)).Height = (short)height.Value;
            foreach (Picture picture in _pictures)
            {
                if (!File.Exists(picture.File))
                    continue;
                byte[] data = File.ReadAllBytes(picture.File);
                bool png = data.Length > 3 && data[0] == 0x89 && data[1] == 0x50;
                int index = book.AddPicture(data, png ? PictureType.PNG : PictureType.JPEG);
                IDrawing drawing = sheet.CreateDrawingPatriarch();
                IClientAnchor anchor = book.GetCreationHelper().CreateClientAnchor();
                anchor.Col1 = picture.Col1;
                anchor.Row1 = picture.Row1;
                anchor.Col2 = picture.Col2;
                anchor.Row2 = picture.Row2;
                drawing.CreatePicture(anchor, index);
            }
            using (FileStream stream = File.Create(file))
                book.Write(stream);
        }

        private static ICell Cell(ISheet sheet, int row, int col)
        {
            IRow r = sheet.GetRow(row) ?? sheet.CreateRow(row);
            return r.GetCell(col) ?? r.CreateCell(col);
        }

        private static ICellStyle CellStyle(IWorkbook book, Dictionary<string, ICellStyle> cache, RangeStyle style)
        {
            string key = style.FontBold + "|" + style.FontSize + "|" + style.FontName + "|" + style.WordWrap;
            ICellStyle cellStyle;
            if (cache.TryGetValue(key, out cellStyle))
                return cellStyle;
            IFont font = book.CreateFont();
            font.IsBold = style.FontBold;
            font.FontHeight = style.FontSize;
            font.FontName = style.FontName;
            cellStyle = book.CreateCellStyle();
            cellStyle.SetFont(font);
            cellStyle.WrapText = style.WordWrap;
            cache[key] = cellStyle;
            return cellStyle;
        }
    }
}
