/*
 * Backs a dockable palette of favourite commands that Lisp drives through the ABN:Toolbar
 * functions. Those functions pass a tab-separated catalog text and a comma-separated command list,
 * which are parsed into static lists before the panel is shown, hidden or reloaded. The favourites
 * in _items are written to a UTF-8 file in the roaming application data folder after each change,
 * while the catalog is rebuilt from Lisp on every show or refresh. Only ShowPalette creates the
 * palette, so Refresh and Hide leave the UI alone until it exists. Execute hands a command name to
 * AB:RunCommand and then returns focus to the drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ZalleVel
{
    /// <summary>
    /// 常用命令工具栏（面板窗口）。
    /// 常用项与深浅配色持久化在 %APPDATA%\ElrinoCad\。
    /// </summary>
    public static class ToolbarPalette
    {
        private const string PaletteId = "ELRINO_TOOLBAR";
        /// <summary>
        /// A fixed GUID lets AutoCAD recognise the same palette set across sessions.
        /// </summary>
        static readonly Guid PaletteGuid = new Guid("4A8D5E62-91C7-4F33-B2A8-6D1E0C9F7A45");
        static readonly string[] Defaults =
            { "1Q", "2Q", "3Q", "4Q", "5Q", "6Q", "7Q" };
        // 旧版默认清单（多一个 W2）
        static readonly string[] OldDefaults =
            { "1Q", "2Q", "3Q", "4Q", "5Q", "6Q", "7Q", "W2" };

        static PaletteSet _ps;
        static PanelHost _host;
        /// <summary>
        /// Set only inside LoadItems when an old default list is swapped, and cleared there right
        /// after the new list is saved.
        /// </summary>
        static bool _migrated;

        static string ItemsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElrinoCad", "toolbar-items.txt");
        static string ThemeFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElrinoCad", "toolbar-theme.txt");

        /// <summary>
        /// Dark is the default: a missing or unreadable file, or any content other than "light"
        /// (case and surrounding spaces ignored), yields true.
        /// </summary>
        internal static bool LoadThemeDark()
        {
            try
            {
                string f = ThemeFile;
                if (!File.Exists(f)) return true;
                string t = File.ReadAllText(f).Trim().ToLowerInvariant();
                return t != "light";
            }
            catch { return true; }
        }

        internal static void SaveThemeDark(bool dark)
        {
            try
            {
                string f = ThemeFile;
                string dir = Path.GetDirectoryName(f);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(f, dark ? "dark" : "light");
            }
            catch { }
        }

        /// <summary>(ABN:ToolbarShow) args: 目录文本 catalog, 逗号分隔指令 items</summary>
        [LispFunction("ABN:ToolbarShow")]
        public static int ShowPalette(ResultBuffer args)
        {
            try
            {
                // Catalog and items are loaded before EnsureUi so the first Reload shows current
                // data. The method returns 1 on success and -1 after echoing the error.
                ApplyCatalog(ArgStr(args, 0));
                LoadItems(ArgStr(args, 1));
                EnsureUi();
                _host.Reload();
                _ps.Visible = true;
                return 1;
            }
            catch (Exception ex)
            {
                Echo("\n[云帆工具栏] 打开失败：" + ex.Message);
                return -1;
            }
        }

        [LispFunction("ABN:ToolbarToggle")]
        public static int Toggle(ResultBuffer args)
        {
            try
            {
                // A visible palette is hidden and 0 is returned. Otherwise, including when the
                // palette was never created, control falls through to a full ShowPalette with the
                // same arguments.
                if (_ps != null && _ps.Visible)
                {
                    _ps.Visible = false;
                    return 0;
                }
            }
            catch { }
            return ShowPalette(args);
        }

        [LispFunction("ABN:ToolbarRefresh")]
        public static int Refresh(ResultBuffer args)
        {
            try
            {
                // The catalog is always replaced, and becomes empty when argument 0 is missing.
                // Items are reloaded only when a non-empty list is passed.
                ApplyCatalog(ArgStr(args, 0));
                string items = ArgStr(args, 1);
                if (!string.IsNullOrEmpty(items)) LoadItems(items);
                if (_ps != null && _host != null) _host.Reload();
                return 1;
            }
            catch { return 0; }
        }

        [LispFunction("ABN:ToolbarHide")]
        public static int Hide(ResultBuffer args)
        {
            try { if (_ps != null) _ps.Visible = false; } catch { }
            return 0;
        }

        [LispFunction("ABN:ToolbarP")]
        public static int Exists(ResultBuffer args)
        {
            // Returns 1 once the palette has been created, even while it is hidden.
            return _ps != null ? 1 : 0;
        }

        /// <summary>
        /// Returns the value at a zero-based position as text, or null when args is null, too
        /// short, or holds a null value. For example, index 1 of ("cat" "1Q,2Q") gives "1Q,2Q".
        /// </summary>
        static string ArgStr(ResultBuffer args, int index)
        {
            if (args == null) return null;
            int i = 0;
            foreach (TypedValue tv in args)
            {
                if (i == index)
                {
                    return tv.Value == null ? null : Convert.ToString(tv.Value);
                }
                i++;
            }
            return null;
        }

        static void ApplyCatalog(string text)
        {
            _catalog.Clear();
            if (string.IsNullOrEmpty(text)) return;
            // Each line is level, command, label and an optional hotkey, separated by tabs. For
            // example, "0\tzz\tZoom" gives Level 0, Cmd "ZZ", Label "Zoom" and Hotkey "". Lines
            // with fewer than three fields are skipped.
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                string s = line.Trim();
                if (s.Length == 0) continue;
                string[] p = s.Split('\t');
                if (p.Length < 3) continue;
                int level;
                // An unparsable level leaves level at 0, which ToString shows as free.
                int.TryParse(p[0].Trim(), out level);
                Item it = new Item();
                it.Level = level;
                it.Cmd = p[1].Trim().ToUpperInvariant();
                it.Label = p[2].Trim();
                it.Hotkey = p.Length >= 4 ? p[3].Trim() : "";
                // An empty label falls back to the command name, and entries with an empty command
                // are dropped.
                if (it.Label.Length == 0) it.Label = it.Cmd;
                if (it.Cmd.Length > 0) _catalog.Add(it);
            }
        }

        static readonly List<Item> _catalog = new List<Item>();
        static readonly List<string> _items = new List<string>();

        internal sealed class Item
        {
            public int Level;
            public string Cmd;
            public string Label;
            public string Hotkey;
            /// <summary>列表里显示的快捷键：无 Hotkey 或与指令名相同时只显示指令名，否则显示“指令名 → Hotkey”</summary>
            public string KeyText
            {
                get
                {
                    if (string.IsNullOrEmpty(Hotkey)) return Cmd;
                    if (string.Equals(Hotkey, Cmd, StringComparison.OrdinalIgnoreCase)) return Cmd;
                    return Cmd + " → " + Hotkey;
                }
            }
            public override string ToString()
            {
                // Level 0 or below gets the free prefix, and higher levels get blank padding in
                // its place.
                string lv = Level <= 0 ? "免费 " : "     ";
                return lv + Label + "    " + KeyText;
            }
        }

        internal static List<Item> Catalog { get { return _catalog; } }

        /// <summary>
        /// Matches ignoring case and returns the first match when commands repeat, or null when
        /// none matches.
        /// </summary>
        internal static Item Find(string cmd)
        {
            return _catalog.Find(delegate(Item x)
            {
                return string.Equals(x.Cmd, cmd, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Sources are tried in order: the saved file, then the seed from Lisp, then Defaults. An
        /// existing file wins even when it has no usable lines, which gives an empty toolbar.
        /// </summary>
        static void LoadItems(string seed)
        {
            _items.Clear();
            List<string> src = null;
            try
            {
                string f = ItemsFile;
                if (File.Exists(f))
                {
                    src = new List<string>();
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string s = lines[i].Trim();
                        if (s.Length > 0) src.Add(s.ToUpperInvariant());
                    }
                }
            }
            catch { }
            if (src == null && !string.IsNullOrEmpty(seed))
            {
                src = new List<string>();
                // "-" 是“空布局”的写法：不注入任何常用项
                if (seed.Trim() != "-")
                {
                    string[] p = seed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string x in p)
                    {
                        string s = x.Trim();
                        if (s.Length > 0) src.Add(s.ToUpperInvariant());
                    }
                }
            }
            if (src == null) src = new List<string>(Defaults);

            // 旧默认清单（含 W2）应跟随本版默认走：换成新默认并落盘。
            // 用户一旦编辑过工具栏（增删/排序/重置）清单就会变化，不受影响。
            if (src.Count == OldDefaults.Length)
            {
                bool same = true;
                for (int i = 0; i < OldDefaults.Length; i++)
                {
                    if (!string.Equals(src[i], OldDefaults[i], StringComparison.OrdinalIgnoreCase))
                    { same = false; break; }
                }
                if (same) { src = new List<string>(Defaults); _migrated = true; }
            }

            // Duplicates are dropped and the first position is kept. An ordinal Contains is enough
            // here because every source is already upper case.
            foreach (string s in src)
            {
                if (s.Length == 0) continue;
                if (!_items.Contains(s)) _items.Add(s);
            }
            // The swapped list is saved at once, so later loads read the new defaults from the
            // file.
            if (_migrated)
            {
                _migrated = false;
                SaveItems();
            }
        }

        internal static void SaveItems()
        {
            try
            {
                string f = ItemsFile;
                string dir = Path.GetDirectoryName(f);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Writes one command per line without a BOM, the same shape LoadItems reads back.
                File.WriteAllLines(f, _items.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Echo("\n[云帆工具栏] 保存常用项失败：" + ex.Message);
            }
        }

        internal static List<string> Items { get { return _items; } }

        internal static void AddItem(string cmd)
        {
            // Names are stored upper case and unique. An empty or duplicate name changes nothing
            // and skips the save.
            string c = (cmd ?? "").Trim().ToUpperInvariant();
            if (c.Length == 0) return;
            if (_items.Contains(c)) return;
            _items.Add(c);
            SaveItems();
        }

        internal static void RemoveItem(string cmd)
        {
            string c = (cmd ?? "").Trim().ToUpperInvariant();
            // Removes every match ignoring case, and saves even when nothing was removed.
            _items.RemoveAll(delegate(string x)
            {
                return string.Equals(x, c, StringComparison.OrdinalIgnoreCase);
            });
            SaveItems();
        }

        /// <summary>
        /// Leaves an empty file on disk, which LoadItems then keeps instead of falling back to the
        /// seed or Defaults.
        /// </summary>
        internal static void ClearItems() { _items.Clear(); SaveItems(); }

        internal static void ResetItems()
        {
            _items.Clear();
            _items.AddRange(Defaults);
            SaveItems();
        }

        static void EnsureUi()
        {
            // Builds the palette only once, so later calls keep the existing _ps and _host.
            if (_ps != null) return;
            _host = new PanelHost();
            _ps = new PaletteSet("云帆工具箱 · 工具栏 ABB", PaletteId, PaletteGuid);
            _ps.Style = PaletteSetStyles.ShowPropertiesMenu
                      | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton
                      | PaletteSetStyles.Snappable;
            _ps.Add("常用命令", _host);
            // Dock, size and visibility are each tried on their own, so a failure in one still
            // leaves the panel added and the other settings applied.
            try { _ps.Dock = DockSides.Right; } catch { }
            try { _ps.Size = new System.Drawing.Size(300, 620); } catch { }
            try { _ps.Visible = true; } catch { }
        }

        internal static void Execute(string cmd)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(cmd)) return;
            // Double quotes are removed because the name is placed inside a Lisp string literal.
            // For example, 1Q becomes (AB:RunCommand "1Q").
            string c = cmd.Replace("\"", "").Trim();
            try
            {
                // The two \x03 characters cancel any running command first, and the trailing space
                // ends the input so the expression is evaluated. The activate flag is true and
                // command echo is off.
                doc.SendStringToExecute("\x03\x03(AB:RunCommand \"" + c + "\") ", true, false, false);
            }
            catch (Exception ex)
            {
                Echo("\n[云帆工具栏] 执行失败：" + ex.Message);
            }
            // Runs even when sending failed, so focus still returns to the drawing.
            FocusCad();
        }

        static void FocusCad()
        {
            try
            {
                // Found by reflection at run time. When the type or method cannot be found,
                // nothing is called.
                Type u = Type.GetType("Autodesk.AutoCAD.Internal.Utils, acmgd");
                if (u == null) return;
                System.Reflection.MethodInfo m = u.GetMethod("SetFocusToDwgView");
                if (m != null) m.Invoke(null, null);
            }
            catch { }
        }

        /// <summary>
        /// Writes to the active document's command line, does nothing when no document is open, and
        /// discards any error.
        /// </summary>
        internal static void Echo(string msg)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage(msg);
            }
            catch { }
        }
    }
}
