// Stand-in for the backpack mod's crafting scope. It only keeps how deeply scopes are nested, so a
// caller can see whether one is open; nothing here counts the backpack.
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
