/*
 * Extension methods that add MelonLoader preference entries to a mod-menu Page, either one entry
 * or every non-hidden entry of a category, and return the same page so calls can chain.
 */
using MelonLoader;

namespace BrigadeModMenu;

public static class ModMenuCompat
{
    public static Page Entry(this Page page, MelonPreferences_Entry entry, System.Func<string> label = null)
    {
        return entry == null ? page : page.Entry(entry, label ?? (() => entry.DisplayName));
    }

    public static Page Category(this Page page, MelonPreferences_Category category)
    {
        if (category == null)
            return page;
        // The category is hidden in Menu under its identifier, and its non-null, non-hidden
        // entries are added to this page instead, each labelled by its DisplayName.
        Menu.HideCategory(category.Identifier);
        foreach (var e in category.Entries)
            if (e != null && !e.IsHidden)
                page.Entry(e, () => e.DisplayName);
        return page;
    }
}
