/*
 * Exercises the toolbar palette through its ABN:Toolbar LISP functions and by driving its controls
 * directly. The palette's private static PanelHost is read by reflection, controls are found by
 * walking its tree, and protected event methods are invoked by reflection. Each test starts with
 * the ElrinoCad folder deleted, so the items file and the theme file begin absent. The catalog
 * holds one tab-separated line per command: level, command, label and an optional hotkey. The
 * tests check how it is parsed, which items become buttons, and how edits reach toolbar-items.txt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadStub;
using Xunit;

namespace ZalleVel.Tests
{
    /// <summary>The toolbar palette in the host stand-in's window (runs under Xvfb).</summary>
    [Collection("host")]
    public class ToolbarTests
    {
        /// <summary>
        /// Written with \\t and \\n so they reach the host as backslash escapes, which its string
        /// reader turns into tabs and newlines; 1q is shown upper-cased as 1Q, level 0 gets the 免费
        /// prefix, and a hotkey appears after →.
        /// </summary>
        private const string Catalog = "0\\t1q\\t墙体\\n1\\t2Q\\t门窗\\tDC\\n1\\t3Q\\t楼梯\\n2\\tW2\\t标注\\tW";
        private readonly string _dir;

        public ToolbarTests(HostFixture fx)
        {
            // Under Mono, ApplicationData follows XDG_CONFIG_HOME, which the fixture points into
            // the temp tree.
            _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElrinoCad");
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private string ItemsFile { get { return Path.Combine(_dir, "toolbar-items.txt"); } }

        private static PanelHost Panel
        {
            // Reads the private static _host field by reflection, so renaming that field breaks
            // every test here.
            get { return (PanelHost)typeof(ToolbarPalette).GetField("_host", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in All(child)) yield return d;
            }
        }

        /// <summary>
        /// Find returns the first control of that type in depth-first order, so it relies on the
        /// panel having one search box, one list and one button flow.
        /// </summary>
        private static T Find<T>() where T : Control { return All(Panel).OfType<T>().First(); }
        private static string[] Rows() { return Find<ListBox>().Items.Cast<object>().Select(o => o.ToString().Trim()).ToArray(); }
        private static Button[] Buttons() { return Find<FlowLayoutPanel>().Controls.OfType<Button>().ToArray(); }
        /// <summary>
        /// The add button is found by its caption 加入.
        /// </summary>
        private static Button AddButton() { return All(Panel).OfType<Button>().First(b => b.Text == "加入"); }

        private static void Raise(Control c, string method, EventArgs e)
        {
            // GetMethod with NonPublic and Instance also finds protected OnXxx methods inherited
            // from Control; the exact argument type picks the right overload.
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        private string Show(string items)
        {
            // items is passed as raw LISP text: either nil or a quoted comma-separated list.
            return Host.Eval("(ABN:ToolbarShow \"" + Catalog + "\" " + items + ")");
        }

        [Fact]
        public void ShowToggleRefreshAndHideThePalette()
        {
            Assert.Equal("1", Show("nil"));
            Assert.Equal("1", Host.Eval("(ABN:ToolbarP)"));
            Assert.True(Panel.FindForm().Visible);
            // The list shows the two theme rows, then every catalog entry; buttons appear only for
            // default items that are in the catalog, so W2 is listed but gets no button.
            Assert.Equal(new[] { "深色", "浅色", "免费 墙体    1Q", "门窗    2Q → DC", "楼梯    3Q", "标注    W2 → W" }, Rows());
            Assert.Equal(new[] { "免费  墙体　1Q", "门窗　2Q → DC", "楼梯　3Q" }, Buttons().Select(b => b.Text).ToArray());

            Assert.Equal("0", Host.Eval("(ABN:ToolbarToggle)"));
            Assert.False(Panel.FindForm().Visible);
            Assert.Equal("1", Host.Eval("(ABN:ToolbarToggle \"" + Catalog + "\")"));
            Assert.True(Panel.FindForm().Visible);

            // Refresh replaces the catalog outright, so only 柱子 remains.
            Assert.Equal("1", Host.Eval("(ABN:ToolbarRefresh \"1\\t5q\\t柱子\" \"\")"));
            Assert.Equal(new[] { "深色", "浅色", "柱子    5Q" }, Rows());
            Assert.Equal("0", Host.Eval("(ABN:ToolbarHide)"));
            Assert.False(Panel.FindForm().Visible);
            // ToolbarP still answers 1 after Hide, so it reports that the palette exists, not that
            // it is visible.
            Assert.Equal("1", Host.Eval("(ABN:ToolbarP)"));
        }

        [Fact]
        public void CatalogLinesAreParsed()
        {
            Host.Eval("(ABN:ToolbarRefresh \"1\\tq1\\n1\\t \\tX\\n\\r\\nx\\tw2\\t\\tW\\n2\\tab\\tAB 工具\\n\" \"\")");
            Assert.Equal(new[] { "W2|W2|W|0", "AB|AB 工具||2" },
                ToolbarPalette.Catalog.Select(i => i.Cmd + "|" + i.Label + "|" + i.Hotkey + "|" + i.Level).ToArray());
            // Level 0 prints with the 免费 prefix.
            Assert.Equal("免费 W2    W2 → W", ToolbarPalette.Catalog[0].ToString());
        }

        [Fact]
        public void ItemsComeFromTheFileTheSeedOrTheDefaults()
        {
            // The seed is split on commas, trimmed and upper-cased, with empty entries and
            // case-insensitive duplicates dropped ("a, b,,A" gives A, B); it is not written to the
            // file.
            Host.Eval("(ABN:ToolbarRefresh \"\" \"a, b,,A\")");
            Assert.Equal(new[] { "A", "B" }, ToolbarPalette.Items);
            Assert.False(File.Exists(ItemsFile));
            // The seed "-" gives an empty list.
            Host.Eval("(ABN:ToolbarRefresh \"\" \"-\")");
            Assert.Empty(ToolbarPalette.Items);
            // With no items file and a nil seed, the seven defaults are used.
            Show("nil");
            Assert.Equal(new[] { "1Q", "2Q", "3Q", "4Q", "5Q", "6Q", "7Q" }, ToolbarPalette.Items);

            // Seven is the cap: eight seeds give seven items, dropping W2, and these seven appear
            // in the items file.
            Host.Eval("(ABN:ToolbarRefresh \"\" \"1q,2Q,3Q,4Q,5Q,6Q,7Q,W2\")");
            Assert.Equal(7, ToolbarPalette.Items.Count);
            Assert.Equal(ToolbarPalette.Items, File.ReadAllLines(ItemsFile));

            // Once the file exists, it wins over the seed; its non-blank lines are trimmed and
            // upper-cased.
            File.WriteAllText(ItemsFile, "x\n\n y\n");
            Host.Eval("(ABN:ToolbarRefresh \"\" \"A\")");
            Assert.Equal(new[] { "X", "Y" }, ToolbarPalette.Items);
        }

        [Fact]
        public void PanelFiltersAddsRemovesClearsAndResets()
        {
            // Starts with an empty toolbar. The search matches hotkeys (dc) as well as labels, and
            // the theme rows always stay in the list.
            Show("\"-\"");
            TextBox search = Find<TextBox>();
            ListBox list = Find<ListBox>();
            search.Text = "dc";
            Assert.Equal(new[] { "深色", "浅色", "门窗    2Q → DC" }, Rows());
            search.Text = "楼";
            Assert.Equal(new[] { "深色", "浅色", "楼梯    3Q" }, Rows());
            // Adds the filtered 楼梯 (3Q). Enter in the search box then adds W2, and a double-click
            // and Enter on the cleared list add rows 2 (1Q) and 3 (2Q), which sit just after the
            // two theme rows.
            AddButton().PerformClick();
            search.Text = "w2";
            Raise(search, "OnKeyDown", new KeyEventArgs(Keys.Return));
            search.Text = "";
            list.SelectedIndex = 2;
            Raise(list, "OnDoubleClick", EventArgs.Empty);
            list.SelectedIndex = 3;
            Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Assert.Equal(new[] { "3Q", "W2", "1Q", "2Q" }, File.ReadAllLines(ItemsFile));
            // All four items are in the catalog, so each gets a button, W2 included.
            Assert.Equal(4, Buttons().Length);

            // The first entry of a button's context menu removes that button's item.
            Buttons().First(b => (string)b.Tag == "W2").ContextMenuStrip.Items[0].PerformClick();
            Assert.Equal(new[] { "3Q", "1Q", "2Q" }, File.ReadAllLines(ItemsFile));
            Assert.Equal(3, Buttons().Length);

            ToolStripItemCollection area = Find<FlowLayoutPanel>().ContextMenuStrip.Items;
            area.Cast<ToolStripItem>().First(i => i.Text == "清空工具栏").PerformClick();
            Assert.Empty(File.ReadAllLines(ItemsFile));
            Assert.Empty(Buttons());
            // Reset writes the seven defaults, but only 1Q to 3Q are in this catalog, so three
            // buttons appear.
            area.Cast<ToolStripItem>().First(i => i.Text == "恢复默认 7 条").PerformClick();
            Assert.Equal(7, File.ReadAllLines(ItemsFile).Length);
            Assert.Equal(3, Buttons().Length);
        }

        [Fact]
        public void ThemeRowsSwitchAndSaveTheTheme()
        {
            Show("nil");
            ListBox list = Find<ListBox>();
            // Selecting the second theme row and pressing 加入 saves light and gives the system
            // Control background; the first row switches back. Theme rows leave the items
            // unchanged, so the defaults remain.
            list.SelectedIndex = 1;
            AddButton().PerformClick();
            Assert.Equal("light", File.ReadAllText(Path.Combine(_dir, "toolbar-theme.txt")));
            Assert.False(ToolbarPalette.LoadThemeDark());
            Assert.Equal(SystemColors.Control, Panel.BackColor);
            list.SelectedIndex = 0;
            AddButton().PerformClick();
            Assert.True(ToolbarPalette.LoadThemeDark());
            Assert.Equal(new[] { "1Q", "2Q", "3Q", "4Q", "5Q", "6Q", "7Q" }, ToolbarPalette.Items);
        }

        [Fact]
        public void ClickingAButtonRunsTheCommandInTheDrawing()
        {
            // The command text queued on the drawing is read back from the host's printed output.
            Show("\"2q\"");
            string output = HostFixture.Capture(() => Buttons()[0].PerformClick());
            Assert.Contains("queued: ^C^C(AB:RunCommand \"2Q\") \n", output);
        }

        [Fact]
        public void DraggingAButtonReordersAndSavesTheItems()
        {
            Show("\"1Q,2Q,3Q\"");
            Button[] b = Buttons();
            FlowLayoutPanel flow = Find<FlowLayoutPanel>();
            string drag = HostFixture.Capture(() =>
            {
                // Press on the first button, put the screen cursor near the lower edge of the
                // third, then move; the drop puts 1Q last.
                Raise(b[0], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Cursor.Position = flow.PointToScreen(new Point(10, b[2].Bottom - 2));
                Raise(b[0], "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 5, 60, 0));
                // A button raises Click from its OnMouseUp, before the MouseUp handlers run.
                b[0].PerformClick();
                Raise(b[0], "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 60, 0));
            });
            // The Click raised as part of the drag must not run a command.
            Assert.DoesNotContain("queued:", drag);
            Assert.Equal(new[] { "2Q", "3Q", "1Q" }, File.ReadAllLines(ItemsFile));
            Assert.Equal(new[] { "2Q", "3Q", "1Q" }, Buttons().Select(x => (string)x.Tag).ToArray());
            // The next plain click runs its command at once.
            string click = HostFixture.Capture(() =>
            {
                // b still holds the old array, so b[1] is the 2Q button; a press with no move
                // followed by Click runs its command.
                Raise(b[1], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                b[1].PerformClick();
            });
            Assert.Contains("queued: ^C^C(AB:RunCommand \"2Q\") \n", click);
        }
    }
}
