using System;
namespace Elvivia.Craft;
/// <summary>Pure decisions for cursor-chaining, held-copy reuse and the
/// check case that must pick a stack before holding shift.</summary>
internal static class CraftHoldPolicy
{
    /// <summary>
    /// The held currency is reused only when it is the same currency and the cursor state is 2.
    /// </summary>
    internal static bool CanReuse(string? held, string currency, byte? cursor) =>
        held == currency && cursor == 2;

    internal static bool PreserveCopy(bool enabled, bool held, bool shiftDown, byte? cursor) =>
        enabled && held && shiftDown && cursor == 2;

    internal static void PickThenHold(bool holdShift, Action rightClick,
        Func<bool> confirmPicked, Action pressShift)
    {
        // Shift is pressed only after the pick is confirmed. A failed check throws instead of
        // holding shift.
        rightClick();
        if (!confirmPicked())
            throw new InvalidOperationException("右鍵後沒有核對到拿起通貨，已停止。");
        if (holdShift) pressShift();
    }
}
