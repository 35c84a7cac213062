// Small working replacement of the LemonUI menu library (LemonUI.SHVDN3) for the stand-in host.
// Only the members src/ calls, each written from how src/ calls it. Menus draw into the stand-in
// world's draw list (GTA.Sim.Draw), read the frontend controls pressed this frame (GTA.Sim.Pressed)
// and print what a player would see through GTA.Sim.Print:
//   "[menu] TITLE | SUBTITLE", one line an item ("  > " selected, "    " others, "  ALTTITLE",
//   " (disabled)"), then the selected item's description ("  " before each of its lines);
//   printed during ObjectPool.Process when the menu has opened or what it shows has changed.
//   "[menu closed] TITLE" when a menu that was shown closes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA;
using LemonUI.Menus;

namespace LemonUI
{
    /// <summary>The menus a script owns: Process draws the visible ones and feeds them the frontend controls.</summary>
    public class ObjectPool
    {
        private readonly List<NativeMenu> _menus = new List<NativeMenu>();

        public void Add(NativeMenu menu)
        {
            if (menu != null && !_menus.Contains(menu)) _menus.Add(menu);
        }

        public void Process()
        {
            // Only menus open when the frame's input arrives take it: a menu opened by an item
            // (a submenu, or a handler showing another menu) does not see the same press.
            foreach (var menu in _menus.Where(m => m.Visible).ToList())
            {
                foreach (var c in new[] { Control.FrontendUp, Control.FrontendDown, Control.FrontendAccept, Control.FrontendCancel })
                    if (menu.Visible && Sim.Pressed.Contains((int)c)) menu.Press(c);
            }
            foreach (var menu in _menus.Where(m => m.Visible))
            {
                menu.Announce();
                Elements.MenuPainter.Paint(menu);
            }
        }
    }
}

namespace LemonUI.Menus
{
    public class NativeItem
    {
        public NativeItem(string title) : this(title, "", "") { }
        public NativeItem(string title, string description) : this(title, description, "") { }
        public NativeItem(string title, string description, string altTitle)
        {
            Title = title ?? "";
            Description = description ?? "";
            AltTitle = altTitle ?? "";
        }

        public string Title { get; set; }
        public string Description { get; set; }
        public string AltTitle { get; set; }
        public bool Enabled { get; set; } = true;

        public event EventHandler Activated;
        internal void Activate() => Activated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The item NativeMenu.AddSubMenu adds: activating it opens its menu in place of the parent.</summary>
    public class NativeSubmenuItem : NativeItem
    {
        public NativeSubmenuItem(NativeMenu menu) : base(menu.Title, "", ">>>") { Menu = menu; }
        public NativeMenu Menu { get; }
    }

    public class NativeMenu
    {
        private readonly List<NativeItem> _items = new List<NativeItem>();
        private bool _visible;
        private int _selected;
        private string _shown;   // the block last printed while open; null when not printed since opening

        public NativeMenu(string title, string subtitle)
        {
            Title = title ?? "";
            Subtitle = subtitle ?? "";
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public GTA.UI.Alignment Alignment { get; set; }
        /// <summary>The menu this one is a submenu of (set by AddSubMenu); Cancel goes back to it.</summary>
        public NativeMenu Parent { get; private set; }
        public IReadOnlyList<NativeItem> Items => _items;
        /// <summary>Index of the selected item, -1 when the menu is empty.</summary>
        public int SelectedIndex => _items.Count == 0 ? -1 : Math.Min(_selected, _items.Count - 1);
        public NativeItem SelectedItem => SelectedIndex < 0 ? null : _items[SelectedIndex];

        public event EventHandler Closed;

        /// <summary>Opening starts on the first item; closing (by any route) prints and raises Closed.</summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                if (value == _visible) return;
                if (value) { _selected = 0; _visible = true; _shown = null; }
                else Close(false);
            }
        }

        public void Add(NativeItem item) { if (item != null) _items.Add(item); }

        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            var item = new NativeSubmenuItem(menu);
            menu.Parent = this;
            Add(item);
            return item;
        }

        public void Clear() => _items.Clear();

        internal void Press(Control c)
        {
            int n = _items.Count;
            if (c == Control.FrontendUp && n > 0) _selected = (SelectedIndex - 1 + n) % n;
            else if (c == Control.FrontendDown && n > 0) _selected = (SelectedIndex + 1) % n;
            else if (c == Control.FrontendAccept)
            {
                var item = SelectedItem;
                if (item == null || !item.Enabled) return;
                item.Activate();
                if (item is NativeSubmenuItem sub && sub.Menu != null)
                {
                    _visible = false; _shown = null;   // hidden, not closed: the submenu goes back to it
                    sub.Menu.Visible = true;
                }
            }
            else if (c == Control.FrontendCancel) Close(true);
        }

        private void Close(bool back)
        {
            _visible = false;
            if (_shown != null) Sim.Print("[menu closed] " + Title);
            _shown = null;
            Closed?.Invoke(this, EventArgs.Empty);
            if (back && Parent != null && !Parent._visible) { Parent._visible = true; Parent._shown = null; }
        }

        /// <summary>Prints the menu when it has just opened or what it shows differs from the last print.</summary>
        internal void Announce()
        {
            var lines = new List<string> { $"[menu] {Title} | {Subtitle}" };
            int sel = SelectedIndex;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                lines.Add((i == sel ? "  > " : "    ") + it.Title
                          + (string.IsNullOrEmpty(it.AltTitle) ? "" : "  " + it.AltTitle)
                          + (it.Enabled ? "" : " (disabled)"));
            }
            if (sel >= 0 && !string.IsNullOrEmpty(_items[sel].Description))
                lines.AddRange(_items[sel].Description.Replace("\r", "").Split('\n').Select(l => "  " + l));
            string block = string.Join("\n", lines);
            if (block == _shown) return;
            _shown = block;
            foreach (var l in lines) Sim.Print(l);
        }
    }
}

namespace LemonUI.Elements
{
    /// <summary>Draws a menu into the stand-in's draw list, in screen fractions (0..1); rect X Y is its centre.</summary>
    public static class MenuPainter
    {
        private const float Width = 0.225f, Margin = 0.0125f, Top = 0.025f, Banner = 0.1f, Row = 0.035f;

        private static void Text(float x, float y, string s) =>
            Sim.Draw.Add(string.Format(CultureInfo.InvariantCulture, "text {0:F2} {1:F2} {2}", x, y, s));

        private static void Rect(float x, float y, float w, float h, int r, int g, int b, int a) =>
            Sim.Draw.Add(string.Format(CultureInfo.InvariantCulture, "rect {0:F2} {1:F2} {2:F2} {3:F2} {4},{5},{6},{7}", x, y, w, h, r, g, b, a));

        public static void Paint(NativeMenu menu)
        {
            float x = menu.Alignment == GTA.UI.Alignment.Right ? 1f - Margin - Width : Margin;
            float cx = x + Width / 2f, y = Top;
            Rect(cx, y + Banner / 2f, Width, Banner, 30, 90, 160, 255);
            Text(x + 0.01f, y + 0.03f, menu.Title);
            y += Banner;
            Rect(cx, y + Row / 2f, Width, Row, 0, 0, 0, 255);
            Text(x + 0.005f, y + 0.005f, menu.Subtitle);
            Text(x + Width - 0.04f, y + 0.005f, $"{menu.SelectedIndex + 1}/{menu.Items.Count}");
            y += Row;
            for (int i = 0; i < menu.Items.Count; i++, y += Row)
            {
                var it = menu.Items[i];
                bool sel = i == menu.SelectedIndex;
                Rect(cx, y + Row / 2f, Width, Row, sel ? 255 : 0, sel ? 255 : 0, sel ? 255 : 0, sel ? 220 : 160);
                Text(x + 0.005f, y + 0.005f, it.Title);
                if (!string.IsNullOrEmpty(it.AltTitle)) Text(x + Width * 0.6f, y + 0.005f, it.AltTitle);
            }
            string desc = menu.SelectedItem?.Description;
            if (string.IsNullOrEmpty(desc)) return;
            var parts = desc.Replace("\r", "").Split('\n');
            y += 0.005f;
            Rect(cx, y + parts.Length * Row / 2f, Width, parts.Length * Row, 0, 0, 0, 160);
            foreach (var p in parts) { Text(x + 0.005f, y + 0.005f, p); y += Row; }
        }
    }
}
