/*
 * Runs one borderless sticky note: a RichTextBox the user drags and resizes (with edge snapping),
 * toggles by double-click between a read-only normal mode and an edit mode, and stores in a text
 * file. That file holds Key:value header lines for position, size, colour, topmost, lock and
 * opacity, then a "---" line, then the RTF of the box; SaveToFile writes this layout and
 * LoadFromFile reads it back. Edits set isDirty, and RequestAutoSave restarts a 3-second one-shot
 * timer whose tick calls SaveToFile; entering normal mode and closing also save. Every constructor
 * runs InitializeFusen, so controls, menu and timer exist before any handler fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Tfusen
{
    public partial class FusenForm : Form
    {
        #region Win32 API for Line Spacing
        /// <summary>
        /// Passing PARAFORMAT2 by ref marshals a pointer to it as lParam; SetLineSpacing is the
        /// only caller.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref PARAFORMAT2 lParam);

        /// <summary>
        /// Sequential layout keeps the native field order of PARAFORMAT2; cbSize must be filled
        /// with Marshal.SizeOf before sending so the control knows which structure version it
        /// received.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PARAFORMAT2
        {
            public int cbSize; public uint dwMask; public short wNumbering; public short wReserved; public int dxStartIndent;
            public int dxRightIndent; public int dxOffset; public short wAlignment; public short cTabCount;
            /// <summary>
            /// The tab stops are marshalled inline as exactly 32 ints so the managed size matches
            /// the native structure.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] rgxTabs;
            public int dySpaceBefore; public int dySpaceAfter; public int dyLineSpacing; public short sStyle; public byte bLineSpacingRule;
            public byte bOutlineLevel; public short wShadingWeight; public short wShadingStyle; public short wNumberingStart;
            public short wNumberingStyle; public short wNumberingTab; public short wBorderSpace; public short wBorderWidth; public short wBorders;
        }

        private const int WM_USER = 0x0400;
        /// <summary>
        /// 0x0400 + 71 gives the paragraph-format message, which applies to the paragraphs touched
        /// by the current selection.
        /// </summary>
        private const int EM_SETPARAFORMAT = WM_USER + 71;
        /// <summary>
        /// Mask bits name which PARAFORMAT2 fields the control should read; any field whose bit is
        /// not set is ignored, so only spacing before, spacing after and line spacing are applied.
        /// </summary>
        private const uint PFM_SPACEBEFORE = 0x00000040;
        private const uint PFM_SPACEAFTER = 0x00000080;
        private const uint PFM_LINESPACING = 0x00000100;
        #endregion

        /// <summary>
        /// HandleResize and ApplyResizeSnap test these names by substring ("Left", "Right", "Top",
        /// "Bottom"), so a corner such as TopLeft moves two edges; renaming a member changes which
        /// edges move.
        /// </summary>
        private enum ResizeDirection { None, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left, TopLeft }
        private ResizeDirection resizeDirection = ResizeDirection.None;
        /// <summary>
        /// A press within 8 pixels of a client edge starts a resize instead of a move.
        /// </summary>
        private const int RESIZE_MARGIN = 8;
        /// <summary>
        /// An edge snaps only when it is strictly closer than 10 pixels to a target edge; the same
        /// value also sets MinimumSize.
        /// </summary>
        private const int SNAP_DISTANCE = 10;

        /// <summary>
        /// Milliseconds of quiet after the last RequestAutoSave before the timer saves.
        /// </summary>
        private const int AUTO_SAVE_INTERVAL = 3000;
        /// <summary>
        /// Serializes SaveToFile so two saves never interleave their temp-file writes and the
        /// isDirty reset.
        /// </summary>
        private readonly object saveLock = new object();

        /// <summary>
        /// Stays null or empty for a note that has never been saved; the first non-template save
        /// generates a timestamped name and stores it here, and later saves and deletion reuse it.
        /// </summary>
        public string filePath;
        private bool isEditMode = false;
        private bool isPositionLocked = false;
        /// <summary>
        /// Set by the delete menu item so FormClosing removes or moves the file instead of saving
        /// it.
        /// </summary>
        private bool isDeletedByAction = false;
        /// <summary>
        /// The user's chosen background: shown in normal mode and written to the file, while edit
        /// mode paints white without changing this value.
        /// </summary>
        private Color normalModeColor = Color.FromArgb(255, 255, 225);
        /// <summary>
        /// Set by text, bounds and menu changes; cleared by a successful non-template save and at
        /// the end of LoadFromFile. SaveToFile returns early for normal notes while it is false.
        /// </summary>
        private bool isDirty = false;

        /// <summary>
        /// Matches a drive letter, colon and backslash followed by any run of characters other than
        /// double quote, &lt;, &gt;, |, CR and LF; spaces are allowed, so in "C:\a\b.txt x" the
        /// whole "C:\a\b.txt x" is one match.
        /// </summary>
        private static readonly Regex FilePathRegex = new(@"([a-zA-Z]:\\[^""<>|\r\n]+)", RegexOptions.Compiled);

        /// <summary>
        /// The first two constructors leave this unset, and each use in this class goes through ?.
        /// or a null check, so the menu actions that need it do nothing until it is assigned.
        /// </summary>
        public AppContext AppContext { get; set; }

        // 起動時などのセーブ・ロード用の設定__
        private const string KeyLeft = "Left";
        /// <summary>
        /// Header values are written as Key:value; LoadFromFile splits at the first colon, trims,
        /// and switches on the key case-sensitively, so these names must match exactly.
        /// </summary>
        private const string KeyTop = "Top";
        private const string KeyWidth = "Width";
        private const string KeyHeight = "Height";
        private const string KeyBackColor = "BackColor";
        private const string KeyTopMost = "TopMost";
        private const string KeyPositionLocked = "PositionLocked";
        private const string KeyOpacity = "Opacity";
        /// <summary>
        /// The first line equal to exactly this string ends the header; LoadFromFile treats every
        /// later line as body, so a "---" inside the note text is read as body.
        /// </summary>
        private const string ContentSeparator = "---";

        private RichTextBox mainTextBox;
        private ContextMenuStrip fusenContextMenu;
        private ToolStripMenuItem toggleTopMostItem;
        private ToolStripMenuItem togglePositionLockItem;
        private PictureBox scrollIndicator;
        /// <summary>
        /// Screen coordinates from Cursor.Position; MouseMove measures the whole drag from here and
        /// from dragStartBounds rather than step by step, so snap offsets from earlier moves never
        /// accumulate.
        /// </summary>
        private Point dragStartPoint;
        private Rectangle dragStartBounds;
        /// <summary>
        /// True from a MouseDown on an edge until the left button is released.
        /// </summary>
        private bool isResizing = false;

        /// <summary>
        /// Filled once per press and set to null on release; MouseMove skips snapping while it is
        /// null.
        /// </summary>
        private List<Rectangle> snapTargetsCache;
        /// <summary>
        /// A new timer is created by every Highlight call.
        /// </summary>
        private Timer highlightTimer;
        /// <summary>
        /// One-shot debounce timer: its Tick stops it before saving.
        /// </summary>
        private Timer autoSaveOnChangeTimer;

        #region コンストラクタ
        // 通常起動で使うコンストラクタ
        public FusenForm() //付箋の新規作成（「+」ボタンから）
        {
            // A new note has no filePath, so its first save generates one under FusenData.
            StartPosition = FormStartPosition.CenterScreen;
            InitializeFusen();
            isDirty = true; // ファイルパスがnullの新規付箋は隔離区域に保存されるのを避ける為にトリガーをtrueにしておく
        }
        public FusenForm(string filePath) //ファイルから付箋の生成（起動時の復元に使用）
        {
            // The file is not read here; FusenForm_Load reads it once the form loads, and the
            // Manual start position lets the saved Left and Top take effect.
            this.filePath = filePath;
            StartPosition = FormStartPosition.Manual;
            InitializeFusen();
        }
        public FusenForm(string templatePath, AppContext context) //セーブ済みファイルから生成（テンプレートとして）
        {
            this.AppContext = context;
            // filePath stays null so the template file is never overwritten; the first save of
            // this note creates a new fusen_ file instead. Because filePath is null,
            // FusenForm_Load does not load anything again.
            this.filePath = null;
            StartPosition = FormStartPosition.CenterScreen;
            InitializeFusen();
            LoadFromFile(templatePath); // テンプレートファイルのパスを処理メソッドに渡す
            isDirty = true; // ファイルパスがnullの新規付箋は隔離区域に保存されるのを避ける為にトリガーをtrueにしておく
        }
        #endregion

        #region コントロールの外観設定__
        /// <summary>
        /// Turns on double-buffered custom painting and drops the window frame, which is why moving
        /// and resizing are done by the mouse handlers; 250×200 here matches the fallback size
        /// LoadFromFile uses.
        /// </summary>
        private void InitializeComponentAppearance() //もともとコンストラクタの内容なので「Initialize」を付けておく
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Size = new Size(250, 200);
            // The note can shrink down to 10×10 pixels; MouseMove clamps resizing to this too.
            MinimumSize = new Size(SNAP_DISTANCE, SNAP_DISTANCE);
        }
        #endregion
        #region 拙著__
        /// <summary>
        /// The order matters: the text box must exist before the menu is attached to it and before
        /// SetLineSpacing runs, the timer before any handler can call RequestAutoSave, and
        /// EnterNormalMode comes last because it touches all of them. isDirty is still false during
        /// that call, so it saves nothing.
        /// </summary>
        private void InitializeFusen()
        {
            InitializeComponentAppearance(); 
            InitializeControls(); // Designer.csではなく手動でコントロールを作成する
            InitializeContextMenu();
            InitializeTimers();
            RegisterEventHandlers();
            EnterNormalMode();
        }
        #endregion
        #region コントロールの初期化__
        private void InitializeControls()
        {
            // The box fills the whole form, so the mouse handlers are also attached to it;
            // DetectUrls makes web links raise LinkClicked.
            mainTextBox = new RichTextBox
            {
                Multiline = true,
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                Text = "",
                Font = new Font("BIZ UDゴシック", 14F, FontStyle.Regular, GraphicsUnit.Point),
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = true
            };
            
            mainTextBox.LanguageOption = RichTextBoxLanguageOptions.UIFonts; // IMEの入力バーを一行表示にしてY方向への余計なずれを防止
            // SetLineSpacing reads rtb.Handle, which forces the native control to be created at
            // this point.
            SetLineSpacing(mainTextBox);
            Controls.Add(mainTextBox);

            InitializeScrollIndicator();
        }
        /// <summary>
        /// Builds a 12×12 red downward triangle from the points (0,0), (12,0), (6,8), placed at the
        /// client's bottom-right corner (238,188 for a 250×200 client) and anchored there during
        /// resizes; UpdateScrollIndicator decides when it is shown.
        /// </summary>
        private void InitializeScrollIndicator()
        {
            this.scrollIndicator = new PictureBox
            {
                Size = new Size(12, 12),
                Location = new Point(this.ClientSize.Width - 12, this.ClientSize.Height - 12),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                BackColor = Color.Transparent,
                Visible = false
            };
            Bitmap tempImage = new Bitmap(12, 12);
            using (Graphics g = Graphics.FromImage(tempImage))
            {
                Point[] trianglePoints = { new Point(0, 0), new Point(12, 0), new Point(6, 8) };
                g.FillPolygon(Brushes.Red, trianglePoints);
            }
            this.scrollIndicator.Image = tempImage;
            this.Controls.Add(this.scrollIndicator);
            // mainTextBox was added first, so bringing the indicator to the front keeps it drawn
            // on top of the text.
            this.scrollIndicator.BringToFront();
        }
        #endregion
        #region コンテクストメニュー(右クリック時)の初期化__
        /// <summary>
        /// Builds one menu shared by the form and the text box; submenus for templates and opacity
        /// are refreshed each time they open, so their contents reflect the current files and
        /// opacity.
        /// </summary>
        private void InitializeContextMenu()
        {
            this.fusenContextMenu = new ContextMenuStrip();

            // 「新規付箋」メニュー項目
            var newFusenMenuItem = new ToolStripMenuItem("新規付箋");
            // With no AppContext assigned, this item does nothing.
            newFusenMenuItem.Click += (s, e) => AppContext?.CreateNewFusen(this);
            fusenContextMenu.Items.Add(newFusenMenuItem);

            // 「付箋を検索」メニュー項目
            var searchMenuItem = new ToolStripMenuItem("付箋を検索...");
            searchMenuItem.Click += (s, e) => AppContext?.OpenSearchForm();
            fusenContextMenu.Items.Add(searchMenuItem);

            // 「テンプレートから新規作成」メニュー項目
            var templatesMenu = new ToolStripMenuItem("テンプレートから新規作成");
            // The template list is rebuilt on every opening, so templates saved or removed since
            // the last opening appear right away.
            templatesMenu.DropDownOpening += CreateFromTemplateItem_DropDownOpening;
            this.fusenContextMenu.Items.Add(templatesMenu);

            // 「テンプレートとして保存...」を追加
            var saveAsTemplateItem = new ToolStripMenuItem("テンプレートとして保存...");
            saveAsTemplateItem.Click += SaveAsTemplate_Click;
            this.fusenContextMenu.Items.Add(saveAsTemplateItem);

            // テンプレート管理メニューを追加
            var manageTemplatesItem = new ToolStripMenuItem("テンプレートの管理...");
            manageTemplatesItem.Click += (s, e) =>
            {
                // The manager dialog is modal and is disposed as soon as it closes.
                using var form = new TemplateManagerForm();
                form.ShowDialog();
            };
            fusenContextMenu.Items.Add(manageTemplatesItem);

            // 「テキストとして貼り付け」メニュー項目
            var pasteAsTextItem = new ToolStripMenuItem("テキストとして貼り付け");
            pasteAsTextItem.Click += PasteAsText_Click;
            fusenContextMenu.Items.Add(pasteAsTextItem);

            fusenContextMenu.Items.Add(new ToolStripSeparator());

            // 最前面表示固定メニュー項目
            toggleTopMostItem = new ToolStripMenuItem("最前面に固定") { CheckOnClick = true };
            toggleTopMostItem.Click += ToggleTopMost_Click;
            fusenContextMenu.Items.Add(toggleTopMostItem);

            // 位置固定メニュー項目
            togglePositionLockItem = new ToolStripMenuItem("位置を固定") { CheckOnClick = true };
            togglePositionLockItem.Click += TogglePositionLock_Click;
            fusenContextMenu.Items.Add(togglePositionLockItem);

            // 透明度 メニュー項目
            ToolStripMenuItem opacityMenu = new("透明度");
            // Check marks are set on opening from the form's current Opacity.
            opacityMenu.DropDownOpening += OpacityMenuItem_DropDownOpening;

            // 透明度メニュー項目
            foreach (var percent in new[] { "100%", "90%", "80%", "70%", "60%" })
            {
                // Each Tag holds the opacity as a double: "70%" becomes "70", which parses to
                // 70.0, and 70.0 / 100.0 gives 0.7.
                var item = new ToolStripMenuItem(percent)
                {
                    Tag = double.Parse(percent.Replace("%", "")) / 100.0
                };
                item.Click += OpacityItem_Click;
                opacityMenu.DropDownItems.Add(item);
            }
            fusenContextMenu.Items.Add(opacityMenu);

            fusenContextMenu.Items.Add(new ToolStripSeparator());

            // 背景色
            var changeColorMenuItem = new ToolStripMenuItem("背景色の変更...");
            changeColorMenuItem.Click += ChangeColorMenuItem_Click;
            fusenContextMenu.Items.Add(changeColorMenuItem);

            // フォント変更
            var changeFontMenuItem = new ToolStripMenuItem("フォントの変更...");
            changeFontMenuItem.Click += ChangeFontMenuItem_Click;
            fusenContextMenu.Items.Add(changeFontMenuItem);

            fusenContextMenu.Items.Add(new ToolStripSeparator());

            // 「付箋の削除」メニュー項目を追加
            var deleteMenuItem = new ToolStripMenuItem("はがす");
            // Deletion happens in FormClosing, which reads the flag this handler sets.
            deleteMenuItem.Click += DeleteFusenMenuItem_Click;
            fusenContextMenu.Items.Add(deleteMenuItem);

            // フォームとテキストボックスにコンテキストメニューを設定
            this.ContextMenuStrip = fusenContextMenu;
            mainTextBox.ContextMenuStrip = fusenContextMenu;
        }
        #endregion
        #region 自動保存用タイマーの初期化
        /// <summary>
        /// The Tick stops the timer first, so each RequestAutoSave yields at most one save;
        /// SaveToFile then returns early if nothing is dirty.
        /// </summary>
        private void InitializeTimers()
        {
            autoSaveOnChangeTimer = new Timer
            {
                Interval = AUTO_SAVE_INTERVAL
            };
            // A Windows Forms timer ticks on the UI thread, so SaveToFile can read the form and
            // text box directly.
            autoSaveOnChangeTimer.Tick += (s, e) =>
            {
                autoSaveOnChangeTimer.Stop();
                SaveToFile(false, "");
            };
        }
        #endregion
        #region テキスト変更検出用
       /// <summary>
       /// Typing only marks the note dirty and does not start the timer; the edit is written on the
       /// next mode change, close, or RequestAutoSave. FormatFilePathsAsLinks and
       /// RemoveLinkFormatting detach this handler so their formatting is not counted as an edit.
       /// </summary>
       private void MainTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateScrollIndicator();
            isDirty = true;
        }
        #endregion

        #region イベントハンドラの登録
        /// <summary>
        /// Mouse handlers go on both the form and the docked text box; the box sits at the client
        /// origin with no border, so its e.Location equals form client coordinates and
        /// UpdateResizeDirection works for either sender.
        /// </summary>
        private void RegisterEventHandlers()
        {
            // フォームレベルのイベント
            Load += FusenForm_Load;
            FormClosing += FusenForm_FormClosing;
            FormClosed += FusenForm_FormClosed;
            DoubleClick += FusenForm_DoubleClick;
            MouseDown += FusenForm_MouseDown;
            MouseMove += FusenForm_MouseMove;
            MouseUp += FusenForm_MouseUp;
            Deactivate += FusenForm_Deactivate;
            // Resize also fires when LoadFromFile sets Width or Height; LoadFromFile clears
            // isDirty afterwards, so the resulting tick returns early unless something else
            // changed.
            Resize += (s, e) => { UpdateScrollIndicator(); RequestAutoSave(); };

            //付箋の本文変更に連動する
            mainTextBox.TextChanged += MainTextBox_TextChanged;

            // テキストボックスのイベント
            mainTextBox.DoubleClick += FusenForm_DoubleClick;
            mainTextBox.MouseDown += FusenForm_MouseDown;
            mainTextBox.MouseMove += FusenForm_MouseMove;
            mainTextBox.MouseUp += FusenForm_MouseUp;
            mainTextBox.GotFocus += MainTextBox_GotFocus;
            mainTextBox.LinkClicked += MainTextBox_LinkClicked;
            mainTextBox.KeyDown += MainTextBox_KeyDown;
            mainTextBox.MouseClick += MainTextBox_MouseClick;
        }

        /// <summary>
        /// A read-only RichTextBox still shows a caret when focused, so normal mode hides it on
        /// every focus gain.
        /// </summary>
        private void MainTextBox_GotFocus(object sender, EventArgs e)
        {
            if (isEditMode)
                return;

            HideCaret(mainTextBox.Handle);//読み取り専用状態しかカレットを隠す必要がない
        }

        /// <summary>
        /// The note is registered with AppContext before its file is read; for a template note
        /// filePath is null here, since its content was loaded in the constructor.
        /// </summary>
        private void FusenForm_Load(object sender, EventArgs e)
        {
            AppContext?.AddFusen(this);
            if (!string.IsNullOrEmpty(filePath))
            {
                LoadFromFile(filePath);
            }

            Activate(); //このフォームをアクティブにする
        }

        /// <summary>
        /// Three outcomes: a deleted note whose text is empty or whitespace only has its file
        /// removed and nothing written; a deleted note with text has its file moved to _deleted;
        /// any other close saves, which does nothing when the note is not dirty.
        /// </summary>
        private void FusenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isDeletedByAction && string.IsNullOrWhiteSpace(mainTextBox.Text))
            {
                isDeletedByAction = false;

                // 空の付箋の場合は隔離区域にも保存せず、ファイルがあれば削除
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        // A failed deletion is reported, but the form still closes because
                        // e.Cancel is never set.
                        try { File.Delete(filePath); } catch (Exception ex) { MessageBox.Show("空の付箋ファイルの削除に失敗しました。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                }
                return;
            }
            if (isDeletedByAction)
            {
                //【削除時の切り替え】保存せずにファイルを移動する
                MoveFileToDeletedFolder();
            }
            else
            {
                // If this save fails, SaveToFile shows an error and the form still closes.
                SaveToFile(false, "");
            }
        }

        /// <summary>
        /// Tfusen.AppContext is written out in full because the AppContext property of this form
        /// hides the type name; both timers are disposed here after the form has closed.
        /// </summary>
        private void FusenForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            AppContext?.RemoveFusen(this);
            if (AppContext?.MainForm != null && !AppContext.MainForm.IsDisposed)
            {
                Tfusen.AppContext.SetForegroundWindow(AppContext.MainForm.Handle);
            }
            highlightTimer?.Dispose();
            autoSaveOnChangeTimer?.Dispose();
        }

        /// <summary>
        /// Drags only start in normal, unlocked mode with the left button; the start cursor
        /// position and bounds recorded here are the base for every following MouseMove.
        /// </summary>
        private void FusenForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (isPositionLocked || e.Button != MouseButtons.Left || isEditMode)
            {
                return;
            }

            // ドラッグ開始時の情報を記録
            dragStartPoint = Cursor.Position;
            dragStartBounds = this.Bounds;

            // A press within RESIZE_MARGIN of an edge makes this a resize; otherwise the drag
            // moves the whole note.
            UpdateResizeDirection(e.Location);
            if (resizeDirection != ResizeDirection.None)
            {
                isResizing = true;
            }

            // ドラッグ開始時にスナップターゲットを1度だけ取得し、キャッシュする
            snapTargetsCache = GetSnapTargets();
        }

        /// <summary>
        /// Without the left button pressed it only updates the hover cursor; during a drag it
        /// rebuilds the bounds from the press state each time. Pressing at screen (500,300) with
        /// bounds (400,250,250,200) and moving to (520,290) gives deltas 20 and -10, so a move
        /// yields location (420,240) and a Right resize yields width 270.
        /// </summary>
        private void FusenForm_MouseMove(object sender, MouseEventArgs e)
        {
            // ドラッグ中でない場合は、カーソル形状の更新のみ行う
            if (e.Button != MouseButtons.Left)
            {
                if (!isEditMode && !isPositionLocked)
                {
                    UpdateResizeDirection(e.Location);
                    UpdateCursor();
                }
                return;
            }

            if (isEditMode || isPositionLocked)
            {
                return;
            }

            Point cursorPosition = Cursor.Position;
            int deltaX = cursorPosition.X - dragStartPoint.X;
            int deltaY = cursorPosition.Y - dragStartPoint.Y;

            Rectangle newBounds = dragStartBounds;

            if (isResizing)
            {
                HandleResize(deltaX, deltaY, ref newBounds);
            }
            else
            {
                newBounds.Location = new Point(dragStartBounds.Left + deltaX, dragStartBounds.Top + deltaY);
            }

            // The cache is null when MouseDown returned early, so no snapping happens then.
            if (snapTargetsCache != null)
            {
                ApplySnap(ref newBounds, snapTargetsCache);
            }

            if (isResizing)
            {
                // The clamp runs after snapping, so a snap cannot shrink the note below
                // MinimumSize.
                if (newBounds.Width < this.MinimumSize.Width) newBounds.Width = this.MinimumSize.Width;
                if (newBounds.Height < this.MinimumSize.Height) newBounds.Height = this.MinimumSize.Height;
            }

            // Assigning Bounds raises Resize, which calls RequestAutoSave; the comparison avoids
            // that and the dirty flag when the pointer has not changed the rectangle.
            if (this.Bounds != newBounds)
            {
                this.Bounds = newBounds;
                isDirty = true;
            }
        }

        /// <summary>
        /// Ends any drag: repaints after a resize, drops the snap cache, and schedules a save if
        /// the drag or anything earlier left the note dirty.
        /// </summary>
        private void FusenForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (isResizing)
                {
                    Invalidate();
                }

                isResizing = false;
                snapTargetsCache = null; // ドラッグ終了時にキャッシュをクリア

                if (isDirty)
                {
                    RequestAutoSave();
                }
            }
        }

        // マウスダブルクリックで編集モードに切り替え _____________________________
        private void FusenForm_DoubleClick(object sender, EventArgs e)
        {
            if (isEditMode)
            {
                EnterNormalMode();
            }
            else
            {
                EnterEditMode();
            }
        }

        /// <summary>
        /// Leaving the window ends editing, which also saves pending edits through EnterNormalMode.
        /// </summary>
        private void FusenForm_Deactivate(object sender, EventArgs e)
        {
            if (isEditMode)
            {
                EnterNormalMode();
            }
            mainTextBox.DeselectAll();
        }

        // mainTextBoxのイベントハンドラ _______________________________________
        private void MainTextBox_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // UseShellExecute hands the link text to the shell, so it opens in whatever program is
            // registered for it.
            try
            {
                Process.Start(new ProcessStartInfo(e.LinkText) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("リンクを開けませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // クリックされた場所からテキスト位置を特定し、対象ならexplorer起動
        private void MainTextBox_MouseClick(object sender, MouseEventArgs e) 
        {
            if (isEditMode || e.Button != MouseButtons.Left)
            {
                return;
            }

            var clickedCharIndex = mainTextBox.GetCharIndexFromPosition(e.Location);
            // GetCharIndexFromPosition returns the character nearest the point, so a click in
            // blank space past a line's end maps to that line's last character.
            if (clickedCharIndex < 0)
            {
                return;
            }

            var matches = FilePathRegex.Matches(mainTextBox.Text);
            foreach (Match match in matches)
            {
                if (clickedCharIndex >= match.Index && clickedCharIndex < match.Index + match.Length)
                {
                    // クリックされた場所がパスの範囲内だった
                    string path = match.Value;
                    if (File.Exists(path) || Directory.Exists(path))
                    {
                        try
                        {
                            // "/select," makes Explorer open the containing folder with the item
                            // selected; the quotes keep paths with spaces together.
                            Process.Start("explorer.exe", $"/select,\"{path}\"");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("パスを開けませんでした。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    return; // 一つ処理したら終了
                }
            }
        }

        // Ctrl+B / Ctrl+I ________________________________
        private void MainTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!isEditMode) return; // 編集モードでのみ有効

            // Ctrl + B, Ctrl + I の処理
            if (e.Control)
            {
                if (e.KeyCode == Keys.B)
                {
                    ToggleSelectionStyle(FontStyle.Bold);
                    e.SuppressKeyPress = true;
                    return;
                }
                else if (e.KeyCode == Keys.I)
                {
                    ToggleSelectionStyle(FontStyle.Italic);
                    e.SuppressKeyPress = true;
                    return;
                }
            }

            // Enter の処理
            if (e.KeyCode == Keys.Enter && !e.Shift && !e.Control && !e.Alt)
            {
                // The handler is attached only to mainTextBox, so the cast gives that box.
                if (sender is not RichTextBox rtb) return;

                int caretPosition = rtb.SelectionStart;
                // 1. キャレット位置を取得し、テキストが空ならここで終了（早期リターン）
                if (caretPosition == 0 && string.IsNullOrEmpty(rtb.Text))
                {
                    return;
                }

                // 2. 対象行のインデックスを計算
                // Counted in lines of the text, as Lines holds them, not in wrapped display lines.
                string textBeforeCaret = rtb.Text.Substring(0, caretPosition);
                int lineIndex = textBeforeCaret.Count(c => c == '\n');
                if (textBeforeCaret.EndsWith("\n") && lineIndex > 0)
                {
                    lineIndex--; // 最終行末尾でEnterを押した場合は、前の行を対象にする
                }

                // 3. 行が存在するかを確認（安全対策）
                if (lineIndex < 0 || lineIndex >= rtb.Lines.Length)
                {
                    return;
                }

                string currentLine = rtb.Lines[lineIndex];

                // 4. コマンド行の処理
                if (currentLine.Trim().StartsWith("="))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;

                    string replacement = ProcessSpecialCommands(currentLine);

                    // Each earlier line contributes its length plus one for its '\n': for lines
                    // "a" and "=d" at index 1 the start is 1 + 1 = 2, so characters 2 to 4 are
                    // replaced. This relies on Text using a single character per line break.
                    int startIndex = rtb.Lines.Take(lineIndex).Sum(line => line.Length + 1);
                    int length = currentLine.Length;

                    rtb.Select(startIndex, length);
                    // Replacing the selected text raises TextChanged, which marks the note dirty.
                    rtb.SelectedText = replacement;

                    // カレットを挿入箇所の末尾に移動（裏で勝手に改行コードが挿入されるのを防ぐ）
                    rtb.SelectionStart = startIndex + replacement.Length;
                }

            }
        }
        /// <summary>
        /// Drops surrounding whitespace and the leading "=", then tries, in order, a named shortcut
        /// (matched in lower case), arithmetic through DataTable.Compute, and a custom DateTime
        /// format; a blank expression or a FormatException returns the line unchanged. The leading
        /// "=" and any indentation are not kept in the result, so "  =1+2  " becomes "1+2 = 3".
        /// </summary>
        private string ProcessSpecialCommands(string command)
        {
            string expression = command.Trim().Substring(1);

            if (string.IsNullOrWhiteSpace(expression))
            {
                return command;
            }

            DateTime now = DateTime.Now;
            switch (expression.ToLower())
            {
                case "now":
                case "dt":
                    // In custom DateTime formats '/' and ':' are the current culture's date and
                    // time separators.
                    return now.ToString("yyyy/MM/dd HH:mm:ss");
                case "date":
                case "d":
                    return now.ToString("yyyy/MM/dd");
                case "t":
                    return now.ToString("HH:mm");
                case "jdate":
                    return now.ToString("yyyy年M月d日");
                case "jnow":
                    return now.ToString("yyyy年M月d日 HH:mm");
                case "era":
                    // With JapaneseCalendar, "gg" gives the era name and "yy" the year within that
                    // era.
                    var japaneseCulture = new CultureInfo("ja-JP");
                    japaneseCulture.DateTimeFormat.Calendar = new JapaneseCalendar();
                    return now.ToString("ggyy年M月d日", japaneseCulture);
                case "day":
                    // "day" gives the full weekday name in the current culture, while "w" always
                    // uses the abbreviated Japanese name.
                    return now.ToString("dddd");
                case "w":
                    return now.ToString("ddd", new CultureInfo("ja-JP"));
                default:
                    // 計算式として評価し、だめなら日付書式として扱う
                    try
                    {
                        // Compute evaluates DataColumn expression syntax, so "2*3" returns "2*3 =
                        // 6"; a bare word such as "yyyy" is read as a column name, throws, and
                        // falls through to the date format below.
                        var calculated = new DataTable().Compute(expression, "");
                        return $"{expression} = {calculated}";
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Characters that are not format specifiers are copied literally, so most
                        // text produces some output here; only FormatException is caught.
                        return now.ToString(expression);
                    }
                    catch (FormatException)
                    {
                        return command;
                    }
            }
        }
        #endregion

        #region モード切替メソッド
        /// <summary>
        /// Saves pending edits first so switching modes persists them, then makes the box read-only
        /// in the user's colour, marks existing file paths as links, hides the caret and updates
        /// the overflow marker. Called from InitializeFusen, LoadFromFile, the double-click and
        /// Deactivate handlers, and the colour change.
        /// </summary>
        private void EnterNormalMode()
        {
            if (isDirty)
            {
                SaveToFile(false, "");
            }

            isEditMode = false;
            BackColor = normalModeColor;
            mainTextBox.BackColor = normalModeColor;
            mainTextBox.ReadOnly = true;

            // Link formatting is applied after the save, with TextChanged detached, so it does not
            // mark the note dirty.
            FormatFilePathsAsLinks();
            HideCaret(mainTextBox.Handle);
            UpdateScrollIndicator();

            // Clearing ActiveControl takes focus away from the text box, so no caret or selection
            // stays visible.
            ActiveControl = null;

            // フォームとテキストボックスにコンテキストメニューを設定
            ContextMenuStrip = fusenContextMenu;
        }

        /// <summary>
        /// Paints white without touching normalModeColor, strips the link styling so paths read as
        /// plain text, focuses the box and puts the caret at the end of the text.
        /// </summary>
        private void EnterEditMode()
        {
            isEditMode = true;
            BackColor = Color.White;
            mainTextBox.BackColor = Color.White;
            mainTextBox.ReadOnly = false;

            RemoveLinkFormatting();

            mainTextBox.Focus();
            ShowCaret(mainTextBox.Handle);
            UpdateScrollIndicator();
            mainTextBox.Select(mainTextBox.TextLength, 0);

            //指定オブジェクトのコンテクストメニューを非表示にする
            ContextMenuStrip = null;
        }
        #endregion
        #region データの保存と読み込み
        /// <summary>
        /// Returns true on success or when a normal note has nothing to save, and false after
        /// showing an error. Writes a random temp file in the target folder and then replaces or
        /// moves it onto the target, so the target file is never left half-written; template saves
        /// omit Left and Top and leave isDirty as it is.
        /// </summary>
        public bool SaveToFile(bool isTemplate, string templateName)
        {
            lock (saveLock)
            {
                // テンプレートでない限り、変更がなければ保存しない
                if (!isTemplate && !isDirty)
                {
                    return true;
                }

                string appDir = Path.GetDirectoryName(Application.ExecutablePath);
                string saveDirectory = Path.Combine(appDir, "FusenData");
                // テンプレートの場合は、サブフォルダを取得
                string targetDirPath = isTemplate ? Path.Combine(saveDirectory, "_templates") : saveDirectory;

                string targetFilePath;

                if (isTemplate)
                {
                    // テンプレート保存の場合、テンプレート用の固定ファイル名を使用
                    targetFilePath = Path.Combine(targetDirPath, $"{templateName}.txt");
                }
                else
                {
                    // 通常の付箋は、ファイルパスがなければ新規生成
                    if (string.IsNullOrEmpty(this.filePath))
                    {
                        // The 17-digit stamp runs from year to milliseconds, giving a name such as
                        // fusen_ followed by those digits and .txt.
                        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Storing the generated path makes later saves overwrite the same file and
                        // lets deletion find it.
                        this.filePath = Path.Combine(targetDirPath, "fusen_" + timestamp + ".txt");
                    }
                    targetFilePath = this.filePath;
                }

                // The temp file sits in the same folder as the target, so File.Replace and
                // File.Move stay on one volume.
                string tempPath = Path.Combine(targetDirPath, Path.GetRandomFileName());

                try
                {
                    // 保存先ディレクトリが存在しない場合は作成
                    if (!Directory.Exists(targetDirPath))
                    {
                        Directory.CreateDirectory(targetDirPath);
                    }

                    // Encoding.UTF8 writes a byte-order mark, which File.ReadAllLines with UTF8
                    // skips when reading back.
                    using (StreamWriter sw = new(tempPath, false, System.Text.Encoding.UTF8))
                    {
                        if (!isTemplate)
                        {
                            sw.WriteLine($"{KeyLeft}:{this.Left}");
                            sw.WriteLine($"{KeyTop}:{this.Top}");
                        }
                        sw.WriteLine($"{KeyWidth}:{this.Width}");
                        sw.WriteLine($"{KeyHeight}:{this.Height}");
                        // Only red, green and blue are stored; LoadFromFile rebuilds an opaque
                        // colour from them.
                        sw.WriteLine($"{KeyBackColor}:{normalModeColor.R},{normalModeColor.G},{normalModeColor.B}");
                        sw.WriteLine($"{KeyTopMost}:{this.TopMost}");
                        sw.WriteLine($"{KeyPositionLocked}:{isPositionLocked}");
                        // Opacity uses the default double formatting of the current culture;
                        // LoadFromFile parses it with double.TryParse under the current culture.
                        sw.WriteLine($"{KeyOpacity}:{this.Opacity}");
                        sw.WriteLine(ContentSeparator);
                        // The body is the box's RTF, written after the separator with no trailing
                        // newline.
                        sw.Write(mainTextBox.Rtf);
                    }

                    if (File.Exists(targetFilePath))
                    {
                        // A null backup path means File.Replace keeps no copy of the previous
                        // file.
                        File.Replace(tempPath, targetFilePath, null);
                    }
                    else
                    {
                        File.Move(tempPath, targetFilePath);
                    }

                    // テンプレート以外の保存成功時にフラグを降ろす
                    if (!isTemplate)
                    {
                        isDirty = false;
                    }
                }
                catch (Exception ex)
                {
                    //以下、セーブエラー時の扱い方（ロック中のファイルや空きのないディスクの IOException も、テンプレートも同じ）
                    MessageBox.Show("付箋の保存に失敗しました。\n" + ex.Message, "保存エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                finally
                {
                    // 万が一のゴミ掃除
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A missing file is silently skipped. Header lines are parsed until the first "---"; every
        /// later line is rejoined as the body and loaded as RTF when it starts with "{\rtf",
        /// otherwise as plain text. Unknown keys and lines without a colon are ignored.
        /// </summary>
        private void LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);

                // 保存した情報を一時変数に取得
                int loadedLeft = 0, loadedTop = 0, loadedWidth = 0, loadedHeight = 0;
                bool loadedTopMost = false, loadedPositionLocked = false;
                double loadedOpacity = 1.0;
                List<string> contentLines = new List<string>();
                int separatorCount = 0;

                foreach (string line in lines)
                {
                    if (separatorCount >= 1)
                    {
                        contentLines.Add(line);
                        continue;
                    }
                    if (line == ContentSeparator)
                    {
                        separatorCount++;
                        continue;
                    }

                    // Splitting into at most two parts keeps any later colons inside the value.
                    string[] parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length >= 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Trim();

                        switch (key)
                        {
                            // A failed TryParse writes the type's default into the out variable,
                            // so an unreadable Left or Top becomes 0.
                            case KeyLeft: int.TryParse(value, out loadedLeft); break;
                            case KeyTop: int.TryParse(value, out loadedTop); break;
                            case KeyWidth: int.TryParse(value, out loadedWidth); break;
                            case KeyHeight: int.TryParse(value, out loadedHeight); break;
                            case KeyBackColor:
                                string[] rgb = value.Split(',');
                                if (rgb.Length == 3 && int.TryParse(rgb[0], out int r) && int.TryParse(rgb[1], out int g) && int.TryParse(rgb[2], out int b))
                                {
                                    normalModeColor = Color.FromArgb(r, g, b);
                                }
                                break;
                            case KeyTopMost: bool.TryParse(value, out loadedTopMost); break;
                            case KeyPositionLocked: bool.TryParse(value, out loadedPositionLocked); break;
                            case KeyOpacity: double.TryParse(value, out loadedOpacity); break;
                        }
                    }
                }

                // フォームのプロパティに設定を反映
                this.Left = loadedLeft;
                this.Top = loadedTop;
                // A missing, zero or negative size falls back to the 250×200 default.
                this.Width = (loadedWidth > 0) ? loadedWidth : 250; 
                this.Height = (loadedHeight > 0) ? loadedHeight : 200;
                this.TopMost = loadedTopMost;
                this.isPositionLocked = loadedPositionLocked;
                this.Opacity = loadedOpacity;
                // ReadAllLines strips the line breaks, so the body is rejoined with
                // Environment.NewLine; a trailing line break is not restored.
                string content = string.Join(Environment.NewLine, contentLines);
                // TrimStart lets leading whitespace before the RTF header still be recognised.
                if (content.TrimStart().StartsWith(@"{\rtf"))
                {
                    mainTextBox.Rtf = content;
                }
                else
                {
                    mainTextBox.Text = content;
                }

                // 読み込んだRtf/Textに対して行間隔を再設定して見た目を回復
                SetLineSpacing(mainTextBox);

                // When the loaded content changes the box's text, TextChanged has already set
                // isDirty, so this call saves the note back through SaveToFile; for a template
                // note filePath is still null, so that save creates its new fusen_ file.
                EnterNormalMode();
                // The CheckOnClick items do not follow the properties on their own, so their
                // states are copied from the loaded values.
                toggleTopMostItem.Checked = this.TopMost;
                togglePositionLockItem.Checked = this.isPositionLocked;

                // 読み込み終わった直後はダーティフラグをクリアしておく
                isDirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルの読み込みに失敗しました。\n" + path + "\n\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region メニューアイテムのクリックイベントハンドラ
        /// <summary>
        /// A note that was never saved has no file, so nothing is moved. The file goes into a
        /// _deleted folder beside it; on a name clash the stem gets an underscore and a 17-digit
        /// timestamp, so fusen_X.txt becomes fusen_X_ plus those digits and .txt.
        /// </summary>
        private void MoveFileToDeletedFolder()
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                // 既存のParentDirectoryを使用
                string deleteDir = Path.Combine(Path.GetDirectoryName(filePath), "_deleted");
                if (!Directory.Exists(deleteDir))
                {
                    Directory.CreateDirectory(deleteDir);
                }

                string fileName = Path.GetFileName(filePath);
                string destPath = Path.Combine(deleteDir, fileName);

                if (File.Exists(destPath))
                {
                    string timestampSuffix = DateTime.Now.ToString("_yyyyMMddHHmmssfff");
                    destPath = Path.Combine(deleteDir, Path.GetFileNameWithoutExtension(fileName) + timestampSuffix + Path.GetExtension(fileName));
                }

                File.Move(filePath, destPath);
            }
            catch (Exception ex)
            {
                // 移動に失敗しても、ユーザーへのフィードバック
                MessageBox.Show("ファイルの削除（移動）に失敗しました。\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Switches to edit mode first so the box is writable; since EnterEditMode puts the caret
        /// at the end, a paste made from normal mode appends to the text. Assigning SelectedText
        /// inserts the clipboard text without its formatting.
        /// </summary>
        private void PasteAsText_Click(object sender, EventArgs e)
        {
            //クリップボードにテキスト情報が含まれているかをチェック
            if (Clipboard.ContainsText())
            {
                if (!isEditMode)
                {
                    EnterEditMode();// テキストボックスに表示する
                }
                var text = Clipboard.GetText();// クリップボードからテキストを取得
                mainTextBox.SelectedText = text;
                isDirty = true;
                RequestAutoSave();// テキスト変更を自動保存トリガーに委譲
            }
        }
        /// <summary>
        /// Close runs FormClosing, which reads the flag set here.
        /// </summary>
        private void DeleteFusenMenuItem_Click(object sender, EventArgs e)
        {
            isDeletedByAction = true;
            Close();
        }
        /// <summary>
        /// Checked already holds the new state because of CheckOnClick.
        /// </summary>
        private void ToggleTopMost_Click(object sender, EventArgs e)
        {
            TopMost = toggleTopMostItem.Checked;
            RequestAutoSave();
        }

        private void TogglePositionLock_Click(object sender, EventArgs e)
        {
            isPositionLocked = togglePositionLockItem.Checked;
            RequestAutoSave();
        }

        /// <summary>
        /// The dialog opens on the current colour with sixteen preset colours; on OK the new colour
        /// is applied through EnterNormalMode, which also leaves edit mode, and RequestAutoSave
        /// marks the note dirty so the colour is written about three seconds later.
        /// </summary>
        private void ChangeColorMenuItem_Click(object sender, EventArgs e)
        {
            using (var cd = new ColorDialog())
            {
                cd.Color = normalModeColor;
                cd.FullOpen = true;
                // CustomColors takes OLE colour integers, hence the ToOle conversion of each
                // entry.
                cd.CustomColors = new int[]
                {
                    ColorTranslator.ToOle(Color.FromArgb(255, 255, 225)), // クリーム（黄）
                    ColorTranslator.ToOle(Color.FromArgb(224, 255, 255)), // ライトシアン（水色）
                    ColorTranslator.ToOle(Color.FromArgb(240, 255, 240)), // ハニーデュー（緑）
                    ColorTranslator.ToOle(Color.FromArgb(255, 240, 245)), // ラベンダー ブラッシュ（桃）
                    ColorTranslator.ToOle(Color.FromArgb(230, 230, 250)), // ラベンダー（紫）
                    ColorTranslator.ToOle(Color.FromArgb(255, 229, 204)), // ピーチ パフ（肌色）
                    ColorTranslator.ToOle(Color.FromArgb(245, 245, 245)), // ウィンター ホワイト（白）
                    ColorTranslator.ToOle(Color.FromArgb(255, 250, 205)), // レモンシフォン（淡黄色）
                    ColorTranslator.ToOle(Color.FromArgb(240, 248, 255)), // アリスブルー（淡青色）
                    ColorTranslator.ToOle(Color.FromArgb(245, 255, 250)), // ミントクリーム（淡緑色）
                    ColorTranslator.ToOle(Color.FromArgb(255, 245, 238)), // シーショル（淡ピンク）
                    ColorTranslator.ToOle(Color.FromArgb(240, 255, 255)), // アズール（淡青色）
                    ColorTranslator.ToOle(Color.FromArgb(255, 228, 225)), // ミスティローズ（淡赤色）
                    ColorTranslator.ToOle(Color.FromArgb(255, 235, 205)), // ブランシュドアーモンド（淡橙色）
                    ColorTranslator.ToOle(Color.FromArgb(238, 232, 170)), // ペールゴールデンロッド（淡黄土色）
                    ColorTranslator.ToOle(Color.FromArgb(175, 238, 238))  // ペールターコイズ（淡青緑色）
                };
                if (cd.ShowDialog() == DialogResult.OK)
                {
                    normalModeColor = cd.Color;
                    EnterNormalMode();
                    RequestAutoSave();
                }
            }
        }

        /// <summary>
        /// The chosen font is set on the whole control, and the line spacing is applied again after
        /// it.
        /// </summary>
        private void ChangeFontMenuItem_Click(object sender, EventArgs e)
        {
            using (var fd = new FontDialog())
            {
                fd.Font = mainTextBox.Font;
                if (fd.ShowDialog() == DialogResult.OK)
                {
                    mainTextBox.Font = fd.Font;
                    // フォント変更後に行間隔を再設定
                    SetLineSpacing(mainTextBox);
                    RequestAutoSave();
                }
            }
        }

        // コンテクストメニュー中の指定アイテムをクリックした時の各ハンドラ _______________
        private void CreateFromTemplateItem_DropDownOpening(object sender, EventArgs e)
        {
            if (sender is not ToolStripMenuItem templatesMenu)
            {
                return;
            }

            templatesMenu.DropDownItems.Clear();

            var appDir = Path.GetDirectoryName(Application.ExecutablePath);
            var templateDir = Path.Combine(appDir, "FusenData", "_templates");

            if (Directory.Exists(templateDir))
            {
                var files = Directory.GetFiles(templateDir, "*.txt").OrderBy(f => f).ToList();
                if (files.Any())
                {
                    foreach (var file in files)
                    {
                        var item = new ToolStripMenuItem(Path.GetFileNameWithoutExtension(file)) { Tag = file };
                        item.Click += (s, ev) =>
                        {
                            // The pattern variable filePath hides the field of the same name; here
                            // it is the template's path, not this note's file.
                            if (s is ToolStripMenuItem { Tag: string filePath })
                            {
                                AppContext?.CreateFusenFromTemplate(filePath);
                            }
                        };
                        templatesMenu.DropDownItems.Add(item);
                    }
                    templatesMenu.Enabled = true;
                    return;
                }
            }
            // テンプレートがない場合
            var emptyItem = new ToolStripMenuItem("（テンプレートがありません）") { Enabled = false };
            templatesMenu.DropDownItems.Add(emptyItem);
        }

        /// <summary>
        /// Rejects blank names and replaces every character Windows forbids in file names with '_',
        /// so "a/b:c" becomes "a_b_c"; a template with the same name is overwritten, and the
        /// success message appears only when SaveToFile returns true.
        /// </summary>
        private void SaveAsTemplate_Click(object sender, EventArgs e)
        {
            // カスタムダイアログを表示して名前を取得
            using var inputBox = new InputBox(
            "テンプレートとして保存",
            "テンプレート名を入力してください：");

            if (inputBox.ShowDialog() == DialogResult.OK)
            {
                string templateName = inputBox.InputText;

                if (string.IsNullOrWhiteSpace(templateName))
                {
                    MessageBox.Show("テンプレート名が空です。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    templateName = templateName.Replace(c, '_');
                }

                if (!SaveToFile(isTemplate: true, templateName: templateName)) return;
                MessageBox.Show($"「{templateName}」という名前でテンプレートを保存しました。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Boxed double Equals is an exact comparison, so an item is ticked only when Opacity
        /// matches its Tag value exactly.
        /// </summary>
        private void OpacityMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            if (sender is not ToolStripMenuItem opacityMenu) return;

            foreach (ToolStripMenuItem item in opacityMenu.DropDownItems)
            {
                item.Checked = this.Opacity.Equals(item.Tag);
            }
        }

        /// <summary>
        /// The Tag set when the menu was built gives the new opacity directly.
        /// </summary>
        private void OpacityItem_Click(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item && item.Tag is double opacity)
            {
                this.Opacity = opacity;
                RequestAutoSave();
            }
        }

        /// <summary>
        /// Win32 caret calls used to hide the caret in normal mode and show it again in edit mode.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool HideCaret(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool ShowCaret(IntPtr hWnd);
        #endregion

        #region 自動保存
        /// <summary>
        /// 自動保存のトリガーを要求するメソッド
        /// </summary>
        private void RequestAutoSave()
        {
            // Restarting the timer debounces saves: calls at 0 s and 2 s give a single save at 5
            // s.
            isDirty = true; // 変更マーク
            autoSaveOnChangeTimer.Stop();
            autoSaveOnChangeTimer.Start();
        }
        #endregion

        #region 付箋の伸縮処理
        /// <summary>
        /// Left and Top edges move the origin and shrink the size by the same delta so the opposite
        /// edge stays put: a TopLeft drag by (-30,10) widens by 30 with X moved 30 left, and
        /// shortens by 10 with Y moved 10 down.
        /// </summary>
        private void HandleResize(int deltaX, int deltaY, ref Rectangle newBounds)
        {
            if (resizeDirection.ToString().Contains("Left"))
            {
                newBounds.Width -= deltaX;
                newBounds.X += deltaX;
            }
            if (resizeDirection.ToString().Contains("Right"))
            {
                newBounds.Width += deltaX;
            }
            if (resizeDirection.ToString().Contains("Top"))
            {
                newBounds.Height -= deltaY;
                newBounds.Y += deltaY;
            }
            if (resizeDirection.ToString().Contains("Bottom"))
            {
                newBounds.Height += deltaY;
            }
        }

        /// <summary>
        /// Resizing snaps only the edges being dragged; moving snaps the whole rectangle.
        /// </summary>
        private void ApplySnap(ref Rectangle newBounds, List<Rectangle> snapTargets)
        {
            if (isResizing)
            {
                ApplyResizeSnap(ref newBounds, snapTargets);
                return;
            }

            ApplyMoveSnap(ref newBounds, snapTargets);
        }

        /// <summary>
        /// Per axis, the single closest edge pair across all targets wins, aligning same edges
        /// (left to left) or abutting opposite ones (left to right), and the rectangle is shifted
        /// by that offset. For a right edge at 1913 and a screen right at 1920 the distance is 7,
        /// under 10, so X moves by 7.
        /// </summary>
        private void ApplyMoveSnap(ref Rectangle newBounds, List<Rectangle> targets)
        {
            int snapOffsetX = 0;
            int snapOffsetY = 0;
            int minXDist = SNAP_DISTANCE;
            int minYDist = SNAP_DISTANCE;

            foreach (var target in targets)
            {
                CheckSnap(newBounds.Left, target.Left, ref minXDist, ref snapOffsetX);
                CheckSnap(newBounds.Right, target.Right, ref minXDist, ref snapOffsetX);
                CheckSnap(newBounds.Left, target.Right, ref minXDist, ref snapOffsetX);
                CheckSnap(newBounds.Right, target.Left, ref minXDist, ref snapOffsetX);

                CheckSnap(newBounds.Top, target.Top, ref minYDist, ref snapOffsetY);
                CheckSnap(newBounds.Bottom, target.Bottom, ref minYDist, ref snapOffsetY);
                CheckSnap(newBounds.Top, target.Bottom, ref minYDist, ref snapOffsetY);
                CheckSnap(newBounds.Bottom, target.Top, ref minYDist, ref snapOffsetY);
            }
            newBounds.Offset(snapOffsetX, snapOffsetY);
        }

        /// <summary>
        /// Only the edges named in resizeDirection are compared, and the winning offset moves just
        /// that edge: a Right edge at 1012 near a target Left at 1020 gives +8 width, while a Left
        /// edge snap moves X and shrinks Width by the same amount.
        /// </summary>
        private void ApplyResizeSnap(ref Rectangle newBounds, List<Rectangle> targets)
        {
            int snapDeltaWidth = 0;
            int snapDeltaHeight = 0;
            int minWidthDist = SNAP_DISTANCE;
            int minHeightDist = SNAP_DISTANCE;

            foreach (var target in targets)
            {
                if (resizeDirection.ToString().Contains("Left"))
                {
                    CheckSnap(newBounds.Left, target.Left, ref minWidthDist, ref snapDeltaWidth);
                }

                if (resizeDirection.ToString().Contains("Right"))
                {
                    CheckSnap(newBounds.Right, target.Right, ref minWidthDist, ref snapDeltaWidth);
                }

                if (resizeDirection.ToString().Contains("Top"))
                {
                    CheckSnap(newBounds.Top, target.Top, ref minHeightDist, ref snapDeltaHeight);
                }

                if (resizeDirection.ToString().Contains("Bottom"))
                {
                    CheckSnap(newBounds.Bottom, target.Bottom, ref minHeightDist, ref snapDeltaHeight);
                }

                if (resizeDirection.ToString().Contains("Left"))
                {
                    CheckSnap(newBounds.Left, target.Right, ref minWidthDist, ref snapDeltaWidth);
                }

                if (resizeDirection.ToString().Contains("Right"))
                {
                    CheckSnap(newBounds.Right, target.Left, ref minWidthDist, ref snapDeltaWidth);
                }

                if (resizeDirection.ToString().Contains("Top"))
                {
                    CheckSnap(newBounds.Top, target.Bottom, ref minHeightDist, ref snapDeltaHeight);
                }

                if (resizeDirection.ToString().Contains("Bottom"))
                {
                    CheckSnap(newBounds.Bottom, target.Top, ref minHeightDist, ref snapDeltaHeight);
                }
            }

            if (resizeDirection.ToString().Contains("Left"))
            {
                newBounds.X += snapDeltaWidth;
                newBounds.Width -= snapDeltaWidth;
            }
            else if (resizeDirection.ToString().Contains("Right"))
            {
                newBounds.Width += snapDeltaWidth;
            }

            if (resizeDirection.ToString().Contains("Top"))
            {
                newBounds.Y += snapDeltaHeight;
                newBounds.Height -= snapDeltaHeight;
            }
            else if (resizeDirection.ToString().Contains("Bottom"))
            {
                newBounds.Height += snapDeltaHeight;
            }
        }

        /// <summary>
        /// Targets are the working area of every monitor plus the bounds of every other visible
        /// note known to AppContext; this note is excluded so it cannot snap to itself.
        /// </summary>
        private List<Rectangle> GetSnapTargets()
        {
            var targets = new List<Rectangle>();

            foreach (var screen in Screen.AllScreens)
            {
                targets.Add(screen.WorkingArea);
            }

            if (AppContext != null)
            {
                var otherFusens = AppContext.OpenFusenList.Where(f => f != this && f.Visible);

                foreach (var fusen in otherFusens)
                {
                    targets.Add(fusen.Bounds);
                }
            }
            return targets;
        }

        /// <summary>
        /// Strict less-than keeps the first of equally near candidates, and lowering minDistance
        /// means later candidates must be closer still. With coord1 105, coord2 100 and minDistance
        /// 10, the distance is 5, so minDistance becomes 5 and offset -5.
        /// </summary>
        private void CheckSnap(int coord1, int coord2, ref int minDistance, ref int offset)
        {
            int distance = Math.Abs(coord1 - coord2);
            if (distance < minDistance)
            {
                minDistance = distance;
                offset = coord2 - coord1;
            }
        }

        /// <summary>
        /// Corners are tested before single edges; with a 250×200 client, the point (245,3) is on
        /// the right (245 &gt;= 242) and on the top, giving TopRight.
        /// </summary>
        private void UpdateResizeDirection(Point location)
        {
            bool onLeft = location.X <= RESIZE_MARGIN;
            bool onRight = location.X >= ClientSize.Width - RESIZE_MARGIN;
            bool onTop = location.Y <= RESIZE_MARGIN;
            bool onBottom = location.Y >= ClientSize.Height - RESIZE_MARGIN;

            if (onTop && onLeft)
            {
                resizeDirection = ResizeDirection.TopLeft;
            }
            else if (onTop && onRight)
            {
                resizeDirection = ResizeDirection.TopRight;
            }
            else if (onBottom && onLeft)
            {
                resizeDirection = ResizeDirection.BottomLeft;
            }
            else if (onBottom && onRight)
            {
                resizeDirection = ResizeDirection.BottomRight;
            }
            else if (onTop)
            {
                resizeDirection = ResizeDirection.Top;
            }
            else if (onBottom)
            {
                resizeDirection = ResizeDirection.Bottom;
            }
            else if (onLeft)
            {
                resizeDirection = ResizeDirection.Left;
            }
            else if (onRight)
            {
                resizeDirection = ResizeDirection.Right;
            }
            else
            {
                resizeDirection = ResizeDirection.None;
            }
        }

        /// <summary>
        /// Diagonal corners share a cursor: TopLeft and BottomRight use SizeNWSE, while TopRight
        /// and BottomLeft use SizeNESW.
        /// </summary>
        private void UpdateCursor()
        {
            switch (resizeDirection)
            {
                case ResizeDirection.Top:
                case ResizeDirection.Bottom:
                    Cursor = Cursors.SizeNS;
                    break;

                case ResizeDirection.Left:
                case ResizeDirection.Right:
                    Cursor = Cursors.SizeWE;
                    break;

                case ResizeDirection.TopLeft:
                case ResizeDirection.BottomRight:
                    Cursor = Cursors.SizeNWSE;
                    break;

                case ResizeDirection.TopRight:
                case ResizeDirection.BottomLeft:
                    Cursor = Cursors.SizeNESW;
                    break;
                default:
                    Cursor = Cursors.Default;
                    break;
            }
        }
        #endregion

        #region scrollIndicator(引っ張っていただく合図の▲)
        /// <summary>
        /// Hidden in edit mode and for empty text; otherwise measures the plain Text with the
        /// control's Font, word-wrapped at the box width, and shows the marker when that height
        /// exceeds the visible height. Per-character RTF formatting does not enter this estimate.
        /// </summary>
        private void UpdateScrollIndicator()
        {
            if (isEditMode || mainTextBox == null || string.IsNullOrEmpty(mainTextBox.Text))
            {
                scrollIndicator.Visible = false;
                return;
            }

            // 本文が表示領域に収まらない場合のみ▲を表示する
            var proposedSize = new Size(mainTextBox.ClientSize.Width, int.MaxValue);
            var textSize = TextRenderer.MeasureText(mainTextBox.Text, mainTextBox.Font, proposedSize, TextFormatFlags.WordBreak);
            bool isOverflowing = textSize.Height > mainTextBox.ClientSize.Height;
            scrollIndicator.Visible = isOverflowing;
            if (isOverflowing)
            {
                scrollIndicator.BringToFront();
            }
        }
        #endregion

        #region 固有メソッド群
        /// <summary>
        /// Cancels any blink in progress, shows and activates the note, then blinks on a 200 ms
        /// timer: ticks 0 to 3 paint gold, normal, gold, normal, and tick 4 restores the colour and
        /// disposes the timer, about one second in all.
        /// </summary>
        public void Highlight()
        {
            // 既にハイライト中の場合は、即座に終了させて初期化
            if (highlightTimer != null && highlightTimer.Enabled)
            {
                highlightTimer.Stop();
                highlightTimer.Dispose();
                this.BackColor = normalModeColor;
                mainTextBox.BackColor = normalModeColor;
            }

            Visible = true;
            BringToFront();
            Activate();

            Color originalColor = normalModeColor;
            Color highlightColor = Color.Gold;
            int blinkCount = 0;

            highlightTimer = new Timer
            {
                Interval = 200 //0.2秒＊4回の点滅
            };

            // The handler reads the highlightTimer field, so a later Highlight call, which stops
            // and disposes this timer first, replaces what it refers to.
            highlightTimer.Tick += (s, e) =>
            {
                if (this.IsDisposed)
                {
                    highlightTimer?.Stop();
                    highlightTimer?.Dispose();
                    return;
                }

                if (blinkCount >= 4)
                {
                    this.BackColor = originalColor;
                    mainTextBox.BackColor = originalColor;
                    highlightTimer.Stop();
                    highlightTimer.Dispose();
                }
                else
                {
                    this.BackColor = (blinkCount % 2 == 0) ? highlightColor : originalColor;
                    mainTextBox.BackColor = this.BackColor;
                    blinkCount++;
                }
            };
            highlightTimer.Start();
        }
        /// <summary>
        /// SelectionFont is null when the selection mixes fonts, and then nothing changes. XOR
        /// flips one bit: Bold|Italic ^ Bold gives Italic.
        /// </summary>
        private void ToggleSelectionStyle(FontStyle style)
        {
            if (mainTextBox.SelectionFont == null) return;

            Font currentFont = mainTextBox.SelectionFont;
            FontStyle newStyle = currentFont.Style ^ style; // 排他的論理和でスタイルをトグル
            mainTextBox.SelectionFont = new Font(currentFont, newStyle);
        }

        /// <summary>
        /// Only paths that exist on disk turn blue and underlined, and any existing style bits are
        /// kept; the selection is cleared afterwards, so the previous caret position is not kept.
        /// </summary>
        private void FormatFilePathsAsLinks()
        {
            mainTextBox.TextChanged -= MainTextBox_TextChanged;
            var fileMatches = FilePathRegex.Matches(mainTextBox.Text);

            foreach (Match match in fileMatches)
            {
                if (File.Exists(match.Value) || Directory.Exists(match.Value))
                {
                    mainTextBox.Select(match.Index, match.Length);
                    mainTextBox.SelectionColor = Color.Blue;
                    mainTextBox.SelectionFont = new Font(mainTextBox.SelectionFont ?? mainTextBox.Font, FontStyle.Underline | (mainTextBox.SelectionFont ?? mainTextBox.Font).Style);
                }
            }
            mainTextBox.DeselectAll();
            mainTextBox.TextChanged += MainTextBox_TextChanged;
        }

        /// <summary>
        /// SelectionColor reports a colour only when the whole range shares it, so only matches
        /// that are entirely blue get ForeColor back and lose their underline.
        /// </summary>
        private void RemoveLinkFormatting()
        {
            mainTextBox.TextChanged -= MainTextBox_TextChanged;
            var fileMatches = FilePathRegex.Matches(mainTextBox.Text);


            foreach (Match match in fileMatches)
            {
                mainTextBox.Select(match.Index, match.Length);
                if (mainTextBox.SelectionColor == Color.Blue)
                {
                    mainTextBox.SelectionColor = mainTextBox.ForeColor;
                    mainTextBox.SelectionFont = new Font(mainTextBox.SelectionFont, mainTextBox.SelectionFont.Style & ~FontStyle.Underline);
                }
            }
            mainTextBox.DeselectAll();
            mainTextBox.TextChanged += MainTextBox_TextChanged;
        }
        #endregion

        /// <summary>
        /// A line-spacing rule of 0 means single spacing, and spacing before and after paragraphs
        /// is set to zero. Selecting all applies it to every existing paragraph; it runs again
        /// after loading and after a font change.
        /// </summary>
        private void SetLineSpacing(RichTextBox rtb)
        {
            PARAFORMAT2 pf = new PARAFORMAT2();
            pf.cbSize = Marshal.SizeOf(pf);
            pf.dwMask = PFM_LINESPACING | PFM_SPACEBEFORE | PFM_SPACEAFTER;
            pf.dySpaceBefore = 0;
            pf.dySpaceAfter = 0;
            pf.bLineSpacingRule = 0;

            // 付箋全体に設定を適用するため、全体を選択してから送信する
            rtb.SelectAll();
            SendMessage(rtb.Handle, EM_SETPARAFORMAT, 0, ref pf);
            rtb.DeselectAll();
        }
    }// 拙著クラスの終了

    // Designer.cs 相当
    partial class FusenForm
    {
        /// <summary>
        /// Dispose releases this container only when it has been assigned.
        /// </summary>
        private IContainer components;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components is not null))
            {
                components.Dispose();
            }
            // base.Dispose also disposes the controls in Controls, including mainTextBox and
            // scrollIndicator; both timers are disposed earlier, in FormClosed.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FusenForm));
            SuspendLayout();
            // 
            // FusenForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 261);
            Font = new Font("Yu Gothic UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "FusenForm";
            Text = "Tfusen";
            ResumeLayout(false);
        }
        #endregion
    }//Designer.csの終了
}
