/*
 * Fluent CodeMatcher helpers for Harmony transpilers. The out-parameter helpers return the
 * matcher, so a chain can capture the current position, operand or a label mid-match. Print logs
 * the instructions around the cursor, and IsVirtCall tests an instruction for a callvirt to a
 * named method.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

// ReSharper disable once CheckNamespace
namespace CraftFromDrawersAndChests.Chest
{
    public static class CodeMatcherExtensions
    {
        public static CodeMatcher GetPosition(this CodeMatcher codeMatcher, out int position)
        {
            position = codeMatcher.Pos;
            return codeMatcher;
        }

        // Adds fake label and output it, for patching label related code
        public static CodeMatcher AddLabel(this CodeMatcher codeMatcher, out Label label)
        {
            label = default;
            codeMatcher.AddLabels(new[]
            {
                label
            });
            return codeMatcher;
        }

        public static CodeMatcher GetOperand(this CodeMatcher codeMatcher, out object operand)
        {
            operand = codeMatcher.Operand;
            return codeMatcher;
        }

        internal static CodeMatcher Print(this CodeMatcher codeMatcher, int before, int after)
        {
            for (var offset = -before; offset <= after; ++offset)
            {
                // Offsets run from -before to after; with Pos 1 and before 3, offsets -3 and -2
                // give indices -2 and -1 and are skipped, and the first index past the last
                // instruction ends the loop.
                var index = codeMatcher.Pos + offset;
                if (index < 0) continue;
                if (index >= codeMatcher.Length)
                {
                    break;
                }

                try
                {
                    // InstructionAt takes the offset relative to Pos; an exception it throws is
                    // logged as its message and the dump goes on.
                    var instruction = codeMatcher.InstructionAt(offset);
                    Log.LogCodeInstruction($"[{offset}] " + instruction);
                }
                catch (System.Exception exception)
                {
                    Log.LogCodeInstruction(exception.Message);
                }
            }

            return codeMatcher;
        }

        public static bool IsVirtCall(this CodeInstruction i, string declaringType, string name)
        {
            // Compares the declaring type's short Name, so same-named types in different
            // namespaces both match.
            return i.opcode == OpCodes.Callvirt && i.operand is MethodInfo mi &&
                   mi.DeclaringType?.Name == declaringType && mi.Name == name;
        }
    }
}
