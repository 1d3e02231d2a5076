/*
 * Three values with Unknown first, so an unset Sex reads as Unknown.
 */
namespace Sylelin.Phone.XNA.Game
{
    public enum Sex
    {
        Unknown,
        Female,
        Male
    }
}
