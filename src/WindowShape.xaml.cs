/*
 * Edits the shape that sits as the first child of the owner's target grid. The constructor loads
 * that shape's stroke, fill, kind and Tag-encoded settings into the controls. After the window has
 * loaded, each change of kind, number or color rebuilds the shape: it clears the grid and calls
 * the owner's matching Add_ method with the grid's size. The two color buttons also store the
 * stroke and fill brushes, which are passed on as strings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ralnenex
{
    public partial class WindowShape : Window
    {
        private MainWindow mw;
        private double st;           // 線の太さ
        /// <summary>
        /// These defaults stay in use when the current shape is not a star, so switching to star
        /// starts from 5 points and a dent of 0.38.
        /// </summary>
        private double kaku = 5;     // 星の角の数
        private double heko = 0.38;  // 星のへこみ
        private double radi = 0;     // 四角の角の丸み

        public WindowShape(MainWindow mw)
        {
            InitializeComponent();

            this.mw = mw;
            Owner = mw;

            // The grid must hold a Shape at index 0, or the cast throws.
            UIElement tempElem = mw.trgW.Children[0];
            Shape sh = (Shape)tempElem;

            st = sh.StrokeThickness;
            BU_StCol.Background = sh.Stroke;
            BU_FillCol.Background = sh.Fill ?? new SolidColorBrush(Colors.Transparent);  // 線は塗りなし

            RadioButton rb = rb_Line;
            // The full type name picks the radio button; a Line or any other type leaves rb_Line
            // selected.
            switch (tempElem.GetType().ToString())
            {
                case "System.Windows.Shapes.Rectangle":
                    rb = rb_Rct;
                    radi = ((Rectangle)tempElem).RadiusX;
                    break;
                case "System.Windows.Shapes.Ellipse":
                    rb = rb_Ell;
                    break;
                case "System.Windows.Shapes.Polygon":
                    // The polygon Tag holds "count,dent". A first field of "0" marks an arrow;
                    // otherwise it is a star, so "5,0.38" gives a five-point star with dent 0.38.
                    string[] keko = sh.Tag.ToString().Split(',');
                    rb = rb_Arrow;
                    if (keko[0] != "0")
                    {
                        rb = rb_Star;
                        kaku = double.Parse(keko[0]);
                        heko = double.Parse(keko[1]);
                    }
                    break;
                case "System.Windows.Shapes.Line":
                    // The line Tag holds four comma-separated flags, and "1" checks the matching
                    // box, so "1,0,0,1" checks boxes 1 and 4.
                    string[] lineTag = sh.Tag.ToString().Split(',');
                    cb_Ln1.IsChecked = lineTag[0] == "1";
                    cb_Ln2.IsChecked = lineTag[1] == "1";
                    cb_Ln3.IsChecked = lineTag[2] == "1";
                    cb_Ln4.IsChecked = lineTag[3] == "1";
                    break;
            }
            rb.IsChecked = true;

            TB_St.Text = st.ToString();
            TB_Kaku.Text = kaku.ToString();
            TB_Heko.Text = heko.ToString();
            TB_Radi.Text = radi.ToString();
            mw.Button_Background_Change(BU_StCol);
            mw.Button_Background_Change(BU_FillCol);

            // IsLoaded is still false here, so this call only sets which panels are visible and
            // whether fill is enabled.
            Shape_Make();
        }

        // 図形の作り直し(回転はGridのまま)
        private void Shape_Make()
        {
            // 種類ごとの設定欄
            SP_Star.Visibility = rb_Star.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SP_Rct.Visibility = rb_Rct.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SP_Line.Visibility = rb_Line.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            BU_FillCol.IsEnabled = rb_Line.IsChecked != true;

            // 開く時は作り直さない
            if (!IsLoaded)
            {
                // Handlers fired while the constructor fills the controls also stop here, so the
                // existing shape is not replaced before the window is shown.
                return;
            }

            Grid gd = mw.trgW;
            // For a SolidColorBrush the string form is "#AARRGGBB".
            string stCol = BU_StCol.Background.ToString();
            string fillCol = BU_FillCol.Background.ToString();

            // Clearing first keeps the new shape at Children[0], where the next open of this
            // window reads it.
            gd.Children.Clear();
            if (rb_Rct.IsChecked == true)
                mw.Add_rctW(gd, gd.Width, gd.Height, st, stCol, fillCol, radi, radi, 0);
            else if (rb_Ell.IsChecked == true)
                mw.Add_ellW(gd, gd.Width, gd.Height, st, stCol, fillCol, 0);
            else if (rb_Star.IsChecked == true)
                mw.Add_starW(gd, gd.Width, gd.Height, st, stCol, fillCol, kaku, heko, 0);
            else if (rb_Arrow.IsChecked == true)
                mw.Add_arrowW(gd, gd.Width, gd.Height, st, stCol, fillCol, 0);
            else
                mw.Add_lineW(gd, gd.Width, gd.Height, st, stCol, cb_Ln1.IsChecked == true, cb_Ln2.IsChecked == true, cb_Ln3.IsChecked == true, cb_Ln4.IsChecked == true, 0);
        }

        // 種類・線の向き
        private void Shape_Click(object sender, RoutedEventArgs e)
        {
            Shape_Make();
        }

        // 数値入力(数値以外は無視、角の数は1以上の整数)
        private void TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // All four boxes are re-read on any change, and a failed parse keeps the previous
            // value, so partial input such as "-" changes nothing. Only the star count is
            // range-checked: it must be an integer above zero, so "0" and "2.5" are ignored.
            if (double.TryParse(TB_St.Text, out double d)) st = d;
            if (int.TryParse(TB_Kaku.Text, out int k) && k > 0) kaku = k;
            if (double.TryParse(TB_Heko.Text, out d)) heko = d;
            if (double.TryParse(TB_Radi.Text, out d)) radi = d;

            Shape_Make();
        }

        // 線の色・塗りの色
        private void BU_Col_Click(object sender, RoutedEventArgs e)
        {
            Button bu = (Button)sender;

            // This seeds the picker so it focuses the current color, and cancelling the picker
            // leaves the button's brush as it was.
            mw.ReceiveBrush = bu.Background;
            new WindowCol(mw).ShowDialog();
            bu.Background = mw.ReceiveBrush;
            mw.Button_Background_Change(bu);

            Shape_Make();
        }

        private void BU_Menu_Click(object sender, RoutedEventArgs e)
        {
            mw.trgW_SubMenu();
        }

        private void BU_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
