using System.Windows;
using System.Windows.Controls;

namespace Talmemex;

/// <summary>A page in the new order: its number in the source, from 1, and the turn added to it.</summary>
internal sealed class PageItem
{
    public int Number { get; init; }

    /// <summary>Degrees added clockwise: 0, 90, 180 or 270.</summary>
    public int Rotation { get; set; }
}

/// <summary>The Reorder tool's window: the PDF's pages in order, to move, turn and remove. No thumbnails.</summary>
internal static class PageOrganizer
{
    /// <summary>The pages as they should be, or null when cancelled.</summary>
    public static List<PageItem>? Ask(string path)
    {
        int count = Docs.PageCount(path);
        var pages = Enumerable.Range(1, count).Select(n => new PageItem { Number = n }).ToList();
        var list = new ListBox { Height = 280, FontSize = 13, Margin = new(0, 0, 0, 8) };
        void Fill(int select)
        {
            list.Items.Clear();
            foreach (var p in pages)
                list.Items.Add(S.F("Page {0}", p.Number) + (p.Rotation == 0 ? "" : $"  ↻ {p.Rotation}°"));
            list.SelectedIndex = Math.Min(select, pages.Count - 1);
        }
        void Swap(int i, int j)
        {
            if (j < 0 || j >= pages.Count) return;
            (pages[i], pages[j]) = (pages[j], pages[i]);
            Fill(j);
        }
        // Each button acts on the selected page, and does nothing while none is selected.
        Button Act(string text, Action<int> act) => PlayerWindow.Btn(text, () => { if (list.SelectedIndex >= 0) act(list.SelectedIndex); });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                Act("Move Up", i => Swap(i, i - 1)),
                Act("Move Down", i => Swap(i, i + 1)),
                Act("Rotate", i => { pages[i].Rotation = (pages[i].Rotation + 90) % 360; Fill(i); }),
                Act("Remove", i => { pages.RemoveAt(i); Fill(i); }),
            },
        };
        Fill(0);
        return Dialogs.Show(S.F("Reorder — {0}", Path.GetFileName(path)),
            S.F("Page order (this PDF has {0} pages). Leave out pages to delete them.", count),
            [list, actions], ["Cancel", "Apply"], () => pages.Count > 0) == 1 ? pages : null;
    }
}
