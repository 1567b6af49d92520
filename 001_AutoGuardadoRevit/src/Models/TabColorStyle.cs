/*
 * Tab color styles: top bars, borders of four thicknesses, or fill.
 */
namespace AutoGuardadoRevit.Models
{
    public enum TabColorStyle { TopThin, TopMedium, TopThick, TopExtraThick, BorderThin, BorderMedium, BorderThick, BorderExtraThick, FullTab }
}
