using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// ListView in dettaglio con celle modificabili: un clic su una cella registrata con
    /// AddEditableCell apre una casella di testo sopra la cella; Invio, l'uscita dalla casella o
    /// HideTextBox riportano il testo nella cella, Esc lo annulla.
    /// </summary>
    public class EditableListView : ListView
    {
        private readonly HashSet<Point> _editable = new HashSet<Point>();
        private readonly TextBox _editor = new TextBox();
        private ListViewItem.ListViewSubItem _editing;

        public EditableListView()
        {
            View = View.Details;
            FullRowSelect = true;
            _editor.Visible = false;
            _editor.BorderStyle = BorderStyle.FixedSingle;
            _editor.KeyDown += new KeyEventHandler(_editor_KeyDown);
            _editor.Leave += delegate { HideTextBox(); };
            Controls.Add(_editor);
        }

        public void AddEditableCell(int row, int col)
        {
            _editable.Add(new Point(col, row));
        }

        public void ClearCustomCell()
        {
            _editing = null;
            _editor.Visible = false;
            _editable.Clear();
        }

        /// <summary>
        /// Chiude la casella di modifica aperta, riportando il testo nella cella
        /// </summary>
        public void HideTextBox()
        {
            if (_editing != null)
                _editing.Text = _editor.Text;
            _editing = null;
            _editor.Visible = false;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            ListViewHitTestInfo hit = HitTest(e.Location);
            if (hit.Item == null || hit.SubItem == null)
                return;
            int col = hit.Item.SubItems.IndexOf(hit.SubItem);
            if (_editable.Contains(new Point(col, hit.Item.Index)))
                EditCell(hit.Item.Index, col);
        }

        /// <summary>
        /// Apre la casella di modifica sopra la cella
        /// </summary>
        private void EditCell(int row, int col)
        {
            HideTextBox();
            ListViewItem item = Items[row];
            while (item.SubItems.Count <= col)
                item.SubItems.Add("");
            _editing = item.SubItems[col];
            Rectangle bounds = _editing.Bounds;
            if (col < Columns.Count)
                bounds.Width = Columns[col].Width;
            _editor.Bounds = bounds;
            _editor.Text = _editing.Text;
            _editor.Visible = true;
            _editor.Focus();
            _editor.SelectAll();
        }

        private void _editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                HideTextBox();
            else if (e.KeyCode == Keys.Escape)
            {
                _editing = null;
                _editor.Visible = false;
            }
        }
    }
}
