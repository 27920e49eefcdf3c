namespace draratec.Enums
{
    /// <summary>
    /// Colour themes of the rounds, in the order Constants.ROUND_CONFIGS uses them; sent to the
    /// screen as the member's number.
    /// </summary>
    public enum GameColors
    {
        yellow,
        blue,
        white,
        orange,
        green,
        pink,
        pixelGreen,
        pixelYellow,
        pixelOrange,
        pixelBlue
    }
}
