/*
 * Two enums, for a carousel's fade direction and its progress; each defaults to its first member.
 */
namespace Sylelin.Phone.XNA.Game.Display
{
    public enum CarouselMode : int
    {
        None,
        FadeOut,
        FadeIn
    }

    public enum CarouselStatus : int
    {
        NotDone,
        Done,
        Doing
    }
}
