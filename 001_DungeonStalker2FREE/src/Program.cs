using Stubs.Phone;

namespace DungeonStalker2FREE
{
    public static class Program
    {
        public static void Main()
        {
            using (DungeonStalker2 game = new DungeonStalker2())
            {
                game.Components.Add(new PhoneInput(game));
                game.Run();
            }
        }
    }
}
