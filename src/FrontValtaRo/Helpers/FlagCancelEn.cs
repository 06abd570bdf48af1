/*
 * Three named states stored as 0, 1 and 2.
 */
namespace ValtaRo.Helpers
{
    public enum FlagCancelEn
    {
        NoNeed = 0,
        Canceled = 1,
        InProgress = 2,
    }
}
