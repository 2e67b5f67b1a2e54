/*
 * Builds each share option's link once, when the class loads, by appending the escaped product
 * page address to that service's share address. PerformShareAction looks up the option's key and
 * hands the link to App.PerformLaunch; a key that is not listed does nothing.
 */
using System;
using System.Collections.Generic;

namespace UserImportTool
{
    /// <summary>
    /// The share options of the share pop-up: each opens a page that shares the product site.
    /// </summary>
    public static class WebBug
    {
        public const string ProductSite = "http://www.valtemex.com/products/";

        public static readonly Dictionary<string, string> ShareItems = new Dictionary<string, string>
        {
            { "facebook", "https://www.facebook.com/sharer/sharer.php?u=" + Uri.EscapeDataString(ProductSite) },
            { "twitter", "https://twitter.com/intent/tweet?url=" + Uri.EscapeDataString(ProductSite) },
            { "email", "mailto:?subject=User%20Import%20Tool&body=" + Uri.EscapeDataString(ProductSite) }
        };

        public static void PerformShareAction(string item)
        {
            string link;
            if (ShareItems.TryGetValue(item, out link))
            {
                App.PerformLaunch(link);
            }
        }
    }
}
