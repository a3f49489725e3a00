/*
 * Holds an icon's source and tooltip, plus left and right overlays, each with its own tooltip.
 */
namespace Obnevio.WebAccessMobileCommon
{
    public class IconParams {
        public string Src;
        public string Tooltip;
        public string LeftOverlay;
        public string LeftOverlayTooltip;
        public string RightOverlay;
        public string RightOverlayTooltip;
    }
}
