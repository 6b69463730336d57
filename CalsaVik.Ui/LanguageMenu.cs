using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CalsaVik.Core.Localization;

namespace CalsaVik.Ui;

/// The per-installation language choice, made from inside the app instead of the MSI's
/// language screen. Built once and rebuilt on open so a check mark is true the moment
/// the menu appears, however the choice was made since (here or in Settings).
public static class LanguageMenu
{
    /// <summary>
    /// chosen receives null for the automatic choice.
    /// </summary>
    public static ToolStripMenuItem Create(Action<Lang?> chosen)
    {
        var menu = new ToolStripMenuItem(L.T("client.lang.menu"));
        menu.DropDownItems.AddRange(Items(chosen));
        menu.DropDownOpening += (_, _) =>
        {
            menu.Text = L.T("client.lang.menu");
            // The caption and items are rebuilt on every opening so labels and check marks match
            // the current language.
            menu.DropDownItems.Clear();
            menu.DropDownItems.AddRange(Items(chosen));
        };
        return menu;
    }

    /// Shows the language choices as a drop-down below the given control.
    public static void ShowDropDown(Control anchor, Action<Lang?> chosen)
    {
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(Items(chosen));
        // Disposal waits until the Closed handler has returned.
        menu.Closed += (_, _) => anchor.BeginInvoke(new Action(menu.Dispose));
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// The caption for the control that opens the menu: the current language and a drop-down mark.
    public static string LinkText() => L.T("client.lang.current", ("language", Langs.NativeName(CurrentLang.Value))) + " ▾";

    private static ToolStripItem[] Items(Action<Lang?> chosen)
    {
        // Auto is checked only when no choice is saved.
        var saved = ClientLanguage.SavedChoice();
        var items = new List<ToolStripItem>
        {
            new ToolStripMenuItem(L.T("client.lang.auto"), null, (_, _) => chosen(null)) { Checked = saved == null },
            new ToolStripSeparator(),
        };
        foreach (var lang in Langs.All)
            items.Add(new ToolStripMenuItem(Langs.NativeName(lang), null, (_, _) => chosen(lang)) { Checked = saved == lang });
        return items.ToArray();
    }
}
