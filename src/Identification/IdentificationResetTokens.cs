/*
 * Rewrites a token whose high half matches a declaring hash and whose low half is the list slot so
 * that it points at the page slot.
 */
namespace BelbeMex.Identification
{
    internal static class IdentificationResetTokens
    {
        internal static bool TryCorrect(long token, int declaringHash, int pageSlot, int listSlot, out long corrected)
        {
            corrected = token;
            // Negative, equal or mismatched slots return false with the token unchanged.
            if (pageSlot < 0 || listSlot < 0 || pageSlot == listSlot ||
                (int)((ulong)token >> 32) != declaringHash || (int)token != listSlot)
                return false;
            // Example: token 0x500000003 with hash 5, listSlot 3 and pageSlot 7 gives 0x500000007.
            corrected = (token & -0x100000000L) | (uint)pageSlot;
            return true;
        }
    }
}
