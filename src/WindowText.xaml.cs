/*
 * Edits, live, the TextBlock that is the first child of the owner's target grid. The controls
 * start from that TextBlock's values. Each handler writes its change straight to the TextBlock and
 * then calls the owner's timer1_Start. Vertical writing is stored as the TextBlock being Hidden,
 * and a fixed size as a string in its Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ralnenex
{
    public partial class WindowText : Window
    {
        private MainWindow mw;
        private TextBlock tb;  // 編集中のテキスト

        public WindowText(MainWindow mw)
        {
            InitializeComponent();

            this.mw = mw;
            Owner = mw;

            // The grid must hold a TextBlock at index 0, or the cast throws.
            tb = (TextBlock)mw.trgW.Children[0];

            TB_Text.Text = tb.Text;
            cb_Font.ItemsSource = mw.fontLst;
            cb_Font.SelectedItem = tb.FontFamily.Source;
            BU_Col.Background = tb.Foreground;
            mw.Button_Background_Change(BU_Col);
            // Any weight other than Normal shows as bold, though toggling the box writes only Bold
            // or Normal.
            cb_Bold.IsChecked = tb.FontWeight != FontWeights.Normal;
            cb_Ital.IsChecked = tb.FontStyle != FontStyles.Normal;
            cb_Tate.IsChecked = tb.Visibility == Visibility.Hidden;
            // A null Tag shows an empty box, meaning the size follows the frame.
            TB_Size.Text = tb.Tag == null ? "" : tb.Tag.ToString();

            TB_Text.SelectAll();
            TB_Text.Focus();
        }

        // 文字列
        private void TB_Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            tb.Text = TB_Text.Text;
            mw.timer1_Start();
        }

        // フォント
        private void cb_Font_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tb.FontFamily = new FontFamily(cb_Font.SelectedItem.ToString());
            mw.timer1_Start();
        }

        // 文字色
        private void BU_Col_Click(object sender, RoutedEventArgs e)
        {
            // ReceiveBrush is seeded with the current color, so closing the picker without
            // choosing keeps the color unchanged.
            mw.ReceiveBrush = tb.Foreground;
            new WindowCol(mw).ShowDialog();
            tb.Foreground = mw.ReceiveBrush;

            BU_Col.Background = tb.Foreground;
            mw.Button_Background_Change(BU_Col);
            mw.timer1_Start();
        }

        // 太字・斜体・縦書き(縦書きはTextBlock非表示)
        private void cb_Style_Click(object sender, RoutedEventArgs e)
        {
            tb.FontWeight = cb_Bold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            tb.FontStyle = cb_Ital.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
            tb.Visibility = cb_Tate.IsChecked == true ? Visibility.Hidden : Visibility.Visible;
            mw.timer1_Start();
        }

        // 文字サイズ固定(空欄は枠に合わせる、数値以外は無視)
        private void TB_Size_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty input clears the fixed size. Text such as "abc" or "0" returns before the
            // timer starts, so the last valid size stays in Tag. Input "12" is stored as "12".
            if (TB_Size.Text == "")
            {
                tb.Tag = null;
            }
            else if (double.TryParse(TB_Size.Text, out double size) && size > 0)
            {
                tb.Tag = size.ToString();
            }
            else
            {
                return;
            }
            mw.timer1_Start();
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
