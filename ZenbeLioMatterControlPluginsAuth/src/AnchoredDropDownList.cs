/*
 * Provides a drop-down list that stretches to its parent's width and takes its look from the
 * active theme. It has a transparent background, turns semi-transparent white on hover, and has
 * one-pixel borders in the secondary text color. Its menu items are white and highlight with the
 * primary accent color.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;


namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class AnchoredDropDownList : DropDownList
    {
        /// <summary>
        /// Shared by every instance and passed to the base constructor, then assigned again below
        /// as the hover and background colors.
        /// </summary>
        static RGBA_Bytes whiteSemiTransparent = new RGBA_Bytes(255, 255, 255, 100);
        static RGBA_Bytes whiteTransparent = new RGBA_Bytes(255, 255, 255, 0);

        /// <summary>
        /// The direction and maxHeight arguments go straight to the base list unchanged.
        /// </summary>
        public AnchoredDropDownList(string noSelectionString, Direction direction = Direction.Down, double maxHeight = 0)
            : base(noSelectionString, whiteTransparent, whiteSemiTransparent, direction, maxHeight)
        {
            HAnchor = HAnchor.ParentLeftRight;
            TextColor = ActiveTheme.Instance.PrimaryTextColor;
            MenuItemsBorderWidth = 1;
            MenuItemsBackgroundColor = RGBA_Bytes.White;
            MenuItemsBorderColor = ActiveTheme.Instance.SecondaryTextColor;
            MenuItemsPadding = new BorderDouble(10, 4, 4, 4);
            MenuItemsBackgroundHoverColor = ActiveTheme.Instance.PrimaryAccentColor;
            MenuItemsTextHoverColor = ActiveTheme.Instance.PrimaryTextColor;
            BorderWidth = 1;
            BorderColor = ActiveTheme.Instance.SecondaryTextColor;
            HoverColor = whiteSemiTransparent;
            BackgroundColor = whiteTransparent;
        }
    }
}
