/*
 * Delegate type taking one AverageBearingArgs argument and returning nothing.
 */
namespace SolmeRix.Targeting
{
    public delegate void UpdateAverageBearingDisplayForTarget(AverageBearingArgs e);
}
