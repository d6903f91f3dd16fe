namespace Doppler.DopControls
{
    /// <summary>
    /// Raised by the Doppler value controls with their new value.
    /// </summary>
    public delegate void ValueChangedHandler(object sender, decimal value);
}
