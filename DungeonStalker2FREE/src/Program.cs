using Stubs.Phone;

namespace DungeonStalker2FREE
{
    public static class Program
    {
        public static void Main()
        {
            using (DungeonStalker2 game = Start())
            {
                game.Run();
            }
        }

        /// <summary>
        /// Creates the game with the phone input stand-in among its components.
        /// </summary>
        public static DungeonStalker2 Start()
        {
            DungeonStalker2 game = new DungeonStalker2();
            game.Components.Add(new PhoneInput(game));
            return game;
        }
    }
}
