/*
 * Lets the user pick one color from the owner window's color list, shown as one button per color.
 * The pick is written to the owner's ReceiveBrush, and the caller reads it back after ShowDialog
 * returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ralnenex
{
    public partial class WindowCol : Window
    {
        private MainWindow mw;

        public WindowCol(MainWindow mw)
        {
            InitializeComponent();

            this.mw = mw;
            Owner = mw;

            // 基本色のボタンを並べる
            foreach (Color col in mw.colLst)
            {
                Button bu = new Button();
                bu.Background = new SolidColorBrush(col);
                mw.Button_Background_Change(bu);
                bu.Click += new RoutedEventHandler(BU_Col_Click);
                UG_Col.Children.Add(bu);

                // 現在の色にフォーカス(枠を太く表示)
                if (bu.Background.ToString() == mw.ReceiveBrush.ToString())
                {
                    // Colors are matched by the brush's string form, so focus lands on the button
                    // whose color equals the current brush. If several buttons match, the last one
                    // keeps focus.
                    FocusManager.SetFocusedElement(this, bu);
                }
            }
        }

        // 色の決定
        private void BU_Col_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window without a click leaves ReceiveBrush as the caller set it, so the
            // old color is kept.
            mw.ReceiveBrush = ((Button)sender).Background;
            Close();
        }
    }
}
