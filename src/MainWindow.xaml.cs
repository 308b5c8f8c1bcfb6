/*
 * Runs the main window of a page layout editor: CV1 is a page of fixed millimetre size at 4 px per
 * mm, holding one Grid frame per element, and each frame's first child (text, image, rectangle,
 * ellipse, polygon or line) decides how the frame is resized, copied, saved and printed. trgW is
 * the shared selection. Frame and handle mouse handlers set drgP/drgP_Flag, GD_Base_MouseMove
 * moves or resizes, trgW_Select redraws the overlay, and a one-shot timer refits content. Saving
 * writes index.txt beside pictures copied into a per-run folder and zips that folder. Opening
 * extracts and rebuilds, and non-zip files go to a legacy reader. Printing tiles scaled clones
 * into clipped cells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Globalization;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using RadioButton = System.Windows.Controls.RadioButton;
using RotateTransform = System.Windows.Media.RotateTransform;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using Rectangle = System.Windows.Shapes.Rectangle;
using ListBox = System.Windows.Controls.ListBox;
using FontStyles = System.Windows.FontStyles;

namespace ralnenex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Frees GDI objects. The button hover code calls it on each HBITMAP made by
        /// Bitmap.GetHbitmap, which otherwise stays allocated after the WPF BitmapSource has been
        /// built from it.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Exchange slot for a dialog. ContextMenu9_Item_Click puts the current paper brush here
        /// before showing WindowCol modally, then reads the possibly changed brush back after the
        /// dialog returns.
        /// </summary>
        public Brush ReceiveBrush { get; set; }
        /// <summary>
        /// Filled once in the constructor by GetFontFamilies with sorted, de-duplicated family
        /// names.
        /// </summary>
        public List<string> fontLst { get; set; }  // フォント
        /// <summary>
        /// Filled once by SetColLst with 64 entries: 9 greys, six 9-step hue ramps, and
        /// transparentCol last.
        /// </summary>
        public List<Color> colLst { get; set; }    // 基本色

        /// <summary>
        /// Grab offset of the pointer inside the dragged element or handle. (-1,-1) means no drag
        /// is in progress, and GD_Base_MouseMove then ignores movement.
        /// </summary>
        private Point drgP = new Point(-1, -1);  // ドラッグ中データ
        /// <summary>
        /// Alpha 1 white, nearly invisible. It is the frame background of text and shape elements,
        /// and other code recognises it by comparing brush strings with its "#01FFFFFF" form.
        /// </summary>
        private Color transparentCol = Color.FromArgb(1, 255, 255, 255); // 透明色
        /// <summary>
        /// Pixels per millimetre on the page. Paper size, default element sizes and the resize
        /// minimum all convert through it: 91 mm becomes 364 px, and the 5 mm minimum becomes 20
        /// px.
        /// </summary>
        private int PperMM = 4;  // 解像度
        /// <summary>
        /// Current paper size in millimetres, set by Set_CV1_Size and reused by Set_Zoom to size
        /// GD_Base.
        /// </summary>
        private double PaperW = 210;
        private double PaperH = 297;
        /// <summary>
        /// 0 means idle. The left-button handlers set 1 or 2, and GD_Base_MouseMove branches on it.
        /// </summary>
        private int drgP_Flag = 0;  // ドラッグ時 1:表示領域移動 2:要素サイズ調整
        /// <summary>
        /// Render scale for CV1 and the overlay. Canvas coordinates stay unscaled, so only
        /// GD_Base's size and the two transforms change with it.
        /// </summary>
        private double dZoom = 2.0;  // 拡大縮小倍率
        /// <summary>
        /// Modal editor currently open for the selection, or null. Window_Activated forwards
        /// activation to it, and drops and some menu actions close it first.
        /// </summary>
        private Window subW;
        private Grid CopyW;
        /// <summary>
        /// Selection overlay pieces, created once by Cur_Add on CV_CurBase and repositioned by
        /// trgW_Select: the round resize handle, the outline, and two dashed guide bands.
        /// </summary>
        private Grid GD_Cur = new Grid();
        private Rectangle RC_Cur = new Rectangle();
        private Rectangle RC_CurH = new Rectangle();
        private Rectangle RC_CurV = new Rectangle();
        /// <summary>
        /// The selected frame, shared by nearly every method here. It is a Grid on CV1 whose first
        /// child decides its kind. Many methods read trgW.Children[0] without a null check, so they
        /// are reached only while something is selected.
        /// </summary>
        public Grid trgW;  // 一時的Gridエレメント
        /// <summary>
        /// One-shot timer. It is armed after edits and during resize moves, and its tick refits the
        /// selected element's content and stops the timer again.
        /// </summary>
        private DispatcherTimer timer1;
        /// <summary>
        /// Folder listed by the open/save panel, built in the constructor from the drive-root
        /// config file plus a fixed folder name.
        /// </summary>
        private string savePath = "";
        private string appdataPath;
        /// <summary>
        /// Per-run working folder that holds index.txt and the copied image files. Its contents are
        /// exactly what gets zipped on save.
        /// </summary>
        private string tmpFolder;
        private string indexFile;
        /// <summary>
        /// Printer settings and queue chosen in the last print dialog. They are handed back to the
        /// next dialog, so the choices persist while the program runs.
        /// </summary>
        private PrintTicket ticket;
        private PrintQueue queue;

        public MainWindow()
        {
            InitializeComponent();

            // tb0 only ever shows a child count written by trgW_Size_Change, and it is kept
            // hidden.
            tb0.Visibility = Visibility.Hidden;

            // AllowDrop lets CV1_DragEnter/CV1_Drop receive files. Clipping hides parts of
            // elements that stick out past the paper, which OverCheck permits up to half an
            // element.
            CV1.AllowDrop = true;
            CV1.ClipToBounds = true;
            CV_CurBase.ClipToBounds = true;
            menu_Shape.Visibility = Visibility.Hidden;
            menu_Zoom.Visibility = Visibility.Hidden;

            MenuItem contextItem;           // メニューアイテム作業用
            // セパレーターの表示・非表示・グレー/白化は、ここでひとつひとつを指定。
            foreach (UIElement element in ((ContextMenu)FindResource("ContextMenu1")).Items)
            {
                // Items are matched first by runtime type name and then by x:Name, so renaming an
                // entry in the ContextMenu1 resource silently stops it from being hidden. Item11
                // to Item13 and sp11/sp12 are hidden here, and trgW_SubMenu toggles only sp15 and
                // Item18.
                switch (element.GetType().ToString())
                {
                    case "System.Windows.Controls.Separator":
                        Separator sp = (Separator)element;

                        if (sp.Name == "sp11")
                        {
                            sp.Visibility = Visibility.Hidden;
                        }

                        if (sp.Name == "sp12")
                        {
                            sp.Visibility = Visibility.Hidden;
                        }
                        break;
                    case "System.Windows.Controls.MenuItem":
                        contextItem = (MenuItem)element;

                        if (contextItem.Name == "Item11")
                        {
                            contextItem.Visibility = Visibility.Hidden;
                        }
                        if (contextItem.Name == "Item12")
                        {
                            contextItem.Visibility = Visibility.Hidden;
                        }
                        if (contextItem.Name == "Item13")
                        {
                            contextItem.Visibility = Visibility.Hidden;
                        }
                        break;
                }
            }

            // Index 0 collapses both side panels at start-up.
            Panel_Change(0);

            FileVersionInfo exeInfo = FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location); // アプリケーションファイルのバージョンを取得(csファイルではVer表示のバージョンの変更不要にしたい)
            // The minor part is padded to two digits, so file version 2.5 shows as "Ver. 2.05",
            // followed by spaces.
            lbVer.Content = "Ver. " + exeInfo.FileMajorPart.ToString() + "." + exeInfo.FileMinorPart.ToString("00") + "     ";

            // BaseDirectory ends with a separator, so GetParent returns that same folder and Name
            // is the executable's own folder name. An exe in D:\Tools\App\ gets a settings folder
            // named App under the roaming AppData folder.
            appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Name; // appdataパス

            // A timestamp down to hundredths of a second gives each run its own working folder, so
            // two running instances do not share images or index.txt.
            tmpFolder = appdataPath + "\\tmp" + String.Format("{0:yyyy_MM_dd___HH_mm_ss_ff}", DateTime.Now); // 拡張ファイル展開先パス

            // index.txt describes the whole page. indexFile_Create writes it and indexFile_Load
            // reads it.
            indexFile = tmpFolder + "\\index.txt";

            // ユーザーappdataフォルダに出力
            if (!Directory.Exists(appdataPath))
            {
                Directory.CreateDirectory(appdataPath);
            }

            // Removes a leftover folder of the same name before anything is copied into it.
            tmpFolder_Clear();

            //　選択表示追加
            Cur_Add();

            // The overlay stays hidden until trgW_Select runs with a non-null frame.
            CV_CurBase.Visibility = Visibility.Hidden;

            // Default page of 91×55 mm, i.e. 364×220 px. The second argument becomes CV1.Tag and
            // is written as the page name on save.
            Set_CV1_Size("91,55", "名刺 横長");   // 用紙サイズ  

            // 拡大・縮小用タイマー
            timer1 = new DispatcherTimer();
            // The timer starts stopped. timer1_Start arms it and each tick stops it again, so it
            // fires once per arming.
            timer1.Stop();
            timer1.Interval = TimeSpan.FromSeconds(0.1);
            timer1.Tick += new EventHandler(timer1_Tick);

            // フォント列挙
            fontLst = GetFontFamilies();

            // 基本色列挙
            colLst = SetColLst();

            // アプリケーション間メッセージ受信(WndProc)
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
            // EnsureHandle creates the HWND before the window is shown, so WM_COPYDATA messages
            // reach WndProc from construction on.
            source.AddHook(new HwndSourceHook(WndProc));

            // 保存パスコンフィグファイル読込
            string confFulePath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3) + "nspath.txt";

            // The config file sits in the root of the drive holding the executable, e.g.
            // D:\nspath.txt, and is read as Shift_JIS. Its first line is a folder prefix that must
            // end with a separator.
            if (File.Exists(confFulePath))
            {
                StreamReader sr = new StreamReader(confFulePath, Encoding.GetEncoding("Shift_JIS"));
                confFulePath = sr.ReadLine();       // 保存パス取得
                sr.Close();
                // The existence check drops the last character, so "E:\Data\" is tested as
                // "E:\Data". An empty line or a missing folder falls back to the drive root.
                if (String.IsNullOrEmpty(confFulePath) || !Directory.Exists(confFulePath.Substring(0, confFulePath.Length - 1)))
                {
                    confFulePath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);  // パスが空か当該ドライブにない場合はドライブ直下にする
                }
            }
            else
            {
                confFulePath = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);  // ファイルもなかったらドライブ直下にする
            }

            // The prefix is joined without a separator, which is why the configured line has to
            // end with one.
            savePath = confFulePath + "名刺_Data";

            // Directory.CreateDirectory leaves an existing folder untouched, so the save folder is
            // only actually created when it is absent.
            if (!File.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            TB_FilePath.Text = savePath;

            // ini読込
            iniFile_Load();

            // 即実行用起動ファイル読込
            StartupFile_Load();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Shutdown order: delete the working folder, persist the print margins and frame
            // option, then remove the registry value used for printing in case it is still set.
            tmpFolder_Clear();
            iniFile_Save();
            reg_PreferLegacyPrintDialog_Delete();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Keeps an open modal editor in front when the main window is activated.
            subW?.Activate();
        }

        // ショートカットキー
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl combinations are ignored entirely. Only Shift+F12 does anything, loading the
            // same hand-off image as the WM_COPYDATA path.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                if (e.Key.ToString() == "F12")  //デバッグ用
                {
                    ReceiveImage();
                }
            }
        }

        // ウインドウサイズ変更時
        private void gd_Base_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both side panels are 320 px wide and fill the scroll viewer's height less 16 px top
            // and bottom. The file panel is pinned left and the settings panel right, each 16 px
            // in from its edge.
            const int m = 16;
            GD_File.Width = 320;
            GD_File.Height = SV_Base.ActualHeight - m * 2;
            GD_File.Margin = new Thickness(m, SV_Base.Margin.Top + m, 0, 0);
            GD_File.HorizontalAlignment = HorizontalAlignment.Left;
            GD_Settings.Width = 320;
            GD_Settings.Height = SV_Base.ActualHeight - m * 2;
            GD_Settings.Margin = new Thickness(0, SV_Base.Margin.Top + m, m, 0);
            GD_Settings.HorizontalAlignment = HorizontalAlignment.Right;
        }

        // アプリケーション間メッセージ
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Standard Win32 message number for WM_COPYDATA. For this message, lParam points to a
            // COPYDATASTRUCT describing the sender's data.
            const int WM_COPYDATA = 0x004A;

            if (msg == WM_COPYDATA)
            {
                // lpData is read as a null-terminated ANSI string, regardless of cbData. Only an
                // exact match with the fixed command string loads the image. handled is left false
                // and zero is returned, so other processing still sees the message.
                COPYDATASTRUCT st = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
                string msgstr = Marshal.PtrToStringAnsi(st.lpData);

                if (msgstr == "123_1")
                {
                    ReceiveImage();
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT layout field for field. Field order and types must stay
        /// as they are for PtrToStructure to read it correctly.
        /// </summary>
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        private void ReceiveImage()
        {
            // Hand-off file with a fixed name in the per-user settings folder. If no other program
            // has written it, nothing happens.
            string temppath = appdataPath + "\\napp5m.sys";

            if (!File.Exists(temppath))
            {
                return;
            }

            // Goes through the same path as a dropped image: the file is copied into the working
            // folder and becomes the selected element.
            open_imgFile(temppath);
        }

        //　ボタンにマウスカーソル入った時
        private void menu_MouseEnter(object sender, MouseEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        //　ボタンからマウスカーソル離れた時
        private void menu_MouseLeave(object sender, MouseEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        //　ボタンフォーカス獲得時
        private void button_GotFocus(object sender, RoutedEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        //　ボタンフォーカス消失時
        private void button_LostFocus(object sender, RoutedEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        //　ボタン着色
        private void button_Enter_Sub(object sender)
        {
            // Each button's Tag holds the icon file name under Assets. A button without a Tag
            // would throw here.
            Button bu = (Button)sender;
            string resName = bu.Tag.ToString();
            using (Stream strm = Application.GetResourceStream(new Uri("Assets/" + resName, UriKind.Relative)).Stream)
            using (Bitmap srcBmp = new Bitmap(strm))
            {
                // Per-pixel pass over the icon. Blue is quantised to 0 or 128 by integer division
                // (200 becomes 128, 90 becomes 0), and FromArgb without alpha makes every pixel
                // opaque, which produces the hover look.
                for (int ix = 0; ix < srcBmp.Width; ix++)
                {
                    for (int iy = 0; iy < srcBmp.Height; iy++)
                    {
                        System.Drawing.Color pixel = srcBmp.GetPixel(ix, iy);
                        srcBmp.SetPixel(ix, iy, System.Drawing.Color.FromArgb(pixel.R, pixel.G, pixel.B / 128 * 128));
                    }
                }

                // GetHbitmap allocates a GDI bitmap. The brush source is built from it and the
                // handle is released with DeleteObject right after, so repeated hovering does not
                // pile up handles.
                IntPtr ip = srcBmp.GetHbitmap();
                ImageBrush ibs = new ImageBrush();
                ibs.ImageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

                bu.Background = ibs;
                DeleteObject(ip);
            };
        }

        //　ボタン元に戻す
        private void button_Leave_Sub(object sender)
        {
            Button bu = (Button)sender;
            string resName = bu.Tag.ToString();
            // Reloads the untouched icon from resources, undoing the hover recolouring.
            using (Stream strm = Application.GetResourceStream(new Uri("Assets/" + resName, UriKind.Relative)).Stream)
            using (Bitmap srcBmp = new Bitmap(strm))
            {
                IntPtr ip = srcBmp.GetHbitmap();
                ImageBrush ibs = new ImageBrush();
                ibs.ImageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bu.Background = ibs;
                DeleteObject(ip);
            };
        }

        // フォント選択肢リスト作成
        private List<string> GetFontFamilies()
        {
            // Collects names from every typeface that has a glyph face. The Win32 family name in
            // the current culture is preferred, and the en-US name is used when that lookup gives
            // null.
            CultureInfo currentCulture = CultureInfo.CurrentCulture;
            CultureInfo English = new CultureInfo("en-US");
            List<string> fonts = new List<string>();

            foreach (var fontFamily in Fonts.SystemFontFamilies)
            {
                foreach (var typeface in fontFamily.GetTypefaces())
                {
                    typeface.TryGetGlyphTypeface(out GlyphTypeface glyph);

                    if (glyph != null)
                    {
                        string fontName = glyph.Win32FamilyNames[currentCulture] ?? glyph.Win32FamilyNames[English];

                        // Several typefaces of one family share a name, so duplicates are skipped.
                        // Sort then orders the names with the default string comparer.
                        if (!fonts.Contains(fontName))
                        {
                            fonts.Add(fontName);
                        }
                    }
                }
            }
            fonts.Sort();
            return fonts;
        }

        // 基本色リストの作成
        private List<Color> SetColLst()
        {
            // Builds the 64-colour palette offered to colour pickers.
            int i, x, j;
            List<Color> colLst = new List<Color>();

            // Greys: i steps 0, 32, ..., 256, and 256 is clamped, giving 0, 32, 64, 96, 128, 160,
            // 192, 224, 255.
            for (i = 0; i < 257; i = i + 32)
            {
                x = i;
                if (x > 255) { x = 255; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(x), Convert.ToByte(x), Convert.ToByte(x)));
            }

            // Each hue ramp has 9 steps. x runs 96, 128, 160, 192, 224, then 255 (clamped) for i =
            // 5..8. j stays 0 until i = 6, then rises to 64, 128 and 192. The ramp therefore goes
            // from dark to full and then pales toward white. This loop puts x in red only.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(x), Convert.ToByte(j), Convert.ToByte(j)));
            }

            // Yellow ramp: red and green carry x, blue carries j.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(x), Convert.ToByte(x), Convert.ToByte(j)));
            }

            // Green ramp: only green carries x.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(j), Convert.ToByte(x), Convert.ToByte(j)));
            }

            // Cyan ramp: green and blue carry x.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(j), Convert.ToByte(x), Convert.ToByte(x)));
            }

            // Blue ramp: only blue carries x.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(j), Convert.ToByte(j), Convert.ToByte(x)));
            }

            // Magenta ramp: red and blue carry x.
            for (i = 0; i < 9; i++)
            {
                x = i * 32 + 96;
                j = 0;
                if (x > 255) { x = 255; }
                if (i > 5) { j = (i - 5) * 64; }
                colLst.Add(Color.FromArgb(255, Convert.ToByte(x), Convert.ToByte(j), Convert.ToByte(x)));
            }

            // transparentCol closes the list, so it can be picked like any other colour.
            colLst.Add(transparentCol);

            return colLst;
        }

        // 色文字列から色オブジェクトへ
        private Color ConvCol_toColor(string str)
        {
            // Expects the "#AARRGGBB" text that Color and SolidColorBrush produce from ToString.
            // Anything shorter than 9 characters becomes black. "#FF112233" yields alpha 255, red
            // 0x11, green 0x22, blue 0x33. Non-hex digits throw FormatException.
            if (str.Length < 9)
            {
                return Colors.Black;
            }

            int a = Convert.ToInt32(str.Substring(1, 2), 16);
            int r = Convert.ToInt32(str.Substring(3, 2), 16);
            int g = Convert.ToInt32(str.Substring(5, 2), 16);
            int b = Convert.ToInt32(str.Substring(7, 2), 16);

            return Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b);
        }

        // ボタンの背景非表示用
        public void Button_Background_Change(Button bu)
        {
            // Brushes are compared through their string form, so only a solid alpha-1 white
            // (#01FFFFFF) is labelled as transparent. A fully transparent brush is not.
            if (bu.Background.ToString() == transparentCol.ToString())
            {
                bu.Content = "透明";
            }
            else
            {
                bu.Content = "";
            }
        }

        // 表示拡大率ボタン
        private void menu_Zoom_Click(object sender, RoutedEventArgs e)
        {
            // Zoom steps up by 0.2 and wraps. From 2.0 the next value exceeds 2.0 and resets to
            // 1.0, then goes 1.2, 1.4 and so on. Floating-point sums may land slightly below the
            // decimal values.
            dZoom += 0.2;
            if (dZoom > 2.0)
            {
                dZoom = 1.0;
            }
            Set_Zoom();
        }

        // weldevoボタン
        private void menu_weldevo_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.weldevo.jp");
        }

        // ヘルプボタン
        private void menu_Help_Click(object sender, RoutedEventArgs e)
        {
            // The relative name resolves against the process's current directory. If the file is
            // absent, the button does nothing.
            string path = "ralnenex.htm";

            if (File.Exists(path))
            {
                Process.Start(path);
            }
        }

        // 新規ボタン
        private void menu_Page_Click(object sender, RoutedEventArgs e)
        {
            // With nothing on the page there is nothing to discard, so there is no prompt and no
            // reset.
            if (CV1.Children.Count < 1)
            {
                return;
            }

            if (MessageBox.Show("編集をクリアしますか?", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            // Clearing the canvas and deleting the working folder drops every image copied for
            // this page. Later images recreate the folder through open_imgFile.
            CV1_Clear();
            tmpFolder_Clear();
            if (!Directory.Exists(appdataPath))
            {
                Directory.CreateDirectory(appdataPath);
            }

            // Deletes every subfolder of the app data folder, including temp folders left by other
            // runs, unless another instance is running and still uses its own. The current temp
            // folder was already removed just above.
            string[] tmpDirectories = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1 ? new string[0] : Directory.GetDirectories(appdataPath);
            foreach (string F in tmpDirectories)
            {
                Directory.Delete(F, true);
            }   // 他にも残っている場合を考慮。一応、消す。

            // After a reset, the optional startup document is loaded again, so the page returns to
            // its launch state.
            StartupFile_Load();
        }

        // 即実行用起動ファイル読込
        private void StartupFile_Load()
        {
            // Looks next to the executable for a fixed-name document. If present, it is opened
            // through FileOpen like any saved file.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ralnenex_startupfile";

            // The paper background is reset to white before the optional load, which replaces it
            // if the file carries a colour.
            GD1.Background = new SolidColorBrush(Colors.White);

            if (File.Exists(path))
            {
                FileOpen(path);
            }
        }

        // 用紙サイズ設定
        private void Set_CV1_Size(string t, string n)
        {
            // t is "width,height" in millimetres, parsed with the current culture. "91,55" gives
            // CV1 364×220 px and a 40 px margin around GD_Base.
            string[] tArr = t.Split(',');

            PaperW = double.Parse(tArr[0]);
            PaperH = double.Parse(tArr[1]);

            CV_CurBase.Width = PaperW * PperMM;
            CV_CurBase.Height = PaperH * PperMM;

            CV1.Width = PaperW * PperMM;
            CV1.Height = PaperH * PperMM;

            CV1.Tag = n;

            GD_Base.Width = PaperW * PperMM;
            GD_Base.Height = PaperH * PperMM;

            GD_Base.Margin = new Thickness(PperMM * 10, PperMM * 10, PperMM * 10, PperMM * 10);

            // Elements are pulled back inside the new bounds first. Set_Zoom then recomputes
            // GD_Base for the current zoom, overwriting the unzoomed size set just above.
            Hamidashi_Check();

            Set_Zoom();
        }

        // 表示拡大縮小
        private void Set_Zoom()
        {
            // GD_Base takes the zoomed size so scrolling covers the scaled page, while CV1 and the
            // overlay keep their unscaled size and are only rendered larger. At zoom 2, a 364×220
            // page occupies 728×440. Positions taken with GetPosition on these canvases stay in
            // unscaled units.
            GD_Base.Width = PaperW * PperMM * dZoom;
            GD_Base.Height = PaperH * PperMM * dZoom;

            ScaleTransform sct = new ScaleTransform();
            sct.ScaleX = dZoom;
            sct.ScaleY = dZoom;

            // Both canvases share one transform instance, so the selection overlay stays aligned
            // with the page at every zoom.
            CV1.RenderTransform = sct;
            CV_CurBase.RenderTransform = sct;
        }

        private void Hamidashi_Check()
        {
            if (CV1.Children.Count == 0)
            {
                return;
            }

            // Only right and bottom overflow is corrected. A 100 px wide element at left 300 on a
            // 364 px page moves to 264. An element wider than the page ends up with a negative
            // left. Every child of CV1 is cast to Grid.
            for (int i = 0; i < CV1.Children.Count; i++)
            {
                Grid gd = (Grid)CV1.Children[i];
                if (Canvas.GetLeft(gd) > CV1.Width - gd.Width)
                {
                    Canvas.SetLeft(gd, CV1.Width - gd.Width);
                }
                if (Canvas.GetTop(gd) > CV1.Height - gd.Height)
                {
                    Canvas.SetTop(gd, CV1.Height - gd.Height);
                }

                // The selected element is selected again so the overlay follows its corrected
                // position.
                if (gd == trgW)
                {
                    trgW_Select(trgW);
                }
            }
        }

        // CV1のクリア
        private void CV1_Clear()
        {
            if (CV1.Children.Count > 0)
            {
                // Detaches the three mouse handlers that New_txtW, New_imgW and New_ShapeW attach,
                // then drops all children.
                for (int i = 0; i < CV1.Children.Count; i++)
                {
                    Grid gd = (Grid)CV1.Children[i];
                    {
                        gd.MouseLeftButtonDown -= gd_MouseLeftButtonDown;
                        gd.MouseLeftButtonUp -= gd_MouseLeftButtonUp;
                        gd.MouseRightButtonUp -= gd_MouseRightButtonUp;
                    }
                }
            }
            CV1.Children.Clear();

            // Nothing remains selected, so the overlay is hidden as well.
            trgW = null;
            CV_CurBase.Visibility = Visibility.Hidden;
        }

        // DLゾーンからDrag時
        private void CV1_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted. Any other data shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        // (ドラッグ&ドロップ)
        private void CV1_Drop(object sender, DragEventArgs e)
        {
            // An open editor is closed first because the drop can replace or reselect trgW.
            subW?.Close();

            string[] str = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            // Only the first dropped file is used, and its extension is compared in lower case.
            string ext = Path.GetExtension(str[0]).ToLower();

            if (ext == ".nspop")
            {
                // Extracting replaces the working folder, so images of the current page are lost.
                // The user may cancel when the page is not empty.
                if (CV1.Children.Count > 0 && MessageBox.Show("現在の編集を破棄しますか?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    return;
                }
                tmp_Extract(str[0]);
                indexFile_Load();
            }
            // Images are added on top of the current page instead of replacing it.
            if ((ext == ".png") || (ext == ".bmp") || (ext == ".jpg") || (ext == ".gif") || (ext == ".jpeg"))
            {
                open_imgFile(str[0]);
            }
        }

        private void CV1_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void GD1_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click on the paper background opens the paper menu. Right-clicks on elements
            // are marked handled in their own handler.
            ContextMenu contextMenu = (ContextMenu)FindResource("ContextMenu9");
            contextMenu.IsOpen = true;
        }

        // ContextMenu9用イベント
        private void ContextMenu9_Item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;

            // Only Item90 is handled. Other item names do nothing.
            switch (menuItem.Name)
            {
                case "Item90": // 用紙の背景色
                    // The dialog works on ReceiveBrush. After ShowDialog returns, whatever is
                    // there becomes the paper background.
                    ReceiveBrush = GD1.Background;
                    WindowCol W90 = new WindowCol(this);
                    W90.ShowDialog();
                    GD1.Background = ReceiveBrush;
                    break;
            }
        }

        private void menu_Text_Click(object sender, RoutedEventArgs e)
        {
            // New text starts as a 25×10 mm frame (100×40 px) at the scroll viewer's current
            // offsets, with font size 40, opaque black, in the window's own font family.
            double wid = 25 * PperMM;
            double hei = 10 * PperMM;
            double iX = SV_Base.HorizontalOffset;
            double iY = SV_Base.VerticalOffset;

            string Text = "新規テキスト";
            string fntFam = this.FontFamily.ToString();
            double fntSize = 40;
            string fntCol = "#ff000000";
            bool fntBold = false;
            bool fntItal = false;

            // An empty visibility keeps the TextBlock visible (horizontal text), and an empty tag
            // leaves the font size auto-fitted.
            string visibility = ""; //Visible or Hidden
            string tag = "";

            trgW = New_txtW(CV1, wid, hei, iX, iY, Text, fntFam, fntSize, visibility, tag, fntCol, fntBold, fntItal, 0);

            // The timer fits the font to the frame on a later tick, after the new TextBlock has
            // had a layout pass. The editor below opens modally straight away.
            timer1_Start();

            trgW_Select(trgW);

            gd_MouseRightButtunUp_Sub();
        }

        private Grid New_txtW(Canvas par, double wid, double hei, double iX, double iY, string Text, string fntFam, double fntSize, string visibility, string tag, string fntCol, bool fntBold, bool fntItal, double rota)
        {
            // Builds a text element: a Grid frame whose first child is the TextBlock. Vertical
            // text later adds Labels after it as children 1..n.
            Grid gd = new Grid();

            TextBlock tb = new TextBlock();
            tb.Background = new SolidColorBrush(Colors.Transparent);
            tb.Foreground = new SolidColorBrush(ConvCol_toColor(fntCol));
            tb.HorizontalAlignment = HorizontalAlignment.Left;
            tb.VerticalAlignment = VerticalAlignment.Top;
            tb.Margin = new Thickness(0);
            tb.FontFamily = new System.Windows.Media.FontFamily(fntFam);
            tb.FontSize = fntSize;
            tb.FontWeight = fntBold ? FontWeights.Bold : FontWeights.Normal;
            tb.FontStyle = fntItal ? FontStyles.Italic : FontStyles.Normal;
            tb.Text = Text;

            // A non-empty tag is a fixed font size as text. txtW_FontSize_Set and
            // txtW_TATEGAKI_Add honour it instead of fitting.
            if (tag != "")
            {
                tb.Tag = tag;
            }

            // A hidden TextBlock marks vertical mode. The text stays in it for editing and saving
            // while txtW_TATEGAKI_Add draws per-character labels.
            if (visibility == "Hidden")
            {
                tb.Visibility = Visibility.Hidden;
            }

            gd.Children.Add(tb);

            gd.Width = wid;
            gd.Height = hei;
            // The near-transparent background gives the frame a hit-test surface over its whole
            // area, not only over the glyphs.
            gd.Background = new SolidColorBrush(transparentCol);

            // Rotation is about the frame's centre. trgW_Rotate with F = 1 sets an absolute angle.
            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            // The position is rounded down to an even pixel count by Adjust_PperMM, e.g. 7.9
            // becomes 6.
            Canvas.SetLeft(gd, Adjust_PperMM(iX));
            Canvas.SetTop(gd, Adjust_PperMM(iY));
            par.Children.Add(gd);

            // Only elements on the editing canvas get mouse handlers. CV1_Clear and trgW_Delete
            // remove the same three.
            if (par == CV1)
            {
                gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
                gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
                gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
            }

            return gd;
        }

        // テキスト要素のフォントサイズ調整
        private void txtW_FontSize_Set(TextBlock tb)
        {
            // A fixed size in Tag wins over fitting, and it must parse as a double.
            if (tb.Tag != null)
            {
                tb.FontSize = double.Parse(tb.Tag.ToString());
                return;
            }
            // The fit factor is the smaller of the width ratio and the height ratio, because the
            // second step reduces z to y/ty. A 100×40 frame with text measured at 200×30 at size
            // 40 gives z = 0.5. Since 30×0.5 = 15 fits, the size becomes 20. Sizes under 6 are
            // raised to 6.
            double z = 0;
            double iFontSize = tb.FontSize;
            double x = trgW.Width;
            double y = trgW.Height;
            double tx = tb.ActualWidth;
            double ty = tb.ActualHeight;

            // ActualWidth/ActualHeight are zero before the first layout pass. In that case the
            // size is left alone until a later call.
            if (tx == 0 || ty == 0)
            {
                return;
            }

            z = x / tx;
            if (ty * z > y) z = z * y / (ty * z);

            iFontSize = iFontSize * z;

            if (iFontSize < 6)
            {
                iFontSize = 6;
            }

            tb.FontSize = iFontSize;
        }

        // 縦書きテキスト要素のクリア
        private void txtW_TATEGAKI_Clear(Grid gd, TextBlock tb)
        {
            // Removes every child after index 0 (the vertical-text labels), keeping the TextBlock.
            // A frame holding only the TextBlock is left as is.
            if (gd.Children.Count < 2)
            {
                return;
            }

            for (int i = (gd.Children.Count - 1); i > 0; i--)
            {
                gd.Children.Remove(gd.Children[i]);
            }
        }

        // 縦書きテキスト要素の生成
        private void txtW_TATEGAKI_Add(Grid gd, TextBlock tb)
        {
            // All three line-break conventions become separators. row is the number of lines and
            // len is the longest line's character count, which together set the grid of character
            // cells.
            string[] txtArr = tb.Text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            int len;
            int row = txtArr.Length;

            len = 0;
            for (int i = 0; i < txtArr.Length; i++)
            {
                if (len < txtArr[i].Length)
                {
                    len = txtArr[i].Length;
                }
            }

            double txtMrg = 0;
            double TempFontSize = 0;
            // A numeric Tag is the fixed font size. tb100 is a reference whose width per font size
            // converts between font size and cell pitch.
            if (tb.Tag != null && double.TryParse(tb.Tag.ToString(), out TempFontSize))
            {
                txtMrg = TempFontSize;
            }

            // From here on, iFontSize is the cell pitch in pixels and txtMrg is the label font
            // size.
            double iFontSize = txtMrg / tb100.FontSize * tb100.ActualWidth;

            // Without a fixed size, the pitch fits the frame as min(width / len, height / row). A
            // 200×100 frame with lines "abcd" and "ef" gives 200/4 = 50, and 50×2 = 100 fits, so
            // the pitch is 50. The font size is then derived back through tb100.
            if (txtMrg == 0)
            {
                iFontSize = gd.Width / len;
                if (iFontSize * row > gd.Height)
                {
                    iFontSize = gd.Height / row;
                }
                txtMrg = iFontSize / tb100.ActualWidth * tb100.FontSize;
            }

            for (int r = 0; r < txtArr.Length; r++)
            {
                for (int c = 0; c < txtArr[r].Length; c++)
                {
                    Label lb = new Label();
                    lb.Foreground = tb.Foreground;
                    // Each label is three cells square and shifted one cell up and left, so its
                    // centre sits on the centre of cell (c, r). At pitch 50, character c = 2 on
                    // row 0 spans 50..200 horizontally and is centred at 125.
                    lb.Width = iFontSize * 3;
                    lb.Height = iFontSize * 3;
                    string txt = txtArr[r].Substring(c, 1);
                    lb.HorizontalAlignment = HorizontalAlignment.Left;
                    lb.VerticalAlignment = VerticalAlignment.Top;
                    lb.HorizontalContentAlignment = HorizontalAlignment.Center;
                    lb.VerticalContentAlignment = VerticalAlignment.Center;
                    lb.Margin = new Thickness(c * iFontSize - iFontSize, r * iFontSize - iFontSize, 0, 0);
                    lb.FontFamily = tb.FontFamily;
                    lb.FontSize = txtMrg;
                    lb.FontWeight = tb.FontWeight;
                    lb.FontStyle = tb.FontStyle;
                    lb.Content = txt;
                    lb.RenderTransformOrigin = new Point(0.5, 0.5);

                    // Each label gets its own new group that rotates it 270° about its own centre.
                    TransformGroup tg = gd.RenderTransform as TransformGroup;
                    {
                        RotateTransform rt = new RotateTransform();
                        rt.Angle = 270;
                        tg = new TransformGroup();
                        tg.Children.Add(rt);
                    }
                    lb.RenderTransform = tg;

                    // Small kana and some punctuation get their offset or rotation adjusted before
                    // the label is added to the frame.
                    lb_ExceptionHandling(lb);

                    gd.Children.Add(lb);
                }
            }
        }

        // 縦書きで都合の悪い文字の微調整(ぁぃぅぇぉ、。「)
        private void lb_ExceptionHandling(Label lb)
        {
            // Small kana move up and left by 5 % of the label height. Labels are three cells high,
            // so that is 7.5 px at pitch 50.
            string txt = lb.Content.ToString();

            if (txt == "ぁ" || txt == "ぃ" || txt == "ぅ" || txt == "ぇ" || txt == "ぉ" || txt == "っ" || txt == "ゃ" || txt == "ゅ" || txt == "ょ" || txt == "ゎ"
                || txt == "ァ" || txt == "ィ" || txt == "ゥ" || txt == "ェ" || txt == "ォ" || txt == "ッ" || txt == "ャ" || txt == "ュ" || txt == "ョ" || txt == "ヮ")
            {
                lb.Margin = new Thickness(lb.Margin.Left - lb.Height * 0.05, lb.Margin.Top - lb.Height * 0.05, 0, 0);
            }

            // The ideographic comma and full stop move 15 % of the label height left and 20 % up.
            if (txt == "。" || txt == "、")
            {
                lb.Margin = new Thickness(lb.Margin.Left - lb.Height * 0.15, lb.Margin.Top - lb.Height * 0.20, 0, 0);
            }

            // Long-vowel mark, dash and wave get a new transform (90° rotation plus horizontal
            // mirror) that replaces the 270° turn set by the caller.
            if (txt == "ー" || txt == "－" || txt == "～")
            {
                lb.RenderTransformOrigin = new Point(0.5, 0.5);

                TransformGroup tg = lb.RenderTransform as TransformGroup;
                {
                    RotateTransform rt = new RotateTransform();
                    ScaleTransform st = new ScaleTransform();
                    rt.Angle = 90;
                    st.ScaleX = -1;
                    tg = new TransformGroup();
                    tg.Children.Add(rt);
                    tg.Children.Add(st);
                }
                lb.RenderTransform = tg;
            }

            // Brackets get a 0° rotation, which replaces the caller's 270° turn and leaves them as
            // drawn.
            if (txt == "「" || txt == "」" || txt == "『" || txt == "』" || txt == "［" || txt == "］" || txt == "【" || txt == "】" || txt == "（" || txt == "）"
                || txt == "｛" || txt == "｝" || txt == "〔" || txt == "〕" || txt == "＜" || txt == "＞" || txt == "〖" || txt == "〗")
            {
                lb.RenderTransformOrigin = new Point(0.5, 0.5);

                TransformGroup tg = lb.RenderTransform as TransformGroup;
                {
                    RotateTransform rt = new RotateTransform();
                    rt.Angle = 0;
                    tg = new TransformGroup();
                    tg.Children.Add(rt);
                }
                lb.RenderTransform = tg;
            }
        }

        private void menu_Img_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // The filter offers PDF and all files, but loading goes through BitmapImage, so
            // anything it cannot decode ends in the catch below.
            ofd.Filter = "ファイル(*.png,*.jpg,*.jpeg,*.bmp,*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PDF(*.pdf)|*.pdf|PNG(*.png)|*.png|JPEG(*.jpg)|*.jpg|JPEG(*.jpeg)|*.jpeg|BITMAP(*.bmp)|*.bmp|GIF(*.gif)|*.gif|すべてのファイル(*.*)|*.*";
            if (ofd.ShowDialog() == true)
            {
                // 読めない画像(PDF等)はメッセージのみ
                try
                {
                    open_imgFile(ofd.FileName);
                }
                catch
                {
                    MessageBox.Show("画像を読み込めませんでした");
                }
            }
        }

        private void open_imgFile(string imgfilePath)
        {
            // The working folder may not exist yet (at start, after New, or before any extract),
            // so it is created on demand.
            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }

            // The copy is named by a timestamp down to hundredths, with no extension. That name
            // goes into the Image's Tag and into index.txt, and it decides which files survive the
            // pruning in indexFile_Create.
            string tempName = String.Format("{0:yyyy_MM_dd___HH_mm_ss_ff}", DateTime.Now);
            File.Copy(imgfilePath, tmpFolder + "\\" + tempName);

            BitmapImage bitmap = new BitmapImage();
            // OnLoad decodes the whole image during EndInit, so the stream can be closed and the
            // copied file is not kept open.
            using (FileStream fs = File.OpenRead(tmpFolder + "\\" + tempName))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = fs;
                bitmap.EndInit();
            }

            // The initial width is half the page's layout width, and the height keeps the pixel
            // aspect. On a 364 px page, an 800×600 image starts at 182×136.5.
            double wid = CV1.ActualWidth * 0.5;
            double hei = wid * bitmap.PixelHeight / bitmap.PixelWidth;
            double X = SV_Base.HorizontalOffset;
            double Y = SV_Base.VerticalOffset;

            // The new element becomes the selection, so callers such as oldFile_Load can adjust
            // trgW right after this returns.
            trgW = New_imgW(CV1, wid, hei, X, Y, bitmap, tempName, 0);

            trgW_Select(trgW);
        }

        private Grid New_imgW(Canvas par, double wid, double hei, double iX, double iY, BitmapImage bitmap, string imgName, double rota)
        {
            // The image fills its own box. The frame gets no background, so only the image area
            // takes mouse input.
            Image im = new Image();

            im.Source = bitmap;
            im.Width = wid;
            im.Height = hei;
            im.HorizontalAlignment = HorizontalAlignment.Left;
            im.VerticalAlignment = VerticalAlignment.Top;
            im.Stretch = Stretch.UniformToFill;
            // Tag links the element to its file in the working folder, for saving, copying and
            // printing.
            im.Tag = imgName;

            Grid gd = new Grid();
            gd.Width = wid;
            gd.Height = hei;
            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            gd.Children.Add(im);

            Canvas.SetLeft(gd, Adjust_PperMM(iX));
            Canvas.SetTop(gd, Adjust_PperMM(iY));
            par.Children.Add(gd);

            if (par == CV1)
            {
                gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
                gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
                gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
            }

            return gd;
        }

        // 画像要素のサイズ再計算(Flag 1:枠を画像サイズに合わせる)
        private void imgW_Size_Set(Image img, int Flag)
        {
            // Fits the bitmap into the frame keeping its aspect, with scale = min(frame width /
            // pixel width, frame height / pixel height). A 200×200 frame with a 400×100 bitmap
            // gives 0.5 and an image of 200×50. With Flag 1 the frame also shrinks to 200×50, as
            // GD_Cur_Drop requests after a resize.
            double Magni = 0;
            double x = trgW.Width;
            double y = trgW.Height;

            BitmapImage bmpImg = (BitmapImage)img.Source;
            double w = bmpImg.PixelWidth;
            double h = bmpImg.PixelHeight;

            Magni = x / w;

            if (h * Magni > y)
            {
                Magni = Magni * y / (h * Magni);
            }

            img.Width = w * Magni;
            img.Height = h * Magni;

            if (Flag == 1)
            {
                trgW.Width = img.Width;
                trgW.Height = img.Height;
            }
        }

        // 画像枠サイズを用紙サイズにフィットさせる
        private void BackGroundImage_Set()
        {
            Image img = (Image)trgW.Children[0];

            // Cover fit: the image first takes the page width, and if that leaves it shorter than
            // the page it takes the page height instead. A 1000×500 source on a 364×220 page gives
            // 182 high, too short, so it becomes 440×220, centred at left −38.
            trgW.Width = CV1.Width;
            trgW.Height = CV1.Width / img.Source.Width * img.Source.Height;
            if (trgW.Height < CV1.Height)
            {
                trgW.Height = CV1.Height;
                trgW.Width = CV1.Height / img.Source.Height * img.Source.Width;
            }
            img.Width = trgW.Width;
            img.Height = trgW.Height;

            Canvas.SetLeft(trgW, (CV1.Width - trgW.Width) / 2);
            Canvas.SetTop(trgW, (CV1.Height - trgW.Height) / 2);

            // Moved to index 0 of CV1, behind all other elements.
            trgW_ZOrder(-1);
        }

        private void menu_nsmoji_Click(object sender, RoutedEventArgs e)
        {
            // The helper program is looked up in the current directory and started with a fixed
            // argument. If it is missing, the user is asked whether to open the web page.
            if (System.IO.File.Exists("nsgmoji.exe"))
            {
                Process.Start("nsgmoji.exe", "nmeishi");
            }
            else
            {
                if (MessageBox.Show("nyao soft♪アプリシリーズ ♪文字 Ver" + FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).FileMajorPart.ToString() + " をインストールする必要があります" + "\n" + "nyao soft♪ホームページへアクセスしますか？", this.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Process.Start("https://www.weldevo.jp");
                }
            }
        }

        // 図形追加
        private void menu_Shape_Click(object sender, RoutedEventArgs e)
        {
            // A new shape is a 25 mm (100 px) square at the scroll offsets holding a five-point
            // star: stroke 1, black outline, transparent fill, inner ratio 0.38.
            double L = 25 * PperMM;
            double X = SV_Base.HorizontalOffset;
            double Y = SV_Base.VerticalOffset;

            trgW = New_ShapeW(CV1, L, L, X, Y);
            Add_starW(trgW, trgW.Width, trgW.Height, 1, Colors.Black.ToString(), Colors.Transparent.ToString(), 5, 0.38, 0);
            trgW_Select(trgW);
        }

        private Grid New_ShapeW(Canvas par, double wid, double hei, double iX, double iY)
        {
            // Shape frame. Unlike text and image frames, its position is not rounded to even
            // pixels. The shape itself is added afterwards by one of the Add_ methods.
            Grid gd = new Grid();

            gd.Width = wid;
            gd.Height = hei;
            gd.Background = new SolidColorBrush(transparentCol);

            Canvas.SetLeft(gd, iX);
            Canvas.SetTop(gd, iY);
            par.Children.Add(gd);

            if (par == CV1)
            {
                gd.MouseLeftButtonDown += new MouseButtonEventHandler(gd_MouseLeftButtonDown);
                gd.MouseLeftButtonUp += new MouseButtonEventHandler(gd_MouseLeftButtonUp);
                gd.MouseRightButtonUp += new MouseButtonEventHandler(gd_MouseRightButtonUp);
            }
            return gd;
        }

        // 矩形追加
        public void Add_rctW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double radiX, double radiY, double rota)
        {
            // The rectangle is sized from the passed width and height, and colours arrive as
            // "#AARRGGBB" strings. Rotation goes on the frame, not on the shape.
            Rectangle rc = new Rectangle();

            rc.Width = wid;
            rc.Height = hei;
            rc.StrokeThickness = st;
            rc.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            rc.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
            rc.RadiusX = radiX;
            rc.RadiusY = radiY;

            // When the frame already has a rotate group, trgW_Rotate with F = 1 sets the angle
            // absolutely, so a repeated call with the same angle does not add to it. cvQ_Set
            // relies on that.
            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            gd.Children.Add(rc);
        }

        // 楕円追加
        public void Add_ellW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double rota)
        {
            Ellipse ll = new Ellipse();

            ll.Width = wid;
            ll.Height = hei;
            ll.StrokeThickness = st;
            ll.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            ll.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));

            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            gd.Children.Add(ll);
        }

        // 星追加
        public void Add_starW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double kaku, double heko, double rota)
        {
            Polygon pg = new Polygon();

            pg.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            pg.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
            pg.StrokeThickness = st;

            // Points are computed from the frame's current size. The "points,ratio" Tag lets
            // resize, copy, save and print rebuild the star, and a first value of "0" marks an
            // arrow instead.
            pg.Points = GetStarPointCollection(gd, kaku, heko, 0, st);
            pg.Tag = kaku.ToString() + "," + heko.ToString();

            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            gd.Children.Add(pg);
        }

        // 星のPointCollection取得
        public PointCollection GetStarPointCollection(Grid gd, double kaku, double heko, double Kaiten, double st)
        {
            PointCollection pc = new PointCollection();

            // The outer radius is half the height, truncated, minus twice the stroke. The centre
            // sits 2 px below mid-height, and x is stretched by m so the star fills a non-square
            // frame. For 100×100 with stroke 1: R = 48, centre (50, 52), m = 1, inner radius
            // 18.24, first point (50, 4) at the top.
            double R = (int)(gd.Height / 2) - st * 2;
            double X = gd.Width / 2;
            double Y = (gd.Height / 2) + 2;

            double m;
            double n = 1;

            m = (gd.Width - st * 2) / (gd.Height - st * 2);

            // A ratio of 0 falls back to 0.38. Kaiten 0 starts the first vertex at −90°, straight
            // up.
            double r2 = R * heko;
            if (heko == 0) r2 = R * 0.38;

            double Radian = Kaiten * Math.PI / 180;
            if (Kaiten == 0) Radian = -Math.PI / 2;

            // Angle between neighbouring vertices: outer and inner vertices alternate every π /
            // kaku, 2 × kaku vertices in all (10 vertices 36° apart for five points).
            double deg = (Math.PI * 2) / kaku / 2;

            pc.Add(new Point(X + m * Math.Cos(Radian) * R, Y + n * Math.Sin(Radian) * R));

            for (int i = 1; i < kaku * 2; i++)
            {
                double Angle = deg * i + Radian;
                // Odd steps place inner vertices and even steps place outer ones.
                if (i % 2 == 1)
                    pc.Add(new Point(X + m * Math.Cos(Angle) * r2, Y + n * Math.Sin(Angle) * r2));
                else
                    pc.Add(new Point(X + m * Math.Cos(Angle) * R, Y + n * Math.Sin(Angle) * R));
            }

            return pc;
        }

        // 矢印追加
        public void Add_arrowW(Grid gd, double wid, double hei, double st, string stCol, string fillCol, double rota)
        {
            Polygon pg = new Polygon();

            pg.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
            pg.Fill = new SolidColorBrush(ConvCol_toColor(fillCol));
            pg.StrokeThickness = st;

            // Tag "0,0" makes every rebuilder take the arrow branch.
            pg.Points = GetArrowPointCollection(gd, 0, st);
            pg.Tag = "0,0";

            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }

            gd.Children.Add(pg);
        }

        // 矢印のPointCollection取得
        public PointCollection GetArrowPointCollection(Grid gd, double Kaiten, double st)
        {
            PointCollection pc = new PointCollection();

            // Seven-point downward arrow inset by the stroke: the tip is at bottom centre, the
            // head spans the full width at half height, and the shaft runs from a quarter to three
            // quarters of the width up to the top. For 100×100 and stroke 2: (50,98), (2,50),
            // (25,50), (25,1), (75,1), (75,50), (98,50).
            pc.Add(new Point(gd.Width / 2, gd.Height - st));
            pc.Add(new Point(0 + st, gd.Height / 2));
            pc.Add(new Point(gd.Width / 4, gd.Height / 2));
            pc.Add(new Point(gd.Width / 4, 0 + st / 2));
            pc.Add(new Point(gd.Width / 4 * 3, 0 + st / 2));
            pc.Add(new Point(gd.Width / 4 * 3, gd.Height / 2));
            pc.Add(new Point(gd.Width - st, gd.Height / 2));

            return pc;
        }

        // 線追加
        public void Add_lineW(Grid gd, double wid, double hei, double st, string stCol, bool ln1, bool ln2, bool ln3, bool ln4, double rota)
        {
            // Rebuilds the line set from scratch: existing children, including an earlier line
            // set, are removed first.
            gd.Children.Clear();

            // ln1 is horizontal through the middle and ln2 vertical through the middle. ln3 is the
            // diagonal from bottom-left to top-right and ln4 from top-left to bottom-right. Middle
            // coordinates are truncated to whole pixels.
            if (ln1)
            {
                Line ln = new Line();
                ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                ln.StrokeThickness = st;

                ln.X1 = 0;
                ln.X2 = gd.Width;
                ln.Y1 = (int)(gd.Height / 2);
                ln.Y2 = ln.Y1;
                gd.Children.Add(ln);
            }

            if (ln2)
            {
                Line ln = new Line();
                ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                ln.StrokeThickness = st;

                ln.X1 = (int)(gd.Width / 2);
                ln.X2 = ln.X1;
                ln.Y1 = 0;
                ln.Y2 = gd.Height;
                gd.Children.Add(ln);
            }

            if (ln3)
            {
                Line ln = new Line();
                ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                ln.StrokeThickness = st;

                ln.X1 = 0;
                ln.X2 = gd.Width;
                ln.Y1 = gd.Height;
                ln.Y2 = 0;
                gd.Children.Add(ln);
            }

            if (ln4)
            {
                Line ln = new Line();
                ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                ln.StrokeThickness = st;

                ln.X1 = 0;
                ln.X2 = gd.Width;
                ln.Y1 = 0;
                ln.Y2 = gd.Height;
                gd.Children.Add(ln);
            }

            // With no flag set, one line runs along the longer side. A 100×20 frame gets a
            // horizontal line at y = 10, and a 20×100 frame a vertical one.
            if ((!ln1) && (!ln2) && (!ln3) && (!ln4))
            {
                if (gd.Width < gd.Height)
                {
                    Line ln = new Line();
                    ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                    ln.StrokeThickness = st;

                    ln.X1 = (int)(gd.Width / 2);
                    ln.X2 = ln.X1;
                    ln.Y1 = 0;
                    ln.Y2 = gd.Height;
                    gd.Children.Add(ln);
                }
                else
                {
                    Line ln = new Line();
                    ln.Stroke = new SolidColorBrush(ConvCol_toColor(stCol));
                    ln.StrokeThickness = st;

                    ln.X1 = 0;
                    ln.X2 = gd.Width;
                    ln.Y1 = (int)(gd.Height / 2);
                    ln.Y2 = ln.Y1;
                    gd.Children.Add(ln);
                }
            }
            // The flags are stored as "1,0,0,1"-style text on the first line. Resize, copy, save
            // and print read them back from there, so child 0 must stay a Line.
            Line Line0 = (Line)gd.Children[0];
            Line0.Tag = (System.Convert.ToInt32(ln1).ToString() + "," + Convert.ToInt32(ln2).ToString() + "," + Convert.ToInt32(ln3).ToString() + "," + Convert.ToInt32(ln4).ToString());

            gd.RenderTransformOrigin = new Point(0.5, 0.5);
            if (rota != 0)
            {
                trgW_Rotate(gd, rota, 1);
            }
        }

        //　一時的Gridエレメント上でマウスのボンタン押した時
        private void gd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the grab offset inside the element and selects it for moving.
            // GD_Base_MouseMove performs the actual move.
            trgW = (Grid)sender;
            drgP = e.GetPosition(trgW);
            drgP_Flag = 1;
        }

        //　一時的Gridエレメント上でマウスのボンタン離した時
        private void gd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the move and redraws the overlay at the final position.
            drgP = new Point(-1, -1);
            drgP_Flag = 0;
            trgW = (Grid)sender;
            trgW_Select(trgW);
        }

        // 要素選択用線表示の追加
        private void Cur_Add()
        {
            // Outline around the selection: 2 px, half-transparent red.
            RC_Cur.StrokeThickness = 2;
            RC_Cur.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 0, 0));
            CV_CurBase.Children.Add(RC_Cur);

            Canvas.SetLeft(RC_Cur, 0);
            Canvas.SetTop(RC_Cur, 0);

            // Dashed guide bands. RC_CurH spans the page width at the selection's vertical extent,
            // and RC_CurV spans the page height at its horizontal extent.
            RC_CurH.StrokeThickness = 1;
            RC_CurH.StrokeDashArray = new DoubleCollection() { 3 };
            RC_CurH.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 0, 0));
            CV_CurBase.Children.Add(RC_CurH);

            Canvas.SetLeft(RC_CurH, 0);
            Canvas.SetTop(RC_CurH, 0);

            RC_CurV.StrokeThickness = 1;
            RC_CurV.StrokeDashArray = new DoubleCollection() { 3 };
            RC_CurV.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 0, 0));
            CV_CurBase.Children.Add(RC_CurV);

            Canvas.SetLeft(RC_CurV, 0);
            Canvas.SetTop(RC_CurV, 0);

            TB_trgInfo.Text = "";

            // Resize handle: an 18 px black disc with a white disc 3 px smaller on top, forming a
            // ring, plus a corner-arrow glyph. trgW_Select puts its top-left on the selection's
            // bottom-right corner.
            double lSize = 18;

            GD_Cur.Width = lSize;
            GD_Cur.Height = lSize;

            Ellipse ll1 = new Ellipse();
            ll1.Width = lSize;
            ll1.Height = lSize;
            ll1.Fill = new SolidColorBrush(Colors.Black);

            Ellipse ll2 = new Ellipse();
            ll2.Width = lSize - 3;
            ll2.Height = lSize - 3;
            ll2.Fill = new SolidColorBrush(Colors.White);

            TextBlock tb = new TextBlock();
            tb.Text = "⇲";
            tb.FontSize = lSize / 2;
            tb.Foreground = new SolidColorBrush(Colors.Black);
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.VerticalAlignment = VerticalAlignment.Center;

            GD_Cur.Children.Add(ll1);
            GD_Cur.Children.Add(ll2);
            GD_Cur.Children.Add(tb);
            CV_CurBase.Children.Add(GD_Cur);

            Canvas.SetLeft(GD_Cur, 0);
            Canvas.SetTop(GD_Cur, 0);

            // The handle has its own left-down, left-up and right-up handlers, separate from those
            // on elements.
            GD_Cur.MouseLeftButtonDown += new MouseButtonEventHandler(GD_Cur_MouseLeftButtonDown);
            GD_Cur.MouseLeftButtonUp += new MouseButtonEventHandler(GD_Cur_MouseLeftButtonUp);
            GD_Cur.MouseRightButtonUp += new MouseButtonEventHandler(GD_Cur_MouseRightButtonUp);
        }

        // 表示コントロールエレメント上でマウスのボンタン押した時
        private void GD_Cur_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Grab offset inside the handle. Flag 2 makes mouse moves resize trgW.
            drgP = e.GetPosition(GD_Cur);
            drgP_Flag = 2;
        }

        // 表示コントロールエレメント上でマウスのボンタン離した時
        private void GD_Cur_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GD_Cur_Drop();
        }

        // 表示コントロールエレメント上からドロップ時
        private void GD_Cur_Drop()
        {
            drgP = new Point(-1, -1);
            drgP_Flag = 0;

            // After a resize, an image frame is shrunk to the fitted image so no empty band
            // remains. The content of any kind is then refitted.
            if (trgW.Children[0].GetType().ToString() == "System.Windows.Controls.Image")
            {
                imgW_Size_Set((Image)trgW.Children[0], 1);
            }

            trgW_Size_Change();
        }

        //　マウス移動時
        private void GD_Base_MouseMove(object sender, MouseEventArgs e)
        {
            // trgWのドラッグ
            if (drgP_Flag == 1)
            {
                // No recorded grab point means the button went down somewhere else.
                if (drgP.X == -1 && drgP.Y == -1)
                {
                    return;
                }

                // Position under the pointer in unscaled canvas units, minus the grab offset,
                // rounded to even pixels. trgW_Select then clamps it through OverCheck.
                Point mP = new Point(e.GetPosition(CV_CurBase).X - drgP.X, e.GetPosition(CV_CurBase).Y - drgP.Y);

                Canvas.SetLeft(trgW, Adjust_PperMM(mP.X));
                Canvas.SetTop(trgW, Adjust_PperMM(mP.Y));

                trgW_Select(trgW);
            }

            // trgWのリサイズ
            if (drgP_Flag == 2)
            {
                if (drgP.X == -1 && drgP.Y == -1)
                {
                    return;
                }

                // The handle follows the pointer, and the new size is the handle position minus
                // the element's top-left, at least 5 mm (20 px) each way. An element at (40,40)
                // with the handle dragged to (50,100) becomes 20×60.
                Point mP = new Point(e.GetPosition(CV_CurBase).X - drgP.X, e.GetPosition(CV_CurBase).Y - drgP.Y);
                Canvas.SetLeft(GD_Cur, Adjust_PperMM(mP.X));
                Canvas.SetTop(GD_Cur, Adjust_PperMM(mP.Y));

                double wx = Canvas.GetLeft(trgW);
                double wy = Canvas.GetTop(trgW);
                double wx2 = Canvas.GetLeft(GD_Cur) - wx;
                double wy2 = Canvas.GetTop(GD_Cur) - wy;

                if (wx2 < PperMM * 5)
                {
                    wx2 = PperMM * 5;
                }

                if (wy2 < PperMM * 5)
                {
                    wy2 = PperMM * 5;
                }

                trgW.Width = wx2;
                trgW.Height = wy2;

                // Content is refitted on the timer tick rather than on every mouse move.
                timer1_Start();
            }
        }

        private void GD_Base_MouseLeave(object sender, MouseEventArgs e)
        {

            // Leaving the base area with no drag just resets the state. During a move or a resize,
            // it ends the drag the same way as releasing on the handle, including a content refit.
            if (drgP_Flag == 0)
            {
                drgP = new Point(-1, -1);
                drgP_Flag = 0;
                return;
            }

            GD_Cur_Drop();
        }

        // 値自体属性を2の倍数に丸め込む
        private double Adjust_PperMM(double d)
        {
            // Truncates toward zero, then rounds down to an even integer: 7.9 → 7 → 6, and −3.5 →
            // −3 → −2.
            return (int)d / 2 * 2;
        }

        // trgW要素選択時の後処理
        private void trgW_Select(Grid gd)
        {
            // A null selection hides the whole overlay.
            if (gd == null)
            {
                CV_CurBase.Visibility = Visibility.Hidden;
                return;
            }

            CV_CurBase.Visibility = Visibility.Visible;

            // Clamping runs before the overlay is placed, so the overlay shows the corrected
            // position.
            OverCheck();

            double lX = Canvas.GetLeft(gd) + gd.Width;
            double lY = Canvas.GetTop(gd) + gd.Height;

            Canvas.SetLeft(GD_Cur, lX);
            Canvas.SetTop(GD_Cur, lY);
            GD_Cur.Visibility = Visibility.Visible;

            Canvas.SetLeft(RC_Cur, Canvas.GetLeft(gd));
            Canvas.SetTop(RC_Cur, Canvas.GetTop(gd));
            RC_Cur.Width = trgW.Width;
            RC_Cur.Height = trgW.Height;
            RC_Cur.Visibility = Visibility.Visible;

            Canvas.SetLeft(RC_CurH, -2);
            Canvas.SetTop(RC_CurH, Canvas.GetTop(gd));
            RC_CurH.Width = CV1.Width + 4;
            RC_CurH.Height = trgW.Height;
            RC_CurH.Visibility = Visibility.Visible;

            Canvas.SetLeft(RC_CurV, Canvas.GetLeft(gd));
            Canvas.SetTop(RC_CurV, -2);
            RC_CurV.Width = trgW.Width;
            RC_CurV.Height = CV1.Height + 4;
            RC_CurV.Visibility = Visibility.Visible;

            // The status text converts px back to mm with one decimal, in six-character fields, so
            // left 40 px shows as "  10.0".
            TB_trgInfo.Text = "位置 = ( " + string.Format("{0,6:F1}", Canvas.GetLeft(gd) / PperMM)
                + " , " + string.Format("{0,6:F1}", Canvas.GetTop(gd) / PperMM) + ")  幅 = "
                + string.Format("{0,6:F1}", gd.Width / PperMM) + "  高 = " + string.Format("{0,6:F1}", gd.Height / PperMM);
        }

        // time1.startの外出し
        public void timer1_Start()
        {
            // Public entry point for arming the one-shot refit.
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Refit, then stop: one tick per arming.
            trgW_Size_Change();
            timer1.Stop();
        }

        // trgWのサイズ調整
        private void trgW_Size_Change()
        {
            // The element kind is decided by the full type name of child 0, and each branch refits
            // that child to the frame's current size.
            switch (trgW.Children[0].GetType().ToString())
            {
                case "System.Windows.Controls.TextBlock":
                    TextBlock tb = (TextBlock)trgW.Children[0];

                    // Vertical labels are removed before fitting and rebuilt afterwards only if
                    // the TextBlock is hidden, so switching between modes takes effect here.
                    txtW_TATEGAKI_Clear(trgW, tb);
                    txtW_FontSize_Set(tb);

                    if (tb.Visibility == Visibility.Hidden)
                    {
                        txtW_TATEGAKI_Add(trgW, tb);
                    }
                    // Writes the child count into tb0, which stays hidden.
                    tb0.Text = trgW.Children.Count.ToString();
                    break;
                case "System.Windows.Controls.Image":
                    // Flag 0 keeps the frame size and only refits the image inside it.
                    imgW_Size_Set((Image)trgW.Children[0], 0);
                    break;
                case "System.Windows.Shapes.Rectangle":
                    Rectangle rc1 = (Rectangle)trgW.Children[0];
                    {
                        rc1.Width = trgW.Width;
                        rc1.Height = trgW.Height;
                    }
                    break;
                case "System.Windows.Shapes.Ellipse":
                    Ellipse ll1 = (Ellipse)trgW.Children[0];
                    {
                        ll1.Width = trgW.Width;
                        ll1.Height = trgW.Height;
                    }
                    break;
                case "System.Windows.Shapes.Polygon":
                    Polygon pg1 = (Polygon)trgW.Children[0];
                    // Polygons and lines are rebuilt rather than resized: colours and shape
                    // parameters are read from the old child and its Tag, the children are
                    // cleared, and a new child is built for the new size. Rotation 0 is passed, so
                    // the frame keeps its existing transform.
                    string stCol1 = pg1.Stroke.ToString();
                    string fillCol1 = pg1.Fill.ToString();

                    string[] kakoTag = pg1.Tag.ToString().Split(',');
                    double kaku = double.Parse(kakoTag[0]);
                    double heko = double.Parse(kakoTag[1]);

                    trgW.Children.Clear();
                    if (kakoTag[0] != "0")
                        Add_starW(trgW, trgW.Width, trgW.Height, pg1.StrokeThickness, stCol1, fillCol1, kaku, heko, 0);
                    else
                        Add_arrowW(trgW, trgW.Width, trgW.Height, pg1.StrokeThickness, stCol1, fillCol1, 0);
                    break;
                case "System.Windows.Shapes.Line":
                    Line ln = (Line)trgW.Children[0];
                    double wei = ln.StrokeThickness;
                    string colornm = ln.Stroke.ToString();
                    string lineTag = ln.Tag.ToString();
                    // A tag shorter than five characters is replaced by all flags off.
                    if (lineTag.Length < 5) lineTag = "0,0,0,0";
                    string[] lineTag2 = lineTag.Split(',');

                    trgW.Children.Clear();
                    Add_lineW(trgW, trgW.Width, trgW.Height, wei, colornm, lineTag2[0] == "1" ? true : false, lineTag2[1] == "1" ? true : false, lineTag2[2] == "1" ? true : false, lineTag2[3] == "1" ? true : false, 0);
                    break;
            }

            trgW_Select(trgW);
        }

        // オーバー座標の矯正
        private void OverCheck()
        {
            // Keeps at least half of the element on the page by clamping left to [−w/2, page width
            // − w/2]. On a 364 px page, a 100 px element may range from −50 to 314. Frames not on
            // CV1 are left alone.
            if (trgW.Parent == CV1)
            {
                Point torg = new Point(Canvas.GetLeft(trgW), Canvas.GetTop(trgW));

                if (torg.X < -trgW.Width / 2)
                {
                    torg.X = -trgW.Width / 2;
                }
                if (torg.Y < -trgW.Height / 2)
                {
                    torg.Y = -trgW.Height / 2;
                }
                if (CV1.Width - trgW.Width / 2 < torg.X)
                {
                    torg.X = CV1.Width - trgW.Width / 2;
                }
                if (CV1.Height - trgW.Height / 2 < torg.Y)
                {
                    torg.Y = CV1.Height - (trgW.Height / 2);
                }

                Canvas.SetLeft(trgW, Adjust_PperMM(torg.X));
                Canvas.SetTop(trgW, Adjust_PperMM(torg.Y));
            }
        }

        // 一時的Gridエレメント上での右仲ボタンUp時
        private void gd_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click selects the element and opens its editor. Marking the event handled
            // stops it from bubbling further up the element tree.
            trgW = (Grid)sender;
            trgW_Select(trgW);

            gd_MouseRightButtunUp_Sub();
            e.Handled = true;
        }

        // 表示コントロールエレメント上での右仲ボタンUp時
        private void GD_Cur_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            gd_MouseRightButtunUp_Sub();
            e.Handled = true;
        }

        private void gd_MouseRightButtunUp_Sub()
        {
            // Dispatches on the kind of child 0: text opens WindowText, an image opens
            // ContextMenu1, and shapes and lines open WindowShape. The dialogs are modal, so subW
            // is non-null only while one of them is open.
            UIElement tempElem = trgW.Children[0];

            subW = null;

            switch (tempElem.GetType().ToString())
            {
                case "System.Windows.Controls.TextBlock":
                    subW = new WindowText(this);
                    subW.ShowDialog();
                    break;
                case "System.Windows.Controls.Image":
                    trgW_SubMenu();
                    break;
                case "System.Windows.Shapes.Rectangle":
                    subW = new WindowShape(this);
                    subW.ShowDialog();
                    break;
                case "System.Windows.Shapes.Ellipse":
                    subW = new WindowShape(this);
                    subW.ShowDialog();
                    break;
                case "System.Windows.Shapes.Polygon":
                    subW = new WindowShape(this);
                    subW.ShowDialog();
                    break;
                case "System.Windows.Shapes.Line":
                    subW = new WindowShape(this);
                    subW.ShowDialog();
                    break;
            }

            subW = null;
        }

        // ContextMenu1表示
        public void trgW_SubMenu()
        {
            // The background item and its separator are shown only when the selection is an image
            // element.
            ContextMenu contextMenu = (ContextMenu)FindResource("ContextMenu1");

            Visibility visible2 = Visibility.Collapsed;

            if (trgW.Children[0].GetType().ToString() == "System.Windows.Controls.Image")
            {
                visible2 = Visibility.Visible;
            }
            else
            {
                visible2 = Visibility.Collapsed;
            }

            foreach (UIElement element in contextMenu.Items)
            {
                switch (element.GetType().ToString())
                {
                    case "System.Windows.Controls.Separator":
                        Separator sp = (Separator)element;

                        if (sp.Name == "sp15")
                        {
                            sp.Visibility = visible2;
                        }
                        break;
                    case "System.Windows.Controls.MenuItem":
                        MenuItem contextItem = (MenuItem)element;

                        if (contextItem.Name == "Item18")
                        {
                            contextItem.Visibility = visible2;
                        }
                        break;
                }
            }
            contextMenu.IsOpen = true;
        }

        // ContextMenu1用イベント
        private void ContextMenu1_Item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;

            switch (menuItem.Name)
            {
                case "Item11": // オブジェクトの複製(同奥同位置に複製します)
                    // An open editor is closed first, since the selection changes (copy) or
                    // disappears (delete).
                    if (subW != null)
                    {
                        subW.Close();
                        subW = null;
                    }
                    trgW_Copy();
                    break;
                case "Item12": // 右回転
                    // Rotation in 15° steps, relative to the current angle.
                    trgW_Rotate(trgW, 15, 0);
                    break;
                case "Item13": // 左回転
                    trgW_Rotate(trgW, -15, 0);
                    break;
                case "Item14": // 前面へ移動
                    trgW_ZOrder(1);
                    break;
                case "Item15": // 背面へ移動
                    trgW_ZOrder(-1);
                    break;
                case "Item16": // オブジェクトの削除
                    if (subW != null)
                    {
                        subW.Close();
                        subW = null;
                    }
                    trgW_Delete();
                    break;
                case "Item18": // 背景に設定
                    BackGroundImage_Set();
                    break;
            }
        }

        // 回転
        private void trgW_Rotate(Grid gd, double a, int F)
        {
            {
                TransformGroup tg = gd.RenderTransform as TransformGroup;
                if (tg == null)
                {
                    // First rotation of a frame: a group with one RotateTransform is created. With
                    // F ≠ 0 the angle is normalised once: −30 → 330 and 400 → 40, while −400 → −40
                    // → 0 because a single correction cannot bring it into range.
                    RotateTransform rt = new RotateTransform();
                    if (F != 0)
                    {
                        if (a < 0)
                        {
                            a = 360 + a;
                        }
                        if (a > 360)
                        {
                            a = a - 360;
                        }

                        if (a < 0 || a > 360)
                        {
                            a = 0;
                        }
                    }
                    rt.Angle = a;
                    tg = new TransformGroup();
                    tg.Children.Add(rt);
                    gd.RenderTransform = tg;
                }
                else
                {
                    // Existing group: F = 0 adds to the current angle without normalising (350 +
                    // 15 = 365), and any other F sets the angle as given.
                    if (tg.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform")
                    {
                        RotateTransform rt2 = (RotateTransform)tg.Children[0];
                        if (F == 0)
                        {
                            a = (rt2.Angle = rt2.Angle + a);
                        }
                        rt2.Angle = a;
                    }
                }
            }
        }

        // Z-Order移動
        private void trgW_ZOrder(int F)
        {
            // Canvas draws later children on top, so reinserting at 0 sends the element to the
            // back and at the end brings it to the front. Any other F also lands at 0.
            CV1.Children.Remove(trgW);

            int n = 0;
            switch (F)
            {
                case -1:// 背面へ移動
                    n = 0;
                    break;
                case 1:// 前面へ移動
                    n = CV1.Children.Count;
                    break;
            }

            CV1.Children.Insert(n, trgW);
        }

        // オブジェクトの複製
        private void trgW_Copy()
        {
            // The copy keeps the rotation angle when the frame's first transform is a
            // RotateTransform.
            double rota = 0;
            TransformGroup tg = trgW.RenderTransform as TransformGroup;
            if (tg != null && tg.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform")
            {
                RotateTransform rt = (RotateTransform)tg.Children[0];
                rota = rt.Angle;
            }

            string[] keko;
            UIElement tempElem = trgW.Children[0];

            switch (tempElem.GetType().ToString())
            {
                case "System.Windows.Controls.TextBlock":
                    TextBlock tb = (TextBlock)tempElem;

                    // Each case builds a new element of the same kind at the same position through
                    // the normal constructors. Being added last, the copy lies on top and becomes
                    // trgW.
                    trgW = New_txtW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW), tb.Text, tb.FontFamily.Source.ToString(), tb.FontSize, tb.Visibility.ToString(), tb.Tag == null ? "" : tb.Tag.ToString(), tb.Foreground.ToString(), tb.FontWeight != FontWeights.Normal, tb.FontStyle != FontStyles.Normal, rota);

                    txtW_TATEGAKI_Clear(trgW, tb);

                    if (tb.Visibility == Visibility.Hidden)
                    {
                        txtW_TATEGAKI_Add(trgW, tb);
                    }

                    trgW_Select(trgW);
                    break;

                case "System.Windows.Controls.Image":
                    Image img = (Image)tempElem;

                    // The copy shares the BitmapImage and the file name, so both elements refer to
                    // one file in the working folder.
                    trgW = New_imgW(CV1, img.Width, img.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW), (BitmapImage)img.Source, img.Tag.ToString(), rota);

                    trgW_Select(trgW);
                    break;
                case "System.Windows.Shapes.Rectangle":
                    Rectangle rct = (Rectangle)tempElem;

                    trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
                    Add_rctW(trgW, trgW.Width, trgW.Height, rct.StrokeThickness, rct.Stroke.ToString(), rct.Fill.ToString(), rct.RadiusX, rct.RadiusY, rota);

                    trgW_Select(trgW);
                    break;
                case "System.Windows.Shapes.Ellipse":
                    Ellipse ell = (Ellipse)tempElem;

                    trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
                    Add_ellW(trgW, trgW.Width, trgW.Height, ell.StrokeThickness, ell.Stroke.ToString(), ell.Fill.ToString(), rota);

                    trgW_Select(trgW);
                    break;
                case "System.Windows.Shapes.Polygon":
                    Polygon pgn = (Polygon)tempElem;

                    keko = pgn.Tag.ToString().Split(',');

                    trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
                    if (keko[0] != "0")
                        Add_starW(trgW, trgW.Width, trgW.Height, pgn.StrokeThickness, pgn.Stroke.ToString(), pgn.Fill.ToString(), double.Parse(keko[0]), double.Parse(keko[1]), rota);
                    else
                        Add_arrowW(trgW, trgW.Width, trgW.Height, pgn.StrokeThickness, pgn.Stroke.ToString(), pgn.Fill.ToString(), rota);

                    trgW_Select(trgW);
                    break;
                case "System.Windows.Shapes.Line":
                    Line ln = (Line)tempElem;

                    string lineTag = ln.Tag.ToString();

                    // Flag text shorter than seven characters falls back to all flags off.
                    if (lineTag.Length < 7) lineTag = "0,0,0,0";

                    keko = lineTag.Split(',');

                    trgW = New_ShapeW(CV1, trgW.Width, trgW.Height, Canvas.GetLeft(trgW), Canvas.GetTop(trgW));
                    Add_lineW(trgW, trgW.Width, trgW.Height, ln.StrokeThickness, ln.Stroke.ToString(), keko[0] == "1" ? true : false, keko[1] == "1" ? true : false, keko[2] == "1" ? true : false, keko[3] == "1" ? true : false, rota);
                    break;
            }
        }

        // オブジェクトの削除
        private void trgW_Delete()
        {
            // Removes the selected element and its handlers, then clears the selection. Its image
            // file, if any, stays in the working folder until the next save prunes it.
            Grid gd = trgW;

            if (trgW.Parent == CV1)
            {
                gd.MouseLeftButtonDown -= gd_MouseLeftButtonDown;
                gd.MouseLeftButtonUp -= gd_MouseLeftButtonUp;
                gd.MouseRightButtonUp -= gd_MouseRightButtonUp;
            }
            CV1.Children.Remove(gd);

            trgW = null;
            CV_CurBase.Visibility = Visibility.Hidden;
        }

        // プリント
        private void menu_Print_Click(object sender, RoutedEventArgs e)
        {
            // 印刷ダイアログ表示中だけ旧形式ダイアログを使うようレジストリに設定し、終了後に削除する
            reg_PreferLegacyPrintDialog_Create();

            // The queue and ticket from the previous print are preselected in the dialog.
            PrintDialog printDialog = new PrintDialog();

            if (queue != null) printDialog.PrintQueue = queue;
            if (ticket != null) printDialog.PrintTicket = ticket;
            if (printDialog.ShowDialog() == true)
            {
                ticket = printDialog.PrintTicket;
                queue = printDialog.PrintQueue;


                int pSize = 0;

                // Media up to 217 wide and 358 high, in the ticket's 1/96-inch units, get layout 1
                // (a single cell without margin). Larger media get layout 0.
                if (printDialog.PrintTicket.PageMediaSize.Width <= 217.0 && printDialog.PrintTicket.PageMediaSize.Height <= 358.0)
                {
                    pSize = 1;
                }

                // 印刷
                Canvas cvP = PrintCanvasMake(pSize);
                // ウインドウ外のCanvasなので、余白込みでレイアウトしてから渡す
                cvP.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // The canvas is not part of any window, so it is measured and arranged here before
                // PrintVisual renders it.
                cvP.Arrange(new Rect(cvP.DesiredSize));
                printDialog.PrintVisual(cvP, this.Title);
            }
            
            // The registry value is removed whether the dialog was confirmed or cancelled.
            reg_PreferLegacyPrintDialog_Delete();
        }

        // プリント用Canvas生成
        private Canvas PrintCanvasMake(int pSize) //pSize: 0 一般; 1 往復葉書
        {
            // Builds the printable sheet. cvP is the sheet with the paper background, cvL the grid
            // of cells, and each cell a clipped, scaled copy of the page.
            Canvas cvP = new Canvas();
            cvP.Background = GD1.Background;

            Canvas cvL = new Canvas();  // 名刺配置用

            int row = 2; // 一般
            int lin = 5;
            int clpMrg = 12;

            switch (pSize)
            {
                case 0: // 一般
                    row = 2;
                    lin = 5;
                    clpMrg = 12;
                    break;
                case 1: // 往復葉書
                    row = 1;
                    lin = 1;
                    clpMrg = 0;
                    break;
            }

            // Layout 0 is 2 columns by 5 rows with a 12-unit border: cvL is 687.36 × 1036.8 and
            // cvP is 711.36 × 1060.8. Layout 1 is one cell of 343.68 × 207.36.
            cvL.Width = 343.68 * row;
            cvL.Height = 207.36 * lin;
            cvP.Width = 343.68 * row + clpMrg * 2;
            cvP.Height = 207.36 * lin + clpMrg * 2;

            for (int i = 0; i < lin; i++)
            {
                for (int j = 0; j < row; j++)
                {
                    Canvas cvQ = new Canvas();

                    cvQ.Width = 343.68;
                    cvQ.Height = 207.36;
                    cvQ.Background = GD1.Background;

                    // Clipping to the cell keeps elements that overhang the page from spilling
                    // into neighbouring cells.
                    cvQ.Clip = new RectangleGeometry { Rect = new Rect(0, 0, cvQ.Width, cvQ.Height) };

                    // cvQ_Set fills the cell with scaled copies of every element on CV1.
                    cvQ_Set(cvQ);

                    // Optional frame around each cell, white by default or gray when the paper is
                    // white or transparentCol.
                    if (cb_Waku.IsChecked == true)
                    {
                        Border br = new Border();
                        br.Width = cvQ.Width + 2;
                        br.Height = cvQ.Height + 2;
                        br.BorderBrush = new SolidColorBrush(Colors.White);
                        if(GD1.Background.ToString() == Colors.White.ToString() || GD1.Background.ToString() == transparentCol.ToString())
                        {
                            br.BorderBrush = new SolidColorBrush(Colors.Gray);
                        }
                        br.BorderThickness = new Thickness(1);
                        cvQ.Children.Add(br);

                        Canvas.SetLeft(br, -1);
                        Canvas.SetTop(br, -1);
                    }

                    cvL.Children.Add(cvQ);

                    // Cells are placed at multiples of the cell size itself, so neighbouring cards
                    // touch with no gap.
                    Canvas.SetLeft(cvQ, (j * cvQ.Width));
                    Canvas.SetTop(cvQ, (i * cvQ.Height));
                }
            }

            // cvL is offset by clpMrg inside cvP. The margin set below converts SB_Num1 and
            // SB_Num2 from millimetres into 1/96-inch units (0.03937… is 1/25.4) and doubles them,
            // so 5 gives about 37.8.
            cvP.Children.Add(cvL);
            Canvas.SetLeft(cvL, clpMrg);
            Canvas.SetTop(cvL, clpMrg);

            //余白を追加
            cvP.Margin = new Thickness(0.03937007874015748 * SB_Num1.Value * 96 * 2, 0.03937007874015748 * SB_Num2.Value * 96 * 2, 0, 0);

            return cvP;
        }

        // プリント用Canvasサイズ設定
        private void cvQ_Set(Canvas cvQ)
        {
            // Scale factors map page pixels to cell units separately per axis: on a 364×220 page,
            // R ≈ 0.944 and R2 ≈ 0.943. Font size scales by R only.
            double R = cvQ.Width / CV1.Width;
            double R2 = cvQ.Height / CV1.Height;

            for (int i = 0; i < CV1.Children.Count; i++)
            {
                Grid gd = (Grid)CV1.Children[i];

                double Kaiten = 0;
                {
                    TransformGroup tg = gd.RenderTransform as TransformGroup;
                    if (tg != null && tg.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform")
                    {
                        RotateTransform rt2 = (RotateTransform)tg.Children[0];
                        Kaiten = rt2.Angle;
                    }
                }

                Grid gd2 = new Grid();

                // Each frame is copied as a new Grid scaled per axis. The rotation is applied
                // here, and the shape Add_ methods apply it again, which only sets the same angle
                // anew.
                gd2.Width = gd.Width * R;
                gd2.Height = gd.Height * R2;

                gd2.RenderTransformOrigin = new Point(0.5, 0.5);

                cvQ.Children.Add(gd2);

                Canvas.SetLeft(gd2, Canvas.GetLeft(gd) * R);
                Canvas.SetTop(gd2, Canvas.GetTop(gd) * R2);
                if (Kaiten != 0) trgW_Rotate(gd2, Kaiten, 1);

                UIElement tempElem = gd.Children[0];

                switch (tempElem.GetType().ToString())
                {
                    case "System.Windows.Controls.TextBlock":
                        TextBlock tb = (TextBlock)tempElem;
                        TextBlock tb2 = new TextBlock();

                        tb2.Text = tb.Text;
                        tb2.FontFamily = tb.FontFamily;
                        tb2.FontSize = tb.FontSize * R;
                        tb2.FontStyle = tb.FontStyle;
                        tb2.FontWeight = tb.FontWeight;
                        tb2.Foreground = tb.Foreground;
                        tb2.Visibility = tb.Visibility;
                        tb2.Tag = tb.Tag;

                        gd2.Children.Add(tb2);

                        // tb2 has not been laid out yet, but txtW_TATEGAKI_Add sizes from tb100
                        // and the frame, so vertical text can still be rebuilt here.
                        txtW_TATEGAKI_Clear(gd2, tb2);

                        if (tb.Visibility == Visibility.Hidden)
                        {
                            txtW_TATEGAKI_Add(gd2, tb2);
                        }

                        break;
                    case "System.Windows.Controls.Image":
                        Image img = (Image)tempElem;
                        Image img2 = new Image();
                        img2.Source = img.Source;
                        // The image size is taken from the image, not from the frame, and scaled
                        // per axis.
                        img2.Width = img.Width * R;
                        img2.Height = img.Height * R2;
                        img2.HorizontalAlignment = img.HorizontalAlignment;
                        img2.VerticalAlignment = img.VerticalAlignment;
                        img2.Tag = img.Tag;
                        img2.Stretch = img.Stretch;

                        gd2.Children.Add(img2);

                        break;
                    case "System.Windows.Shapes.Rectangle":
                        Rectangle rc = (Rectangle)tempElem;
                        Add_rctW(gd2, gd2.Width, gd2.Height, rc.StrokeThickness, rc.Stroke.ToString(), rc.Fill.ToString(), rc.RadiusX, rc.RadiusY, Kaiten);
                        break;
                    case "System.Windows.Shapes.Ellipse":
                        Ellipse ll = (Ellipse)tempElem;
                        Add_ellW(gd2, gd2.Width, gd2.Height, ll.StrokeThickness, ll.Stroke.ToString(), ll.Fill.ToString(), Kaiten);
                        break;
                    case "System.Windows.Shapes.Polygon":
                        Polygon pg = (Polygon)tempElem;
                        string[] keko = pg.Tag.ToString().Split(',');
                        if (keko[0] != "0")
                            Add_starW(gd2, gd2.Width, gd2.Height, pg.StrokeThickness, pg.Stroke.ToString(), pg.Fill.ToString(), double.Parse(keko[0]), double.Parse(keko[1]), Kaiten);
                        else
                            Add_arrowW(gd2, gd2.Width, gd2.Height, pg.StrokeThickness, pg.Stroke.ToString(), pg.Fill.ToString(), Kaiten);
                        break;
                    case "System.Windows.Shapes.Line":
                        Line ln = (Line)tempElem;
                        string lineTag = ln.Tag.ToString();
                        if (lineTag.Length < 7) lineTag = "0,0,0,0";
                        keko = lineTag.Split(',');
                        Add_lineW(gd2, gd2.Width, gd2.Height, ln.StrokeThickness, ln.Stroke.ToString(), keko[0] == "1" ? true : false, keko[1] == "1" ? true : false, keko[2] == "1" ? true : false, keko[3] == "1" ? true : false, Kaiten);
                        break;
                }
            }
        }

        // 旧形式の印刷ダイアログを使うように設定
        private static void reg_PreferLegacyPrintDialog_Create()
        {
            // Writes DWORD 1 under HKCU. The value is removed again after each print dialog and
            // when the window closes.
            RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Print\UnifiedPrintDialog");
            regkey.SetValue("PreferLegacyPrintDialog", 1, RegistryValueKind.DWord);
            regkey.Close();
        }

        // 旧形式の印刷ダイアログの設定を削除
        private static void reg_PreferLegacyPrintDialog_Delete()
        {
            // A missing key returns early, and DeleteValue with false ignores a missing value.
            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Print\UnifiedPrintDialog", true);
            if (regkey == null)
            {
                return;
            }
            regkey.DeleteValue("PreferLegacyPrintDialog", false);
            regkey.Close();
        }

        // メニュー：開く
        private void menu_Open_Click(object sender, RoutedEventArgs e)
        {
            // The file list is refreshed on every click, and the same button closes the panel when
            // it is already showing.
            LB_File_Update(); // 保存パス・ファイル一覧更新

            if (GD_File.Visibility == Visibility.Collapsed)
            {
                Panel_Change(10);
            }
            else
            {
                Panel_Change(0);
            }
        }

        // メニュー：保存
        private void menu_Save_Click(object sender, RoutedEventArgs e)
        {
            LB_File_Update(); // 保存パス・ファイル一覧更新

            if (GD_File.Visibility == Visibility.Collapsed)
            {
                Panel_Change(11);
            }
            else
            {
                Panel_Change(0);
            }
        }

        // パネル切換
        private void Panel_Change(int Index)
        {
            // Both panels are collapsed first, so at most one shows; index 0 or any unknown index
            // leaves both closed. The OK button caption set here is what FileGo later uses to
            // choose between opening and saving.
            GD_File.Visibility = Visibility.Collapsed;
            GD_Settings.Visibility = Visibility.Collapsed;

            switch (Index)
            {
                case 9:  // 設定
                    GD_Settings.Visibility = Visibility.Visible;
                    break;
                case 10: // 開く
                    GD_File.Visibility = Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri(@"/Assets/Open.png", UriKind.Relative));
                    TB_File.Text = "開く";
                    TX_File.IsReadOnly = true;
                    BU_FileOK.Content = "開く";
                    LB_File.Focus();
                    break;
                case 11: // 保存
                    GD_File.Visibility = Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri(@"/Assets/Save.png", UriKind.Relative));
                    TB_File.Text = "保存";
                    TX_File.IsReadOnly = false;
                    BU_FileOK.Content = "保存";
                    TX_File.SelectAll();
                    TX_File.Focus();
                    break;
            }
        }

        // ファイル用パネルを閉じる(共通)
        private void BU_Close_Click(object sender, RoutedEventArgs e)
        {
            Panel_Change(0);
        }

        // フォルダ内のファイル一覧取得表示
        private void LB_File_Update()
        {
            // Lists file names only, without subfolders, in the order the file system returns
            // them.
            string[] filesName = Directory.GetFiles(savePath);

            LB_File.Items.Clear();
            foreach (string filename in filesName)
            {
                LB_File.Items.Add(Path.GetFileName(filename));
            }
        }

        // 「開く」でのリストクリック
        private void LB_File_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LB_File.SelectedIndex == -1)
            {
                return;
            }

            // Selecting a file copies its name into the text box, which FileGo uses as the file
            // name.
            TX_File.Text = LB_File.SelectedItem.ToString();
        }

        // リストでダブルクリック
        private void LB_File_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileGo();
        }

        // 「開く」での削除ボタン
        private void BU_FileDel_Click(object sender, RoutedEventArgs e)
        {
            if (LB_File.SelectedIndex == -1)  // 未選択は抜ける
            {
                return;
            }

            if (MessageBox.Show(LB_File.SelectedItem.ToString() + " を削除しますか?", "削除", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Deletes straight from the save folder after confirmation, then refreshes the
                // list.
                File.Delete(savePath + "\\" + LB_File.SelectedItem.ToString());
                LB_File_Update();
            }
        }

        // 「開く」での開くボタン
        private void BU_FileOK_Click(object sender, RoutedEventArgs e)
        {
            FileGo();
        }

        // 「保存」のTextBoxキー入力(リターンで実行)
        private void TX_File_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FileGo();
            }
        }

        // 「開く」のリストのキー入力(リターンで実行)
        private void LB_File_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FileGo();
            }
        }

        // 開く・保存処理実行
        private void FileGo()
        {
            // The mode comes from the button caption. Opening needs a list selection, while saving
            // takes whatever name is typed. The panel closes in both cases.
            switch (BU_FileOK.Content.ToString())
            {
                case "開く":
                    if (LB_File.SelectedIndex != -1)
                    {
                        FileOpen(savePath + "\\" + TX_File.Text);
                    }
                    break;
                case "保存":
                    FileSave(savePath + "\\" + TX_File.Text);
                    break;
            }
            Panel_Change(0);
        }

        // 開く
        private void FileOpen(string path)
        {
            // The first two bytes decide the format. A zip signature means the current format, and
            // anything else goes to the legacy reader after a warning.
            if (FileCheck(path) != "PK")
            {
                MessageBox.Show("旧バージョンで保存されたファイルです" + "\n" + "完全に再現できません" + "\n" + "ご了承ください");
                oldFile_Load(path);
                return;
            }

            tmp_Extract(path);
            indexFile_Load();
        }

        // 保存
        private void FileSave(string path)
        {
            // 索引が書けない場合は元のファイルを残して中止
            if (!indexFile_Create())
                return;

            // The existing file is deleted only after the index has been written and unreferenced
            // images pruned. The zip is then created from the whole working folder.
            if (File.Exists(path))
                File.Delete(path);

            // 名前が空や使えない文字の場合など
            try
            {
                // An empty or unusable name makes the zip creation throw, which shows the failure
                // message.
                tmp_Compression(path);
            }
            catch
            {
                MessageBox.Show("保存できませんでした");
            }
        }

        // ファイルチェック
        private string FileCheck(string path)
        {
            // Reads two bytes. A file shorter than that leaves zeros and gives "Other". 80 and 75
            // are the ASCII codes of the returned "PK".
            Byte[] buffer = new Byte[2];

            using (FileStream fs1 = System.IO.File.OpenRead(path))
            {
                fs1.Read(buffer, 0, 2);
            }

            if (buffer[0] == 80 && buffer[1] == 75) { return "PK"; }
            if (buffer[0] == 38 && buffer[1] == 37) { return "&%"; }
            return "Other";
        }

        // zip圧縮
        private void tmp_Compression(string filePath)
        {
            // includeBaseDirectory false puts index.txt and the image files at the archive root,
            // where tmp_Extract and indexFile_Load expect them.
            ZipFile.CreateFromDirectory(tmpFolder, filePath, System.IO.Compression.CompressionLevel.Optimal, false);

        }

        // zip展開
        private void tmp_Extract(string filePath)
        {
            // The working folder is deleted first, because ExtractToDirectory fails on files that
            // already exist.
            tmpFolder_Clear();

            ZipFile.ExtractToDirectory(filePath, tmpFolder);
        }

        // Temporary フォルダの削除
        private void tmpFolder_Clear()
        {
            // Recursive delete of the per-run folder. Nothing happens if it does not exist.
            if (Directory.Exists(tmpFolder))
            {
                Directory.Delete(tmpFolder, true);
            }
        }

        // 展開・圧縮用meiファイル作成
        private bool indexFile_Create()
        {
            // temporaryフォルダがない場合新規作成
            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }

            // 画像ファイルリスト作成
            List<string> ImgList = new List<string>();

            // Any exception while writing or pruning shows a message and returns false, so
            // FileSave leaves the existing file alone.
            try
            {
                using (StreamWriter writer = new StreamWriter(indexFile, false))
                {
                    // Header: signature line, format number 1, page name from CV1.Tag, width and
                    // height in mm, paper brush, then four blank reserved lines. indexFile_Load
                    // reads the same ten lines.
                    writer.WriteLine("[ralnenexFile.....]");
                    writer.WriteLine("1");
                    writer.WriteLine(CV1.Tag.ToString());
                    writer.WriteLine((CV1.Width / PperMM).ToString());
                    writer.WriteLine((CV1.Height / PperMM).ToString());
                    writer.WriteLine(GD1.Background.ToString());
                    writer.WriteLine("");
                    writer.WriteLine("");
                    writer.WriteLine("");
                    writer.WriteLine("");

                    for (int i = 0; i < CV1.Children.Count; i++)
                    {
                        Grid gd = (Grid)CV1.Children[i];  // Grid属性

                        double Kaiten = 0;
                        {
                            TransformGroup tg = gd.RenderTransform as TransformGroup;
                            if (tg != null && tg.Children[0].GetType().ToString() == "System.Windows.Media.RotateTransform")
                            {
                                RotateTransform rt2 = (RotateTransform)tg.Children[0];
                                Kaiten = rt2.Angle;
                            }
                        }

                        UIElement tempElem = gd.Children[0];

                        switch (tempElem.GetType().ToString())
                        {
                            case "System.Windows.Controls.TextBlock":
                                TextBlock tb = (TextBlock)tempElem;
                                writer.WriteLine("System.Windows.Controls.TextBlock");

                                // Grid属性
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());

                                // TextBlock属性
                                writer.WriteLine(tb.Text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "< B R >"));
                                writer.WriteLine(tb.FontFamily.Source.ToString());
                                writer.WriteLine(tb.FontSize.ToString());
                                writer.WriteLine(tb.Foreground.ToString());
                                // Bold and italic are stored as True/False, visibility as Visible
                                // or Hidden (Hidden means vertical), and Tag as the fixed size or
                                // a blank line.
                                writer.WriteLine((tb.FontWeight != FontWeights.Normal).ToString());
                                writer.WriteLine((tb.FontStyle != FontStyles.Normal).ToString());
                                writer.WriteLine(tb.Visibility.ToString());
                                if (tb.Tag != null)
                                {
                                    writer.WriteLine(tb.Tag.ToString());
                                }
                                else
                                {
                                    writer.WriteLine("");
                                }
                                writer.WriteLine("");
                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");

                                break;
                            case "System.Windows.Controls.Image":
                                Image img = (Image)tempElem;
                                // Referenced image file names are collected for the pruning below.
                                ImgList.Add(img.Tag.ToString());

                                writer.WriteLine("System.Windows.Controls.Image");
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());

                                writer.WriteLine(img.Tag.ToString()); // imgName

                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");

                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");
                                break;
                            case "System.Windows.Shapes.Rectangle":
                                Rectangle rc = (Rectangle)tempElem;
                                writer.WriteLine("System.Windows.Shapes.Rectangle");
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());
                                writer.WriteLine(rc.StrokeThickness.ToString());
                                writer.WriteLine(rc.Stroke.ToString());
                                writer.WriteLine(rc.Fill.ToString());
                                writer.WriteLine(rc.RadiusX.ToString());
                                writer.WriteLine(rc.RadiusY.ToString());
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");
                                break;
                            case "System.Windows.Shapes.Ellipse":
                                Ellipse ll = (Ellipse)tempElem;
                                writer.WriteLine("System.Windows.Shapes.Ellipse");
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());
                                writer.WriteLine(ll.StrokeThickness.ToString());
                                writer.WriteLine(ll.Stroke.ToString());
                                writer.WriteLine(ll.Fill.ToString());
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");
                                break;
                            case "System.Windows.Shapes.Polygon":
                                Polygon pg = (Polygon)tempElem;
                                writer.WriteLine("System.Windows.Shapes.Polygon");
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());
                                writer.WriteLine(pg.StrokeThickness.ToString());
                                writer.WriteLine(pg.Stroke.ToString());
                                writer.WriteLine(pg.Fill.ToString());
                                // Star parameters, or "0,0" for an arrow.
                                writer.WriteLine(pg.Tag.ToString());
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");
                                break;
                            case "System.Windows.Shapes.Line":
                                Line ln = (Line)tempElem;
                                string lineTag = ln.Tag.ToString();
                                // Line flags are normalised to all off if the tag is shorter than
                                // seven characters.
                                if (lineTag.Length < 7) lineTag = "0,0,0,0";
                                writer.WriteLine("System.Windows.Shapes.Line");
                                writer.WriteLine(gd.Width.ToString());
                                writer.WriteLine(gd.Height.ToString());
                                writer.WriteLine(Canvas.GetLeft(gd).ToString());
                                writer.WriteLine(Canvas.GetTop(gd).ToString());
                                writer.WriteLine(ln.StrokeThickness.ToString());
                                writer.WriteLine(ln.Stroke.ToString());
                                writer.WriteLine(lineTag);
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine("");
                                writer.WriteLine(Kaiten.ToString());
                                writer.WriteLine(".._.._.");
                                break;
                        }
                    }
                }

                // temporary フォルダ内不要画像ファイルの削除
                var files = new DirectoryInfo(tmpFolder).GetFiles("*");

                // Every file other than index.txt whose name no image element references is
                // deleted, so removed images drop out of the archive.
                for (int i = 0; i < files.Count(); i++)
                {
                    if (files[i].Name != Path.GetFileName(indexFile))
                    {
                        int kensu = 0;

                        if (ImgList.Count > 0)
                        {
                            for (int n = 0; n < ImgList.Count(); n++)
                            {
                                if (ImgList[n] == files[i].Name)
                                {
                                    kensu++;
                                }
                            }
                        }

                        if (kensu == 0)
                        {
                            File.Delete(tmpFolder + "\\" + files[i].Name);
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("保存できませんでした");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 最高精度ファイル読込
        /// </summary>
        private bool indexFile_Load()
        {
            // msgs holds one element block in 20 slots, and msgcnt is the next slot to fill.
            string sTemp;
            int msgcnt = 0;
            string[] msgs = new string[20];

            // CV1クリア
            CV1_Clear();

            // The canvas is cleared before reading, so a file that fails even the header check
            // leaves an empty page.
            try
            {
                using (StreamReader reader = new StreamReader(indexFile))
                {
                    sTemp = reader.ReadLine();
                    // A wrong signature returns false without any message.
                    if (sTemp != "[ralnenexFile.....]")
                    {
                        return false;
                    }

                    // The format number is read and not checked.
                    sTemp = reader.ReadLine();

                    msgs[0] = reader.ReadLine();
                    msgs[1] = reader.ReadLine();
                    msgs[2] = reader.ReadLine();

                    // Page name, width and height in mm are turned into "w,h" for Set_CV1_Size.
                    Set_CV1_Size(msgs[1] + "," + msgs[2], msgs[0]);   // 用紙サイズ設定

                    sTemp = reader.ReadLine(); // 背景色

                    // An empty background line falls back to GD_Base's brush.
                    if (sTemp == "") sTemp = GD_Base.Background.ToString();

                    GD1.Background = new SolidColorBrush(ConvCol_toColor(sTemp)); // 背景色設定

                    sTemp = reader.ReadLine(); //Reserve
                    sTemp = reader.ReadLine(); //Reserve
                    sTemp = reader.ReadLine(); //Reserve
                    sTemp = reader.ReadLine(); //Reserve

                    // Lines are collected until the terminator, then the block is built according
                    // to msgs[0], and unknown type names are skipped. msgcnt is capped at 15, so a
                    // block longer than expected overwrites slot 15 instead of running past the
                    // array.
                    while (!reader.EndOfStream)
                    {
                        msgs[msgcnt] = reader.ReadLine();

                        if (msgs[msgcnt] == ".._.._.")
                        {
                            switch (msgs[0])
                            {
                                case "System.Windows.Controls.TextBlock":
                                    // Field map for text: 1–4 geometry, 5 text, 6 font, 7 size, 8
                                    // colour, 9 bold, 10 italic, 11 visibility, 12 fixed size, 14
                                    // rotation.
                                    trgW = New_txtW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]), msgs[5].Replace("< B R >", "\r\n"), msgs[6], double.Parse(msgs[7]), msgs[11], msgs[12], msgs[8], msgs[9] == "True", msgs[10] == "True", double.Parse(msgs[14]));

                                    TextBlock txb = (TextBlock)trgW.Children[0];

                                    // Vertical labels are rebuilt for hidden TextBlocks.
                                    // Horizontal text keeps its saved font size without refitting.
                                    txtW_TATEGAKI_Clear(trgW, txb);

                                    if (txb.Visibility == Visibility.Hidden)
                                    {
                                        txtW_TATEGAKI_Add(trgW, txb);
                                    }

                                    break;
                                case "System.Windows.Controls.Image":
                                    // An image block whose file is missing from the extracted
                                    // folder is skipped silently.
                                    if (!File.Exists(tmpFolder + "\\" + msgs[5])) { break; }

                                    BitmapImage bitmap = new BitmapImage();
                                    using (FileStream fs = File.OpenRead(tmpFolder + "\\" + msgs[5]))
                                    {
                                        bitmap.BeginInit();
                                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmap.StreamSource = fs;
                                        bitmap.EndInit();
                                    }

                                    trgW = New_imgW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]), bitmap, msgs[5], double.Parse(msgs[14]));

                                    break;
                                case "System.Windows.Shapes.Rectangle":
                                    trgW = New_ShapeW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]));
                                    Add_rctW(trgW, trgW.Width, trgW.Height, double.Parse(msgs[5]), msgs[6], msgs[7], double.Parse(msgs[8]), double.Parse(msgs[9]), double.Parse(msgs[14]));
                                    break;
                                case "System.Windows.Shapes.Ellipse":
                                    trgW = New_ShapeW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]));
                                    Add_ellW(trgW, trgW.Width, trgW.Height, double.Parse(msgs[5]), msgs[6], msgs[7], double.Parse(msgs[14]));
                                    break;
                                case "System.Windows.Shapes.Polygon":
                                    // Polygon field 8 holds the star parameters, and "0" as the
                                    // first value builds an arrow.
                                    string[] keko = msgs[8].Split(',');
                                    trgW = New_ShapeW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]));
                                    if (keko[0] != "0")
                                        Add_starW(trgW, trgW.Width, trgW.Height, double.Parse(msgs[5]), msgs[6], msgs[7], double.Parse(keko[0]), double.Parse(keko[1]), double.Parse(msgs[14]));
                                    else
                                        Add_arrowW(trgW, trgW.Width, trgW.Height, double.Parse(msgs[5]), msgs[6], msgs[7], double.Parse(msgs[14]));
                                    break;
                                case "System.Windows.Shapes.Line":
                                    // Line field 7 holds the four line flags.
                                    string lineTag = msgs[7];
                                    if (lineTag.Length < 7) lineTag = "0,0,0,0";
                                    keko = lineTag.Split(',');
                                    trgW = New_ShapeW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]));
                                    Add_lineW(trgW, trgW.Width, trgW.Height, double.Parse(msgs[5]), msgs[6], keko[0] == "1" ? true : false, keko[1] == "1" ? true : false, keko[2] == "1" ? true : false, keko[3] == "1" ? true : false, double.Parse(msgs[14]));
                                    break;
                            }
                            // Reset for the next block.
                            msgcnt = 0;
                        }
                        else
                        {
                            msgcnt++;
                            if (msgcnt > 15) { msgcnt = 15; };
                        }
                    }
                }
            }
            catch
            {
                // 途中で読めなくなった場合は読めた分だけ表示して知らせる
                trgW = null;
                // Elements read before the failure stay on the page, and nothing is selected.
                MessageBox.Show("ファイルの一部を読み込めませんでした");
                return false;
            }

            // Nothing is selected after a successful load either.
            trgW = null;

            return true;
        }

        /// <summary>
        /// 旧形式ファイル読込
        /// </summary>
        private void oldFile_Load(string path)
        {
            // CV1クリア
            CV1_Clear();

            // 送り数
            int k;

            // Index
            string ss;

            // データ読込用
            string[] msgs = new string[20];

            // 非表示用
            string vv;

            try
            {
                // Legacy text format in Shift_JIS: 9 text records, an image/background section
                // checked against a second marker, then 4 more text records. Any exception is
                // swallowed at the end, leaving whatever was built so far.
                using (StreamReader reader = new StreamReader(path, Encoding.GetEncoding("Shift_JIS")))
                {
                    // branch点
                    k = 0;
                    for (; k < 9; k++)
                    {
                        // Each record is 11 lines: text, colour number, size, font, bold, italic,
                        // an ignored line, X, a version marker, Y, and another ignored line.
                        msgs[5] = reader.ReadLine();      // 表示文字列
                        msgs[8] = reader.ReadLine();      // 色番号
                        msgs[7] = reader.ReadLine();      // 文字サイズ
                        msgs[6] = reader.ReadLine();      // フォント名
                        msgs[9] = reader.ReadLine();      // 太字
                        msgs[10] = reader.ReadLine();      // 斜体
                        reader.ReadLine();
                        msgs[3] = reader.ReadLine();      // X座標
                        ss = reader.ReadLine();
                        // A different marker aborts with a message, and elements from earlier
                        // records stay on the page.
                        if (ss != "Ver6.03.0500")         // Version
                        {
                            MessageBox.Show("かなり古いバージョンで作成されたファイルなので" + "\n" + "このバージョンでは読み込めません", this.Title);
                            return;
                        }
                        msgs[4] = reader.ReadLine();      // Y座標
                        reader.ReadLine();

                        // データの安全を保つ
                        long t3temp;
                        double ttemp;
                        // Unparseable values fall back to colour 0, size 10, and positions of k ×
                        // 3 + 3 mm, so record 2 would land at 9 mm.
                        if (long.TryParse(msgs[8], out t3temp) != true) { msgs[8] = "0"; }
                        if (double.TryParse(msgs[7], out ttemp) != true) { msgs[7] = "10"; }
                        if (double.TryParse(msgs[3], out ttemp) != true) { msgs[3] = (k * 3 + 3).ToString(); }
                        if (double.TryParse(msgs[4], out ttemp) != true) { msgs[4] = (k * 3 + 3).ToString(); }

                        // 字数 / (切取名刺用紙幅 / 文字サイズ) * 1mm解像度
                        msgs[1] = ((int)(double.Parse(msgs[7]) * msgs[5].Length / 4 * PperMM)).ToString();

                        // 文字サイズ / 2 * 1mm解像度
                        msgs[2] = ((int)(double.Parse(msgs[7]) / 2 * PperMM)).ToString();

                        // The frame computed just above is size × length / 4 × 4 px wide and size
                        // / 2 × 4 px high, so size 10 with 8 characters gives 80×20. Legacy text
                        // is always horizontal, auto-fitted and unrotated.
                        msgs[11] = "Visible"; // Visible
                        msgs[12] = "";
                        msgs[13] = "";
                        msgs[14] = "0"; // 回転

                        // 特殊文字列の置換
                        msgs[5] = msgs[5].Replace("#$%&", ",").Replace("##$$%%&&", "，").Replace("&%$#", "");

                        // 色番号＞HEXに変換
                        long t3 = long.Parse(msgs[8]);
                        // Colour numbers are decimal, with blue in the high byte. The six hex
                        // digits are reordered into #FFRRGGBB, so 255 → "0000FF" → "#FFFF0000".
                        // The size is then multiplied by 1.5 and truncated (10 → 15), and "@" is
                        // removed from the font name.
                        msgs[8] = t3.ToString("X6");

                        // 色番号
                        msgs[8] = "#FF" + msgs[8].Substring(4, 2) + msgs[8].Substring(2, 2) + msgs[8].Substring(0, 2);

                        // 文字サイズ
                        msgs[7] = ((int)(double.Parse(msgs[7]) * 1.5)).ToString();

                        // フォント名
                        msgs[6] = msgs[6].Replace("@", "");

                        // 座標補正
                        msgs[3] = ((int)(double.Parse(msgs[3]) * PperMM)).ToString();
                        // Millimetre coordinates become pixels (×4) and are truncated.
                        msgs[4] = ((int)(double.Parse(msgs[4]) * PperMM)).ToString();

                        // Records with empty text create nothing.
                        if (msgs[5].Length > 0)
                        {
                            // ファイル読込(TextBlock)
                            trgW = New_txtW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]), msgs[5].Replace("< B R >", "\r\n"), msgs[6], double.Parse(msgs[7]), msgs[11], msgs[12], msgs[8], msgs[9] == "True", msgs[10] == "True", double.Parse(msgs[14]));

                            TextBlock txb = (TextBlock)trgW.Children[0];

                            // 縦書きの表示
                            txtW_TATEGAKI_Clear(trgW, txb);
                        }
                    }

                    // After the ninth record come two skipped lines, the image flag (1 means
                    // present), a stored path that is later replaced, X, Y and a size step, with
                    // skipped lines in between.
                    reader.ReadLine();
                    reader.ReadLine();

                    // 画像あり・なし
                    vv = reader.ReadLine();
                    // A non-numeric flag leaves hh at 0, meaning no image.
                    int hh = 0;
                    int.TryParse(vv, out hh);

                    // 画像パス
                    string imgPath = reader.ReadLine();

                    // X位置
                    msgs[15] = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();

                    // Y位置
                    msgs[16] = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();

                    // 画像サイズ(5段階)
                    msgs[17] = reader.ReadLine();

                    // データの安全を保つ
                    double td;
                    // Fallback positions use k, which is 9 after the loop, giving 30 mm.
                    long td2;
                    if (double.TryParse(msgs[15], out td) != true) { msgs[15] = (k * 3 + 3).ToString(); }
                    if (double.TryParse(msgs[16], out td) != true) { msgs[16] = (k * 3 + 3).ToString(); }
                    if (double.TryParse(msgs[17], out td) != true) { msgs[17] = "1"; }

                    // 座標補正
                    msgs[15] = ((int)(double.Parse(msgs[15]) * PperMM)).ToString();
                    // Image position is converted from mm to px.
                    msgs[16] = ((int)(double.Parse(msgs[16]) * PperMM)).ToString();

                    // 背景色
                    vv = reader.ReadLine();
                    // The background colour uses the same decimal-to-#FFRRGGBB conversion. A
                    // non-numeric value throws and ends the load silently.
                    td2 = long.Parse(vv);
                    vv = td2.ToString("X6");
                    vv = "#FF" + vv.Substring(4, 2) + vv.Substring(2, 2) + vv.Substring(0, 2);
                    GD1.Background = new SolidColorBrush(ConvCol_toColor(vv));

                    reader.ReadLine();
                    vv = reader.ReadLine();
                    // Second marker check, with the same abort behaviour.
                    if (vv != "Ex15.07")
                    {
                        MessageBox.Show("かなり古いバージョンで作成されたファイルなので" + "\n" + "このバージョンでは読み込めません", this.Title);
                        return;
                    }
                    reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();

                    // branch点
                    k = 9;
                    // Records 9–12 have the same layout, except that the version line is skipped
                    // without a check.
                    for (; k < 13; k++)
                    {
                        msgs[5] = reader.ReadLine();      // 表示文字列
                        msgs[8] = reader.ReadLine();      // 色番号
                        msgs[7] = reader.ReadLine();      // 文字サイズ
                        msgs[6] = reader.ReadLine();      // フォント名
                        msgs[9] = reader.ReadLine();      // 太字
                        msgs[10] = reader.ReadLine();      // 斜体
                        reader.ReadLine();
                        msgs[3] = reader.ReadLine();      // X座標
                        reader.ReadLine();
                        msgs[4] = reader.ReadLine();      // Y座標
                        reader.ReadLine();

                        // データの安全を保つ
                        long t3temp;
                        double ttemp;
                        if (long.TryParse(msgs[8], out t3temp) != true) { msgs[8] = "0"; }
                        if (double.TryParse(msgs[7], out ttemp) != true) { msgs[7] = "10"; }
                        if (double.TryParse(msgs[3], out ttemp) != true) { msgs[3] = (k * 3 + 3).ToString(); }
                        if (double.TryParse(msgs[4], out ttemp) != true) { msgs[4] = (k * 3 + 3).ToString(); }

                        // 字数 / (切取名刺用紙幅 / 文字サイズ) * 1mm解像度
                        msgs[1] = ((int)(double.Parse(msgs[7]) * msgs[5].Length / 4 * PperMM)).ToString();

                        //　文字サイズ / 2 * 1mm解像度
                        msgs[2] = ((int)(double.Parse(msgs[7]) / 2 * PperMM)).ToString();

                        msgs[11] = "Visible"; // Visible
                        msgs[12] = "";
                        msgs[13] = "";
                        msgs[14] = "0"; // 回転

                        // 特殊文字列の置換
                        msgs[5] = msgs[5].Replace("#$%&", ",").Replace("##$$%%&&", "，").Replace("&%$#", "");

                        // 色番号＞HEXに変換
                        long t3 = long.Parse(msgs[8]);
                        msgs[8] = t3.ToString("X6");

                        // 色番号
                        msgs[8] = "#FF" + msgs[8].Substring(4, 2) + msgs[8].Substring(2, 2) + msgs[8].Substring(0, 2);

                        // 文字サイズ
                        msgs[7] = ((int)(double.Parse(msgs[7]) * 1.5)).ToString();

                        // フォント名
                        msgs[6] = msgs[6].Replace("@", "");

                        // 座標補正
                        msgs[3] = ((int)(double.Parse(msgs[3]) * PperMM)).ToString();
                        msgs[4] = ((int)(double.Parse(msgs[4]) * PperMM)).ToString();

                        if (msgs[5].Length > 0)
                        {
                            // ファイル読込(TextBlock)
                            trgW = New_txtW(CV1, double.Parse(msgs[1]), double.Parse(msgs[2]), double.Parse(msgs[3]), double.Parse(msgs[4]), msgs[5].Replace("< B R >", "\r\n"), msgs[6], double.Parse(msgs[7]), msgs[11], msgs[12], msgs[8], msgs[9] == "True", msgs[10] == "True", double.Parse(msgs[14]));

                            TextBlock txb = (TextBlock)trgW.Children[0];

                            // 縦書きの表示
                            txtW_TATEGAKI_Clear(trgW, txb);
                        }
                    }

                    // The image is looked up in a companion folder named after the file.
                    // open_imgFile adds it as trgW, which is then moved, scaled by step × 0.1 +
                    // 0.2 (step 3 gives 0.5, so 182×136.5 becomes 91×68), and sent to the back.
                    if (hh == 1)
                    {
                        // 画像ファイル操作
                        imgPath = path + ".files\\nmeiOPic";  //　.OpenFileから直接拝借

                        if (File.Exists(imgPath))
                        {
                            open_imgFile(imgPath);
                            Canvas.SetLeft(trgW, Adjust_PperMM(double.Parse(msgs[15])));
                            Canvas.SetTop(trgW, Adjust_PperMM(double.Parse(msgs[16])));

                            Image im = (Image)trgW.Children[0];
                            trgW.Width = (int)(im.Width * (double.Parse(msgs[17]) * 0.1 + 0.2));
                            trgW.Height = (int)(im.Height * (double.Parse(msgs[17]) * 0.1 + 0.2));
                            im.Width = trgW.Width;
                            im.Height = trgW.Height;

                            trgW_ZOrder(-1);
                        }
                    }

                    // A background image in the same companion folder is cover-fitted and sent
                    // behind everything, including the image placed above.
                    imgPath = path + ".files\\背景";  //　.OpenFileから直接拝借

                    if (File.Exists(imgPath))
                    {
                        open_imgFile(imgPath);

                        BackGroundImage_Set();
                    }

                    // Selects the last element created. If none was created, trgW is null and the
                    // overlay is hidden.
                    trgW_Select(trgW);
                }
            }
            catch { }
        }

        // メニュー：設定
        private void menu_Settings_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the settings panel open or closed.
            if (GD_Settings.Visibility == Visibility.Collapsed)
            {
                Panel_Change(9);
            }
            else
            {
                Panel_Change(0);
            }
        }


        // ini.File 読込
        private void iniFile_Load()
        {
            // Settings file in the per-user folder. If it is missing, the defaults stay.
            string path = appdataPath + "\\ralnenex.ini";

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    // Layout: header, left margin, top margin, frame flag. A line that does not
                    // parse leaves its control as is, and anything other than "True" leaves the
                    // checkbox untouched.
                    reader.ReadLine();    // ヘッダー

                    if (double.TryParse(reader.ReadLine(), out double temp))
                    {
                        SB_Num1.Value = temp;     // Left
                    }

                    if (double.TryParse(reader.ReadLine(), out temp))
                    {
                        SB_Num2.Value = temp;     // Top
                    }

                    if (reader.ReadLine() == "True")
                    {
                        cb_Waku.IsChecked = true;     // 枠線
                    }
                }
            }
            catch { }
        }

        // ini.File 保存
        private void iniFile_Save()
        {
            string path = appdataPath + "\\ralnenex.ini";

            try
            {
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    // Writes the four lines iniFile_Load reads, then 18 blank lines. IsChecked is
                    // nullable, so it writes True, False or an empty line. Write errors are
                    // ignored.
                    sw.WriteLine("[ralnenex28]");
                    sw.WriteLine(SB_Num1.Value.ToString());
                    sw.WriteLine(SB_Num2.Value.ToString());
                    sw.WriteLine(cb_Waku.IsChecked.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                }
            }
            catch { }
        }
    }
}
