/*
 * Lists two actions, with Exclusion as 0 and Inclusion as 1.
 */
namespace BusinessLayer.Common
{
    public enum ActionType
    {
        Exclusion=0,
        Inclusion,
    }
}
