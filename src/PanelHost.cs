/*
 * A WinForms control that lets the user search a command catalog, pin commands as buttons, run
 * them by click, reorder them by dragging, remove them by right-click, and switch between a dark
 * and a light theme. Typing in the search box runs Filter, which refills the list; Enter,
 * double-click or the add button runs AddSelected, which either applies a theme or adds the
 * command through ToolbarPalette and then runs RebuildButtons. RebuildButtons recreates every
 * button from ToolbarPalette.Items, and FitButtons sizes them to the panel. All buttons share one
 * set of drag fields, and the order is saved back through ToolbarPalette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalleVel
{
    /// <summary>
    /// 常用命令工具箱面板：支持深色/浅色主题；支持右键菜单增删、拖动排序并持久化；界面文字固定中文。
    /// </summary>
    internal sealed class PanelHost : UserControl
    {
        /// <summary>
        /// Each text change reruns Filter, so the list tracks the keyword as it is typed.
        /// </summary>
        private readonly TextBox _kw = new TextBox();
        /// <summary>
        /// Holds two ThemeEntry objects followed by ToolbarPalette.Item objects; AddSelected tells
        /// them apart by type.
        /// </summary>
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Hosts the pinned buttons top-down in one column, scrolling instead of wrapping; child
        /// order is the order that PersistFlowOrder saves.
        /// </summary>
        private readonly FlowLayoutPanel _flow = new FlowLayoutPanel();
        private readonly TableLayoutPanel _root = new TableLayoutPanel();
        private readonly TableLayoutPanel _search = new TableLayoutPanel();
        private readonly Label _lbSearch = new Label();
        private readonly Button _add = new Button();
        /// <summary>
        /// One tooltip is shared by every pinned button; MakeButton registers each new button with
        /// it.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Read by StyleSmallButton, MakeButton, RebuildButtons and the drag handlers to pick
        /// colors, so ApplyTheme must set it before restyling.
        /// </summary>
        private bool _dark = true;
        /// <summary>
        /// True while Filter is refilling the list; Filter returns early and FitButtons skips
        /// resizing while it is set.
        /// </summary>
        private bool _building;

        /// <summary>
        /// Dark palette; the light theme uses SystemColors instead of a fixed palette.
        /// </summary>
        private static readonly Color DkBack = Color.FromArgb(45, 45, 48);
        private static readonly Color DkField = Color.FromArgb(37, 37, 40);
        private static readonly Color DkBtn = Color.FromArgb(63, 63, 70);
        private static readonly Color DkBtnHot = Color.FromArgb(82, 82, 92);
        private static readonly Color DkFg = Color.FromArgb(236, 236, 236);
        private static readonly Color DkSub = Color.FromArgb(150, 150, 150);
        private static readonly Color DkLine = Color.FromArgb(92, 92, 98);

        public PanelHost()
        {
            MinimumSize = new Size(210, 240);
            Padding = new Padding(4);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            _root.Dock = DockStyle.Fill;
            _root.ColumnCount = 1;
            _root.RowCount = 3;
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The search row sizes to its content, the list gets a fixed 150 px, and the button
            // area takes what is left.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _search.Dock = DockStyle.Fill;
            _search.AutoSize = true;
            _search.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _search.ColumnCount = 3;
            _search.RowCount = 1;
            _search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _search.Margin = new Padding(0, 0, 0, 4);

            _lbSearch.Text = "查找";
            _lbSearch.AutoSize = true;
            _lbSearch.TextAlign = ContentAlignment.MiddleLeft;
            _lbSearch.Margin = new Padding(0, 6, 4, 0);
            _kw.Dock = DockStyle.Fill;
            _kw.Margin = new Padding(0, 3, 4, 3);
            _kw.TextChanged += delegate { Filter(); };
            _add.Text = "加入";
            _add.AutoSize = true;
            _add.Margin = new Padding(0, 2, 0, 2);
            _add.Click += delegate { AddSelected(); };

            _search.Controls.Add(_lbSearch, 0, 0);
            _search.Controls.Add(_kw, 1, 0);
            _search.Controls.Add(_add, 2, 0);

            _list.Dock = DockStyle.Fill;
            _list.IntegralHeight = false;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Margin = new Padding(0, 0, 0, 4);
            _list.DoubleClick += delegate { AddSelected(); };
            _list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    AddSelected();
                    e.Handled = true;
                }
            };

            _flow.Dock = DockStyle.Fill;
            _flow.FlowDirection = FlowDirection.TopDown;
            _flow.WrapContents = false;
            _flow.AutoScroll = true;
            _flow.BackColor = SystemColors.Window;
            _flow.BorderStyle = BorderStyle.FixedSingle;
            _flow.Padding = new Padding(4);
            _flow.Margin = new Padding(0);
            // Both size events refit the button widths, so buttons follow the panel's width.
            _flow.SizeChanged += delegate { FitButtons(); };
            _flow.Resize += delegate { FitButtons(); };
            // This menu covers the empty area of the panel; each button gets its own delete menu
            // in MakeButton.
            _flow.ContextMenuStrip = BuildAreaMenu();

            _root.Controls.Add(_search, 0, 0);
            _root.Controls.Add(_list, 0, 1);
            _root.Controls.Add(_flow, 0, 2);
            Controls.Add(_root);

            // Applying with save=false avoids writing the loaded value back. ApplyTheme also
            // builds the buttons, but Filter is not called here, so the list stays empty until
            // Reload runs or the user types.
            _dark = ToolbarPalette.LoadThemeDark();
            ApplyTheme(_dark, false);

            // Enter 在搜索框内：加入当前选中项
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // After any Filter pass the list holds at least the two theme entries;
                    // SuppressKeyPress keeps Return from also reaching the TextBox as a key press.
                    if (_list.Items.Count > 0)
                    {
                        AddSelected();
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                    }
                }
            };
        }

        /// <summary>
        /// Buttons receive their colors only when MakeButton creates them, so changing the theme
        /// rebuilds them. The choice is saved only when save is true, which is the case when the
        /// user picks a theme entry.
        /// </summary>
        private void ApplyTheme(bool dark, bool save)
        {
            _dark = dark;
            Color back = dark ? DkBack : SystemColors.Control;
            Color field = dark ? DkField : SystemColors.Window;
            Color fg = dark ? DkFg : SystemColors.ControlText;

            BackColor = back;
            _root.BackColor = back;
            _search.BackColor = back;
            _lbSearch.ForeColor = fg;
            _kw.BackColor = field;
            _kw.ForeColor = fg;
            _list.BackColor = field;
            _list.ForeColor = fg;
            _flow.BackColor = field;

            StyleSmallButton(_add);
            RebuildButtons();

            if (save)
            {
                ToolbarPalette.SaveThemeDark(dark);
            }
        }

        /// <summary>
        /// The light branch restores the system visual style, undoing the flat dark look.
        /// </summary>
        private void StyleSmallButton(Button b)
        {
            if (_dark)
            {
                b.UseVisualStyleBackColor = false;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = DkBtn;
                b.ForeColor = DkFg;
                b.FlatAppearance.BorderColor = DkLine;
                b.FlatAppearance.MouseOverBackColor = DkBtnHot;
            }
            else
            {
                b.UseVisualStyleBackColor = true;
                b.FlatStyle = FlatStyle.Standard;
                b.BackColor = SystemColors.Control;
                b.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// Both actions change the stored items through ToolbarPalette and then call Reload, so the
        /// list and the buttons show the new state.
        /// </summary>
        private ContextMenuStrip BuildAreaMenu()
        {
            var menu = new ContextMenuStrip();
            var clear = new ToolStripMenuItem("清空工具栏");
            clear.Click += delegate
            {
                ToolbarPalette.ClearItems();
                Reload();
            };
            var reset = new ToolStripMenuItem("恢复默认 7 条");
            reset.Click += delegate
            {
                ToolbarPalette.ResetItems();
                Reload();
            };
            menu.Items.Add(clear);
            menu.Items.Add(reset);
            return menu;
        }

        /// <summary>
        /// Refreshes the list and the buttons from ToolbarPalette's current state.
        /// </summary>
        public void Reload()
        {
            Filter();
            RebuildButtons();
        }

        private void Filter()
        {
            if (_building)
            {
                return;
            }
            _building = true;
            try
            {
                // Ordinal ignore-case matching below makes the upper-casing irrelevant to the
                // result; an empty or whitespace keyword lists the whole catalog.
                string kw = _kw.Text.Trim().ToUpperInvariant();
                _list.BeginUpdate();
                _list.Items.Clear();

                // 外观置顶：深色 / 浅色
                _list.Items.Add(new ThemeEntry(true));
                _list.Items.Add(new ThemeEntry(false));

                // The theme entries are added before any keyword test, so they stay visible for
                // every search.
                int shown = 0;
                foreach (ToolbarPalette.Item it in ToolbarPalette.Catalog)
                {
                    if (kw.Length > 0)
                    {
                        // An item is kept when the keyword appears in its Cmd, Label or Hotkey; a
                        // null hotkey counts as an empty string. For example, typing "li" matches
                        // a Cmd of "LINE".
                        if (it.Cmd.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0
                            && it.Label.ToUpperInvariant().IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0
                            && (it.Hotkey ?? "").ToUpperInvariant().IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                    }
                    _list.Items.Add(it);
                    shown++;
                    // Catalog matches are capped at 500; the two theme entries do not count toward
                    // the cap.
                    if (shown >= 500)
                    {
                        break;
                    }
                }

                // Selects the first command, skipping the theme entries. When nothing matches, the
                // cleared list keeps no selection, so Enter in the search box reaches AddSelected
                // with a null item and nothing happens.
                int firstCmd = -1;
                for (int i = 0; i < _list.Items.Count; i++)
                {
                    if (_list.Items[i] is ToolbarPalette.Item)
                    {
                        firstCmd = i;
                        break;
                    }
                }
                if (firstCmd >= 0)
                {
                    _list.SelectedIndex = firstCmd;
                }
            }
            finally
            {
                // Runs even if filling throws, so the list is not left frozen and the guard flag
                // is not left set.
                _list.EndUpdate();
                _building = false;
            }
        }

        /// <summary>
        /// A selected theme entry switches and saves the theme; a selected command is added through
        /// ToolbarPalette and the buttons are rebuilt. With no selection, nothing happens, and the
        /// list itself is not refiltered.
        /// </summary>
        private void AddSelected()
        {
            var theme = _list.SelectedItem as ThemeEntry;
            if (theme != null)
            {
                // 选「浅色/深色」并加入 → 立即切换面板主题
                ApplyTheme(theme.Dark, true);
                return;
            }
            var pick = _list.SelectedItem as ToolbarPalette.Item;
            if (pick == null)
            {
                return;
            }
            ToolbarPalette.AddItem(pick.Cmd);
            RebuildButtons();
        }

        private void RebuildButtons()
        {
            _flow.SuspendLayout();
            try
            {
                // Each removed control is disposed together with the per-button menu that
                // MakeButton created, because a rebuild creates new ones.
                while (_flow.Controls.Count > 0)
                {
                    Control c = _flow.Controls[0];
                    _flow.Controls.RemoveAt(0);
                    if (c.ContextMenuStrip != null) c.ContextMenuStrip.Dispose();
                    c.Dispose();
                }

                IList<string> cmds = ToolbarPalette.Items;
                // An empty item list shows a hint label instead of buttons; it has no Tag, so
                // PersistFlowOrder ignores it.
                if (cmds.Count == 0)
                {
                    Label hint = new Label();
                    hint.Text = "还没有常用命令。" + Environment.NewLine + "在上方搜索，选中后点「加入」。";
                    hint.AutoSize = false;
                    hint.Height = 48;
                    // Same sizing rule as ButtonWidth: client width minus 24, at least 120.
                    hint.Width = Math.Max(120, _flow.ClientSize.Width - 24);
                    hint.ForeColor = _dark ? DkSub : SystemColors.GrayText;
                    _flow.Controls.Add(hint);
                }
                else
                {
                    foreach (string cmd in cmds)
                    {
                        // Stored commands that Find does not resolve get no button here, but they
                        // stay in ToolbarPalette.Items.
                        ToolbarPalette.Item it = ToolbarPalette.Find(cmd);
                        if (it != null)
                        {
                            _flow.Controls.Add(MakeButton(it));
                        }
                    }
                }
            }
            finally
            {
                _flow.ResumeLayout();
            }

            // Runs after layout resumes so that widths use the current client size.
            FitButtons();
        }

        private Button MakeButton(ToolbarPalette.Item it)
        {
            var b = new Button();
            b.Text = (it.Level <= 0 ? "免费  " : "") + it.Label + "　" + it.KeyText;
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Height = 27;
            b.Width = ButtonWidth();
            b.Margin = new Padding(2, 2, 2, 2);
            // The command in Tag is what PersistFlowOrder reads back to save the order.
            b.Tag = it.Cmd;

            if (_dark)
            {
                b.UseVisualStyleBackColor = false;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = DkBtn;
                b.ForeColor = DkFg;
                b.FlatAppearance.BorderColor = DkLine;
                b.FlatAppearance.MouseOverBackColor = DkBtnHot;
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(100, 100, 112);
            }
            else
            {
                b.UseVisualStyleBackColor = true;
            }

            string tipText = it.Label + "    命令：" + it.Cmd;
            // The hotkey is added only when it differs from the command, ignoring case, so the
            // same text is not shown twice.
            if (!string.IsNullOrEmpty(it.Hotkey)
                && !string.Equals(it.Hotkey, it.Cmd, StringComparison.OrdinalIgnoreCase))
            {
                tipText += "    快捷键：" + it.Hotkey;
            }
            tipText += it.Level <= 0 ? "（免费）" : "（需授权）";
            _tip.SetToolTip(b, tipText);

            // A drag sets _suppressClick, so the click that follows releasing the button is
            // swallowed once instead of running the command.
            b.Click += delegate
            {
                if (_suppressClick)
                {
                    _suppressClick = false;
                    return;
                }
                ToolbarPalette.Execute(it.Cmd);
            };

            // 拖动排序
            b.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // Only records a drag candidate; dragging starts in MouseMove after enough
                // movement.
                if (e.Button == MouseButtons.Left)
                {
                    _dragBtn = b;
                    _dragStart = e.Location;
                    _dragging = false;
                    _suppressClick = false;
                }
            };
            b.MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (!ReferenceEquals(_dragBtn, b) || e.Button != MouseButtons.Left)
                {
                    return;
                }
                if (!_dragging)
                {
                    // The threshold is a Manhattan distance of 6 px: moving 3 right and 2 down (5)
                    // keeps it a click, while 4 and 2 (6) starts a drag.
                    if (Math.Abs(e.X - _dragStart.X) + Math.Abs(e.Y - _dragStart.Y) < 6)
                    {
                        return;
                    }
                    _dragging = true;
                    _suppressClick = true;
                    // Capture keeps mouse events coming to this button after the cursor leaves it,
                    // which the drag needs.
                    b.Capture = true;
                    b.BackColor = _dark
                        ? Color.FromArgb(95, 95, 108)
                        : SystemColors.ControlDark;
                    Cursor = Cursors.SizeAll;
                }

                // Reorders live while the mouse moves, by moving the button's child index to the
                // slot under the cursor.
                int newIdx = DropIndexAt();
                if (newIdx >= 0)
                {
                    int cur = _flow.Controls.GetChildIndex(b);
                    if (newIdx != cur)
                    {
                        _flow.Controls.SetChildIndex(b, newIdx);
                    }
                }

                Point cli = _flow.PointToClient(Cursor.Position);
                // The getter of AutoScrollPosition returns negative offsets and the setter takes
                // positive ones, hence the negation. Within 18 px of either edge the panel scrolls
                // 24 px per move; it scrolls up only when already scrolled down.
                int autoY = -_flow.AutoScrollPosition.Y;
                if (cli.Y < 18 && autoY > 0)
                {
                    _flow.AutoScrollPosition = new Point(0, autoY - 24);
                }
                else if (cli.Y > _flow.ClientSize.Height - 18)
                {
                    _flow.AutoScrollPosition = new Point(0, autoY + 24);
                }
            };
            b.MouseUp += delegate(object s, MouseEventArgs e)
            {
                // Ignores the release unless this button received the MouseDown.
                if (!ReferenceEquals(_dragBtn, b))
                {
                    return;
                }
                Cursor = Cursors.Default;
                try
                {
                    // Removes the drag highlight: back to the flat dark color, or back to the
                    // system visual style in the light theme.
                    b.BackColor = _dark ? DkBtn : Color.Empty;
                    b.UseVisualStyleBackColor = !_dark;
                }
                catch
                {
                }
                // Only a real left-button drag saves the order; a plain click leaves _dragging
                // false.
                if (_dragging && e.Button == MouseButtons.Left)
                {
                    _dragging = false;
                    PersistFlowOrder();
                }
                _dragBtn = null;
            };

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem del = new ToolStripMenuItem("删除");
            del.Click += delegate
            {
                ToolbarPalette.RemoveItem(it.Cmd);
                RebuildButtons();
            };
            menu.Items.Add(del);
            b.ContextMenuStrip = menu;

            return b;
        }

        /// <summary>
        /// Example: a client width of 200 gives 176; a width of 130 gives 106, which is raised to
        /// the 120 minimum.
        /// </summary>
        private int ButtonWidth()
        {
            int w = _flow.ClientSize.Width - 24;
            return w < 120 ? 120 : w;
        }

        /// <summary>
        /// Drag state is shared by all buttons, so only one drag is tracked at a time.
        /// </summary>
        private Button _dragBtn;
        private Point _dragStart;
        private bool _dragging;
        private bool _suppressClick;

        /// <summary>
        /// Returns -1 when the cursor is above or below the panel. Otherwise it returns the first
        /// child whose vertical midpoint is at or below the cursor: a child with Top 35 and Height
        /// 27 has midpoint 48, so a cursor Y of 40 picks it.
        /// </summary>
        private int DropIndexAt()
        {
            Point cp = _flow.PointToClient(Cursor.Position);
            if (cp.Y < 0 || cp.Y > _flow.ClientSize.Height)
            {
                return -1;
            }
            int idx = 0;
            foreach (Control c in _flow.Controls)
            {
                Rectangle r = c.Bounds;
                if (cp.Y <= r.Top + r.Height / 2)
                {
                    return idx;
                }
                idx++;
            }
            // A cursor below every midpoint maps to the last index; with no children, Math.Max
            // gives 0.
            return Math.Max(0, idx - 1);
        }

        /// <summary>
        /// Collects the upper-cased Tags in display order, then appends stored entries that are not
        /// in that list (such as commands that got no button) so they are kept. Contains is an
        /// exact, case-sensitive comparison. The result replaces ToolbarPalette.Items and is saved.
        /// </summary>
        private void PersistFlowOrder()
        {
            var order = new List<string>();
            foreach (Control c in _flow.Controls)
            {
                string cmd = c.Tag as string;
                if (!string.IsNullOrEmpty(cmd))
                {
                    order.Add(cmd.ToUpperInvariant());
                }
            }
            // With no tagged controls, the stored order is left untouched.
            if (order.Count == 0)
            {
                return;
            }

            var used = new List<string>(order);
            foreach (string saved in ToolbarPalette.Items)
            {
                if (!used.Contains(saved))
                {
                    used.Add(saved);
                }
            }

            ToolbarPalette.Items.Clear();
            ToolbarPalette.Items.AddRange(used);
            ToolbarPalette.SaveItems();
        }

        private void FitButtons()
        {
            if (_building)
            {
                return;
            }
            int w = ButtonWidth();
            foreach (Control c in _flow.Controls)
            {
                // Applies to every child, including the hint label.
                c.Width = w;
            }
        }

        /// <summary>
        /// List entry standing for a theme; ListBox shows its ToString text, 深色 (dark) or 浅色
        /// (light).
        /// </summary>
        private sealed class ThemeEntry
        {
            public readonly bool Dark;

            public ThemeEntry(bool dark)
            {
                Dark = dark;
            }

            public override string ToString()
            {
                return Dark ? "深色" : "浅色";
            }
        }
    }
}
