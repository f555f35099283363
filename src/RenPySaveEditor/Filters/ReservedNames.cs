/*
 * Holds a fixed list of variable names; entries such as _defaults_set > 2 use the numbered form
 * that the save codec gives to a name's second value.
 */
namespace RenPySaveEditor.Filters
{
    using System.Collections.Generic;

    static class ReservedNames
    {
        /// <summary>
        /// static readonly fixes the field itself, but the list's items can still be changed.
        /// </summary>
        internal static readonly List<string> ReservedWords = new List<string>
        {
        "index", "__version__",
        "width", "height", "yoffset", "xoffset", "at_offset", "at",
        "zoom", "xzoom", "yzoom", "xanchor", "yanchor",
        "}",
        "image",
            "filename",
        "images",
        "rollback_limit",
        "_defaults_set",
        "_defaults_set > 2",
        "_console._defaults_set",
        "_console._defaults_set > 2",
        "_confirm_quit",
        "_window",
            "_window_auto",
            "_window_subtitle",
            "_menu",
            "_menu_flag",
            "_quick_menu",
            "_game_menu_screen",
            "_history",
            "_history_list"
        };
    }
}
