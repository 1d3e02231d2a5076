/*
 * Seven difficulty levels, numbered from VeryEasy as 0 to WtfPwn as 6.
 */
namespace Sylelin.Phone.XNA.Game
{
    public enum Difficulty : int
    {
        VeryEasy,
        Easy,
        Normal,
        Hard,
        VeryHard,
        Insane,
        WtfPwn
    }
}
