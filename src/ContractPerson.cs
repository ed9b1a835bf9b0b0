namespace FmLlm;

/// <summary>Pure person-id logic for contracts, kept free of game types so it can be unit tested
/// (parallel to ContractLengthText).</summary>
internal static class ContractPerson
{
    // The id read at 0x170 wins when set; otherwise the 0x28 id is used only when it agrees with 0x2b8.
    internal static int Pick(int p170, int p28, int p2b8)
    {
        // Zero counts as a set id here, while the 0x28 id must be positive.
        if (p170 >= 0)
        {
            return p170;
        }

        if (p28 > 0 && p28 == p2b8)
        {
            return p28;
        }

        return p170; // no usable id
    }
}
