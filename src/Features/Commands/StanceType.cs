/*
 * Four companion stances, stored as ints 0 to 3 and cycled in order.
 */
namespace VikingHusbandry.Features.Commands
{
    public enum StanceType
    {
        FollowAggressive = 0,
        FollowPassive = 1,
        StayGuard = 2,
        StayPassive = 3
    }
}
