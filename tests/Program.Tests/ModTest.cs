using System;
using System.IO;
using System.Linq;
using Xunit;

// Harmony patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the mod once, the way the game does, and gives each test a fresh world with the local
/// player in it.
/// </summary>
public abstract class ModTest
{
    static ModTest()
    {
        new ModApi().InitMod(new Mod());
    }

    protected readonly World world = new World();
    protected readonly EntityPlayerLocal player = new EntityPlayerLocal();

    protected ModTest()
    {
        GameManager.Instance.World = world;
        world.SpawnEntityInWorld(player);
    }

    protected static ItemClass Item(int id, string name, int maxUseTimes = 0)
    {
        ItemClass.list = ItemClass.list.Select(ic => ic?.Name == name ? null : ic).ToArray();
        ItemClass.list[id] = new ItemClass { Id = id, Name = name, MaxUseTimes = maxUseTimes };
        return ItemClass.list[id];
    }

    protected static ItemStack Stack(ItemClass itemClass, int count = 1) => new ItemStack(new ItemValue(itemClass.Id), count);

    protected static string CaptureLog(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
