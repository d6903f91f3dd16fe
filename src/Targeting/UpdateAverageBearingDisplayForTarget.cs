namespace SolmeRix.Targeting
{
    public delegate void UpdateAverageBearingDisplayForTarget(AverageBeariingArgs e);
}
