/*
 * Immutable UI element snapshot: address, parent address, visibility flag, text and bounds.
 */
namespace JalbeLio.LocalRuntime;

public sealed record VendorUiTarget(long Address, long ParentAddress, bool IsVisible, string Text, VendorUiBounds Bounds);
