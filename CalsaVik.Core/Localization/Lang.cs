/*
 * Lists the seven selectable languages, numbered from 0 in declaration order.
 */
namespace CalsaVik.Core.Localization;

public enum Lang
{
    It = 0,
    En = 1,
    De = 2,
    Fr = 3,
    Es = 4,
    Pt = 5,
    Ru = 6,
}
