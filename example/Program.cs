// Does the game's part in starting the mod: the game creates the mod's IModApi class and calls
// InitMod.
public static class Program
{
    public static void Main()
    {
        new ModApi().InitMod(new Mod());
    }
}
