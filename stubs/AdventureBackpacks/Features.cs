// Stand-in for the backpack mod's crafting scope: while it is open, crafting counts the equipped
// backpack. Scopes nest; the stand-in keeps their depth.
namespace AdventureBackpacks.Features
{
    public static class CraftingContext
    {
        private static int depth;

        public static bool IsActive => depth > 0;

        public static void Enter() => depth++;

        public static void Exit() => depth--;
    }
}
